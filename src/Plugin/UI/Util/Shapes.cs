/*
 * Rasterises square textures whose pixels all take the given colour, with alpha scaled by a
 * coverage value computed from the pixel centre's distance to the texture centre and its angle.
 * Disc, Ring and Arc supply only the coverage function, and Paint does the sampling. Each edge
 * fades over one pixel for anti-aliasing.
 */
using UnityEngine;

namespace Worldhalla.Plugin.UI.Util;

// Rasterisation of the rings and discs behind the screen's accents: textures and colours only, no
// sprite creation, statics or instantiation.
public static class Shapes
{
    public static Texture2D NewTexture(int size)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        return texture;
    }

    public static Texture2D Disc(int size, Color color)
    {
        // Coverage falls from 1 to 0 between radius - 0.5 and radius + 0.5; with size 64, a pixel
        // at distance 32 gets 0.5.
        return Paint(size, (distance, _) => Mathf.Clamp01(0.5f * size - distance + 0.5f), color);
    }

    public static Texture2D Ring(int size, float width, Color color)
    {
        return Paint(size, (distance, _) => RingCoverage(size, width, distance), color);
    }

    // A ring kept only where the angle from the +x axis, counter-clockwise, is within sweepDegrees.
    public static Texture2D Arc(int size, float width, float sweepDegrees, Color color)
    {
        return Paint(size, (distance, angle) =>
            angle <= sweepDegrees ? RingCoverage(size, width, distance) : 0f,
            color);
    }

    /// <summary>
    /// Product of an outer and an inner edge ramp; with size 64 and width 3, coverage is full from
    /// 29.5 to 31.5 and zero below 28.5 and above 32.5.
    /// </summary>
    private static float RingCoverage(int size, float width, float distance)
    {
        float radius = 0.5f * size;

        return Mathf.Clamp01(radius - distance + 0.5f) *
            Mathf.Clamp01(distance - (radius - width) + 0.5f);
    }

    private static Texture2D Paint(int size, System.Func<float, float, float> coverage, Color color)
    {
        var texture = NewTexture(size);
        var pixels = new Color32[size * size];
        float centre = 0.5f * size;

        for (int row = 0; row < size; row++)
            for (int column = 0; column < size; column++)
            {
                float dx = column + 0.5f - centre, dy = row + 0.5f - centre;
                // Atan2 gives -180..180; adding 360 and taking the remainder maps it into 0..360.
                // Texture row 0 is the bottom, so angles run counter-clockwise as seen.
                float angle = (Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f) % 360f;
                Color pixel = color;
                // The colour is scaled as a float Color and converted to Color32 on assignment.
                pixel.a *= coverage(Mathf.Sqrt(dx * dx + dy * dy), angle);
                pixels[row * size + column] = pixel;
            }

        texture.SetPixels32(pixels);
        texture.Apply(false);
        return texture;
    }
}
