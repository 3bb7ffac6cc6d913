/*
 * Adapts a generator's world state to the terrain queries the game makes: biome, height with a
 * colour mask, and forest factor. Each wrapper takes a distinct id from a shared counter, which
 * lets a per-thread, one-entry cache of rendered points tell wrappers apart. For blending
 * generators, a point is rendered once and then reused across the per-biome height calls at that
 * position.
 */
using UnityEngine;
using Worldhalla.API.World;

namespace Worldhalla.Plugin.Core
{
  public sealed class WorldStateWrapper
  {
    private const float HEIGHT_OFFSET = 30f;
    private const float FOREST_FACTOR_MULTIPLIER = 2.15f;

    private readonly IWorldState worldState;
    private static int lastId;
    private readonly int id;

    public WorldStateWrapper(IWorldState state, bool biomeBlending)
    {
      worldState = state;
      // Interlocked keeps ids distinct even when wrappers are created on different threads, as the
      // generation task does.
      id = System.Threading.Interlocked.Increment(ref lastId);
      Geography = worldState as IWorldGeography;
      BiomeBlending = biomeBlending;
    }

    public IWorldGeography Geography { get; }

    public bool BiomeBlending { get; }

    public static WorldStateWrapper Of(RegisteredGenerator generator,  IWorldState state)
    {
      return new WorldStateWrapper(state, generator.BiomeBlending);
    }

    public Heightmap.Biome GetBiome(float wx, float wy)
    {
      return (Heightmap.Biome)worldState.GetBiome(wx, wy);
    }

    // Store thread-static cache: (id, worldPos) → PointData
    [System.ThreadStatic]
    private static (
        int id,
        Vector2 pos,
        IWorldState.PointData data) cache;

    private IWorldState.PointData RenderCached(
        float wx, float wy)
    {
      var pos = new Vector2(wx, wy);

      // The entry is reused only when both the wrapper and the exact position match, so a query
      // from another wrapper on this thread simply replaces it.
      if (
          cache.id != id ||
          cache.pos != pos
      )
      {
        cache = (
            id,
            pos,
            worldState.RenderPoint(
                wx,
                wy,
                Biome.None
            )
        );
      }

      return cache.data;
    }

    public float GetHeight(Heightmap.Biome biome, float wx, float wy, out Color mask)
    {
      // If a generator features terrain blending, we must not render per biome but once per point.
      // Otherwise we would destroy the result by only revealing a per-biome fraction of it.
      IWorldState.PointData data = BiomeBlending ? RenderCached(wx, wy) : worldState.RenderPoint(wx, wy, (Biome)biome);

      // The mask's alpha channel takes whichever of lava and fertility is larger.
      mask = new(data.dirt, data.snow, data.pave, Mathf.Max(data.lava, data.fertility));
      return HEIGHT_OFFSET + data.height;
    }

    public float GetForestFactor(Vector3 position)
    {
      // A forestation of 0 gives 2.15 and a forestation of 1 gives 0.
      return FOREST_FACTOR_MULTIPLIER * (1f - worldState.GetForestation(position.x, position.z));
    }
  }
}
