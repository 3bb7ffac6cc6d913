/*
 * Converts a world saved by the stable Riverheim release into a WorldPayload. ReadStableRelease
 * reads a fixed two-entry settings list, checking each key name, then writes the same preset and
 * preset version into a fresh package. The payload carries the beta GUID and default Worldhalla
 * settings; any mismatch in count or key order throws.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Worldhalla.Plugin.Core;

namespace Worldhalla.Plugin.Compat
{
    /// Rewrites a world written by an older Riverheim release into the current
    /// payload.
    public static class RiverheimMigration
    {
        /// The GUID of the stable Riverheim release.
        public const string GUID_RELEASE_STABLE = "dev.example.riverheim.stable";
        /// The GUID of the Riverheim beta.
        public const string GUID_BETA = "dev.example.riverheim";

        /// <summary>
        /// Stable-release worlds are re-tagged with the beta GUID in the returned payload.
        /// </summary>
        private const string GUID_RELEASE_STABLE_TO = GUID_BETA;

        public const byte FORMAT_VERSION = 0xFF;

        private const int SETTING_COUNT = 2;
        private const string SETTING_PRESET = "preset";
        private const string SETTING_PRESET_VERSION = "preset.version";

        /// Reads a world written by the stable release.
        public static WorldPayload ReadStableRelease(ZPackage package)
        {
            // The layout must match exactly: count 2, then "preset" with a string, then
            // "preset.version" with an int; reads are sequential, so order matters.
            int numSettings = package.ReadNumItems();
            if (numSettings != SETTING_COUNT)
                throw new Exception($"legacy world holds {numSettings} settings, expected {SETTING_COUNT}");

            string first = package.ReadString();
            if (first != SETTING_PRESET)
                throw new Exception($"legacy world holds setting '{first}' where '{SETTING_PRESET}' was expected");
            string preset = package.ReadString();

            string second = package.ReadString();
            if (second != SETTING_PRESET_VERSION)
                throw new Exception($"legacy world holds setting '{second}' where '{SETTING_PRESET_VERSION}' was expected");
            int presetVersion = package.ReadInt();

            // The new package repeats the same fields in the same order, so the output settings
            // mirror the input layout.
            var settings = new ZPackage();
            settings.WriteNumItems(SETTING_COUNT);
            settings.Write(SETTING_PRESET);
            settings.Write(preset);
            settings.Write(SETTING_PRESET_VERSION);
            settings.Write(presetVersion);

            return new WorldPayload(GUID_RELEASE_STABLE_TO, WorldhallaSettings.Default.Save(), settings.GetArray());
        }
    }
}
