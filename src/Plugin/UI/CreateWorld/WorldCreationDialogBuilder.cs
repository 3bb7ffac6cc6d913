/*
 * Rebuilds the game's create-world panel as a wider two-column dialog and wires its parts into a
 * WorldCreationDialog. The game's own name and seed fields and its done and cancel buttons are
 * moved into the new panel rather than recreated. New labels, a generator dropdown, a description
 * and settings summaries fill the left column downward, with each helper lowering a shared running
 * y. On the right, the preview tile is sized from the left column's height and the buttons sit
 * beneath it.
 */
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.UI.Util;
using Worldhalla.API.Settings;
using Worldhalla.API.World;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using GUIFramework;

namespace Worldhalla.Plugin.UI.CreateWorld {
  public static class WorldCreationDialogBuilder {

    private const string PANEL_NAME = "WorldhallaPanel";

    private const float DESCRIPTION_HEIGHT = 56f;
    private const float DESCRIPTION_ROW = DESCRIPTION_HEIGHT + Theme.ROW_GAP;

    private const float PANEL_WIDTH = 926f;
    private const float PANEL_HEIGHT = 606f;

    private const float CONTENT_TOP = 248f;
    private const float COLUMN1_X = -253f;
    private const float COLUMN1_WIDTH = 360f;
    private const float COLUMN2_RIGHT = 428f;

    private const float SUMMARY_HEIGHT = 85f;
    private const float EDIT_BUTTON_WIDTH = 80f;
    private const float ICON_BUTTON_SIZE = 35f;

    public static WorldCreationDialog Build(FejdStartup startup, VanillaCreateWorldPanel vanilla, GuiElementPalette palette) {

      Transform vanillaPanel = startup.m_createWorldPanel.transform;
      GuiInputField name = startup.m_newWorldName;
      GuiInputField seed = startup.m_newWorldSeed;
      Button done = startup.m_newWorldDone;
      Button cancel = vanilla.Cancel;

      RectTransform panel = vanilla.Frame(vanillaPanel, PANEL_NAME);
      panel.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);
      vanilla.HideOriginal();

      WorldCreationDialog dialog = panel.gameObject.AddComponent<WorldCreationDialog>();

      dialog.nameField = name;
      dialog.seedField = seed;
      dialog.doneButton = done;
      dialog.cancelButton = cancel;

      // y tracks the next row and only decreases as rows are placed, starting at 248.
      float y = CONTENT_TOP;

      PlaceLabel(palette.Label(panel, "name", vanilla.NameLabelKey).transform, ref y);
      TMP_Text nameTip = vanilla.NameTip(panel);
      if (nameTip != null) {
        // The tip shares the label's row, one label height above the lowered y, and is
        // right-aligned so it stays clear of the left-aligned label.
        Rects.Place(nameTip.transform, COLUMN1_X, y + Theme.LABEL_HEIGHT, COLUMN1_WIDTH, Theme.LABEL_HEIGHT);
        nameTip.horizontalAlignment = HorizontalAlignmentOptions.Right;
      }
      PlaceField(name.transform, panel, ICON_BUTTON_SIZE, ref y);

      PlaceLabel(palette.Label(panel, "seed", vanilla.SeedLabelKey).transform, ref y);
      seed.transform.SetParent(panel, false);
      // The seed field gives up one icon width plus one gap to the new-seed button, and is shifted
      // left by half that amount so the pair spans the column.
      float seedWidth = COLUMN1_WIDTH - ICON_BUTTON_SIZE - Theme.BUTTON_GAP;
      Rects.Place(seed.transform, COLUMN1_X - (COLUMN1_WIDTH - seedWidth) / 2f, y, seedWidth, ICON_BUTTON_SIZE);
      dialog.newSeedButton = palette.IconButton(panel, "NewSeed", null);
      // The button's center sits half a column minus half its own size right of the column center,
      // so its right edge meets the column's right edge.
      Rects.Place(dialog.newSeedButton.transform, COLUMN1_X + (COLUMN1_WIDTH - ICON_BUTTON_SIZE) / 2f, y, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);
      y -= ICON_BUTTON_SIZE + Theme.ROW_GAP;

      PlaceLabel(palette.Label(panel, "generator", "$wh_generator").transform, ref y);
      dialog.generatorDropdown = palette.Dropdown(panel, "GeneratorDropdown");
      RectTransform dropdown = (RectTransform)dialog.generatorDropdown.transform;
      PlaceField(dropdown, panel, dropdown.sizeDelta.y, ref y);

      dialog.generatorDescription = NewDescription(palette, panel, ref y);

      dialog.worldSettingsButton = NewEditableLabel(palette, panel, "worldSettings", "$wh_world_settings", ref y);
      dialog.worldSettingsSummary = NewSummary(palette, panel, "WorldSettingsSummary", ref y);

      dialog.generatorSettingsButton = NewEditableLabel(palette, panel, "generatorSettings", "$wh_generator_settings", ref y);
      dialog.generatorSettingsSummary = NewSummary(palette, panel, "GeneratorSettingsSummary", ref y);

