// Stand-in for the game's soft-referenced assets (SoftReferenceableAssets) and the game's own asset bundles, kept in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SoftReferenceableAssets
{
    public readonly struct AssetID : IEquatable<AssetID>
    {
        readonly uint m_hash;

        internal AssetID(string path)
        {
            foreach (char c in path)
                m_hash = unchecked(m_hash * 31 + c);
        }

        public bool Equals(AssetID other) => m_hash == other.m_hash;
        public override bool Equals(object obj) => obj is AssetID other && Equals(other);
        public override int GetHashCode() => (int)m_hash;
        public override string ToString() => m_hash.ToString("x8");
    }

    public struct AssetLocation
    {
        public string m_bundleName, m_path;
    }

    public struct SoftReference<T> where T : Object
    {
        public AssetID m_assetID;
        readonly string m_name;

        internal SoftReference(string path)
        {
            m_assetID = new AssetID(path);
            m_name = Path.GetFileNameWithoutExtension(path);
        }

        public string Name => m_name;
    }

    public static class Shared
    {
        public static string GetBuildDirectory() => Path.Combine(Launcher.GameDir, "build");
    }

    // Reads manifests from memory; a bundle's file lies beside its manifest.
    public class AssetBundleDatabase
    {
        internal static readonly Dictionary<string, List<(string bundle, string[] dependencies, string[] assets)>> s_manifests = new();

        readonly Dictionary<AssetID, AssetLocation> m_locations = new();
        readonly Dictionary<string, string> m_bundlePaths = new();
        readonly Dictionary<string, string[]> m_dependencies = new();

        /// <summary>
        /// Manifest paths are looked up in the in-memory s_manifests table, which
        /// GameContent.Register fills, and a path that was never registered throws
        /// FileNotFoundException; the game reads each manifest from its file on disk instead.
        /// </summary>
        public AssetBundleDatabase(string[] manifestPaths)
        {
            foreach (string manifest in manifestPaths)
            {
                if (!s_manifests.TryGetValue(manifest, out var bundles))
                    throw new FileNotFoundException("No asset manifest", manifest);
                foreach (var (bundle, dependencies, assets) in bundles)
                {
                    m_bundlePaths[bundle] = Path.Combine(Path.GetDirectoryName(manifest), bundle);
                    m_dependencies[bundle] = dependencies;
                    foreach (string asset in assets)
                        m_locations[new AssetID(asset)] = new AssetLocation { m_bundleName = bundle, m_path = asset };
                }
            }
        }

        public AssetLocation GetLocation(AssetID id) => m_locations[id];

        public Dictionary<string, string> GetAllBundleNamesAndPaths() => new(m_bundlePaths);

        public IEnumerable<AssetID> GetAllAssetIDs() => m_locations.Keys;

        public IEnumerable<string> GetAllDependencies(string bundleName)
        {
            var all = new List<string>();
            AddDependencies(bundleName, all);
            return all;
        }

        void AddDependencies(string bundle, List<string> all)
        {
            foreach (string dependency in m_dependencies[bundle])
            {
                if (all.Contains(dependency))
                    continue;
                all.Add(dependency);
                AddDependencies(dependency, all);
            }
        }
    }
}

// The game's asset bundles: the zone system with its locations, and the HUD's minimap with its icons.
public static class GameContent
{
    const string ZoneSystemPath = "Assets/Systems/_ZoneSystem.prefab", LocationListPath = "Assets/Systems/LocationLists/LocationList_Hildir.prefab";
    const string MinimapPath = "Assets/UI/prefabs/IngameGui/IngameGui_HUD_Minimap.prefab", IconsBundle = "ui_icons";
    static readonly string[] LocationIcons = { "StartTemple", "Vendor_BlackForest", "Hildir_camp", "SunkenCrypt_Cursed" };

    public static void Register()
    {
        Bundle("manifest", "zonesystem", Array.Empty<string>(), new[] { ZoneSystemPath, LocationListPath }, CreateZoneSystem);
        Bundle("manifest_extended", IconsBundle, Array.Empty<string>(), LocationIcons.Append("Boss").Select(IconPath).ToArray(), CreateIcons);
        Bundle("manifest_extended", "ingamegui", new[] { IconsBundle }, new[] { MinimapPath }, CreateMinimap);
    }

    static void Bundle(string manifest, string bundle, string[] dependencies, string[] assets, Func<Dictionary<string, Object>> create)
    {
        string directory = Shared.GetBuildDirectory(), path = Path.Combine(directory, manifest);
        if (!AssetBundleDatabase.s_manifests.TryGetValue(path, out var bundles))
            AssetBundleDatabase.s_manifests[path] = bundles = new();
        bundles.RemoveAll(entry => entry.bundle == bundle);
        bundles.Add((bundle, dependencies, assets));
        AssetBundle.Register(Path.Combine(directory, bundle), bundle, create);
    }

