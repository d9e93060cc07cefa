// Stands in for UnityEngine.Transform (hierarchy and local/world position, rotation and scale).
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Position, rotation and scale relative to a parent, and the children under it.</summary>
    public partial class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentValue;
        private Vector3 localPositionValue;
        private Quaternion localRotationValue = Quaternion.identity;
        private Vector3 localScaleValue = new Vector3(1f, 1f, 1f);

        /// <summary>Made only by GameObject.</summary>
        internal Transform()
        {
        }

        /// <summary>The parent, or null for a root.</summary>
        public Transform parent
        {
            get { return parentValue; }
            set { SetParent(value, true); }
        }

        /// <summary>The topmost parent (itself for a root).</summary>
        internal Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentValue != null)
                {
                    t = t.parentValue;
                }
                return t;
            }
        }

        /// <summary>Number of children.</summary>
        public int childCount => children.Count;

        /// <summary>The child at an index.</summary>
        public Transform GetChild(int index)
        {
            return children[index];
        }

        /// <summary>A copy of the child list, safe against changes while iterating.</summary>
        internal Transform[] ChildrenSnapshot()
        {
            return children.ToArray();
        }

        /// <summary>Takes a destroyed root of a subtree off its parent's child list.</summary>
        internal void DetachFromParent()
        {
            parentValue?.children.Remove(this);
            parentValue = null;
        }

        /// <summary>Copies local position, rotation and scale from another Transform (Instantiate).</summary>
        internal void CopyLocal(Transform other)
        {
            localPositionValue = other.localPositionValue;
            localRotationValue = other.localRotationValue;
            localScaleValue = other.localScaleValue;
        }

        /// <summary>Puts this under a new parent, keeping the world position, rotation and scale.</summary>
        public void SetParent(Transform newParent)
        {
            SetParent(newParent, true);
        }

        /// <summary>Puts this under a new parent; with worldPositionStays false the local values are kept.</summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (newParent == parentValue)
            {
                return;
            }
            for (Transform t = newParent; t != null; t = t.parentValue)
            {
                if (t == this)
                {
                    Debug.LogError("SetParent: " + name + " cannot be put under its own child");
                    return;
                }
            }
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            int oldScene = root.gameObject.sceneHandle;
            bool wasActive = gameObject.activeInHierarchy;

            parentValue?.children.Remove(this);
            parentValue = newParent;
            if (newParent != null)
            {
                newParent.children.Add(this);
            }
            else
            {
                gameObject.sceneHandle = oldScene;
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = parentValue != null ? parentValue.lossyScale : new Vector3(1f, 1f, 1f);
                localScale = new Vector3(SafeDivide(worldScale.x, parentScale.x), SafeDivide(worldScale.y, parentScale.y), SafeDivide(worldScale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy)
            {
                gameObject.SyncHierarchy();
            }
        }

        /// <summary>The child (or deeper descendant, with "a/b" paths) of that name, or null.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null)
                {
                    return null;
                }
                current = next;
            }
            return current;
        }

        /// <summary>Position relative to the parent.</summary>
        public Vector3 localPosition
        {
            get { return localPositionValue; }
            set { localPositionValue = value; }
        }

        /// <summary>Rotation relative to the parent.</summary>
        public Quaternion localRotation
        {
            get { return localRotationValue; }
            set { localRotationValue = value; }
        }

        /// <summary>Scale relative to the parent.</summary>
        public Vector3 localScale
        {
            get { return localScaleValue; }
            set { localScaleValue = value; }
        }

        /// <summary>Position in the world.</summary>
        public Vector3 position
        {
            get { return parentValue != null ? parentValue.TransformPoint(localPositionValue) : localPositionValue; }
            set { localPositionValue = parentValue != null ? parentValue.InverseTransformPoint(value) : value; }
        }

        /// <summary>Rotation in the world.</summary>
        public Quaternion rotation
        {
            get { return parentValue != null ? parentValue.rotation * localRotationValue : localRotationValue; }
            set { localRotationValue = parentValue != null ? Quaternion.Inverse(parentValue.rotation) * value : value; }
        }

        /// <summary>World rotation as Euler angles in degrees.</summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>Approximate world scale (exact when no parent is rotated and scaled unevenly).</summary>
        internal Vector3 lossyScale
        {
            get
            {
                if (parentValue == null)
                {
                    return localScaleValue;
                }
                Vector3 p = parentValue.lossyScale;
                return Vector3.Scale(p, localScaleValue);
            }
        }

        /// <summary>The world direction of local +X.</summary>
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        /// <summary>The world direction of local +Y.</summary>
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        /// <summary>The world direction of local +Z.</summary>
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);

        /// <summary>Matrix from local space to world space.</summary>
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPositionValue, localRotationValue, localScaleValue);
                return parentValue != null ? parentValue.localToWorldMatrix * local : local;
            }
        }

        /// <summary>Matrix from world space to local space (the inverse of localToWorldMatrix).</summary>
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Vector3 s = localScaleValue;
                Matrix4x4 unscale = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(SafeDivide(1f, s.x), SafeDivide(1f, s.y), SafeDivide(1f, s.z)));
                Matrix4x4 unrotate = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotationValue), new Vector3(1f, 1f, 1f));
                Matrix4x4 untranslate = Matrix4x4.TRS(-localPositionValue, Quaternion.identity, new Vector3(1f, 1f, 1f));
                Matrix4x4 local = unscale * unrotate * untranslate;
                return parentValue != null ? local * parentValue.worldToLocalMatrix : local;
            }
        }

        /// <summary>A local point in world space.</summary>
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 scaled = Vector3.Scale(p, localScaleValue);
            Vector3 inParent = localRotationValue * scaled + localPositionValue;
            return parentValue != null ? parentValue.TransformPoint(inParent) : inParent;
        }

        /// <summary>A world point in local space.</summary>
        internal Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentValue != null ? parentValue.InverseTransformPoint(p) : p;
            Vector3 unrotated = Quaternion.Inverse(localRotationValue) * (inParent - localPositionValue);
            return new Vector3(SafeDivide(unrotated.x, localScaleValue.x), SafeDivide(unrotated.y, localScaleValue.y), SafeDivide(unrotated.z, localScaleValue.z));
        }

        /// <summary>Turns so that forward points at the world point (world up kept up).</summary>
        public void LookAt(Vector3 worldPosition)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f)
            {
                rotation = Quaternion.LookRotation(dir, new Vector3(0f, 1f, 0f));
            }
        }

        /// <summary>Rotates about a world axis through a world point by angle degrees (position and rotation).</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        private static float SafeDivide(float a, float b)
        {
            return b == 0f ? 0f : a / b;
        }
    }
}
