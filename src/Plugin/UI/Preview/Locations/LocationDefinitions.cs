namespace Worldhalla.Plugin.UI.Preview.Locations;

using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// What Valheim would place, as the game's own components read from its asset bundles.
public sealed class LocationDefinitions {
	private const string ZONE_SYSTEM_PATH = "Assets/Systems/_ZoneSystem.prefab";

	public readonly List<ZoneSystem.ZoneLocation> locations;
	public readonly List<AltBiome> altBiomes;

	private LocationDefinitions(List<ZoneSystem.ZoneLocation> locations, List<AltBiome> altBiomes) {
		this.locations = locations;
		this.altBiomes = altBiomes;
	}

	public static LocationDefinitions Load() {
		return GameAssets.Read(ZONE_SYSTEM_PATH, prefab => Read(prefab.GetComponent<ZoneSystem>()));
	}

	private static LocationDefinitions Read(ZoneSystem zoneSystem) {
		// The main list, then every location list, then each alt biome's extra locations.
		List<ZoneSystem.ZoneLocation> locations = new List<ZoneSystem.ZoneLocation>(zoneSystem.m_locations);

		// Location lists are taken in their sort order; a list that did not load is left out.
		List<LocationList> lists = zoneSystem.m_locationLists.Select(list => list != null ? list.GetComponent<LocationList>() : null).ToList();
		if (lists.Any(list => list == null)) {
			Logger.LogWarning($"Location simulation: {lists.Count(list => list == null)} location lists did not load");
		}

		List<LocationList> sorted = lists.Where(list => list != null).ToList();
		// List.Sort is not stable, so lists with equal sort orders can come out in any order.
		sorted.Sort((a, b) => a.m_sortOrder.CompareTo(b.m_sortOrder));
		foreach (LocationList list in sorted) {
			locations.AddRange(list.m_locations);
		}

		List<AltBiome> altBiomes = new List<AltBiome>();
		foreach (AltBiomeList list in zoneSystem.m_altBiomeLists) {
			if (list == null) {
				Logger.LogWarning("Location simulation: an alt biome list did not load");
				continue;
			}

			altBiomes.AddRange(list.m_alts);
		}

		foreach (AltBiome alt in altBiomes) {
			// Copies: setting the alt biome as parent must not change the component's own definition.
			foreach (ZoneSystem.ZoneLocation location in alt.m_addLocations) {
				// ZoneLocation is a class held by the prefab's component; changing it in place
				// would change the shared definition.
				ZoneSystem.ZoneLocation copy = location.Clone();
				copy.AltBiomeParent = alt.m_name;
				locations.Add(copy);
			}
		}

		Logger.LogInfo($"Location simulation: {zoneSystem.m_locations.Count} base locations, {sorted.Count} lists, "
			+ $"{altBiomes.Count} alt biomes, {locations.Count} locations in all");

		return new LocationDefinitions(locations, altBiomes);
	}
}
