namespace Worldhalla.Plugin.UI.Preview.Locations;

using System.Collections.Generic;

// The caption of each boss arena on the map, by the arena's prefab name.
// A new arena without a caption: add a line.
public static class BossLocations {
	/// <summary>
	/// The keys must match the prefab names exactly; an arena missing from this table gets no
	/// caption.
	/// </summary>
	public static readonly Dictionary<string, string> Captions = new Dictionary<string, string> {
		["Eikthyrnir"]                    = "$enemy_eikthyr",
		["GDKing"]                        = "$enemy_gdking",
		["Bonemass"]                      = "$enemy_bonemass",
		["Dragonqueen"]                   = "$enemy_dragon",
		["GoblinKing"]                    = "$enemy_goblinking",
		["Mistlands_DvergrBossEntrance1"] = "$enemy_seekerqueen",
		["FaderLocation"]                 = "$enemy_fader",
		["DN_Bossroom"]                   = "$enemy_frozenking",
	};
}
