namespace Worldhalla.Plugin.UI.Preview.Rendering;

using System.Threading;

// Caches the product of a per-pixel function, which the map samples more than once per pixel.
//
// Each tile is only ever handled by one thread, so its value is published to the threads drawing
// its neighbours: those read many values through one tile while a single pixel crossing a border
// can be handled by a second one. The value is always written before the flag announcing it, so a
// thread that sees the flag sees the value too: a race at worst computes a value twice.
public sealed class TileCache<T> where T : struct {
	/// <summary>
	/// Tiles are 128 by 128 pixels, allocated only when first written, so a map of 2048 has 16
	/// tiles per side and unused regions cost nothing.
	/// </summary>
	private const int TILE_SIZE = 128;

	private readonly Tile[] tiles;
	private readonly int tilesPerSide;
	public readonly int size;

	public TileCache(int size) {
		this.size = size;
		// Rounds up so a size that is not a multiple of the tile still gets a partial tile at the
		// edge: 300 gives 3 tiles per side.
		tilesPerSide = (size + TILE_SIZE - 1) / TILE_SIZE;
		tiles = new Tile[tilesPerSide * tilesPerSide];
	}

	public bool TryGet(int x, int y, out T value) {
		value = default;
		if (x < 0 || y < 0 || x >= size || y >= size) {
			return false;
		}

		// A tile that has never been written reads as null, which means nothing is cached there
		// yet.
		Tile tile = Volatile.Read(ref tiles[TileIndex(x, y)]);
		int i = IndexInTile(x, y);
		// The flag is read with acquire semantics before the value, so a true flag guarantees the
		// value written before it is visible.
		if (tile is null || !Volatile.Read(ref tile.known[i])) {
			return false;
		}

		value = tile.values[i];
		return true;
	}

	/// <summary>
	/// The coordinates are not checked here: callers must stay within 0 to size minus 1.
	/// </summary>
	public void Set(int x, int y, T value) {
		int tileIndex = TileIndex(x, y);
		if (Volatile.Read(ref tiles[tileIndex]) is null) {
			// Two threads may both see no tile; only the first exchange wins, and both then use
			// the tile that was stored.
			Interlocked.CompareExchange(ref tiles[tileIndex], new Tile(), null);
		}

		Tile tile = Volatile.Read(ref tiles[tileIndex]);
		int i = IndexInTile(x, y);
		tile.values[i] = value;
		// The flag is written after the value, so no reader can see the flag without the value.
		Volatile.Write(ref tile.known[i], true);
	}

	private int TileIndex(int x, int y) {
		return y / TILE_SIZE * tilesPerSide + x / TILE_SIZE;
	}

	private static int IndexInTile(int x, int y) {
		return y % TILE_SIZE * TILE_SIZE + x % TILE_SIZE;
	}

	private sealed class Tile {
		public readonly T[] values = new T[TILE_SIZE * TILE_SIZE];
		public readonly bool[] known = new bool[TILE_SIZE * TILE_SIZE];
	}
}
