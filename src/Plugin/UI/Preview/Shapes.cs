using System;
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview;

/// <summary>
///     Flat, procedurally painted textures for simple round shapes.
/// </summary>
public static class Shapes
{
    /// <summary>
    ///     An uncompressed texture of the given size, clamped at its edges and filtered bilinearly.
    /// </summary>
    public static Texture2D NewTexture(int size) => new(size, size, TextureFormat.RGBA32, false)
    {
        wrapMode = TextureWrapMode.Clamp,
        filterMode = FilterMode.Bilinear,
    };

    /// <summary>A filled disc.</summary>
    public static Texture2D Disc(int size, Color color)
    {
        // Coverage falls linearly over one pixel at the rim: a pixel centre 0.5 inside the edge
        // gets 1, one 0.5 outside gets 0, so the edge is antialiased.
        return Paint(size, (distance, _) => Mathf.Clamp01(0.5f * size - distance + 0.5f), color);
    }

    /// <summary>
    ///     A ring of the given stroke width along the texture's edge.
    /// </summary>
    public static Texture2D Ring(int size, float width, Color color)
    {
        return Paint(size, (distance, _) => RingCoverage(size, width, distance), color);
    }

    /// <summary>
    ///     The part of a ring whose angle, in degrees, is no more than the given sweep.
    /// </summary>
    public static Texture2D Arc(int size, float width, float sweepDegrees, Color color)
    {
        // Angles run 0 to 360 from the +x axis toward +y, so a sweep of 360 or more gives the
        // whole ring and 0 or less gives almost nothing.
        return Paint(size, (distance, angle) => angle <= sweepDegrees ? RingCoverage(size, width, distance) : 0f, color);
    }

    /// <summary>
    ///     How much of a pixel at the given distance from the centre the ring's stroke covers.
    /// </summary>
    private static float RingCoverage(int size, float width, float distance)
    {
        var half = 0.5f * size;
        // The product of two one-pixel ramps, one at the outer edge and one at the inner edge half
        // - width. With size 64 and width 4, a pixel at distance 30 is fully covered and one at
        // 27.5 half covered.
        return Mathf.Clamp01(half - distance + 0.5f) * Mathf.Clamp01(distance - (half - width) + 0.5f);
    }

    /// <summary>
    ///     Fills a texture with the colour, its alpha scaled by how much of each pixel the shape
    ///     covers, given the pixel centre's distance from the middle and its angle in degrees.
    /// </summary>
    private static Texture2D Paint(int size, Func<float, float, float> coverage, Color color)
    {
        var texture = NewTexture(size);
        var pixels = new Color32[size * size];
        var half = 0.5f * size;
        for (var y = 0; y < size; y++)
        for (var x = 0; x < size; x++)
        {
            // Offsets are taken from pixel centres, so an even size has no pixel exactly at the
            // middle.
            var dx = x + 0.5f - half;
            var dy = y + 0.5f - half;
            // Atan2 gives -180 to 180; adding 360 and taking the remainder maps that onto 0 to 360
            // for the arc test.
            var angle = (Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f) % 360f;
            var shade = color;
            shade.a *= coverage(Mathf.Sqrt(dx * dx + dy * dy), angle);
            pixels[y * size + x] = shade;
        }

        texture.SetPixels32(pixels);
        // No mipmaps are built, matching the texture created without them.
        texture.Apply(false);
        return texture;
    }
}
