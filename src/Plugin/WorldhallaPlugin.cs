/*
 * Entry point of the plugin. Awake routes the shared Logger to the plugin's own log and stops
 * early if an outdated mod is found. Otherwise it reads three config entries, seeds the new-world
 * defaults, applies each patch class in the assembly, loads translations if the localization
 * instance already exists, and initializes river placement. Start repeats the compatibility check
 * once all plugins have loaded, undoing the patches if it now fails, and otherwise discovers
 * generators. OnDestroy purges the registry and removes this plugin's patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Worldhalla.Plugin.Compat;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Localization;
using Worldhalla.Plugin.UI.Patches;
using Worldhalla.Plugin.UI.Preview.Vanilla;

namespace Worldhalla.Plugin
{
    [BepInPlugin(GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    [BepInIncompatibility(ModCompat.GUID_BETTER_CONTINENTS)]
    public class WorldhallaPlugin : BaseUnityPlugin
    {
        private const string GUID = "dev.weldetia.worldhalla";

        /// <summary>
        /// Set by StandDownForOutdatedRiverheim. Once it is true, Start does nothing.
        /// </summary>
        private bool disabled;

        public void Awake()
        {
            // Installed before the compatibility check so that check's error message reaches the
            // log.
            Worldhalla.Plugin.Logger.SetLogger((level, message) =>
            {
                switch (level)
                {
                    case Worldhalla.Plugin.Logger.LogLevel.Info: base.Logger.LogInfo(message); break;
                    case Worldhalla.Plugin.Logger.LogLevel.Warning: base.Logger.LogWarning(message); break;
                    case Worldhalla.Plugin.Logger.LogLevel.Error: base.Logger.LogError(message); break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(level), level, null);
                }
            });

            // Returning here skips config, patches, translations and river setup, and leaves
            // disabled true for Start.
            if (StandDownForOutdatedRiverheim())
                return;

            var worldListPatch = Config.Bind("Compatibility",
                "WorldListPatch",
                true,
                "Shows the world generator in the world list and its tooltip. Disable to improve compatibility with mods that change the world list.");
            var defaultGenerator = Config.Bind("World creation",
                "Generator",
                "",
                "GUID of the generator new worlds are created with: preselected in the create-world dialog, and used by a dedicated server creating its world without any '-wh' options. Empty for vanilla.");
            var defaultSettings = Config.Bind("World creation",
                "Settings",
                "",
                "Settings for that generator, in its '-wh settings' format: the create-world dialog starts from them, and a dedicated server without any '-wh' options creates its world with them. Empty for the generator's defaults.");

            // The values are read once here, so later config edits are not passed on by this
            // method.
            NewWorldDefaults.Set(defaultGenerator.Value, defaultSettings.Value);

            var harmony = new Harmony(GUID);
            foreach (var type in AccessTools.GetTypesFromAssembly(typeof(WorldhallaPlugin).Assembly))
            {
                // When the option is off, only WorldListPatch is skipped. Every other type in the
                // assembly goes through CreateClassProcessor.
                if (type == typeof(WorldListPatch) && !worldListPatch.Value)
                    continue;

                harmony.CreateClassProcessor(type).Patch();
            }

            // The instance is read from a private static field by reflection and may still be null
            // at this point. In that case no translations are loaded here.
            var localization = Traverse.Create<global::Localization>().Field<global::Localization>("m_instance").Value;

            if (localization is not null)
                Translations.Load(localization, localization.GetSelectedLanguage());

            VanillaRiverPlacement.Initialize();
        }

        public void Start()
        {
            if (disabled)
                return;

            // Checked again once every plugin has loaded; if it turns up now, the patches are undone.
            if (StandDownForOutdatedRiverheim())
            {
                Harmony.UnpatchID(GUID);
                return;
            }

            Registry.DiscoverGenerators();
        }

        private bool StandDownForOutdatedRiverheim()
        {
            // Null means no outdated version was found and the plugin stays active.
            var outdated = ModCompat.FindOutdatedRiverheim();
            if (outdated is null)
                return false;

            Logger.LogError($"{outdated.Metadata.Name} {outdated.Metadata.Version} ({outdated.Metadata.GUID}) is incompatible with " +
                "Worldhalla. Update it to 1.3 or newer; until then Worldhalla stays inactive.");
            disabled = true;
            return true;
        }

        public void OnDestroy()
        {
            // The registry is purged before this plugin's patches are removed by GUID.
            Registry.PurgeAll();

            Harmony.UnpatchID(GUID);
        }
    }
}
