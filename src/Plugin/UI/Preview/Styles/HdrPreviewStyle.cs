using System;
using System.Collections.Generic;
using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.UI.Preview.Styles;

/// <summary>
/// Lit, tone-mapped preview: sun-shaded biome albedo with a height-dependent
/// exposure, water that absorbs light with depth and reflects the sky, lava
/// glow and height fog on land, then the coastline and contour lines drawn
/// over the result.
/// </summary>
public sealed class HdrPreviewStyle : IPreviewStyle
{
    private readonly HdrPreviewSettings settings;
    private readonly Dictionary<Biome, Vector3> albedo = new();
    private readonly Vector3 meadows;
    private readonly Vector3 light;
    // Water, sky and fog are linearized and scaled by the exposure once;
    // lava is scaled per call by its intensity.
    private readonly Vector3 water;
    private readonly Vector3 sky;
    private readonly Vector3 fog;
    private readonly Vector3 lava;

    // Contour line heights above water level, in meters.
    private static readonly float[] Isolines =
        { 20f, 40f, 60f, 100f, 140f, 180f, 220f, 260f, 300f, 340f, 380f, 420f, 460f };

    // Rec. 709 luminance weights.
    private static readonly Vector3 Luminance = new Vector3(0.2126f, 0.7152f, 0.0722f);

    public HdrPreviewStyle()
        : this(new HdrPreviewSettings())
    {
    }

    public HdrPreviewStyle(HdrPreviewSettings settings)
    {
        this.settings = settings;
        foreach (Biome biome in System.Enum.GetValues(typeof(Biome)))
        {
            albedo[biome] = PreviewPalette.Linear(PreviewPalette.Of(biome));
        }
        meadows = albedo[Biome.Meadows];

        // Azimuth measured clockwise from north (+y), elevation above horizontal.
        float azimuth = settings.sunAzimuth * Mathf.Deg2Rad;
        float elevation = settings.sunElevation * Mathf.Deg2Rad;
        light = new Vector3(
            Mathf.Sin(azimuth) * Mathf.Cos(elevation),
            Mathf.Cos(azimuth) * Mathf.Cos(elevation),
            Mathf.Sin(elevation));

        float scale = Mathf.Pow(2f, settings.exposure);
        water = PreviewPalette.Linear(PreviewPalette.Water) * scale;
        sky = PreviewPalette.Linear(settings.sky) * scale;
        fog = PreviewPalette.Linear(settings.fogColor) * scale;
        lava = PreviewPalette.Linear(settings.lavaColor);
    }

