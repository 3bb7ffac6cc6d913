using System;

namespace Worldhalla.Plugin.UI.Preview.Vanilla;

/// <summary>
///     A managed counterpart of <c>UnityEngine.Random</c>: an xorshift128 generator seeded the
///     same way, with matching integer and float ranges.
/// </summary>
public sealed class UnityRandom
{
    private const uint SEED_MULTIPLIER = 0x6C078965u;
    private const uint UNIT_MASK = 0x7FFFFFu;
    private const float UNIT_RECIPROCAL = 1.192093E-07f;
    private uint s0;
    private uint s1;
    private uint s2;
    private uint s3;

    /// <summary>The generator's four state words.</summary>
    public (uint, uint, uint, uint) State
    {
        get => (s0, s1, s2, s3);
        set => (s0, s1, s2, s3) = value;
    }

    public void InitState(int seed)
    {
        unchecked
        {
            s0 = (uint)seed;
            // The seed is spread into the other words by a multiply-and-add; unchecked keeps the
            // wraparound.
            s1 = s0 * SEED_MULTIPLIER + 1u;
            s2 = s1 * SEED_MULTIPLIER + 1u;
            s3 = s2 * SEED_MULTIPLIER + 1u;
        }
    }

    public uint Next()
    {
        unchecked
        {
            var t = s0 ^ (s0 << 11);
            s0 = s1;
            s1 = s2;
            s2 = s3;
            // The xorshift128 step: the oldest word is mixed into the new one and the state shifts
            // along by one.
            s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
            return s3;
        }
    }

    /// <summary>
    ///     An integer in [min, max): one draw modulo the span. Equal bounds return min without a
    ///     draw; reversed bounds throw.
    /// </summary>
    public int Range(int min, int max)
    {
        if (min > max)
            throw new ArgumentException($"Reversed range [{min}, {max}) has not been checked against the engine");

        // No draw happens here, so the sequence only advances for non-empty ranges.
        if (min == max) return min;

        // The span is taken as unsigned so a range wider than int.MaxValue still has the right
        // size.
        return min + (int)(Next() % unchecked((uint)(max - min)));
    }

    /// <summary>
    ///     A float between the bounds, interpolated by a fraction taken from the low 23 bits of
    ///     one draw.
    /// </summary>
    public float Range(float min, float max)
    {
        // 23 bits times about 2^-23 gives a fraction in [0, 1].
        var fraction = (Next() & UNIT_MASK) * UNIT_RECIPROCAL;
        // The fraction weights min, so 0 yields max and 1 yields min.
        return fraction * min + (1f - fraction) * max;
    }
}
