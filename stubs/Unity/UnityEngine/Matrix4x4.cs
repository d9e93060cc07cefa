// Stands in for Unity (UnityEngine.Matrix4x4: 4x4 transform and projection matrices).
using System;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>A 4x4 float matrix; mRC is row R, column C. Points are column vectors (M * p).</summary>
    [Serializable]
    public struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        /// <summary>Builds the matrix from its four columns.</summary>
        private Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
        {
            // Unity's constructor from four columns is public, but here it is private, so code
            // outside the struct builds matrices only through TRS, operator * or by setting the
            // mRC fields.
            m00 = column0.x; m10 = column0.y; m20 = column0.z; m30 = column0.w;
            m01 = column1.x; m11 = column1.y; m21 = column1.z; m31 = column1.w;
            m02 = column2.x; m12 = column2.y; m22 = column2.z; m32 = column2.w;
            m03 = column3.x; m13 = column3.y; m23 = column3.z; m33 = column3.w;
        }

        /// <summary>Element at row, column.</summary>
        private float this[int row, int column]
        {
            // Unity's row-and-column and flat-index indexers are public, but both are private
            // here, so code outside the struct reads and writes elements only through the mRC
            // fields.
            get => this[row + column * 4];
            set => this[row + column * 4] = value;
        }

        /// <summary>Element by column-major index (0..15).</summary>
        private float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index");
                }
            }
        }

        /// <summary>Translation, then rotation, then scale applied to a point: T * R * S.</summary>
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            Vector3 r = q * new Vector3(1f, 0f, 0f);
            Vector3 u = q * new Vector3(0f, 1f, 0f);
            Vector3 f = q * new Vector3(0f, 0f, 1f);
            return new Matrix4x4(
                new Vector4(r.x * s.x, r.y * s.x, r.z * s.x, 0f),
                new Vector4(u.x * s.y, u.y * s.y, u.z * s.y, 0f),
                new Vector4(f.x * s.z, f.y * s.z, f.z * s.z, 0f),
                new Vector4(pos.x, pos.y, pos.z, 1f));
        }

        /// <summary>Rotation part (assumes no shear).</summary>
        public Quaternion rotation
        {
            get
            {
                Vector3 r = new Vector3(m00, m10, m20).normalized;
                Vector3 u = new Vector3(m01, m11, m21).normalized;
                Vector3 f = new Vector3(m02, m12, m22).normalized;
                // A mirrored basis: flip one axis so the rotation stays proper.
                if (Vector3.Dot(Vector3.Cross(r, u), f) < 0f) r = -r;
                return Quaternion.FromBasis(r, u, f);
            }
        }

        /// <summary>Scale along each axis (lengths of the first three columns; x negated for a mirrored basis).</summary>
        public Vector3 lossyScale
        {
            get
            {
                Vector3 r = new Vector3(m00, m10, m20);
                Vector3 u = new Vector3(m01, m11, m21);
                Vector3 f = new Vector3(m02, m12, m22);
                float sx = r.magnitude;
                if (Vector3.Dot(Vector3.Cross(r, u), f) < 0f) sx = -sx;
                return new Vector3(sx, u.magnitude, f.magnitude);
            }
        }

        /// <summary>Transforms a point with the affine part only (no projection).</summary>
        public Vector3 MultiplyPoint3x4(Vector3 p)
        {
            return new Vector3(
                m00 * p.x + m01 * p.y + m02 * p.z + m03,
                m10 * p.x + m11 * p.y + m12 * p.z + m13,
                m20 * p.x + m21 * p.y + m22 * p.z + m23);
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    r[row, col] = a[row, 0] * b[0, col] + a[row, 1] * b[1, col] + a[row, 2] * b[2, col] + a[row, 3] * b[3, col];
                }
            }
            return r;
        }

        public bool Equals(Matrix4x4 other)
        {
            for (int i = 0; i < 16; i++) if (!this[i].Equals(other[i])) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix4x4 m && Equals(m);

        public override int GetHashCode()
        {
            var h = new HashCode();
            for (int i = 0; i < 16; i++) h.Add(this[i]);
            return h.ToHashCode();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
                m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
        }
    }
}
