using static fp;
using Unity.Mathematics;

/// <summary>
/// fp's vector type: two fp's, for the same exact-result reason fp itself exists.
/// </summary>

public struct fp2
{
	public fp x;
	public fp y;

	public fp2(fp x, fp y)
	{
		this.x = x;
		this.y = y;
	}

	public static fp DistanceSq(fp2 x, fp2 y)
	{
		long a = (long)x.x.Raw - y.x.Raw;
		long b = (long)x.y.Raw - y.y.Raw;
		// Each square is taken in a long and shifted back to Q16 separately before adding.
		long sum = ((a * a) >> FractionalBits) + ((b * b) >> FractionalBits);
		// Distances past the int range clamp to the largest fp instead of wrapping negative.
		return new fp(sum > int.MaxValue ? int.MaxValue : (int)sum);
	}

	/// <summary>
	/// The magnitude of (x, y) as one fp length: the square root of the sum of
	/// both components' squares, with the squares kept in a long.
	/// </summary>
	public static fp Length(fp2 v)
	{
		// SqrtWide takes the sum because two squared components can exceed an int even when each
		// component fits.
		return SqrtWide(((((long)v.x.Raw) * v.x.Raw) >> FractionalBits) + ((((long)v.y.Raw) * v.y.Raw) >> FractionalBits));
	}

	public static fp2 Normalize(fp2 v)
	{
		fp length = Length(v);
		// A zero-length vector returns zero rather than dividing by zero.
		if (length.Raw <= 0)
		{
			return zero;
		}

		// For (3, 4) the length is 5, giving (0.6, 0.8) to the nearest 1/65536.
		return new fp2(v.x / length, v.y / length);
	}

	public static fp2 FromFloat2(float2 value)
	{
		return new fp2(FromFloat(value.x), FromFloat(value.y));
	}

	public float2 ToFloat2()
	{
		return new float2(x.ToFloat(), y.ToFloat());
	}

	public static fp2 operator +(fp2 a, fp2 b)
	{
		return new fp2(a.x + b.x, a.y + b.y);
	}

	public static fp2 operator -(fp2 a, fp2 b)
	{
		return new fp2(a.x - b.x, a.y - b.y);
	}

	public static fp2 operator *(fp2 a, fp scalar)
	{
		return new fp2(a.x * scalar, a.y * scalar);
	}

	public static fp2 operator /(fp2 a, fp scalar)
	{
		return new fp2(a.x / scalar, a.y / scalar);
	}

	/// <summary>
	/// Per-component multiply/divide.
	/// </summary>
	public static fp2 operator *(fp2 a, fp2 b)
	{
		return new fp2(a.x * b.x, a.y * b.y);
	}

	public static fp2 operator /(fp2 a, fp2 b)
	{
		return new fp2(a.x / b.x, a.y / b.y);
	}

	public static bool operator ==(fp2 a, fp2 b)
	{
		return a.x == b.x && a.y == b.y;
	}

	public static bool operator !=(fp2 a, fp2 b)
	{
		return !(a == b);
	}

	public override bool Equals(object obj)
	{
		return obj is fp2 other && this == other;
	}

	public override int GetHashCode()
	{
		// Hashes the raw pair, matching equality on both raws.
		return (x.Raw, y.Raw).GetHashCode();
	}

	public static readonly fp2 zero = new fp2(fp.zero, fp.zero);
}
