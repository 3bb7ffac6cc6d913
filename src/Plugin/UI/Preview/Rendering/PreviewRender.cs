using System;
using System.Threading.Tasks;
using UnityEngine;
using Worldhalla.API.World;
using Worldhalla.Plugin.UI.Preview.Styles;

namespace Worldhalla.Plugin.UI.Preview.Rendering;

/// <summary>
/// Renders the whole world disk into a square print in the background, each
/// output pixel averaged over supersampling² samples and the disk edge
/// antialiased. Rows are painted from the top down.
/// </summary>
public sealed class PreviewRender
{
    private volatile int paintedRows;
    public int PaintedRows => paintedRows;

    public Exception Error { get; private set; }

    public readonly int size;
    public readonly Color32[] pixels;

    private readonly System.Threading.CancellationTokenSource cancellation = new();

    /// <summary>
    /// Also true for size 0, before any row is painted.
    /// </summary>
    public bool IsComplete => paintedRows == size;

    private PreviewRender(int size)
    {
        this.size = size;
        pixels = new Color32[size * size];
    }

    public static PreviewRender Start(WorldGenerator generator, float radius, int size, int supersampling, IPreviewStyle style)
    {
        PreviewRender render = new PreviewRender(size);
        System.Threading.CancellationToken token = render.cancellation.Token;
        Task.Run(() => render.Render(generator, radius, supersampling, style, token), token);
        return render;
    }

    public void Cancel() => cancellation.Cancel();

    private void Render(WorldGenerator generator, float radius, int supersampling, IPreviewStyle style,
        System.Threading.CancellationToken token)
    {
        try
        {
            // One sample per supersampled point, covering the square around the world disk.
            PreviewGrid grid = new PreviewGrid(size * supersampling, radius);
            // Block rows from the top down, a paint pass behind the sampling.
            for (int blockRow = size - 1; blockRow >= 0; blockRow -= 1)
            {
                for (int miniRow = supersampling - 1; miniRow >= 0; miniRow -= 1)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    SampleRow(generator, blockRow * supersampling + miniRow, radius, supersampling, grid);
                }

                // Painting reads neighboring samples, so block row n + 1 is
                // painted once block row n below it is sampled.
                if (blockRow < size - 1)
                {
                    PaintRow(blockRow + 1, radius, supersampling, grid, style);
                }
            }

            // The lowest block row has no row below it, so it is painted once all sampling has
            // ended.
            PaintRow(0, radius, supersampling, grid, style);
        }
        catch (Exception exception)
        {
            Error = exception;
        }
    }

    private void SampleRow(WorldGenerator generator, int row, float radius, int supersampling, PreviewGrid grid)
    {
        float step = grid.step;
        float y = -radius + (row + 0.5f) * step;
        // Points farther than two output pixels beyond the radius are never
        // painted, so they are not sampled.
        float sampledRadius = radius + 2 * supersampling * step;
        Parallel.For(0, grid.size, i =>
        {
            float x = -radius + (i + 0.5f) * step;
            if (x * x + y * y > sampledRadius * sampledRadius)
            {
                return;
            }

            (float height, Biome biome, float lava) = PreviewSampling.Sample(generator, x, y);
            grid.heights[row * grid.size + i] = height;
            grid.biomes[row * grid.size + i] = biome;
            grid.lava[row * grid.size + i] = lava;
        });
    }

    /// <summary>
    /// Averages the supersampled colors of one output row into its pixels,
    /// with the alpha fading out over the disk edge.
    /// </summary>
    private void PaintRow(int row, float radius, int supersampling, PreviewGrid grid, IPreviewStyle style)
    {
        float half = 0.5f * size;
        // The radius measured in output pixels.
        float radiusPixels = radius / (grid.step * supersampling);
        for (int blockI = 0; blockI < size; blockI += 1)
        {
            float offsetX = blockI + 0.5f - half;
            float offsetY = row + 0.5f - half;
            // Fill is 1 half a pixel inside the edge and 0 half a pixel outside, linear between.
            float fill = Mathf.Clamp01(radiusPixels - Mathf.Sqrt(offsetX * offsetX + offsetY * offsetY) + 0.5f);
            if (fill <= 0f)
            {
                // Pixels outside the disk stay fully transparent.
                pixels[row * size + blockI] = default;
            }
            else
            {
                Color block = Color.clear;
                for (int dy = 0; dy < supersampling; dy += 1)
                {
                    for (int dx = 0; dx < supersampling; dx += 1)
                    {
                        block += style.Paint(grid, blockI * supersampling + dx, row * supersampling + dy);
                    }
                }

                // The average keeps the styles' own alpha of 1 until the disk fill replaces it.
                block /= supersampling * supersampling;
                block.a = fill;
                pixels[row * size + blockI] = block;
            }
        }

        paintedRows += 1;
    }
}
