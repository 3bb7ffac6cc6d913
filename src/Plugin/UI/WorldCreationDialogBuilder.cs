using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Preview;

namespace Worldhalla.Plugin.UI
{
    public static class WorldCreationDialogBuilder
    {
        private const string PANEL_NAME = "WorldhallaPanel";
        private const string DETAILS_NAME = "WorldhallaPreviewDetails";
        private const string SETTINGS_NAME = "WorldhallaSettings";

        private const float DESCRIPTION_HEIGHT = 56f;
        private const float DESCRIPTION_ROW = 66f;

        private const float PANEL_WIDTH = 926f;
        private const float PANEL_HEIGHT = 606f;
        private const float CONTENT_TOP = 248f;           // top of the panel, in frame coordinates
        private const float COLUMN1_X = -253f;
        private const float COLUMN1_WIDTH = 360f;         // the 360x35 text fields, left column
        private const float COLUMN2_RIGHT = 428f;         // right edge of the right column
        private const float LABEL_HEIGHT = 26f;
        private const float FIELD_HEIGHT = 35f;           // a text field or dropdown
        private const float SUMMARY_HEIGHT = 85f;
        private const float MAIN_BUTTON_HEIGHT = 45f;     // the action button row
        private const float ROW_GAP = 10f;
        private const float BUTTON_GAP = 8f;              // between the two action buttons
        private const float CLOSE_BUTTON_WIDTH = 136f;
        private const float LOCATIONS_BUTTON_WIDTH = 200f;
        private const float EDIT_BUTTON_WIDTH = 80f;      // the customized setting's edit button beside its value label
        private const float ICON_BUTTON_SIZE = 35f;       // the icon buttons under the preview
        private const int OVERLAY_GROUP_PRIORITY = 2;     // above the panel

        private static readonly Color DiscColor = new Color(0.05f, 0.07f, 0.08f, 0.92f);
        private static readonly Color RingColor = new Color(0.64f, 0.48f, 0.21f, 1f);
        private static readonly Color SelectionColor = new Color(0.94f, 0.7f, 0.29f, 1f);
        private static readonly Color SpinnerColor = new Color(0.94f, 0.7f, 0.29f, 1f);

        private const float SELECTION_RING_WIDTH = 9f;

        // Gamepad button hints for the dialog buttons.
        private const string GAMEPAD_BACK = "ButtonB";
        private const string GAMEPAD_CONFIRM = "ButtonX";
        private const string GAMEPAD_ACTION = "ButtonY";
        private const float DETAILS_MAP_SIZE = 1024f;          // the map panel's own size
        private const float DETAILS_PADDING = 12f;             // between the map panel and each edge of the frame
        private const float DETAILS_TITLE_HEIGHT = 30f;        // the frame's title
        private const float DETAILS_WIDTH = 1048f;             // the map panel plus a band of padding either side
        private const float DETAILS_HEIGHT = 1139f;            // padding, title, map and buttons stacked

        private const int SPINNER_SIZE = 64;
        private const float SPINNER_DISPLAY_SIZE = 32f;

        private const int PROGRESS_SIZE = 96;             // the ring texture's side
        private const float PROGRESS_DISPLAY_SIZE = 48f;
        private const float PROGRESS_FONT_SCALE = 0.6f;   // the percentage over the fill, smaller than the preview's own label
        private const float RING_WIDTH = 3f;

        private const float ERROR_FONT_SCALE = 0.8f;      // the settings dialog's error line, smaller than its main text
        private static readonly Color ProgressTrackColor = new Color(0.94f, 0.7f, 0.29f, 0.2f);
        private static readonly Color OverlayColor = new Color(0f, 0f, 0f, 0.6f);
        private static readonly Color ErrorColor = new Color(0.93f, 0.45f, 0.35f, 1f);
        public static WorldCreationDialog Build(
            FejdStartup startup,
            VanillaCreateWorldPanel vanilla,
            GuiElementPalette palette)
        {
            Transform root = startup.m_createWorldPanel.transform;
            GuiInputField nameField = startup.m_newWorldName;
            GuiInputField seedField = startup.m_newWorldSeed;
            Button doneButton = startup.m_newWorldDone;
            Button cancelButton = vanilla.Cancel;
            // The new frame is made before the original layout is hidden. The vanilla name and
            // seed fields and the done and cancel buttons are reparented into the frame below.
            RectTransform panel = vanilla.Frame(root, PANEL_NAME);
            panel.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);
            vanilla.HideOriginal();

