using System.Threading;

namespace Worldhalla.Plugin.UI.Preview;

/// <summary>
///     A square grid whose cells are filled in as they are asked for, stored a tile at a time.
///     Tiles are created on first write, and each cell is published through its own flag once
///     its value has been written.
/// </summary>
public sealed class TileCache<T> where T : struct
{
    private const int TILE_SIZE = 128;
    private readonly Tile[] tiles;
    private readonly int tilesPerSide;

    /// <summary>Its side in cells.</summary>
    public readonly int size;

    public TileCache(int size)
    {
        this.size = size;
        // Rounds up so a partial tile covers the remainder: a size of 300 gives 3 tiles per side.
        tilesPerSide = (size + TILE_SIZE - 1) / TILE_SIZE;
        tiles = new Tile[tilesPerSide * tilesPerSide];
    }

    public bool TryGet(int x, int y, out T value)
    {
        value = default;
        if (x < 0 || y < 0 || x >= size || y >= size) return false;

        // Volatile reads pair with the writer's publication order, so a reader that sees a tile or
        // flag also sees what was written before it.
        var tile = Volatile.Read(ref tiles[TileIndex(x, y)]);
        var at = IndexInTile(x, y);
        // A cell never set reads as absent rather than as default(T).
        if (tile == null || !Volatile.Read(ref tile.known[at])) return false;

        value = tile.values[at];
        return true;
    }

    private static int IndexInTile(int x, int y)
    {
        // Callers must pass coordinates inside the grid; Set does no bounds check.
        return y % TILE_SIZE * TILE_SIZE + x % TILE_SIZE;
    }

    public void Set(int x, int y, T value)
    {
        var t = TileIndex(x, y);
        if (Volatile.Read(ref tiles[t]) == null)
            Interlocked.CompareExchange(ref tiles[t], new Tile(), null);

        var tile = Volatile.Read(ref tiles[t]);
        var at = IndexInTile(x, y);
        tile.values[at] = value;
        // The flag is written after the value so readers that see it set never read a half-written
        // cell.
        Volatile.Write(ref tile.known[at], true);
    }

    private int TileIndex(int x, int y)
    {
        return y / TILE_SIZE * tilesPerSide + x / TILE_SIZE;
    }

    private sealed class Tile
    {
        public readonly T[] values = new T[TILE_SIZE * TILE_SIZE];

        public readonly bool[] known = new bool[TILE_SIZE * TILE_SIZE];
    }
}
