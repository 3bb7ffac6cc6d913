using UnityEngine;

namespace Worldhalla.Plugin.UI.Preview;

/// A rectangle of world coordinates, always SIZE pixels wide, in the renderer's coordinate convention:
/// the whole preview is at cellsPerPixel 4, each step up doubles the cells a pixel covers.
public readonly struct PreviewView : System.IEquatable<PreviewView>
{
    /// <summary>
    /// SIZE is the output's width in pixels and CELLS the world span it covers, so Whole is 1024
    /// pixels over 4096 cells at four cells a pixel.
    /// </summary>
    public const int SIZE = 1024;
    public const int MAX_ZOOM = 4;
    public const int CELLS = SIZE * MAX_ZOOM;
    public static readonly PreviewView Whole = new(Vector2Int.zero, MAX_ZOOM);

    public readonly Vector2Int origin;
    public readonly int cellsPerPixel;

    private PreviewView(Vector2Int origin, int cellsPerPixel)
    {
        this.origin = origin;
        this.cellsPerPixel = cellsPerPixel;
    }

    public bool IsWhole => cellsPerPixel == MAX_ZOOM;

    /// <summary>
    /// Dragging moves the picture with the cursor, so the origin moves opposite to the pixels,
    /// scaled by the current cells per pixel.
    /// </summary>
    public PreviewView Panned(Vector2 pixels) => new PreviewView(origin - Vector2Int.RoundToInt(pixels) * cellsPerPixel, cellsPerPixel).Fitted();

    /// Zoom keeping the cells under the point still under it, because the thing you zoom towards
    /// should stay under the cursor.
    public PreviewView Zoomed(Vector2 aroundPixels, bool zoomIn)
    {
        // Zoom steps are powers of two clamped to 1..MAX_ZOOM, so zooming past either end keeps
        // the level and only refits the origin.
        int next = zoomIn ? Mathf.Max(1, cellsPerPixel / 2) : Mathf.Min(MAX_ZOOM, cellsPerPixel * 2);
        // Worked example: at 4 cells per pixel, origin 0, cursor at pixel 100, zooming in to 2
        // gives anchor 0 + 400 - 200 = 200, and cell 400 stays under pixel 100.
        Vector2 anchor = (Vector2)origin + aroundPixels * cellsPerPixel - aroundPixels * next;
        return new PreviewView(Vector2Int.RoundToInt(anchor), next).Fitted();
    }

    /// Where this view's existing pixels land inside `shown`, as a fraction of it,
    /// so the settled picture can sit under the pan and zoom instead of snapping while it regenerates.
    public Rect PlacementIn(PreviewView shown)
    {
        // The shown view's width in cells, which turns cell offsets into fractions of it.
        float scale = SIZE * shown.cellsPerPixel;
        return new Rect((Vector2)(origin - shown.origin) / scale, Vector2.one * cellsPerPixel / shown.cellsPerPixel);
    }

    /// <summary>
    /// Maps a world position in [-radius, radius] onto CELLS, then into this view as 0..1 across
    /// its width.
    /// </summary>
    public Vector2 Normalized(Vector2 position, float radius)
        => ((position + radius * Vector2.one) * (CELLS / (2f * radius)) - (Vector2)origin) / (SIZE * cellsPerPixel);

    private PreviewView Fitted()
    {
        // Keeps the view inside the whole map: at 1 cell per pixel the origin may go up to 4096 -
        // 1024 = 3072.
        int limit = CELLS - SIZE * cellsPerPixel;
        return new PreviewView(new Vector2Int(Fit(origin.x, limit), Fit(origin.y, limit)), cellsPerPixel);
    }

    /// The next generation's pixels stand in for this one while they're still coming in, which only works
    /// if their corners line up where this one's were. That's the origin landing on this one's grid.
    private int Fit(int coordinate, int limit) => Mathf.Clamp(Mathf.RoundToInt((float)coordinate / cellsPerPixel) * cellsPerPixel, 0, limit);

    public bool Equals(PreviewView other) => origin == other.origin && cellsPerPixel == other.cellsPerPixel;
    public override bool Equals(object obj) => obj is PreviewView other && Equals(other);
    /// <summary>
    /// Multiplying by 31 mixes the level in so views at the same origin but different zoom rarely
    /// share a hash.
    /// </summary>
    public override int GetHashCode() => origin.GetHashCode() * 31 + cellsPerPixel;
}
