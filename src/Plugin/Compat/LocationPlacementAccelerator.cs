/*
 * Reports whether another loaded plugin, found by ModCompat.GUID_LPA, places locations as the
 * vanilla game does.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Worldhalla.Plugin.Compat;

public static class LocationPlacementAccelerator
{
    private static readonly ConfigDefinition Mode = new ConfigDefinition("1 - General", "PlacementMode");
    private const string VANILLA_MODE = "Vanilla";
    private const string DEFAULT_MODE = "Survey";

    /// <summary>
    /// True when that plugin is absent or has no instance; otherwise its PlacementMode must read
    /// Vanilla, with a missing entry counted as Survey.
    /// </summary>
    public static bool PlacesLikeVanilla =>
        !Chainloader.PluginInfos.TryGetValue(ModCompat.GUID_LPA, out var info) ||
        info.Instance == null ||
        (info.Instance.Config.ContainsKey(Mode) ? info.Instance.Config[Mode].BoxedValue.ToString() : DEFAULT_MODE) == VANILLA_MODE;
}
