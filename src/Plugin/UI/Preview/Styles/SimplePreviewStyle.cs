using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.UI.Preview.Styles;

/// <summary>
/// The preview's flat read: water pixels carry a deep or a shallow water
/// ink, shallow swamp keeps the swamp ink, and land pixels carry the biome
/// ink itself.
/// </summary>
public sealed class SimplePreviewStyle : IPreviewStyle
{
    // Heights below this read as deep water.
    private const float DEEP_WATER = -20f;
    // Swamp above this height reads as swamp, not water.
    private const float SWAMP_WATER = -2f;
    // Stops the shallow water ink is brightened by.
    private const float SHALLOW_WATER_STOPS = 0.25f;

    private static readonly Color DeepWater = PreviewPalette.Water;
    private static readonly Color ShallowWater = Brighter(PreviewPalette.Water, SHALLOW_WATER_STOPS);

    public Color Paint(PreviewGrid grid, int i, int row)
    {
        float height = grid.Height(i, row);
        Biome biome = grid.Biome(i, row);
        // Height exactly 0 counts as water, not land.
        bool land = height > 0f;
        // Shallow swamp keeps enough of the swamp ink to read as swamp.
        bool dry = biome == Biome.Swamp && height > SWAMP_WATER;
        if (!land && !dry)
        {
            // DEEP_WATER is compared strictly, so -20 itself is shallow.
            return height < DEEP_WATER ? DeepWater : ShallowWater;
        }

        return PreviewPalette.Of(biome);
    }

    // Brightens in linear light, then encodes back to sRGB.
    private static Color Brighter(Color color, float stops)
    {
        // A quarter stop multiplies linear light by 2^0.25, about 1.19, before clamping.
        Vector3 lit = PreviewPalette.Linear(color) * Mathf.Pow(2f, stops);
        return new Color(
            PreviewPalette.ToSrgb(Mathf.Clamp01(lit.x)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(lit.y)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(lit.z)));
    }
}
