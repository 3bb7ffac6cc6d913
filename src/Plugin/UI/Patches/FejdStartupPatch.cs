/*
 * Adds Harmony postfixes to the main menu. Awake swaps the world start button's click handling for
 * a wrapper. When the selected world has a legacy-format compatible generator binding, the wrapper
 * asks a yes/no question first and runs the original handlers only on yes. ShowConnectError
 * replaces the connection error text with messages taken from ZNetPatch and WorldGeneratorPatch.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.Compat;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.Core.Patches;
using Worldhalla.Plugin.Localization;

namespace Worldhalla.Plugin.UI.Patches;

[HarmonyPatch(typeof(FejdStartup))]
public static class FejdStartupPatch
{
    private const string MIGRATION_HEADER = "$wh_migration_header";

    private static bool NeedsMigrationConfirmed(FejdStartup startup)
    {
        var world = startup.m_world;
        
        // Skipped when there is no world, when one is already starting, or when the save data has
        // an error.
        return world is not null
            && !startup.m_startingWorld
            && world.m_dataError == World.SaveDataError.NoError
            && world.GetGenerator() is CompatibleGeneratorBinding binding
            && binding.LegacyFormat;
    }

    private static void ConfirmMigration(World world, Action start)
    {
        var binding = (CompatibleGeneratorBinding)world.GetGenerator()!;

        var text = Translations.Get("$wh_migration_text", world.m_name, binding.Generator.Name);

        UnifiedPopup.Push(
            new YesNoPopup(Translations.Get(MIGRATION_HEADER), text, () =>
                {
                    // The popup is popped before start runs. Choosing no only pops it.
                    UnifiedPopup.Pop(); 
                    start(); 
                }, 
                UnifiedPopup.Pop)
        );
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(FejdStartup.Awake))]
    private static void Awake(FejdStartup __instance)
    {
        // Keeps the original event with all its listeners. Because a new event replaces it, those
        // listeners run only through start.Invoke.
        var start = __instance.m_worldStart.onClick;

        __instance.m_worldStart.onClick = new Button.ButtonClickedEvent();

        __instance.m_worldStart.onClick.AddListener(() =>
        {
            if (NeedsMigrationConfirmed(__instance))
                ConfirmMigration(__instance.m_world, start.Invoke);
            else 
                start.Invoke();
        });
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(FejdStartup.ShowConnectError))]
    private static void ShowConnectError(FejdStartup __instance, ZNet.ConnectionStatus statusOverride)
    {
        // Both Take calls always run, so each stored message is used up even when it is not shown.
        var refusal = ZNetPatch.TakeRefusalMessage();
        var message = WorldGeneratorPatch.TakeFailureMessage();
        // None means there is no override, so the current status is used.
        var status = statusOverride == ZNet.ConnectionStatus.None ? ZNet.GetConnectionStatus() : statusOverride;

        if (refusal is not null && status == ZNet.ConnectionStatus.ErrorVersion)
            __instance.m_connectionFailedError.text = refusal;

        // The load failure message is checked second, so it replaces the refusal when both apply.
        if (message is not null && ZNet.m_loadError)
            __instance.m_connectionFailedError.text = message;
    }
}
