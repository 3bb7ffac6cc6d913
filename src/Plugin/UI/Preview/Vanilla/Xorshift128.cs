using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Vanilla;

/// A copy of UnityEngine.Random's generator. Wherever the preview's own pipeline has to reproduce
/// a value from vanilla generation, it reproduces it through the same copied code in Rewrite,
/// so its maths can't drift from the methods they substitute for.
public sealed class Xorshift128
{
    private const uint SEED_MULTIPLIER = 1812433253u;
    private const uint UNIT_MASK = (1u << 23) - 1u;
    private const float UNIT_RECIPROCAL = 1.0f / (1u << 23);

    private uint s0, s1, s2, s3;

    // Int rather than UInt32 so the call site reads the same as UnityEngine.Random.InitState's does
    public Xorshift128(int seed)
    {
        s0 = unchecked((uint)seed);
        // Each word of state comes from the one before by multiply-and-add, wrapping modulo 2^32.
        s1 = unchecked(s0 * SEED_MULTIPLIER + 1u);
        s2 = unchecked(s1 * SEED_MULTIPLIER + 1u);
        s3 = unchecked(s2 * SEED_MULTIPLIER + 1u);
    }

    public uint Next()
    {
        var t = s0 ^ (s0 << 11);
        s0 = s1;
        s1 = s2;
        s2 = s3;
        s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
        return s3;
    }

    /// Upper bound exclusive, like Random.Range(int, int).
    public int Range(int min, int max)
    {
        // The empty range returns early, since the modulo would otherwise divide by zero.
        if (min > max) throw new ArgumentException($"Reversed range [{min}, {max}) has not been checked against the engine");
        if (min == max) return min;
        // The modulo keeps the result in [min, max); the unsigned cast keeps a span larger than
        // int.MaxValue positive.
        return min + (int)(Next() % (uint)(max - min));
    }

    /// Upper bound inclusive, like Random.Range(float, float).
    public float Range(float min, float max)
    {
        // The low 23 bits scaled by 2^-23 give a unit in [0, 1).
        var unit = (Next() & UNIT_MASK) * UNIT_RECIPROCAL;
        // A unit of 0 gives max and one near 1 gives min, so max can be returned but min only
        // approached.
        return unit * min + (1f - unit) * max;
    }
}