    public Color Paint(PreviewGrid grid, int i, int row)
    {
        float height = grid.Height(i, row);
        Biome biome = grid.Biome(i, row);
        // Biomes missing from the table fall back to the Meadows albedo, matching
        // PreviewPalette.Of.
        Vector3 albedoColor = albedo.TryGetValue(biome, out Vector3 listed) ? listed : meadows;

        Vector2 slope = grid.Gradient(i, row);
        slope *= settings.slopeExaggeration;
        Vector3 normal = new Vector3(-slope.x, -slope.y, 1f).normalized;
        // Dividing by light.z makes flat ground facing 1 whatever the sun elevation, so only
        // slopes brighten or darken; a sun at or below the horizon makes light.z zero or negative.
        float facing = Mathf.Max(0f, Vector3.Dot(normal, light)) / light.z;

        // The exposure moves from lowStops at sea level toward highStops
        // with altitude.
        float ambience = settings.exposure + settings.lowStops +
                         (settings.highStops - settings.lowStops) *
                         (1f - Mathf.Exp(-Mathf.Max(height, 0f) / settings.heightScale));

        // shadowFill is the brightness of fully turned-away slopes; at 0.3 a facing of 0 keeps 30%
        // and a facing of 1 keeps 100%.
        Vector3 radiance = albedoColor *
                           ((settings.shadowFill + (1f - settings.shadowFill) * facing) *
                            Mathf.Pow(2f, ambience));

        // Beer-Lambert: each channel is absorbed with depth, and the water
        // color fades toward the abyss.
        Vector3 color;
        if (height < 0f)
        {
            float depth = -height;
            Vector3 transmission = new Vector3(
                Mathf.Exp(-settings.absorption.x * depth),
                Mathf.Exp(-settings.absorption.y * depth),
                Mathf.Exp(-settings.absorption.z * depth));
            // Transmitted land color plus water color on the absorbed share; the water color
            // itself dims with depth, e.g. at depth equal to abyssScale it is scaled by e^-1,
            // about 0.37.
            color = Vector3.Scale(radiance, transmission) +
                    Vector3.Scale(water * Mathf.Exp(-depth / settings.abyssScale),
                                  Vector3.one - transmission);

            // The sky reflection is a fixed blend independent of depth.
            color = Vector3.Lerp(color, sky, settings.reflection);
        }
        else
        {
            // Only the lava glow ignores the lighting.
            color = radiance + grid.Lava(i, row) * settings.lavaIntensity * lava;

            // Exponential height fog: thick at the floor, clean air above.
            color = Vector3.Lerp(color, fog,
                                 settings.fogAmount * Mathf.Exp(-height / settings.fogHeight));
        }

        Vector3 mapped = ToneMap(color);

        // Saturation scales around the luminance in linear light.
        float luma = Vector3.Dot(mapped, Luminance);
        // Tone mapping and saturation work in linear light; sRGB encoding comes last, after
        // clamping to 0..1.
        Color result = new Color(
            PreviewPalette.ToSrgb(Mathf.Clamp01(luma + (mapped.x - luma) * settings.saturation)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(luma + (mapped.y - luma) * settings.saturation)),
            PreviewPalette.ToSrgb(Mathf.Clamp01(luma + (mapped.z - luma) * settings.saturation)));

        // Coastline and contour lines darken the color beneath them.
        float coast = settings.coastline * Coverage(settings.coastlineWidth, ContourDistance(grid, i, row, 0f));
        float contour = settings.isolines * Coverage(settings.isolineWidth, IsolineDistance(grid, i, row));
        // Both lines multiply, so where they overlap the darkening compounds rather than adds.
        result *= (1f - coast) * (1f - contour);
        result.a = 1f;

        // The grid overlay is blended after the lines so it is not darkened by them.
        return WorldGridOverlay.Apply(grid, i, row, result, settings.grid);
    }

    private Vector3 ToneMap(Vector3 color)
    {
        return settings.toneMapper switch
        {
            HdrPreviewSettings.ToneMapper.Aces => new Vector3(
                Aces(color.x), Aces(color.y), Aces(color.z)),
            HdrPreviewSettings.ToneMapper.Clamp => new Vector3(
                Mathf.Clamp01(color.x), Mathf.Clamp01(color.y), Mathf.Clamp01(color.z)),
            _ => Neutral(color),
        };
    }

    /// <summary>Neutral curve: eases the blacks, compresses peaks above 0.76
    /// and blends bright colors toward white.</summary>
    private static Vector3 Neutral(Vector3 color)
    {
        // The darkest channel decides the black offset: below 0.08 the subtraction is x - 6.25x²,
        // which reaches 0.04 at x = 0.08 and joins the constant smoothly.
        float x = Mathf.Min(color.x, Mathf.Min(color.y, color.z));
        float ease = x < 0.08f ? x - 6.25f * x * x : 0.04f;
        color -= new Vector3(ease, ease, ease);
        float peak = Mathf.Max(color.x, Mathf.Max(color.y, color.z));
        if (peak < 0.76f)
        {
            return color;
        }
        // Above 0.76 the peak is compressed toward 1 asymptotically; at peak 0.76 hi is 1 -
        // 0.0576/0.24 = 0.76, so the curve is continuous there.
        float hi = 1f - 0.057600003f / (peak + 0.24000001f - 0.76f);
        color *= hi / peak;
        // The more the peak was compressed, the more the color is pulled toward gray at hi.
        float blend = 1f - 1f / (0.15f * (peak - hi) + 1f);
        return Vector3.Lerp(color, new Vector3(hi, hi, hi), blend);
    }

