using System;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;

namespace Worldhalla.Plugin.Compat
{
    /// Helpers that only read which other mods are installed, so none of them
    /// becomes a hard dependency.
    public static class ModCompat
    {
        public const string GUID_BETTER_CONTINENTS = "BetterContinents";
        public const string GUID_EWS = "expand_world_size";
        public const string GUID_EWD = "expand_world_data";
        public const string GUID_LPA = "example.locationplacementaccelerator";

        /// <summary>
        /// Riverheim releases older than this are reported as outdated by FindOutdatedRiverheim.
        /// </summary>
        private static readonly Version RiverheimMinimum = new Version(1, 3, 0);

        /// <summary>
        /// The stable GUID is checked before the beta, so when both are installed and outdated, the
        /// stable one is reported.
        /// </summary>
        private static readonly string[] RiverheimGuids =
            { RiverheimMigration.GUID_RELEASE_STABLE, RiverheimMigration.GUID_BETA };

        /// The installed Riverheim if it is older than the minimum version this
        /// plugin reads; otherwise null.
        public static BepInEx.PluginInfo FindOutdatedRiverheim() => RiverheimGuids
            .Select(guid => Chainloader.PluginInfos.TryGetValue(guid, out var info) ? info : null)
            .FirstOrDefault(info => info != null && info.Metadata.Version < RiverheimMinimum);
    }
}
