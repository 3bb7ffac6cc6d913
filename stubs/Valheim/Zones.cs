// Stand-in for the game's zones and locations: ZoneSystem, location lists, alt biomes, biome point lists, Minimap icons, Utils, Vector2s.
using System;
using System.Collections.Generic;
using SoftReferenceableAssets;
using UnityEngine;
using Random = UnityEngine.Random;

public struct Vector2s : IEquatable<Vector2s>
{
    public short x, y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public static Vector2s operator +(Vector2s a, Vector2s b) => new(a.x + b.x, a.y + b.y);
    public static Vector2s operator -(Vector2s a, Vector2s b) => new(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2s a, Vector2s b) => a.Equals(b);
    public static bool operator !=(Vector2s a, Vector2s b) => !a.Equals(b);
    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x << 16 ^ (ushort)y;
    public override string ToString() => $"({x}, {y})";
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    [Serializable]
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_name = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized, m_centerFirst, m_unique, m_iconAlways, m_iconPlaced, m_inForest, m_surroundCheckVegetation;
        public string m_group = "", m_groupMax = "";
        public float m_minDistanceFromSimilar, m_maxDistanceFromSimilar, m_minDistance, m_maxDistance, m_minDistanceFromCenter, m_maxDistanceFromCenter;
        public float m_minAltitude = -1000f, m_maxAltitude = 1000f, m_minTerrainDelta, m_maxTerrainDelta = 2f;
        public float m_forestTresholdMin, m_forestTresholdMax = 1f, m_minimumVegetation, m_maximumVegetation = 1f;
        public float m_surroundCheckDistance = 20f, m_surroundBetterThanAverage;
        public int m_surroundCheckLayers = 2;
        public float m_exteriorRadius = 10f, m_interiorRadius;
        public string AltBiomeParent;

        public ZoneLocation Clone() => (ZoneLocation)MemberwiseClone();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public List<ZoneLocation> m_locations = new();
    public List<GameObject> m_locationLists = new();
    public List<AltBiomeList> m_altBiomeLists = new();

    public static Vector2s GetZone(Vector3 point) =>
        new((int)MathF.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize), (int)MathF.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    // The zone's centre in world units.
    public static Vector2s GetZoneCenter(Vector2s zone) => new(zone.x * (int)c_ZoneSize, zone.y * (int)c_ZoneSize);

    public static Vector2s GetRandomZone(float range)
    {
        float x = Random.Range(-range, range), z = Random.Range(-range, range);
        return GetZone(new Vector3(x, 0f, z));
    }

    // A point far enough inside the zone for a location of that radius to fit.
    public static Vector3 GetRandomPointInZone(Vector2s zone, float locationRadius)
    {
        Vector2s center = GetZoneCenter(zone);
        float half = MathF.Max(c_ZoneSize / 2f - locationRadius, 0f);
        float x = Random.Range(-half, half), z = Random.Range(-half, half);
        return new Vector3(center.x + x, 0f, center.y + z);
    }
}

public class LocationList : MonoBehaviour
{
    public int m_sortOrder;
    public List<ZoneSystem.ZoneLocation> m_locations = new();
}

[Serializable]
public class AltBiome
{
    public string m_name;
    public List<ZoneSystem.ZoneLocation> m_addLocations = new();
    public List<string> m_blockLocationNames = new();
}

[Serializable]
public class AltBiomeList
{
    public List<AltBiome> m_alts = new();
}

public struct BiomePointCoordinate
{
    public short x, y;

    public BiomePointCoordinate(short x, short y)
    {
        this.x = x;
        this.y = y;
    }
}

public class BiomeTypeInfo
{
    public readonly Heightmap.Biome m_biome;
    public List<BiomePointCoordinate> AllPoints = new(), AllPointsAboveSeaLevel = new();

    public BiomeTypeInfo(Heightmap.Biome biome) => m_biome = biome;
}

// The world's biomes sampled on a square map of c_MapSize points a side.
public class AltBiomeWorldData
{
    public const int c_MapSize = 2048;
    public const float c_PixelSize = 10.5f;

    public Dictionary<Heightmap.Biome, BiomeTypeInfo> Biomes;

    public static float MapSpaceToWorldSpace(int value) => (value - c_MapSize / 2 + 0.5f) * c_PixelSize;

    public static Vector3 MapSpaceToWorldSpace(BiomePointCoordinate point) => new(MapSpaceToWorldSpace(point.x), 0f, MapSpaceToWorldSpace(point.y));

    public BiomePointCoordinate GetRandomPointByBiomes(Heightmap.Biome biomes) => GetRandomPoint(biomes, false);

    public BiomePointCoordinate GetRandomPointByBiomesAboveSeaLevel(Heightmap.Biome biomes) => GetRandomPoint(biomes, true);

    // One draw over the points of every biome in the mask together; default when there are none.
    BiomePointCoordinate GetRandomPoint(Heightmap.Biome biomes, bool aboveSeaLevel)
    {
        int count = 0;
        foreach (var (biome, info) in Biomes)
            if ((biome & biomes) != 0)
                count += (aboveSeaLevel ? info.AllPointsAboveSeaLevel : info.AllPoints).Count;
        int index = Random.Range(0, count);
        foreach (var (biome, info) in Biomes)
        {
            var points = aboveSeaLevel ? info.AllPointsAboveSeaLevel : info.AllPoints;
            if ((biome & biomes) == 0)
                continue;
            if (index < points.Count)
                return points[index];
            index -= points.Count;
        }
        return default;
    }
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player }

    [Serializable]
    public class LocationSpriteData
    {
        public string m_name;
        public Sprite m_icon;
    }

    [Serializable]
    public struct SpriteData
    {
        public PinType m_name;
        public Sprite m_icon;
    }

    public List<LocationSpriteData> m_locationIcons = new();
    public List<SpriteData> m_icons = new();
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst }

    public static float LengthXZ(Vector3 v) => MathF.Sqrt(v.x * v.x + v.z * v.z);

    // The first descendant of that name, searched depth first.
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        foreach (Transform child in aParent)
        {
            if (child.name == aName)
                return child;
            Transform found = FindChild(child, aName, searchType);
            if (found != null)
                return found;
        }
        return null;
    }
}
