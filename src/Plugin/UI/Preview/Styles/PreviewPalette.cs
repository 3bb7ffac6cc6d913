using System.Collections.Generic;
using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.UI.Preview.Styles;

/// <summary>
/// Preview inks per biome and sRGB/linear conversion.
/// </summary>
public static class PreviewPalette
{
    /// <summary>Ocean pixels read this color and scatter it by depth.</summary>
    public static readonly Color Water = Hex(0x193256);

    /// <summary>
    /// Ink per biome; Meadows is also the ink of unknown biomes.
    /// </summary>
    private static readonly Dictionary<Biome, Color> Biomes = new()
    {
        { Biome.Meadows, Hex(0x92A85C) },
        { Biome.Swamp, Hex(0x915231) },
        { Biome.Mountain, Hex(0xD9DEE6) },
        { Biome.BlackForest, Hex(0x6B753F) },
        { Biome.Plains, Hex(0xD7B46E) },
        { Biome.AshLands, Hex(0x7A342D) },
        { Biome.DeepNorth, Hex(0xE6EEF7) },
        { Biome.Ocean, Hex(0xC2B280) },
        { Biome.Mistlands, Hex(0x7C6A88) },
    };

    /// <summary>
    /// Unknown biomes read as Meadows.
    /// </summary>
    public static Color Of(Biome biome) =>
        Biomes.TryGetValue(biome, out Color color) ? color : Biomes[Biome.Meadows];

    /// <summary>
    /// Packed as 0xRRGGBB; the byte casts keep the low 8 bits of each shift. Alpha is always
    /// opaque.
    /// </summary>
    public static Color Hex(int rgb) => new Color32(
        (byte)(rgb >> 16),
        (byte)(rgb >> 8),
        (byte)rgb,
        byte.MaxValue);

    // IEC 61966-2-1.
    public static float ToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f);

    /// <summary>
    /// Inverse of ToLinear; callers clamp to 0..1 first.
    /// </summary>
    public static float ToSrgb(float c) =>
        c <= 0.0031308f ? 12.92f * c : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f;

    public static Vector3 Linear(Color c) => new Vector3(ToLinear(c.r), ToLinear(c.g), ToLinear(c.b));
}
