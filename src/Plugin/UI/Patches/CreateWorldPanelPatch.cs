using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.UI.CreateWorld;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.Patches;

[HarmonyPatch(typeof(FejdStartup))]
public static class CreateWorldPanelPatch
{
    /// <summary>
    /// Includes inactive children, since the dialog sits under the panel before it is shown.
    /// </summary>
    private static WorldCreationDialog? GetDialog(FejdStartup startup)
    {
        return startup.m_createWorldPanel.GetComponentInChildren<WorldCreationDialog>(includeInactive: true);
    }

    /// <summary>
    /// Opens the world creation dialog whenever the new world panel is opened.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("OnWorldNew")]
    private static void OnWorldNew(FejdStartup __instance)
    {
        GetDialog(__instance)?.Open();
    }

    /// <summary>
    /// Captures the vanilla panel and its elements before Awake runs.
    /// First among the prefixes, so no other patch has changed them yet.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch("Awake")]
    private static void BeforeAwake(
        FejdStartup __instance,
        out (VanillaCreateWorldPanel panel, GuiElementPalette palette) __state)
    {
        // The tuple is passed through __state to the Awake postfix, the only way Harmony links a
        // prefix's data to its postfix.
        __state = (new VanillaCreateWorldPanel(__instance), new GuiElementPalette(__instance));
    }

    /// <summary>
    /// Builds the world creation dialog from what was captured before Awake.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch("Awake")]
    private static void Awake(FejdStartup __instance, (VanillaCreateWorldPanel panel, GuiElementPalette palette) __state)
    {
        WorldCreationDialogBuilder.Build(__instance, __state.panel, __state.palette);
    }

    /// <summary>
    /// Binds the selected generator and its settings to the new world, if a generator is selected.
    /// </summary>
    internal static void AssignSelectedWorldgen(FejdStartup startup)
    {
        var dialog = GetDialog(startup);

        // With no generator selected, the world keeps the game's default generator.
        if (dialog?.SelectedWorldgen is not { } registered)
        {
            return;
        }

        startup.m_world.SetGenerator(new CompatibleGeneratorBinding(
            registered,
            dialog.WorldhallaSettings,
            dialog.Settings));
    }

    /// <summary>
    /// Calls <see cref="AssignSelectedWorldgen"/> right after OnNewWorldDone assigns the new world.
    /// </summary>
    [HarmonyTranspiler]
    [HarmonyPatch("OnNewWorldDone")]
    internal static IEnumerable<CodeInstruction> TranspileNewWorldDone(IEnumerable<CodeInstruction> instructions)
    {
        // Ldarg_0 loads the FejdStartup instance as the argument to AssignSelectedWorldgen; it has
        // to come after the assignment, or m_world would still be the previous world.
        return new CodeMatcher(instructions)
            .AdvanceToAfterNewWorldAssignment()
            .InsertAndAdvance(new CodeInstruction(OpCodes.Ldarg_0))
            .InsertAndAdvance(CodeInstruction.Call(typeof(CreateWorldPanelPatch), nameof(AssignSelectedWorldgen)))
            .InstructionEnumeration();
    }
}