            var dialog = panel.gameObject.AddComponent<WorldCreationDialog>();
            dialog.startup = startup;
            dialog.palette = palette;
            dialog.nameField = nameField;
            dialog.seedField = seedField;
            dialog.doneButton = doneButton;
            dialog.cancelButton = cancelButton;

            var y = CONTENT_TOP;
            PlaceLabel(palette.Label(panel, "name", vanilla.NameLabelKey).transform, ref y);
            TMP_Text nameTip = vanilla.NameTip(panel);
            if (nameTip != null)
            {
                // PlaceLabel has already moved y down a row, so y + LABEL_HEIGHT puts the tip on
                // the caption's own row, right-aligned against the left-aligned caption.
                Place(nameTip.transform, COLUMN1_X, y + LABEL_HEIGHT, COLUMN1_WIDTH, LABEL_HEIGHT);
                nameTip.horizontalAlignment = HorizontalAlignmentOptions.Right;
            }
            PlaceField(nameField.transform, panel, FIELD_HEIGHT, ref y);
            PlaceLabel(palette.Label(panel, "seed", vanilla.SeedLabelKey).transform, ref y);
            seedField.transform.SetParent(panel, false);
            // The seed field leaves room at the column's right end for the
            // new-seed button.
            const float SEED_WIDTH = 317f;
            // The seed field is shifted left by half the width it gives up, so its left edge stays
            // on the column's left edge. For example, -253 - (360 - 317) / 2 = -274.5, and -274.5
            // - 158.5 = -433, which is the same left edge as the full-width fields (-253 - 180).
            Place(seedField.transform, COLUMN1_X - (COLUMN1_WIDTH - SEED_WIDTH) / 2f, y, SEED_WIDTH, FIELD_HEIGHT);
            dialog.newSeedButton = palette.IconButton(panel, "NewSeed", null);
            // The new-seed button's center at -90.5 puts its right edge at -73, flush with the
            // column's right edge (-253 + 180). That leaves 8 between the button and the seed
            // field, which ends at -116.
            Place(dialog.newSeedButton.transform, -90.5f, y, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);
            // This steps past a 35-high row plus the usual 10 gap, the same as a field and
            // ROW_GAP.
            y -= MAIN_BUTTON_HEIGHT;

            PlaceLabel(palette.Label(panel, "generator", "$wh_generator").transform, ref y);
            dialog.generatorDropdown = palette.Dropdown(panel, "GeneratorDropdown");
            var dropdownRect = (RectTransform)dialog.generatorDropdown.transform;
            // The dropdown keeps the height the palette gave it, rather than FIELD_HEIGHT.
            PlaceField(dropdownRect, panel, dropdownRect.sizeDelta.y, ref y);

            dialog.generatorDescription = NewDescription(palette, panel, ref y);
            dialog.worldSettingsButton = NewEditableLabel(palette, panel, "worldSettings", "$wh_world_settings", ref y);
            dialog.worldSettingsSummary = NewSummary(palette, panel, "WorldSettingsSummary", ref y);
            dialog.generatorSettingsButton = NewEditableLabel(palette, panel, "generatorSettings", "$wh_generator_settings", ref y);
            dialog.generatorSettingsSummary = NewSummary(palette, panel, "GeneratorSettingsSummary", ref y);

