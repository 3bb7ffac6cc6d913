/*
 * Fills square size×size arrays, stored row by row as row * size + i, with per-cell heights,
 * biomes and lava, and maps cell indices to world positions from an origin and a step. Height
 * clamps its indices, and Gradient builds on Height, so the slope is defined on edge cells too.
 * Biome and Lava read the arrays directly.
 */
using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.UI.Preview;

// One grid of the preview's inputs: heights, biomes and lava per cell.
public sealed class PreviewGrid
{
    public readonly int size;
    public readonly float radius;
    public readonly Vector2 origin;
    public readonly float step;
    public readonly float[] heights;
    public readonly Biome[] biomes;
    public readonly float[] lava;

    /// <summary>
    /// Centres the grid on zero so it spans -radius to +radius on both axes: size 4 with radius 100
    /// gives origin (-100, -100) and step 50.
    /// </summary>
    public PreviewGrid(int size, float radius)
        : this(size, radius, -radius * Vector2.one, 2f * radius / size) { }

    public PreviewGrid(int size, float radius, Vector2 origin, float step)
    {
        this.size = size;
        this.radius = radius;
        this.origin = origin;
        this.step = step;

        heights = new float[size * size];
        biomes = new Biome[size * size];
        lava = new float[size * size];
    }

    /// <summary>
    /// Returns the cell centre, not its corner: with origin -100 and step 50, cell (0, 0) sits at
    /// (-75, -75).
    /// </summary>
    public Vector2 Position(int i, int row) => origin + (new Vector2(i + 0.5f, row + 0.5f) * step);

    // Height indices clamp at the edges: the gradient reaches one cell past every centre.
    public float Height(int i, int row) => heights[Mathf.Clamp(row, 0, size - 1) * size + Mathf.Clamp(i, 0, size - 1)];
    /// <summary>
    /// Unlike Height these don't clamp, so i and row must lie in 0..size-1.
    /// </summary>
    public Biome Biome(int i, int row) => biomes[row * size + i];
    public float Lava(int i, int row) => lava[row * size + i];

    /// <summary>
    /// Central difference over two cells, hence the 2 * step divisor; on an edge cell the clamped
    /// index repeats the cell itself, so the difference spans one cell but is still divided by 2 *
    /// step.
    /// </summary>
    public Vector2 Gradient(int i, int row) =>
        new Vector2(Height(i + 1, row) - Height(i - 1, row), Height(i, row + 1) - Height(i, row - 1))
            / (2f * step);
}
