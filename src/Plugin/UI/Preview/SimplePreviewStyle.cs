using Worldhalla.API.World;
using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview;

/// <summary>
///     A plain chart: each cell in its biome's colour, or as water where the ground lies at or
///     below zero (swamps only once they drop below their own water line). Shallow water is a
///     quarter of a stop brighter than deep water.
/// </summary>
public sealed class SimplePreviewStyle : IPreviewStyle
{
    private const float DEEP_WATER = -20f;
    private const float SWAMP_WATER = -2f;
    private const float SHALLOW_WATER_STOPS = 0.25f;

    private static readonly Color DeepWater = PreviewPalette.Water;
    private static readonly Color ShallowWater = Brighter(PreviewPalette.Water, SHALLOW_WATER_STOPS);

    public Color Paint(PreviewGrid grid, int i, int row)
    {
        var height = grid.Height(i, row);
        var biome = grid.Biome(i, row);
        // A swamp cell counts as water only once its height reaches -2; between -2 and 0 it keeps
        // the swamp colour.
        if (height <= 0f && (biome != Biome.Swamp || !(height > SWAMP_WATER)))
            return height < DEEP_WATER ? DeepWater : ShallowWater;

        return PreviewPalette.Of(biome);
    }

    private static Color Brighter(Color color, float stops)
    {
        // Brightening happens in linear light, where one stop doubles the value: a quarter stop
        // multiplies by about 1.19 before the result goes back to sRGB.
        var linear = PreviewPalette.Linear(color) * Mathf.Pow(2f, stops);
        return new Color(
            PreviewPalette.ToSrgb(Mathf.Clamp01(linear.x)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(linear.y)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(linear.z)));
    }
}