            // The preview is square and as tall as the left column leaves room for
            // above the action buttons, so both columns end together.
            var leftBottom = y + ROW_GAP;
            // The right column's bottom must sit 55 higher than the left column's, which is room
            // for the 45-high action buttons plus one 10 gap below the preview.
            var rightBottom = leftBottom + 55f;
            // The preview's side is the height from the content top down to that point. It is
            // floored to an int because the disc and ring textures are built at that many pixels a
            // side.
            var artSize = Mathf.FloorToInt(CONTENT_TOP - rightBottom);
            var art = (float)artSize;
            // This is the preview's center x, not its left edge. It keeps the preview's right edge
            // on COLUMN2_RIGHT, and every control under the preview is centered on it.
            var artCenterX = COLUMN2_RIGHT - art / 2;
            y = CONTENT_TOP;
            BuildPreview(dialog, panel, palette, artCenterX, artSize, ref y);
            // After BuildPreview, y is the preview's bottom minus ROW_GAP, so adding the gap back
            // gives the preview's bottom edge.
            var below = y + ROW_GAP;
            dialog.hideButton = palette.IconButton(panel, "HidePreview", Icons.CrossedEye);
            // Each icon button's top is one button height above the preview's bottom, so it sits
            // inside the preview's lower corner. This one's left edge is on the preview's left
            // edge; the next one mirrors it on the right.
            Place(dialog.hideButton.transform, artCenterX - (art - ICON_BUTTON_SIZE) / 2, below + ICON_BUTTON_SIZE, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);
            dialog.detailsButton = palette.IconButton(panel, "PreviewDetails", Icons.Magnifier);
            Place(dialog.detailsButton.transform, artCenterX + (art - ICON_BUTTON_SIZE) / 2, below + ICON_BUTTON_SIZE, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);

            // The done and cancel buttons under the art, each half its width
            // less the gap between them.
            var half = (art - BUTTON_GAP) / 2;
            // Centering each button a quarter-step either side leaves exactly BUTTON_GAP between
            // them. For example, with art = 200, half = 96 and quarter = 52, so the left button
            // spans -100..-4 and the right one spans 4..100.
            var quarter = (half + BUTTON_GAP) / 2;
            doneButton.transform.SetParent(panel, false);
            cancelButton.transform.SetParent(panel, false);
            // At this point y is still the preview's bottom minus ROW_GAP, so the buttons start
            // one gap below the preview.
            Place(doneButton.transform, artCenterX - quarter, y, half, MAIN_BUTTON_HEIGHT);
            Place(cancelButton.transform, artCenterX + quarter, y, half, MAIN_BUTTON_HEIGHT);

            // The default gamepad element takes the initial controller selection.
            var panelGroup = panel.GetComponent<UIGroupHandler>();
            if (panelGroup != null)
            {
                panelGroup.m_defaultElement = nameField.gameObject;
            }

            // The details overlay and the settings dialog are children of the screen root, not the
            // panel, so they are sized against the whole screen.
            BuildDetails(dialog, root, palette);
            dialog.settingsDialog = BuildSettingsDialog(root, palette);
            // Initialize runs only after every field of the dialog, including the details overlay
            // and the settings dialog, has been assigned.
            dialog.Initialize();
            return dialog;
        }

        // The clickable square preview of the world, with its ring, selection ring,
        // spinner, progress and label.
        private static void BuildPreview(WorldCreationDialog dialog, RectTransform panel,
            GuiElementPalette palette, float x, int size, ref float y)
        {
            dialog.previewSize = size;
            dialog.discTexture = Shapes.Disc(size, DiscColor);
            // The preview image is the only raycast target in this stack, so clicks on it reach
            // the Button added below.
            RawImage image = NewRawImage(panel, "Preview", dialog.discTexture, true);
            Place(image.transform, x, y, size, size);
            y -= size + ROW_GAP;
            dialog.previewImage = image;
            Button button = image.gameObject.AddComponent<Button>();
            // Children are drawn in creation order, so the ring, selection, spinner, progress and
            // label stack in that order over the disc.
            Stretch(NewRawImage(image.transform, "Ring", Shapes.Ring(size, RING_WIDTH, RingColor)).rectTransform);

            // The selection ring is the button's target graphic, so it shows only
            // while the preview is highlighted, selected or pressed.
            RawImage selection = NewRawImage(image.transform, "Selection", Shapes.Ring(size, SELECTION_RING_WIDTH, SelectionColor));
            Stretch(selection.rectTransform);
            button.targetGraphic = selection;
            button.colors = ShownWhenSelected(button.colors);
            dialog.previewButton = button;

            RawImage spinner = NewRawImage(image.transform, "Spinner", Shapes.Arc(SPINNER_SIZE, 4f, 270f, SpinnerColor));
            spinner.rectTransform.sizeDelta = new Vector2(SPINNER_DISPLAY_SIZE, SPINNER_DISPLAY_SIZE);
            // The spinner is raised by its own size from the preview's center, above the label.
            spinner.rectTransform.anchoredPosition = new Vector2(0f, SPINNER_DISPLAY_SIZE);
            dialog.spinner = spinner.rectTransform;

            // Hidden until there is progress to show.
            BuildProgress(dialog, image.transform, palette);

            // The label inside it.
            TMP_Text label = palette.Label(image.transform, "Label", "");
            label.horizontalAlignment = HorizontalAlignmentOptions.Center;
            label.verticalAlignment = VerticalAlignmentOptions.Middle;
            // The label takes no pointer hits of its own.
            label.raycastTarget = false;
            Stretch(label.rectTransform);
            dialog.previewLabel = label;
        }

