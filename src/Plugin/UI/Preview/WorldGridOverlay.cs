using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview;

/// <summary>
///     A grid drawn over a finished preview: rings every kilometre out to the world's radius, and
///     lines through the centre along the axes and the two diagonals. Lines are one map pixel wide.
/// </summary>
public static class WorldGridOverlay
{
    private const float RING_SPACING = 1000f;
    private const float LINE_WIDTH_PIXELS = 1f;

    private static readonly Color LineColor = new Color32(245, 245, 220, 255);

    /// <param name="strength">0 off, 1 fully on.</param>
    public static Color Apply(PreviewGrid grid, int i, int row, Color color, float strength)
    {
        if (strength <= 0f) return color;

        // The width is one pixel in world units, so lines stay one pixel wide at any zoom.
        var amount = LineCoverage(grid.Position(i, row), grid.radius, LINE_WIDTH_PIXELS * grid.step);
        return Color.Lerp(color, LineColor, strength * amount);
    }

    /// <summary>
    ///     How much of a pixel the nearest line covers: 1 right on it, falling to 0 at the given
    ///     width from it.
    /// </summary>
    private static float LineCoverage(Vector2 position, float radius, float width)
    {
        var radial = position.magnitude;
        // Rounds to the nearest kilometre ring; rings at the centre or at or beyond the radius are
        // excluded.
        var ring = Mathf.Round(radial / RING_SPACING) * RING_SPACING;
        var distance = ring > 0f && ring < radius
            ? Mathf.Abs(radial - ring)
            : float.PositiveInfinity;

        // The diagonals' distances divide by root two to turn the x - y or x + y offset into
        // perpendicular distance.
        var nearest = Mathf.Min(radial, distance,
            Mathf.Abs(position.x), Mathf.Abs(position.y),
            Mathf.Abs(position.x - position.y) / Mathf.Sqrt(2f),
            Mathf.Abs(position.x + position.y) / Mathf.Sqrt(2f));

        // Linear falloff: half a pixel away gives coverage 0.5.
        return Mathf.Clamp01(1f - nearest / width);
    }
}
