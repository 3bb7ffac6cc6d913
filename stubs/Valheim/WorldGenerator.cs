// Stand-in for the game's terrain generator: seeded noise terrain, biomes, rivers and streams; Heightmap's biome enums.
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Only the biome enums are kept in this stub, whereas in the game Heightmap is a MonoBehaviour
/// that builds and holds the heights and mesh of a patch of terrain.
/// </summary>
public class Heightmap
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }

    [Flags]
    public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public class WorldGenerator
{
    public class River
    {
        public Vector2 p0, p1, center;
        public float widthMin, widthMax, curveWidth, curveWavelength;
    }

    public struct RiverPoint
    {
        public Vector2 p;
        public float w;
    }

    // Replace: the rendered points take the place of the grid's; Append: they join it.
    public enum RiverAdd { Replace, Append }

    const float waterLevel = 30f, worldRadius = 10000f, riverGridSize = 64f;

    public static WorldGenerator instance { get; private set; }

    public static Vector2s[] s_biomeAreaOffsetsInt =
        { new(64, 0), new(-64, 0), new(0, 64), new(0, -64), new(64, 64), new(-64, -64), new(64, -64), new(-64, 64) };

    public World m_world;
    public float m_offset0, m_offset1, m_offset2, m_offset3, m_offset4;
    public int m_riverSeed, m_streamSeed;
    public List<River> m_rivers = new(), m_streams = new();
    public Dictionary<(int, int), List<RiverPoint>> m_riverPoints = new();

    public WorldGenerator(World world)
    {
        m_world = world;
        var state = Random.state;
        Random.InitState(world.m_seed);
        m_offset0 = Random.Range(-10000f, 10000f);
        m_offset1 = Random.Range(-10000f, 10000f);
        m_offset2 = Random.Range(-10000f, 10000f);
        m_offset3 = Random.Range(-10000f, 10000f);
        m_offset4 = Random.Range(-10000f, 10000f);
        m_riverSeed = Random.Range(0, int.MaxValue);
        m_streamSeed = Random.Range(0, int.MaxValue);
        Random.state = state;
        if (!world.m_menu)
            Pregenerate();
    }

    public static void Initialize(World world) => instance = new WorldGenerator(world);

    public int GetSeed() => m_world.m_seed;

    // Rivers and streams are placed first, each pass seeding itself; the widths are then drawn from the river seed.
    public void Pregenerate()
    {
        var state = Random.state;
        List<River> rivers = PlaceRivers();
        List<River> streams = PlaceStreams(false);
        streams.AddRange(PlaceStreams(true));
        Random.InitState(m_riverSeed + 1);
        RenderRivers(rivers, RiverAdd.Replace);
        RenderRivers(streams, RiverAdd.Append);
        m_rivers = rivers;
        m_streams = streams;
        Random.state = state;
    }

    // Rivers join pairs of points at the water's edge across land.
    public List<River> PlaceRivers()
    {
        Random.InitState(m_riverSeed);
        var rivers = new List<River>();
        var ends = new List<Vector2>();
        for (int i = 0; i < 80; i++)
        {
            if (FindStreamStartPoint(200, 22f, 29.5f, out Vector2 end, out float _, true))
                ends.Add(end);
        }
        for (int i = 0; i < ends.Count; i++)
        {
            int j = FindRandomRiverEnd(rivers, ends, ends[i], 2500f, 31f, 64f);
            if (j < 0)
                continue;
            var river = new River { p0 = ends[i], p1 = ends[j], widthMin = Random.Range(40f, 60f) };
            river.center = (river.p0 + river.p1) * 0.5f;
            river.widthMax = river.widthMin + Random.Range(10f, 40f);
            river.curveWidth = river.widthMin * 0.5f;
            river.curveWavelength = Random.Range(200f, 500f);
            rivers.Add(river);
        }
        return rivers;
    }

    // Streams run from hills down towards the water, those of the Deep North apart from the rest.
    public List<River> PlaceStreams(bool isDN)
    {
        Random.InitState(m_streamSeed + (isDN ? 1 : 0));
        var streams = new List<River>();
        for (int i = 0; i < 120; i++)
        {
            if (!FindStreamStartPoint(50, 40f, 90f, out Vector2 start, out float height, true) || IsDeepnorth(start.x, start.y) != isDN)
                continue;
            if (!FindStreamEndPoint(50, 28f, height - 5f, start, 100f, 400f, out Vector2 end, true))
                continue;
            float width = Random.Range(6f, 10f);
            streams.Add(new River { p0 = start, p1 = end, center = (start + end) * 0.5f, widthMin = width, widthMax = width + Random.Range(2f, 6f), curveWidth = width, curveWavelength = Random.Range(40f, 80f) });
        }
        return streams;
    }

    public bool FindStreamStartPoint(int iterations, float minHeight, float maxHeight, out Vector2 p, out float starth, bool riverPreGen)
    {
        for (int i = 0; i < iterations; i++)
        {
            p = new Vector2(Random.Range(-worldRadius, worldRadius), Random.Range(-worldRadius, worldRadius));
            starth = GetBiomeHeight(GetBiome(p.x, p.y), p.x, p.y, out Color _, riverPreGen);
            if (starth > minHeight && starth < maxHeight)
                return true;
        }
        p = default;
        starth = 0f;
        return false;
    }

    public bool FindStreamEndPoint(int iterations, float minHeight, float maxHeight, Vector2 start, float minLength, float maxLength, out Vector2 end, bool riverPreGen)
    {
        for (int i = 0; i < iterations; i++)
        {
            float angle = Random.Range(0f, MathF.PI * 2f), length = Random.Range(minLength, maxLength);
            end = start + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * length;
            float h = GetBiomeHeight(GetBiome(end.x, end.y), end.x, end.y, out Color _, riverPreGen);
            if (h > minHeight && h < maxHeight)
                return true;
        }
        end = default;
        return false;
    }

    // A random one of the points within reach whose straight way from p stays above heightLimit and isn't a river yet; -1 if none.
    public int FindRandomRiverEnd(List<River> rivers, List<Vector2> points, Vector2 p, float maxDistance, float heightLimit, float checkStep)
    {
        var found = new List<int>();
        for (int i = 0; i < points.Count; i++)
        {
            Vector2 q = points[i];
            float distance = Vector2.Distance(p, q);
            if (distance < checkStep * 8f || distance > maxDistance)
                continue;
            bool free = true;
            for (int r = 0; r < rivers.Count && free; r++)
                free = (rivers[r].p0 - p).sqrMagnitude + (rivers[r].p1 - q).sqrMagnitude > 1f && (rivers[r].p0 - q).sqrMagnitude + (rivers[r].p1 - p).sqrMagnitude > 1f;
            for (float t = checkStep * 2f; t < distance - checkStep * 2f && free; t += checkStep)
            {
                Vector2 s = p + (q - p) * (t / distance);
                free = GetBiomeHeight(GetBiome(s.x, s.y), s.x, s.y, out Color _, true) >= heightLimit;
            }
            if (free)
                found.Add(i);
        }
        return found.Count == 0 ? -1 : found[Random.Range(0, found.Count)];
    }

    // Walks each river from p0 to p1 along a wave, with widths drawn at random, into the river grid.
    public void RenderRivers(List<River> rivers, RiverAdd addRule)
    {
        if (addRule == RiverAdd.Replace)
            m_riverPoints = new Dictionary<(int, int), List<RiverPoint>>();
        for (int i = 0; i < rivers.Count; i++)
        {
            River river = rivers[i];
            float length = Vector2.Distance(river.p0, river.p1);
            Vector2 dir = (river.p1 - river.p0) / length, side = new Vector2(-dir.y, dir.x);
            float phase = Random.Range(0f, MathF.PI * 2f), width = Random.Range(river.widthMin, river.widthMax), target = width;
            for (float t = 0f; t <= length; t += river.widthMin * 0.25f)
            {
                if (Random.Range(0, 8) == 0)
                    target = Random.Range(river.widthMin, river.widthMax);
                width += (target - width) * 0.1f;
                float bend = MathF.Sin(t / river.curveWavelength * MathF.PI * 2f + phase) * river.curveWidth * MathF.Sin(t / length * MathF.PI);
                Vector2 c = river.p0 + dir * t + side * bend;
                for (int x = Cell(c.x - width); x <= Cell(c.x + width); x++)
                    for (int y = Cell(c.y - width); y <= Cell(c.y + width); y++)
                    {
                        if (!m_riverPoints.TryGetValue((x, y), out var cell))
                            m_riverPoints[(x, y)] = cell = new List<RiverPoint>();
                        cell.Add(new RiverPoint { p = c, w = width });
                    }
            }
        }
    }

    static int Cell(float v) => (int)MathF.Floor(v / riverGridSize);

    // 1 on a river's middle, falling to 0 at its banks.
    float GetRiverWeight(float wx, float wy)
    {
        if (!m_riverPoints.TryGetValue((Cell(wx), Cell(wy)), out var cell))
            return 0f;
        float weight = 0f;
        var at = new Vector2(wx, wy);
        foreach (RiverPoint point in cell)
            weight = MathF.Max(weight, 1f - Vector2.Distance(point.p, at) / point.w);
        return weight * weight * (3f - 2f * weight);
    }

    /// <summary>
    /// The value noise built on this hash replaces the Perlin noise that the game's generator
    /// samples, so no seed gives the game's terrain, biomes or rivers here, only ones shaped alike.
    /// </summary>
    static float Hash(int x, int y)
    {
        uint h = unchecked((uint)x * 374761393u + (uint)y * 668265263u);
        h = unchecked((h ^ (h >> 13)) * 1274126177u);
        return ((h ^ (h >> 16)) & 0xFFFFFF) / 16777216f;
    }

    // Smooth value noise in [0, 1].
    static float Noise(float x, float y)
    {
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int ix = (int)fx, iy = (int)fy;
        float u = x - fx, v = y - fy;
        u = u * u * (3f - 2f * u);
        v = v * v * (3f - 2f * v);
        float a = Hash(ix, iy) + (Hash(ix + 1, iy) - Hash(ix, iy)) * u;
        float b = Hash(ix, iy + 1) + (Hash(ix + 1, iy + 1) - Hash(ix, iy + 1)) * u;
        return a + (b - a) * v;
    }

    static float Fractal(float x, float y) => (Noise(x, y) + 0.5f * Noise(x * 2.03f + 17f, y * 2.03f) + 0.25f * Noise(x * 4.1f, y * 4.1f + 31f)) / 1.75f;

    static float Length(float x, float y) => MathF.Sqrt(x * x + y * y);

    // The land's shape: above 0.02 is land; the world sinks into the ocean past its radius.
    float GetBaseHeight(float wx, float wy)
    {
        float r = Length(wx, wy) / worldRadius;
        float h = (Fractal((wx + m_offset0) * 0.0006f, (wy + m_offset1) * 0.0006f) - 0.36f) * 1.6f;
        h += MathF.Max(0f, 0.25f - r * 2.5f) - MathF.Max(0f, r - 0.95f) * 8f;
        return h;
    }

    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);

    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float h = GetBaseHeight(wx, wy), d = Length(wx, wy);
        if (h <= oceanLevel || waterAlwaysOcean && GetHeight(wx, wy) < waterLevel)
            return Heightmap.Biome.Ocean;
        if (IsAshlands(wx, wy))
            return Heightmap.Biome.AshLands;
        if (IsDeepnorth(wx, wy))
            return Heightmap.Biome.DeepNorth;
        if (h > 0.55f && d > 1000f)
            return Heightmap.Biome.Mountain;
        float a = Noise((wx + m_offset2) * 0.001f, (wy + m_offset3) * 0.001f), b = Noise((wx + m_offset3) * 0.0012f, (wy + m_offset2) * 0.0012f);
        if (d > 2000f && d < 7000f && h < 0.12f && b > 0.5f)
            return Heightmap.Biome.Swamp;
        if (d > 6000f && a > 0.5f)
            return Heightmap.Biome.Mistlands;
        if (d > 3000f && b > 0.55f)
            return Heightmap.Biome.Plains;
        if (d > 600f && a > 0.55f || d > 3500f)
            return Heightmap.Biome.BlackForest;
        return Heightmap.Biome.Meadows;
    }

    public float GetHeight(float wx, float wy) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out _);

    public float GetHeight(float wx, float wy, out Color mask) => GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask);

    // Biome None blends the heights of the biomes around the point.
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        if (biome == Heightmap.Biome.None)
        {
            float sum = GetBiomeHeight(GetBiome(wx, wy), wx, wy, out mask, preGeneration, shoreMask);
            for (int i = 0; i < 4; i++)
                sum += GetBiomeHeight(GetBiome(wx + (i - 1) % 2 * 32f, wy + (i - 2) % 2 * 32f), wx, wy, out _, preGeneration, shoreMask);
            return sum / 5f;
        }
        float b = GetBaseHeight(wx, wy) - 0.02f;
        float detail = Noise((wx + m_offset3) * 0.01f, (wy + m_offset4) * 0.01f);
        float vegetation = biome == Heightmap.Biome.Ocean ? 0f : Noise((wx + m_offset4) * 0.02f, (wy + m_offset3) * 0.02f);
        mask = new Color(0f, biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain ? 1f : 0f, 0f, vegetation);
        float height = biome switch
        {
            Heightmap.Biome.AshLands => GetAshlandsHeight(wx, wy, out mask),
            Heightmap.Biome.Ocean => waterLevel + b * 300f,
            Heightmap.Biome.Swamp => waterLevel - 1f + b * 30f + detail * 3f,
            Heightmap.Biome.Mountain => waterLevel + b * 100f + (b - 0.38f) * 500f + detail * 20f,
            Heightmap.Biome.BlackForest => waterLevel + b * 120f + detail * 6f,
            Heightmap.Biome.Plains => waterLevel + b * 80f + detail * 2f,
            Heightmap.Biome.Mistlands => waterLevel + b * 120f + detail * 25f,
            Heightmap.Biome.DeepNorth => waterLevel + b * 100f + detail * 5f,
            _ => waterLevel + b * 100f + detail * 4f,
        };
        float river = preGeneration ? 0f : GetRiverWeight(wx, wy);
        if (river > 0f && height > waterLevel - 4f)
        {
            height -= (height - waterLevel + 4f) * river;
            mask.a *= 1f - river;
        }
        if (shoreMask && height < waterLevel + 1f)
            mask.a = 0f;
        return height;
    }

    public float GetAshlandsHeight(float wx, float wy, out Color mask, bool cheap = false)
    {
        float height = waterLevel + (GetBaseHeight(wx, wy) - 0.02f) * 120f + 6f * Noise((wx + m_offset1) * 0.01f, (wy + m_offset0) * 0.01f);
        if (!cheap)
            height += 2f * Noise(wx * 0.05f, wy * 0.05f);
        float lava = Math.Clamp((Noise((wx + m_offset2) * 0.008f, (wy + m_offset4) * 0.008f) - 0.55f) * 5f, 0f, 1f) * Math.Clamp(GetAshlandsOceanGradient(wx, wy), 0f, 1f);
        mask = new Color(0f, 0f, 0f, lava);
        return height - lava * 3f;
    }

    // Lower means denser forest.
    public static float GetForestFactor(Vector3 pos) => Fractal(pos.x * 0.004f, pos.z * 0.004f) * 2.15f;

    public static bool IsAshlands(float x, float y) => Length(x, y + 11000f) < 5500f;

    public static bool IsDeepnorth(float x, float y) => Length(x, y - 11000f) < 4500f;

    // Positive inside the Ashlands, growing by one every 500 units from its edge.
    public static float GetAshlandsOceanGradient(float x, float y) => (5500f - Length(x, y + 11000f)) / 500f;

    // 1 well inside the Deep North, fading to 0 at its edge.
    public static double DeepNorthWaveFade(float wx, float wy) => Math.Clamp((4500.0 - Length(wx, wy - 11000f)) / 1000.0, 0.0, 1.0);

    /// <summary>
    /// This stub samples ten fixed points on two rings (even steps at the full radius, odd steps at
    /// half), so it never touches Random and gives the same delta for the same center each time,
    /// whereas the game's generator picks its ten points at random inside the circle.
    /// </summary>
    public void GetTerrainDelta(Vector3 center, float radius, out float delta, out Vector3 slopeDirection)
    {
        float min = float.MaxValue, max = float.MinValue;
        Vector3 low = center, high = center;
        for (int i = 0; i < 10; i++)
        {
            float angle = i * MathF.PI * 0.2f, r = i % 2 == 0 ? radius : radius * 0.5f;
            var p = new Vector3(center.x + MathF.Sin(angle) * r, 0f, center.z + MathF.Cos(angle) * r);
            p.y = GetHeight(p.x, p.z);
            if (p.y < min) { min = p.y; low = p; }
            if (p.y > max) { max = p.y; high = p; }
        }
        delta = max - min;
        slopeDirection = delta > 0f ? (low - high).normalized : default;
    }
}