      float contentBottom = y + Theme.ROW_GAP;
      // The tile is square, as tall as the left column's content minus room for the buttons and a
      // further 20, floored to whole units.
      int tileSize = Mathf.FloorToInt(CONTENT_TOP - contentBottom - ICON_BUTTON_SIZE - 20f);
      float tileWidth = tileSize;
      float tileRight = COLUMN2_RIGHT;
      // The right edge is pinned at 428, so the tile's center moves left as it grows.
      float tileCenterX = tileRight - tileWidth / 2f;

      // y restarts at the top for the right column, and the value the tile builder hands back is
      // where the buttons are placed.
      y = CONTENT_TOP;
      dialog.tile = PreviewTileBuilder.Build(palette, panel, tileCenterX, tileSize, ref y);

      float buttonSpacing = Theme.BUTTON_GAP;
      // Done and cancel split the tile's width around one gap, each centered half a button plus
      // half a gap either side of the tile's center.
      float buttonWidth = (tileWidth - buttonSpacing) / 2f;
      float buttonCenter = (buttonWidth + buttonSpacing) / 2f;

      done.transform.SetParent(panel, false);
      cancel.transform.SetParent(panel, false);
      Rects.Place(done.transform, tileCenterX - buttonCenter, y, buttonWidth, Theme.BUTTON_HEIGHT);
      Rects.Place(cancel.transform, tileCenterX + buttonCenter, y, buttonWidth, Theme.BUTTON_HEIGHT);

      UIGroupHandler handler = panel.GetComponent<UIGroupHandler>();
      if (handler != null) {
        handler.m_defaultElement = name.gameObject;
      }

      // The details overlay and the settings dialog are parented to the game's original panel, not
      // to the new one.
      dialog.details = DetailsOverlayBuilder.Build(palette, vanillaPanel, panel.gameObject);
      dialog.locations = dialog.details.locations;
      dialog.settingsDialog = global::Worldhalla.Plugin.UI.SettingsForm.SettingsDialogBuilder.Build(palette, vanillaPanel);

      dialog.Initialize();

      return dialog;
    }

    private static void PlaceLabel(Transform label, ref float y) {
      Rects.Place(label, COLUMN1_X, y, COLUMN1_WIDTH, Theme.LABEL_HEIGHT);
      label.GetComponent<TMP_Text>().horizontalAlignment = HorizontalAlignmentOptions.Left;
      y -= Theme.LABEL_HEIGHT;
    }

    private static Button NewEditableLabel(GuiElementPalette palette, RectTransform panel, string name, string text, ref float y) {
      float rowTop = y;

      TMP_Text label = palette.Label(panel, name, text);
      PlaceLabel(label.transform, ref y);

      Button edit = palette.Button(panel, name + "Edit", "$wh_edit", null);
      // The edit button shares the label's row at rowTop, and its center is half a button in from
      // the column's right edge.
      Rects.Place(edit.transform, COLUMN1_X + COLUMN1_WIDTH / 2f - EDIT_BUTTON_WIDTH / 2f, rowTop, EDIT_BUTTON_WIDTH, Theme.LABEL_HEIGHT);

      // The button label comes from the ButtonCreator prefab, which anchors it to the top of its box with a little inset on top.
      // Letting it fill the button gives the same visual result with none, and a one-line translation can no longer wrap onto two lines.
      TMP_Text buttonLabel = edit.GetComponentInChildren<TMP_Text>(true);
      Rects.Stretch(buttonLabel.rectTransform);
      buttonLabel.margin = Vector4.zero;
      buttonLabel.enableAutoSizing = false;
      buttonLabel.fontSize = label.fontSize;
      buttonLabel.textWrappingMode = TextWrappingModes.NoWrap;
      buttonLabel.overflowMode = TextOverflowModes.Overflow;
      buttonLabel.verticalAlignment = VerticalAlignmentOptions.Middle;
      return edit;
    }

    private static void PlaceField(Transform field, RectTransform panel, float height, ref float y) {
      field.SetParent(panel, false);
      Rects.Place(field, COLUMN1_X, y, COLUMN1_WIDTH, height);
      y -= height + Theme.ROW_GAP;
    }

    private static TMP_Text NewSummary(GuiElementPalette palette, RectTransform panel, string name, ref float y) {
      TMP_Text summary = palette.TextBox(panel, name);
      PlaceBox(panel, summary, SUMMARY_HEIGHT, ref y);
      return summary;
    }

    private static ScrollRect NewDescription(GuiElementPalette palette, RectTransform panel, ref float y) {
      ScrollRect description = palette.ScrollingTextBox(panel, "GeneratorDescription");
      TMP_Text text = description.content.GetComponent<TMP_Text>();
      // Rich text is off so that angle-bracket tags in a description show as written.
      text.richText = false;
      PlaceBox(panel, text, DESCRIPTION_HEIGHT, ref y);
      return description;
    }

    private static void PlaceBox(Transform panel, Component content, float height, ref float y) {
      Transform container = content.transform;
      // Palette text sits inside containers, so the walk climbs to the ancestor directly under the
      // panel and places that, moving the whole box.
      while (container.parent != panel) {
        container = container.parent;
      }
      Rects.Place(container, COLUMN1_X, y, COLUMN1_WIDTH, height);
      y -= height + Theme.ROW_GAP;
    }
  }
}