    /// <summary>
    /// Rational fit that maps 0 to 0 and approaches about 1.03 for large x before the clamp.
    /// </summary>
    private static float Aces(float x) =>
        Mathf.Clamp01(x * (2.51f * x + 0.03f) / (x * (2.43f * x + 0.59f) + 0.14f));

    /// <summary>Coverage of a line of the given width, in grid cells, at the
    /// given distance from its center, antialiased over one cell.</summary>
    private static float Coverage(float width, float distance) =>
        Mathf.Clamp01(width / 2f + 0.5f - distance);

    /// <summary>Distance to the nearest contour line whose level lies within
    /// the heights of the 3×3 neighborhood.</summary>
    private static float IsolineDistance(PreviewGrid grid, int i, int row)
    {
        // The extremes of the 3×3 neighborhood decide which levels can cross near this point, so
        // only those pay for the per-cell search; the neighborhood reads one point beyond each
        // side.
        float lowest = float.PositiveInfinity;
        float highest = float.NegativeInfinity;
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                float height = grid.Height(i + dx, row + dy);
                lowest = Mathf.Min(lowest, height);
                highest = Mathf.Max(highest, height);
            }
        }

        float distance = float.PositiveInfinity;
        foreach (float level in Isolines)
        {
            // Half-open test: a level exactly equal to the highest neighbor is skipped.
            if (level >= lowest && level < highest)
            {
                distance = Mathf.Min(distance, ContourDistance(grid, i, row, level));
            }
        }

        // Positive infinity when no level crosses, which gives zero coverage.
        return distance;
    }

    /// <summary>Distance from a grid point to the level's contour within the
    /// four cells around it.</summary>
    private static float ContourDistance(PreviewGrid grid, int i, int row, float level)
    {
        float distance = float.PositiveInfinity;
        // The four cells sharing this grid point as a corner are those with lower-left corner one
        // step left and/or down.
        for (int cellY = row - 1; cellY <= row; cellY++)
        {
            for (int cellX = i - 1; cellX <= i; cellX++)
            {
                distance = Mathf.Min(distance, CellDistance(grid, cellX, cellY, level, new Vector2(i, row)));
            }
        }

        return distance;
    }

    private static float CellDistance(PreviewGrid grid, int cx, int cy, float level, Vector2 point)
    {
        Span<Vector2> crossings = stackalloc Vector2[4];
        int count = 0;
        // Edges are walked around the cell so crossings come out in pairs; a saddle cell with four
        // crossings is joined as two segments in edge order.
        Cross(grid, cx, cy, cx + 1, cy, level, crossings, ref count);
        Cross(grid, cx + 1, cy, cx + 1, cy + 1, level, crossings, ref count);
        Cross(grid, cx + 1, cy + 1, cx, cy + 1, level, crossings, ref count);
        Cross(grid, cx, cy + 1, cx, cy, level, crossings, ref count);

        float distance = float.PositiveInfinity;
        // A lone crossing without a partner is ignored.
        for (int k = 0; k + 1 < count; k += 2)
        {
            distance = Mathf.Min(distance, SegmentDistance(point, crossings[k], crossings[k + 1]));
        }

        return distance;
    }

    private static void Cross(PreviewGrid grid, int x1, int y1, int x2, int y2, float level,
        Span<Vector2> crossings, ref int count)
    {
        float from = grid.Height(x1, y1);
        float to = grid.Height(x2, y2);
        // Same side of the level on both ends means no crossing; a height exactly at the level
        // counts as below, so from and to differ and t is finite.
        if (from > level == to > level)
        {
            return;
        }

        float t = (level - from) / (to - from);
        crossings[count++] = new Vector2(x1 + (x2 - x1) * t, y1 + (y2 - y1) * t);
    }

    private static float SegmentDistance(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 segment = b - a;
        float lengthSquared = segment.sqrMagnitude;
        // Degenerate segments, from two crossings at the same corner, measure distance to that
        // point.
        float t = lengthSquared > 0f ? Mathf.Clamp01(Vector2.Dot(point - a, segment) / lengthSquared) : 0f;
        return Vector2.Distance(point, a + segment * t);
    }
}
