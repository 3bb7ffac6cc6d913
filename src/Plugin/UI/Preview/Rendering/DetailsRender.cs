using System;
using System.Threading.Tasks;
using UnityEngine;
using Worldhalla.API.World;
using Worldhalla.Plugin.UI.Preview.Styles;

namespace Worldhalla.Plugin.UI.Preview.Rendering;

/// <summary>
/// Progressive render of a view into a 1024² print. Pixels already in the
/// pixel cache are copied first; then passes paint blocks from the coarsest
/// block size down to single pixels, each pass only where a coarser ink is
/// still showing. Final pixels go back into the pixel cache.
/// </summary>
public sealed class DetailsRender
{
    /// <summary>
    /// Lower means finer; a pass with block size b repaints only pixels holding a value above b, so
    /// 1 marks final pixels.
    /// </summary>
    private readonly byte[] blocks; // The block size each painted pixel holds; 255 unpainted.
    /// <summary>
    /// Bumped after every copied or painted row so the reader can tell new pixels appeared.
    /// </summary>
    private volatile int revision;
    private volatile bool ready; // Set once sampling has begun or the render has ended.
    private volatile bool complete;

    public int Revision => revision;
    public bool IsReady => ready;

    public Exception Error { get; private set; }

    public readonly PreviewView view;
    public readonly Color32[] pixels = new Color32[PreviewView.SIZE * PreviewView.SIZE];

    private readonly System.Threading.CancellationTokenSource cancellation = new();
    private readonly WorldGenerator generator;
    private readonly PreviewCache cache;
    private readonly IPreviewStyle style;
    private readonly int coarsestBlock;

    public bool IsComplete => complete;
    private const byte UNPAINTED = byte.MaxValue;

    public const int COARSEST_BLOCK = 16;

    /// <summary>
    /// blocks starts all UNPAINTED so the first pass sees every block as stale.
    /// </summary>
    private DetailsRender(WorldGenerator generator, PreviewCache cache, PreviewView view, int coarsestBlock, IPreviewStyle style)
    {
        this.generator = generator;
        this.cache = cache;
        this.view = view;
        this.coarsestBlock = coarsestBlock;
        this.style = style;
        blocks = new byte[PreviewView.SIZE * PreviewView.SIZE];
        for (int i = 0; i < blocks.Length; i++)
        {
            blocks[i] = UNPAINTED;
        }
    }

    public static DetailsRender Start(WorldGenerator generator, PreviewCache cache, PreviewView view, int coarsestBlock, IPreviewStyle style)
    {
        DetailsRender render = new DetailsRender(generator, cache, view, coarsestBlock, style);
        System.Threading.CancellationToken token = render.cancellation.Token;
        // The token is also passed to Task.Run, so a cancel before the task starts skips Render
        // and ready is never set.
        Task.Run(() => render.Render(token), token);
        return render;
    }

    public void Cancel() => cancellation.Cancel();

    private void Render(System.Threading.CancellationToken token)
    {
        try
        {
            // With cached samples, a cache-only pass at block size 1 first fills what can be
            // painted exactly without querying the generator.
            if (!cache.IsEmpty)
            {
                CopyCachedPixels();
                revision++;
                if (!RenderPass(1, false, token))
                {
                    return;
                }
            }

            // coarsestBlock is halved down to 1; it should be a power of two dividing 1024, or the
            // 1 pass is missed or blocks do not tile.
            for (int block = coarsestBlock; block >= 1; block /= 2)
            {
                if (!RenderPass(block, true, token))
                {
                    return;
                }
            }

            // complete stays false after cancellation or an exception.
            complete = true;
        }
        catch (Exception exception)
        {
            Error = exception;
        }
        finally
        {
            // ready is set even on failure or cancellation so the waiting side is released.
            ready = true;
        }
    }

    private void CopyCachedPixels()
    {
        TileCache<Color32> cached = cache.Pixels(view.cellsPerPixel);
        // The pixel cache is indexed in pixels of this zoom, so the cell origin is divided by
        // cellsPerPixel.
        Vector2Int cachedOrigin = view.origin / view.cellsPerPixel;
        Parallel.For(0, PreviewView.SIZE, row =>
        {
            for (int i = 0; i < PreviewView.SIZE; i++)
            {
                if (cached.TryGet(cachedOrigin.x + i, cachedOrigin.y + row, out Color32 color))
                {
                    int pixel = row * PreviewView.SIZE + i;
                    pixels[pixel] = color;
                    blocks[pixel] = 1;
                }
            }
        });
    }

    // Samples and paints only the blocks that still hold a coarser ink, and
    // only the points of their 3×3 smoothing footprints. Without querying,
    // only samples already in the cache are used.
    private bool RenderPass(int block, bool query, System.Threading.CancellationToken token)
    {
        // Each pass works on a count×count grid of blocks; the sample grid adds one point on every
        // side for the 3×3 footprint.
        int count = PreviewView.SIZE / block;
        bool[] stale = FindStaleBlocks(block, count);
        // Null means every pixel is already at this block size or finer, so the pass is skipped.
        if (stale == null)
        {
            return true;
        }

        int spacing = block * view.cellsPerPixel;
        // The origin is shifted back one spacing so grid point (1,1) is block (0,0).
        Vector2Int gridOrigin = view.origin - spacing * Vector2Int.one;
        PreviewGrid grid = cache.NewGrid(count + 2, gridOrigin, spacing);
        bool[] wanted = WantedPoints(stale, count);
        bool[] known = new bool[grid.size * grid.size];
        // Rows from the top down; each block row is painted once the grid
        // row above its center row is sampled.
        for (int row = grid.size - 1; row >= 0; row -= 1)
        {
            if (token.IsCancellationRequested)
            {
                return false;
            }

            SampleRow(grid, row, gridOrigin, spacing, wanted, known, query);

            // Grid row r+1 is the center row of block row r; it can be painted once grid row r,
            // the last row of its footprint, is sampled.
            if (row < count)
            {
                PaintRow(grid, row, block, count, stale, known);
                revision++;
            }
        }

        return true;
    }