    static string IconPath(string name) => $"Assets/UI/Icons/Map/{name}.png";

    static ZoneSystem.ZoneLocation Location(string name, Heightmap.Biome biome, int quantity, float minDistance, float maxDistance, Action<ZoneSystem.ZoneLocation> set)
    {
        var location = new ZoneSystem.ZoneLocation
        {
            m_name = name, m_prefab = new SoftReference<GameObject>($"Assets/World/Locations/{name}.prefab"), m_biome = biome,
            m_quantity = quantity, m_minDistance = minDistance, m_maxDistance = maxDistance, m_minAltitude = 1f,
        };
        set(location);
        return location;
    }

    static Dictionary<string, Object> CreateZoneSystem()
    {
        var zoneSystem = new GameObject("_ZoneSystem", typeof(ZoneSystem)).GetComponent<ZoneSystem>();
        zoneSystem.m_locations.AddRange(new[]
        {
            Location("StartTemple", Heightmap.Biome.Meadows, 1, 0f, 300f, l => { l.m_prioritized = l.m_centerFirst = l.m_unique = l.m_iconAlways = true; l.m_exteriorRadius = 20f; l.m_maxTerrainDelta = 8f; }),
            Location("Eikthyrnir", Heightmap.Biome.Meadows, 1, 300f, 1500f, l => { l.m_prioritized = l.m_unique = l.m_iconPlaced = true; l.m_exteriorRadius = 20f; l.m_maxTerrainDelta = 10f; }),
            Location("Vendor_BlackForest", Heightmap.Biome.BlackForest, 3, 1500f, 6000f, l =>
            {
                l.m_prioritized = l.m_iconPlaced = true;
                l.m_biomeArea = Heightmap.BiomeArea.Median;
                l.m_group = "vendor";
                l.m_minDistanceFromSimilar = 1000f;
                l.m_maxTerrainDelta = 4f;
            }),
            Location("Crypt2", Heightmap.Biome.BlackForest, 60, 0f, 0f, l => { l.m_inForest = true; l.m_forestTresholdMax = 1.2f; l.m_minDistanceFromSimilar = 200f; l.m_maxTerrainDelta = 6f; }),
            Location("Runestone_Meadows", Heightmap.Biome.Meadows, 30, 100f, 2500f, l => { l.m_surroundCheckVegetation = true; l.m_surroundBetterThanAverage = 0.2f; l.m_maxTerrainDelta = 4f; }),
        });

        var list = new GameObject("LocationList_Hildir", typeof(LocationList)).GetComponent<LocationList>();
        list.m_sortOrder = 1;
        list.m_locations.Add(Location("Hildir_camp", Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest, 3, 1000f, 6000f, l => { l.m_iconPlaced = true; l.m_minDistanceFromSimilar = 1500f; l.m_maxTerrainDelta = 6f; }));
        zoneSystem.m_locationLists.Add(list.gameObject);

        var cursed = new AltBiome { m_name = "CursedSwamp", m_blockLocationNames = { "Crypt2" } };
        cursed.m_addLocations.Add(Location("SunkenCrypt_Cursed", Heightmap.Biome.Swamp, 10, 2000f, 7000f, l => { l.m_iconPlaced = true; l.m_minAltitude = -1f; }));
        zoneSystem.m_altBiomeLists.Add(new AltBiomeList { m_alts = { cursed } });

        return new Dictionary<string, Object> { [ZoneSystemPath] = zoneSystem.gameObject, [LocationListPath] = list.gameObject };
    }

    // Blank placeholder art: a white disc.
    static Dictionary<string, Object> CreateIcons()
    {
        var icons = new Dictionary<string, Object>();
        foreach (string name in LocationIcons.Append("Boss"))
        {
            var pixels = new Color32[32 * 32];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32(255, 255, 255, (byte)((i % 32 - 15.5f) * (i % 32 - 15.5f) + (i / 32 - 15.5f) * (i / 32 - 15.5f) < 196f ? 255 : 0));
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = name };
            texture.SetPixels32(pixels);
            texture.Apply(false);
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            icons[IconPath(name)] = sprite;
        }
        return icons;
    }

    // Its icons come from the icon bundle, which has to be open first.
    static Dictionary<string, Object> CreateMinimap()
    {
        AssetBundle icons = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(bundle => bundle.name == IconsBundle);
        var root = new GameObject("IngameGui_HUD_Minimap");
        var minimap = new GameObject("Minimap", typeof(Minimap)).GetComponent<Minimap>();
        minimap.transform.SetParent(root.transform, false);
        foreach (string name in LocationIcons)
            minimap.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = name, m_icon = icons?.LoadAsset<Sprite>(IconPath(name)) });
        minimap.m_icons.Add(new Minimap.SpriteData { m_name = Minimap.PinType.Boss, m_icon = icons?.LoadAsset<Sprite>(IconPath("Boss")) });
        return new Dictionary<string, Object> { [MinimapPath] = root };
    }
}
