using Unity.Mathematics;

/// <summary>
/// Fixed-point number: an int whose low FractionalBits bits are the fraction (Q15.16).
/// Integer arithmetic gives the same result on every machine, unlike floats.
/// Multiply and divide go through a long intermediate so they don't overflow mid-way.
/// </summary>

public struct fp
{
	public const int FractionalBits = 16;
	/// <summary>
	/// One is 65536, so 1.5 is stored as Raw 98304.
	/// </summary>
	public const int One = 1 << FractionalBits;

	/// The scaled value: an fp value is `Raw` / One.
	public int Raw;

	public fp(int raw)
	{
		Raw = raw;
	}

	public static fp FromFloat(float value)
	{
		// Rounds to the nearest step of 1/65536; values beyond about ±32768 do not fit the int.
		return new fp((int)math.round(value * One));
	}

	public float ToFloat()
	{
		return Raw / (float)One;
	}

	public static fp operator +(fp a, fp b)
	{
		return new fp(a.Raw + b.Raw);
	}

	public static fp operator -(fp a, fp b)
	{
		return new fp(a.Raw - b.Raw);
	}

	public static fp operator -(fp a)
	{
		return new fp(-a.Raw);
	}

	public static fp operator *(fp a, fp b)
	{
		// Two Q16 raws multiplied give Q32, so the shift brings it back to Q16: 2.0 * 3.0 is
		// 131072 * 196608 >> 16 = 393216, which is 6.0.
		return new fp((int)(((long)a.Raw * b.Raw) >> FractionalBits));
	}

	public static fp operator /(fp a, fp b)
	{
		// Shift bits in first, then divide, so the result keeps its fraction.
		return new fp((int)((((long)a.Raw) << FractionalBits) / b.Raw));
	}

	/// <summary>
	/// Square root of `a` in the same fp scale, by integer Newton iteration on a
	/// ulong. Zero or negative input gives zero.
	/// </summary>
	public static fp Sqrt(fp a)
	{
		if (a.Raw <= 0)
		{
			return zero;
		}

		// Shifting the raw up once more makes the integer root land back in Q16: sqrt(4.0) takes x
		// = 262144 << 16, whose root 131072 is 2.0.
		ulong x = (ulong)a.Raw << FractionalBits;
		ulong n = x, y = (n + 1ul) >> 1;

		// Newton's step shrinks y each pass until it stops decreasing; n then holds the floor of
		// the root.
		while (y < n)
		{
			n = y;
			y = (n + x / n) >> 1;
		}

		return new fp((int)n);
	}

	/// <summary>
	/// `Sqrt` for a raw fp value held in a long, for inputs too large for an int.
	/// Zero or negative input gives zero.
	/// </summary>
	public static fp SqrtWide(long a)
	{
		if (a <= 0L)
		{
			return zero;
		}

		// The shift happens on the long before the ulong cast, so raw inputs at or above 2^47 lose
		// their top bits.
		ulong x = (ulong)(a << FractionalBits);
		ulong n = x, y = (n + 1ul) >> 1;

		while (y < n)
		{
			n = y;
			y = (n + x / n) >> 1;
		}

		// The root must fit an int raw, so inputs above about 32767 squared units do not fit the
		// result.
		return new fp((int)n);
	}

	public static fp Abs(fp a)
	{
		return a.Raw < 0 ? new fp(-a.Raw) : a;
	}

	/// <summary>
	/// Floor: like `Mathf.FloorToInt` of the float value, but without a float
	/// in the middle - `Raw >> FractionalBits` drops the fraction (with
	/// rounding toward negative infinity, not zero, because `Raw` is signed:
	/// an arithmetic shift on a negative value rounds down, which is exactly
	/// the floor behavior wanted).
	/// </summary>
	public static int FloorToInt(fp value)
	{
		return value.Raw >> FractionalBits;
	}

	public static bool operator <(fp a, fp b)
	{
		return a.Raw < b.Raw;
	}

	public static bool operator >(fp a, fp b)
	{
		return a.Raw > b.Raw;
	}

	public static bool operator <=(fp a, fp b)
	{
		return a.Raw <= b.Raw;
	}

	public static bool operator >=(fp a, fp b)
	{
		return a.Raw >= b.Raw;
	}

	public static bool operator ==(fp a, fp b)
	{
		return a.Raw == b.Raw;
	}

	public static bool operator !=(fp a, fp b)
	{
		return a.Raw != b.Raw;
	}

	public override bool Equals(object obj)
	{
		return obj is fp other && Raw == other.Raw;
	}

	public override int GetHashCode()
	{
		return Raw;
	}

	public static readonly fp zero = new fp(0);
}