    private bool[] FindStaleBlocks(int block, int count)
    {
        bool[] stale = new bool[count * count];
        bool any = false;
        for (int pixel = 0; pixel < PreviewView.SIZE * PreviewView.SIZE; pixel++)
        {
            // Any pixel coarser than this block size marks its whole block for repainting.
            if (blocks[pixel] > block)
            {
                int row = pixel / PreviewView.SIZE, i = pixel % PreviewView.SIZE;
                stale[row / block * count + i / block] = true;
                any = true;
            }
        }

        return any ? stale : null;
    }

    private static bool[] WantedPoints(bool[] stale, int count)
    {
        int size = count + 2;
        bool[] wanted = new bool[size * size];
        for (int row = 0; row < count; row++)
        {
            for (int i = 0; i < count; i++)
            {
                if (stale[row * count + i])
                {
                    for (int dy = 0; dy < 3; dy++)
                    {
                        for (int dx = 0; dx < 3; dx++)
                        {
                            // Block (i,row) has its center at grid point (i+1,row+1), so the
                            // footprint spans grid offsets 0..2.
                            wanted[(row + dy) * size + i + dx] = true;
                        }
                    }
                }
            }
        }

        return wanted;
    }

    /// <summary>
    /// Fills the wanted points of one grid row from the sample cache, and,
    /// when querying, samples the generator for the missing ones.
    /// </summary>
    private void SampleRow(PreviewGrid grid, int row, Vector2Int gridOrigin, int spacing, bool[] wanted,
        bool[] known, bool query)
    {
        Parallel.For(0, grid.size, i =>
        {
            int point = row * grid.size + i;
            if (!wanted[point])
            {
                return;
            }

            Vector2Int cell = gridOrigin + new Vector2Int(i, row) * spacing;
            if (!cache.TryGetSample(cell, out float height, out Biome biome, out float lava))
            {
                if (!query)
                {
                    return;
                }

                // Set the moment the generator is first queried, from any parallel worker.
                ready = true; // signal to the main thread we are not waiting on the warmup anymore
                Vector2 position = cache.Position(cell);
                (height, biome, lava) = PreviewSampling.Sample(generator, position.x, position.y);
                // Each sample is stored in the long-lived cache so later views and passes reuse
                // it.
                cache.SetSample(cell, height, biome, lava);
            }

            grid.heights[point] = height;
            grid.biomes[point] = biome;
            grid.lava[point] = lava;
            known[point] = true;
        });
    }

    /// <summary>
    /// Paints the stale blocks of one block row whose 3×3 footprint is fully
    /// sampled. Pixels outside the radius are cleared; final pixels are
    /// written to the pixel cache.
    /// </summary>
    private void PaintRow(PreviewGrid grid, int blockRow, int block, int count, bool[] stale, bool[] known)
    {
        // World size of one output pixel.
        float pixelSize = view.cellsPerPixel * cache.step;
        // Shifted half a cell so pixel centers line up with the cell centers of Position.
        Vector2 origin = cache.Position(view.origin) - 0.5f * cache.step * Vector2.one;
        TileCache<Color32> cached = cache.Pixels(view.cellsPerPixel);
        Vector2Int cachedOrigin = view.origin / view.cellsPerPixel;
        Parallel.For(0, count, blockI =>
        {
            if (!stale[blockRow * count + blockI] || !IsKnownAround(known, grid.size, blockI + 1, blockRow + 1))
            {
                return;
            }

            // One color per block, taken at its center grid point and copied to every pixel of the
            // block.
            Color blockColor = style.Paint(grid, blockI + 1, blockRow + 1);
            for (int row = blockRow * block; row < (blockRow + 1) * block; row++)
            {
                for (int i = blockI * block; i < (blockI + 1) * block; i++)
                {
                    int index = row * PreviewView.SIZE + i;
                    // Pixels already at this size or finer, such as copied cache pixels, are kept.
                    if (blocks[index] <= block)
                    {
                        continue;
                    }

                    Vector2 position = origin + new Vector2(i + 0.5f, row + 0.5f) * pixelSize;
                    // Antialiased edge of the world disk, one pixel wide.
                    float fill = Mathf.Clamp01((cache.radius - position.magnitude) / pixelSize + 0.5f);
                    Color32 result = fill > 0f ? new Color(blockColor.r, blockColor.g, blockColor.b, fill) : Color.clear;
                    // Only full-resolution or fully outside pixels are final and cached; coarser
                    // ones must be refined by later passes.
                    bool final = block == 1 || fill <= 0f;
                    pixels[index] = result;
                    blocks[index] = final ? (byte)1 : (byte)block;
                    if (final)
                    {
                        cached.Set(cachedOrigin.x + i, cachedOrigin.y + row, result);
                    }
                }
            }
        });
    }

    // Whether every point of the 3×3 smoothing footprint is sampled.
    private static bool IsKnownAround(bool[] known, int gridSize, int i, int row)
    {
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                if (!known[(row + dy) * gridSize + i + dx])
                {
                    return false;
                }
            }
        }

        return true;
    }
}