        // The progress ring over the preview: a faint track, a radial fill over it,
        // and the percentage in its middle.
        private static void BuildProgress(WorldCreationDialog dialog, Transform parent,
            GuiElementPalette palette)
        {
            var holder = new GameObject("Progress", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            var rect = (RectTransform)holder.transform;
            rect.sizeDelta = new Vector2(PROGRESS_DISPLAY_SIZE, PROGRESS_DISPLAY_SIZE);
            // Like the spinner, the progress ring sits one display size above the center.
            rect.anchoredPosition = new Vector2(0f, PROGRESS_DISPLAY_SIZE);
            holder.SetActive(false);
            dialog.progress = holder;

            Stretch(NewRawImage(rect, "Track", Shapes.Ring(PROGRESS_SIZE, RING_WIDTH * 2, ProgressTrackColor)).rectTransform);

            // The fill, on its own image: Image's fill properties are Image's
            // alone, and a sprite is what the fill methods need where a RawImage
            // has none.
            Texture2D full = Shapes.Ring(PROGRESS_SIZE, RING_WIDTH * 2, SpinnerColor);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            fill.transform.SetParent(rect, false);
            fill.sprite = Sprite.Create(full, new Rect(0f, 0f, PROGRESS_SIZE, PROGRESS_SIZE), new Vector2(0.5f, 0.5f));
            fill.type = Image.Type.Filled;
            fill.fillMethod = Image.FillMethod.Radial360;
            fill.fillOrigin = 2; // Top, the clock's twelve
            fill.fillClockwise = true;
            // The fill starts empty. Its fillAmount runs from 0 to 1 around the full circle.
            fill.fillAmount = 0f;
            fill.raycastTarget = false;
            Stretch(fill.rectTransform);
            dialog.progressFill = fill;

            // The percentage inside that ring.
            TMP_Text text = palette.Label(rect, "Percent", "");
            text.enableAutoSizing = false;
            // The font size is scaled from the palette's label size. Auto-sizing is turned off
            // first so the scaled size holds.
            text.fontSize *= PROGRESS_FONT_SCALE;
            text.horizontalAlignment = HorizontalAlignmentOptions.Center;
            text.verticalAlignment = VerticalAlignmentOptions.Middle;
            text.raycastTarget = false;
            Stretch(text.rectTransform);
            dialog.progressPercent = text;
        }

        // The full-size map view over the whole screen, a child of the screen
        // rather than of the panel: a title, the map, and Locations and Close
        // below it. Hidden until opened.
        private static void BuildDetails(WorldCreationDialog dialog, Transform root,
            GuiElementPalette palette)
        {
            var overlay = new GameObject(DETAILS_NAME, typeof(RectTransform), typeof(Image));
            overlay.transform.SetParent(root, false);
            Stretch((RectTransform)overlay.transform);
            overlay.GetComponent<Image>().color = OverlayColor;

            var framePart = new GameObject("Frame", typeof(RectTransform));
            var frame = (RectTransform)framePart.transform;
            frame.SetParent(overlay.transform, false);
            frame.sizeDelta = new Vector2(DETAILS_WIDTH, DETAILS_HEIGHT);
            palette.Background(frame);

            // The title at the top, the map under it, the buttons below the map.
            var y = DETAILS_HEIGHT / 2 - DETAILS_PADDING;
            TMP_Text title = palette.Label(frame, "topic", "$wh_preview_title");
            title.horizontalAlignment = HorizontalAlignmentOptions.Center;
            Place(title.transform, 0f, y, DETAILS_MAP_SIZE, DETAILS_TITLE_HEIGHT);
            y -= DETAILS_TITLE_HEIGHT + 8f;

            // The map, clipped to itself.
            var mapPart = new GameObject("Map", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
            mapPart.transform.SetParent(frame, false);
            // The image is clear but is still a raycast target, so the whole map area receives the
            // pointer events that DragAndScroll handles. RectMask2D clips the map's children to
            // this square.
            mapPart.GetComponent<Image>().color = Color.clear;
            Place(mapPart.transform, 0f, y, DETAILS_MAP_SIZE, DETAILS_MAP_SIZE);
            // The map's background, black until its data is here.
            RawImage whole = NewRawImage(mapPart.transform, "Whole", Texture2D.blackTexture);
            Stretch(whole.rectTransform);
            // The map's art, a disc until its data is here.
            RawImage details = NewRawImage(mapPart.transform, "View", Shapes.Disc(1024, DiscColor));
            Stretch(details.rectTransform);
            // The preview's own ring, mirrored on the map.
            RawImage ring = NewRawImage(mapPart.transform, "Ring", Shapes.Ring(1024, 6f, RingColor));
            Stretch(ring.rectTransform);
            y -= DETAILS_MAP_SIZE + 8f;

            // Close and Locations under the map, neither reachable by navigation.
            Button close = palette.Button(frame, "Close", "$wh_preview_close", GAMEPAD_BACK);
            Button locations = palette.Button(frame, "Locations", "$wh_preview_locations", GAMEPAD_ACTION);
            var noNavigation = new Navigation { mode = Navigation.Mode.None };
            // With navigation set to None, the buttons are not reached by moving between elements;
            // their gamepad hints set them apart.
            close.navigation = locations.navigation = noNavigation;

            // Priority 2 puts this overlay's group above the panel's, so it takes input while it
            // is shown.
            dialog.detailsGroup = NewOverlayGroup(overlay);
            // Locations spans -204..-4 and Close spans 4..140, which leaves an 8 gap between them.
            Place(locations.transform, -104f, y, LOCATIONS_BUTTON_WIDTH, MAIN_BUTTON_HEIGHT);
            Place(close.transform, 72f, y, CLOSE_BUTTON_WIDTH, MAIN_BUTTON_HEIGHT);

            // The note, filling the map's width to the left of Locations.
            const float noteRight = -212f;
            var noteWidth = DETAILS_MAP_SIZE / 2 + noteRight;
            TMP_Text note = palette.Label(frame, "LocationsNote", "$wh_preview_locations_lpa");
            note.horizontalAlignment = HorizontalAlignmentOptions.Right;
            note.verticalAlignment = VerticalAlignmentOptions.Middle;
            note.textWrappingMode = TextWrappingModes.Normal;
            note.enableAutoSizing = false;
            note.fontSize *= 0.75f;
            note.raycastTarget = false;
            Place(note.transform, noteRight - noteWidth / 2, y, noteWidth, MAIN_BUTTON_HEIGHT);

            dialog.detailsOverlay = overlay;
            dialog.detailsFrame = frame;
            dialog.detailsImage = details;
            dialog.detailsWholeImage = whole;
            dialog.detailsInput = mapPart.AddComponent<DragAndScroll>();
            dialog.detailsRing = ring.gameObject;
            dialog.detailsCloseButton = close;
            dialog.locationsButton = locations;
            dialog.locationsNote = note.gameObject;
            // The overlay is deactivated only after all of its parts are built and recorded on the
            // dialog.
            overlay.SetActive(false);
        }

        // The settings dialog for the world or generator settings, a child of the
        // screen like the details overlay. Its rows are cloned from the inactive
        // templates kept in the frame.
        private static SettingsDialog BuildSettingsDialog(Transform root, GuiElementPalette palette)
        {
            var overlay = new GameObject(SETTINGS_NAME, typeof(RectTransform), typeof(Image));
            overlay.transform.SetParent(root, false);
            Stretch((RectTransform)overlay.transform);
            overlay.GetComponent<Image>().color = OverlayColor;

            var framePart = new GameObject("Frame", typeof(RectTransform));
            var frame = (RectTransform)framePart.transform;
            frame.SetParent(overlay.transform, false);
            palette.Background(frame);

            var rowsPart = new GameObject("Rows", typeof(RectTransform));
            var rows = (RectTransform)rowsPart.transform;
            rows.SetParent(frame, false);
            Stretch(rows);

            TMP_Text title = palette.Label(frame, "topic", "");
            title.horizontalAlignment = HorizontalAlignmentOptions.Center;

            // Empty until there is an error to show.
            TMP_Text error = palette.Label(frame, "error", "");
            error.horizontalAlignment = HorizontalAlignmentOptions.Center;
            error.verticalAlignment = VerticalAlignmentOptions.Middle;
            error.textWrappingMode = TextWrappingModes.Normal;
            error.color = ErrorColor;
            error.enableAutoSizing = false;
            error.fontSize *= ERROR_FONT_SCALE;

            // Each a clone source only, never seen itself.
            TMP_Text labelTemplate = palette.Label(frame, "LabelTemplate", "");
            labelTemplate.horizontalAlignment = HorizontalAlignmentOptions.Left;
            // The templates are inactive so they never show. Clones of them must be activated to
            // appear.
            labelTemplate.gameObject.SetActive(false);
            TMP_Dropdown dropdownTemplate = palette.Dropdown(frame, "DropdownTemplate");
            dropdownTemplate.gameObject.SetActive(false);
            GuiInputField textFieldTemplate = palette.TextField(frame, "TextField");
            textFieldTemplate.gameObject.SetActive(false);

            var okButton = palette.Button(frame, "Ok", "$wh_settings_ok", GAMEPAD_CONFIRM);
            var cancelButton = palette.Button(frame, "Cancel", "$wh_settings_cancel", GAMEPAD_BACK);

            var dialog = overlay.AddComponent<SettingsDialog>();
            dialog.frame = frame;
            dialog.title = title;
            dialog.rows = rows;
            dialog.error = error;
            dialog.okButton = okButton;
            dialog.cancelButton = cancelButton;
            dialog.group = NewOverlayGroup(overlay);
            dialog.labelTemplate = labelTemplate;
            dialog.dropdownTemplate = dropdownTemplate;
            dialog.textFieldTemplate = textFieldTemplate;
            // As with the main dialog, Initialize runs after every field is set.
            dialog.Initialize();
            return dialog;
        }

        // A caption above a box, in the left column, left-aligned.
        private static void PlaceLabel(Transform label, ref float y)
        {
            Place(label, COLUMN1_X, y, COLUMN1_WIDTH, LABEL_HEIGHT);
            label.GetComponent<TMP_Text>().horizontalAlignment = HorizontalAlignmentOptions.Left;
            y -= LABEL_HEIGHT;
        }

        // A caption with an edit button on its row, flush with the column's
        // right edge.
        private static Button NewEditableLabel(GuiElementPalette palette, RectTransform panel, string name, string text, ref float y)
        {
            var top = y;
            TMP_Text label = palette.Label(panel, name, text);
            PlaceLabel(label.transform, ref y);

            Button edit = palette.Button(panel, name + "Edit", "$wh_edit", null);
            // The edit button is pinned on the caption's row, its right edge on the column's right
            // edge: -253 + (360 - 80) / 2 = -113, and -113 + 40 = -73.
            Place(edit.transform, COLUMN1_X + (COLUMN1_WIDTH - EDIT_BUTTON_WIDTH) / 2, top, EDIT_BUTTON_WIDTH, LABEL_HEIGHT);

            // The edit button's text fills the button, unwrapped, at the caption's
            // size and vertically centered.
            TMP_Text editLabel = edit.GetComponentInChildren<TMP_Text>(true);
            Stretch(editLabel.rectTransform);
            editLabel.margin = Vector4.zero;
            editLabel.enableAutoSizing = false;
            // The edit text uses the caption's size so both read alike on the shared row.
            editLabel.fontSize = label.fontSize;
            editLabel.textWrappingMode = TextWrappingModes.NoWrap;
            editLabel.overflowMode = TextOverflowModes.Overflow;
            editLabel.verticalAlignment = VerticalAlignmentOptions.Middle;
            return edit;
        }

        // A field or dropdown full column width, then the gap.
        private static void PlaceField(Transform field, RectTransform panel, float height, ref float y)
        {
            field.SetParent(panel, false);
            Place(field, COLUMN1_X, y, COLUMN1_WIDTH, height);
            y -= height + ROW_GAP;
        }

        // Pins a box's top-middle at (x, top), anchored at its parent's center.
        private static RectTransform Place(Transform transform, float x, float top, float width, float height)
        {
            var rect = (RectTransform)transform;
            var center = new Vector2(0.5f, 0.5f);
            rect.anchorMax = center;
            rect.anchorMin = center;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, top);
            return rect;
        }

        private static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Zero offsets with full anchors make the rect fill its parent exactly, whatever the
            // parent's size.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        private static RawImage NewRawImage(Transform parent, string name, Texture texture, bool raycastTarget = false)
        {
            var holder = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            holder.transform.SetParent(parent, false);
            var image = holder.GetComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = raycastTarget;
            return image;
        }

        // Clear while normal or disabled, white while highlighted, selected or
        // pressed.
        private static ColorBlock ShownWhenSelected(ColorBlock colors)
        {
            // The target graphic is the selection ring, so clear hides it and white shows its
            // texture's own colors. The multiplier of 1 keeps white from being brightened or
            // dimmed.
            colors.normalColor = colors.disabledColor = Color.clear;
            colors.highlightedColor = colors.selectedColor = colors.pressedColor = Color.white;
            colors.colorMultiplier = 1f;
            return colors;
        }

        private static UIGroupHandler NewOverlayGroup(GameObject overlay)
        {
            overlay.AddComponent<CanvasGroup>();
            var group = overlay.AddComponent<UIGroupHandler>();
            group.m_groupPriority = OVERLAY_GROUP_PRIORITY;
            return group;
        }

        // A read-only text box for a settings summary.
        private static TMP_Text NewSummary(GuiElementPalette palette, RectTransform panel, string name, ref float y)
        {
            TMP_Text box = palette.TextBox(panel, name);
            PlaceBox(panel, box, SUMMARY_HEIGHT, ref y);
            return box;
        }

        private static ScrollRect NewDescription(GuiElementPalette palette, RectTransform panel, ref float y)
        {
            ScrollRect box = palette.ScrollingTextBox(panel, "GeneratorDescription");
            TMP_Text text = box.content.GetComponent<TMP_Text>();
            // With rich text off, tags in a generator description show as plain text instead of
            // formatting it.
            text.richText = false;
            PlaceBox(panel, text, DESCRIPTION_HEIGHT, ref y);
            return box;
        }

        // The palette wraps a text box in parents, so the one placed in the panel
        // is the content's ancestor directly under it.
        private static void PlaceBox(Transform panel, Component content, float height, ref float y)
        {
            Transform root = content.transform;
            // The content must lie under the panel. Otherwise the walk passes the scene root, root
            // becomes null, and the next test throws.
            while (root.parent != panel)
            {
                root = root.parent;
            }
            // This places the wrapper directly under the panel, so the whole text box and its
            // frame take the column slot.
            Place(root, COLUMN1_X, y, COLUMN1_WIDTH, height);
            y -= height + ROW_GAP;
        }
    }
}
