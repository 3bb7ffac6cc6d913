using System.Collections.Generic;
using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.UI.Preview.Rendering;

/// <summary>
/// The preview's long-lived memory: every sample taken on a square lattice of
/// cells over the world, plus a pixel cache for 1, 2 and 4 cells per pixel.
/// Cell (0,0) is the lower left corner.
/// </summary>
public sealed class PreviewCache
{
    private const float OUTSIDE_MARGIN_CELLS = 2f;

    private readonly TileCache<(float height, Biome biome, float lava)> samples;
    private readonly Dictionary<int, TileCache<Color32>> pixels = new Dictionary<int, TileCache<Color32>>();
    private volatile bool empty = true;

    public readonly int cells;
    public readonly float step;
    public readonly float radius;

    public PreviewCache(float radius, int cells)
    {
        this.radius = radius;
        this.cells = cells;
        // Each cell covers 2·radius/cells world units; cells should be divisible by 4 for the 2
        // and 4 pixel caches.
        step = 2f * radius / cells;
        samples = new TileCache<(float height, Biome biome, float lava)>(cells);
        for (int cellsPerPixel = 1; cellsPerPixel <= PreviewView.MAX_ZOOM; cellsPerPixel *= 2)
        {
            pixels[cellsPerPixel] = new TileCache<Color32>(cells / cellsPerPixel);
        }
    }

    public bool IsEmpty => empty;

    /// <summary>
    /// Cell centers: cell (0,0) sits half a step inside the lower-left corner at (-radius,
    /// -radius).
    /// </summary>
    public Vector2 Position(Vector2Int cell) =>
        new Vector2(-radius + (cell.x + 0.5f) * step, -radius + (cell.y + 0.5f) * step);

    /// <summary>
    /// A grid of the given size whose points lie every spacing cells from
    /// originCell.
    /// </summary>
    public PreviewGrid NewGrid(int size, Vector2Int originCell, int spacing)
    {
        // The grid origin is the lower-left corner of the first grid cell, half a spacing before
        // its center.
        Vector2 origin = Position(originCell) - 0.5f * spacing * step * Vector2.one;
        return new PreviewGrid(size, radius, origin, spacing * step);
    }

    /// <summary>
    /// Cells off the map count as sampled, with zero height and no biome.
    /// </summary>
    public bool TryGetSample(Vector2Int cell, out float height, out Biome biome, out float lava)
    {
        // Off-map points answer at once so edge footprints never wait on the generator.
        if (IsOutside(cell))
        {
            height = 0;
            biome = Biome.None;
            lava = 0;
            return true;
        }

        if (!samples.TryGet(cell.x, cell.y, out (float height, Biome biome, float lava) sample))
        {
            height = 0;
            biome = Biome.None;
            lava = 0;
            return false;
        }

        (height, biome, lava) = sample;
        return true;
    }

    public void SetSample(Vector2Int cell, float height, Biome biome, float lava)
    {
        samples.Set(cell.x, cell.y, (height, biome, lava));
        // empty only ever goes from true to false.
        empty = false;
    }

    public TileCache<Color32> Pixels(int cellsPerPixel) => pixels[cellsPerPixel];

    private bool IsOutside(Vector2Int cell)
    {
        if (cell.x < 0 || cell.y < 0 || cell.x >= cells || cell.y >= cells)
        {
            return true;
        }

        // A margin of two cells beyond the radius keeps real samples under the antialiased edge.
        return Position(cell).magnitude > radius + OUTSIDE_MARGIN_CELLS * step;
    }
}
