/*
 * Adds a three-character generator moniker column to the world list and extends each world's
 * tooltip with generator details. The prefix adds the column to the template element
 * m_worldListElement before UpdateWorldList runs. The postfix runs with last priority and pairs
 * m_worlds[i] with m_worldListElements[i]. For each pair it fills the moniker text, if the row has
 * the column, and rebuilds the tooltip. The moniker is empty when there is no generator binding,
 * the registry moniker cut to three characters when the guid is registered, and ??? otherwise.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Core.Extensions;
using Worldhalla.Plugin.Localization;

namespace Worldhalla.Plugin.UI.Patches;

[HarmonyPatch(typeof(FejdStartup))]
public static class WorldListPatch
{
    private const string MONIKER_ELEMENT = "worldgen";
    private const int MONIKER_LENGTH = 3;

    private const float GLYPH_WIDTH_EM = 0.75f;
    private const float MONIKER_GAP = 4f;

    private const string WORLDGEN_TOOLTIP_TOPIC = "$wh_tooltip_topic";
    private const string UNKNOWN_MONIKER = "???";

    /// <summary>
    /// Adds a moniker column, a copy of the name column, ahead of the world name,
    /// which then stops short to keep the column gap.
    /// </summary>
    private static void EnsureMonikerColumn(GameObject worldListElement)
    {
        // This guard stops repeated calls from adding a second column.
        if (worldListElement.transform.Find(MONIKER_ELEMENT) is not null) 
            return;

        var name = (RectTransform)worldListElement.transform.Find("name");
        var moniker = Object.Instantiate(name.gameObject, name.parent);
        
        moniker.name = MONIKER_ELEMENT;

        var text = moniker.GetComponent<TMP_Text>();
        text.horizontalAlignment = HorizontalAlignmentOptions.Left;
        text.text = "";

        // The width allows three glyphs at 0.75 em each. At font size 20 that is 45 units, so the
        // name's left edge moves 49 units to the right.
        var width = GLYPH_WIDTH_EM * MONIKER_LENGTH * text.fontSize;
        ((RectTransform)moniker.transform).offsetMax = new Vector2(name.offsetMin.x + width, name.offsetMax.y);
        name.offsetMin += new Vector2(width + MONIKER_GAP, 0f);
    }

    private static string GetMoniker(World world)
    {
        var moniker = world.GetGenerator() is not { } binding ? "" : Registry.FindByGuid(binding.Guid, out var entry) ? entry.Moniker : UNKNOWN_MONIKER;
        
        // Longer monikers are cut, so "ABCD" becomes "ABC".
        return moniker.Length > MONIKER_LENGTH ? moniker[..MONIKER_LENGTH] : moniker;
    }

    /// <summary>
    /// Wraps the topic in the same markup the game's own tooltip topic uses.
    /// </summary>
    private static string FormatAsTopic(UITooltip tooltip, string topic)
    {
        // If the prefab has no Topic child, the topic is returned as plain text followed by a
        // newline.
        var transform = Utils.FindChild(tooltip.m_tooltipPrefab.transform, "Topic", Utils.IterativeSearchType.DepthFirst);
        
        if (transform is null)
            return topic + "\n";

        var text = transform.GetComponent<TMP_Text>();
        var color = ColorUtility.ToHtmlStringRGBA(text.color);
        // Invariant formatting writes the font size with a '.' in any culture, such as 18.5.
        var markup = System.FormattableString.Invariant($"<size={text.fontSize}><color=#{color}>{topic}</color></size>");

        if ((text.fontStyle & FontStyles.Bold) != 0) markup = "<b>" + markup + "</b>";
        if ((text.fontStyle & FontStyles.Italic) != 0) markup = "<i>" + markup + "</i>";

        var layout = transform.parent.GetComponent<VerticalLayoutGroup>();
        var spacing = layout is not null ? layout.spacing : 0f;

        // The empty line that follows is as tall as the layout's spacing, giving the same gap
        // between topic and body.
        return System.FormattableString.Invariant($"{markup}\n<line-height={spacing}px>\n</line-height>");
    }

    /// <summary>
    /// Labels the world's tooltip with its generator and identity, ahead of the stock
    /// tooltip text.
    /// </summary>
    private static void PrependWorldgenTooltip(FejdStartup startup, GameObject worldListElement, World world)
    {
        var tooltip = worldListElement.GetComponentInChildren<UITooltip>();
        
        if (tooltip is null) 
            return;

        var generator = world.GetGenerator();

        if (generator is null)
            return;

        var text = Registry.FindByGuid(generator.Guid, out var entry)
            ? Translations.Get("$wh_tooltip_name", entry.Name)
            : Translations.Get("$wh_tooltip_unknown");

        text += "\n" + Translations.Get("$wh_tooltip_guid", generator.Guid);

        // Only one of these reasons can match, since a binding has a single Reason.
        if (generator is IncompatibleGeneratorBinding { Reason: Incompatibility.WorldhallaSettingsUnreadable })
            text += "\n" + Translations.Get("$wh_tooltip_worldhalla_settings_unreadable");

        if (generator is IncompatibleGeneratorBinding { Reason: Incompatibility.GeneratorSettingsUnreadable })
            text += "\n" + Translations.Get("$wh_tooltip_generator_settings_unreadable");

        if (generator is CompatibleGeneratorBinding { GeneratorSettings: { } settings })
            text += "\n" + settings.Summary().TrimEnd();

        // The tooltip's topic slot will hold the worldgen topic. So the stock text is appended
        // after a blank line, with its own topic turned into inline markup.
        if (tooltip.m_text != "")
        {
            var topic = tooltip.m_topic != "" ? FormatAsTopic(tooltip, tooltip.m_topic) : "";

            text += "\n\n" + topic + tooltip.m_text;
        }

        // When the source info panel is showing, the secondary anchor is used.
        var anchor = startup.m_worldSourceInfoPanel.activeSelf
            ? startup.m_tooltipSecondaryAnchor
            : startup.m_tooltipAnchor;

        tooltip.Set(Translations.Get(WORLDGEN_TOOLTIP_TOPIC), text, anchor, new Vector2());
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(FejdStartup.UpdateWorldList))]
    private static void UpdateWorldListPrefix(FejdStartup __instance)
    {
        EnsureMonikerColumn(__instance.m_worldListElement);
    }

    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    [HarmonyPatch(nameof(FejdStartup.UpdateWorldList))]
    private static void UpdateWorldListPostfix(FejdStartup __instance)
    {
        for (var i = 0; i < __instance.m_worlds.Count; i++)
        {
            var element = __instance.m_worldListElements[i];
            var world = __instance.m_worlds[i];

            // Rows without the column are left as they are.
            if (element.transform.Find(MONIKER_ELEMENT) is { } found)
                found.GetComponent<TMP_Text>().text = GetMoniker(world);

            PrependWorldgenTooltip(__instance, element, world);
        }
    }
}
