using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview.Styles;

/// <summary>
/// World reference faintly traced into the preview: a ring every 1,000 m
/// inside the radius, the two axes and the two diagonals through the center.
/// </summary>
public static class WorldGridOverlay
{
    private static readonly Color LineColor = new Color32(245, 245, 220, byte.MaxValue);
    private const float RING_SPACING = 1000f; // World range units between rings.
    private const float LINE_WIDTH_PIXELS = 1f; // Line width in grid steps.

    /// <summary>
    /// Blends the reference lines into the color with the given strength.
    /// </summary>
    public static Color Apply(PreviewGrid grid, int i, int row, Color color, float strength)
    {
        // Zero or negative strength skips the line search entirely.
        if (strength <= 0f)
        {
            return color;
        }

        float coverage = LineCoverage(
            grid.Position(i, row),
            grid.radius,
            LINE_WIDTH_PIXELS * grid.step);
        return Color.Lerp(color, LineColor, strength * coverage);
    }

    private static float LineCoverage(Vector2 position, float radius, float width)
    {
        float r = position.magnitude;
        // The nearest multiple of the spacing; rings at 0 and at or beyond the radius are skipped,
        // so the center only shows through r itself.
        float ring = Mathf.Round(r / RING_SPACING) * RING_SPACING;
        float ringDist = ring > 0f && ring < radius
            ? Mathf.Abs(r - ring)
            : float.PositiveInfinity;
        // Distances to the center point, the nearest ring, both axes and both diagonals; the
        // diagonals divide by √2 to turn |x-y| into perpendicular distance.
        float distance = Mathf.Min(
            r,
            ringDist,
            Mathf.Abs(position.x),
            Mathf.Abs(position.y),
            Mathf.Abs(position.x - position.y) / Mathf.Sqrt(2f),
            Mathf.Abs(position.x + position.y) / Mathf.Sqrt(2f));
        // Coverage falls linearly from 1 on a line to 0 one width away.
        return Mathf.Clamp01(1f - distance / width);
    }
}
