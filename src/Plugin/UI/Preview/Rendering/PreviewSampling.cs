using UnityEngine;
using Worldhalla.API.World;
using Worldhalla.Plugin.Core.Extensions;

namespace Worldhalla.Plugin.UI.Preview.Rendering;

/// <summary>
/// Shared sampling of the world generator for the preview maps.
/// </summary>
public static class PreviewSampling
{
    private const float WATER_LEVEL = 30f;
    private const float DEFAULT_WORLD_RADIUS = 10500f;

    /// <summary>
    /// Height above the water level, biome and lava mask at a world position.
    /// </summary>
    public static (float height, Biome biome, float lava) Sample(WorldGenerator generator, float x, float y)
    {
        // Sampled with the generator's own biome lookup; the Heightmap value is cast straight to
        // Biome, so both enums must share their values.
        Heightmap.Biome biome = generator.GetBiome(x, y, 0.02f, false);
        float height = generator.GetBiomeHeight(biome, x, y, out Color lavaMask, false, true);
        // Only the Ash Lands mask alpha reads as lava.
        return (height - WATER_LEVEL, (Biome)biome, biome == Heightmap.Biome.AshLands ? lavaMask.a : 0f);
    }

    public static float WorldRadius(WorldGenerator generator)
    {
        // Without a state or geography the fixed default radius is used.
        IWorldGeography geography = generator.GetState()?.Geography;
        return geography == null
            ? DEFAULT_WORLD_RADIUS
            : geography.WorldSize / 2f;
    }
}
