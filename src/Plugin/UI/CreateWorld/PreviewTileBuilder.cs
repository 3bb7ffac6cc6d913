/*
 * Assembles a PreviewTile onto an existing panel from generated textures. It builds a disc image
 * that doubles as the click button, a thin rim, and an accent ring used as the button's target
 * graphic. It adds a spinner arc, a radial progress ring with a percentage and a centred label,
 * and places hide and details icon buttons at the disc's lower corners. Every reference that
 * PreviewTile.Refresh uses is written first, and Initialize is called last, so listeners are
 * hooked once all fields exist. Build moves the caller's y cursor past the disc, so later elements
 * land below it.
 */
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.CreateWorld
{
    public static class PreviewTileBuilder
    {
        private const float ICON_BUTTON_SIZE = 35.0f;
        private const float SELECTION_RING_WIDTH = 9.0f;

        /// <summary>
        /// Textures are drawn at twice their on-screen size: 64 shown at 32, 96 shown at 48.
        /// </summary>
        private const int SPINNER_SIZE = 64;
        private const float SPINNER_DISPLAY_SIZE = 32.0f;

        private const int PROGRESS_SIZE = 96;
        private const float PROGRESS_DISPLAY_SIZE = 48.0f;
        private const float PROGRESS_FONT_SCALE = 0.6f;

        // x: the map's centre, as Rects.Place takes it; y: the map's top (counted down).
        public static PreviewTile Build
        (
            GuiElementPalette palette,
            RectTransform panel,
            float x,
            int size,
            ref float y
        )
        {
            // The tile component sits on the panel itself; the visuals are children of the disc
            // image.
            PreviewTile tile = panel.gameObject.AddComponent<PreviewTile>();
            tile.size = size;
            tile.discTexture = Shapes.Disc(size, Theme.Disc);
            
            RawImage image = GuiElementPalette.RawImage(panel, "Preview", tile.discTexture, true);
            image.transform.Place(x, y, size, size);
            // The cursor moves past the disc plus a 10-unit gap. For example, y = -40 with size
            // 200 becomes -250.
            y -= size + 10.0f;

            tile.image = image;
            // The button lives on the disc image, so clicking anywhere on the disc reaches
            // PreviewTile.OnClicked.
            tile.button = image.gameObject.AddComponent<Button>();
            
            RawImage rim = GuiElementPalette.RawImage(image.transform, "Ring", Shapes.Ring(size, 3.0f, Theme.Ring), false);
            rim.rectTransform.Stretch();

            RawImage selection = GuiElementPalette.RawImage(image.transform, "Selection", Shapes.Ring(size, SELECTION_RING_WIDTH, Theme.Accent), false);
            selection.rectTransform.Stretch();
            
            // The wider accent ring is the button's target graphic, and its colour block comes
            // from ShownWhenSelected.
            tile.button.targetGraphic = selection;
            tile.button.colors = GuiElementPalette.ShownWhenSelected(tile.button.colors);

            RawImage spinner = GuiElementPalette.RawImage(image.transform, "Spinner", Shapes.Arc(SPINNER_SIZE, 4.0f, 270.0f, Theme.Accent), false);
            spinner.rectTransform.sizeDelta = new UnityEngine.Vector2(SPINNER_DISPLAY_SIZE, SPINNER_DISPLAY_SIZE);
            // Placed one display size (32) above its anchor.
            spinner.rectTransform.anchoredPosition = new UnityEngine.Vector2(0.0f, SPINNER_DISPLAY_SIZE);
            tile.spinner = spinner.rectTransform;
            
            BuildProgress(tile, palette, image.transform);

            TMPro.TMP_Text label = palette.Label(image.transform, "Label");
            label.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
            label.verticalAlignment = TMPro.VerticalAlignmentOptions.Middle;
            // Children added later draw on top. The label covers the disc but passes clicks
            // through to the button.
            label.raycastTarget = false;
            label.rectTransform.Stretch();
            tile.label = label;

            // Since y has already moved down by size + 10, this is the disc's bottom plus 35. With
            // the disc spanning -40 to -240, the row starts at -205, and 35-high icons end flush
            // with the disc's bottom.
            float iconRowY = y + 10.0f + ICON_BUTTON_SIZE;
            // For size 200, the inset is 82.5. Icon centres at x ± 82.5 put their outer edges
            // flush with the disc's sides.
            float iconInset = (size - ICON_BUTTON_SIZE) / 2.0f;
            
            tile.hideButton = palette.IconButton(panel, "HidePreview", Icons.CrossedEye);
            tile.hideButton.transform.Place(x - iconInset, iconRowY, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);

            tile.detailsButton = palette.IconButton(panel, "PreviewDetails", Icons.Magnifier);
            tile.detailsButton.transform.Place(x + iconInset, iconRowY, ICON_BUTTON_SIZE, ICON_BUTTON_SIZE);

            // Must stay last: Initialize reads size and the three buttons set above.
            tile.Initialize();
            return tile;
        }

        /// <summary>
        /// The ring's parts are created in draw order: track, then fill, then the percentage on
        /// top.
        /// </summary>
        private static void BuildProgress(PreviewTile tile, GuiElementPalette palette, UnityEngine.Transform parent)
        {
            // An empty rect that the track, the fill and the percentage stretch over
            UnityEngine.GameObject bar = new
            (
                "Progress",
                typeof(UnityEngine.RectTransform)
            );
            bar.transform.SetParent(parent, false);
            UnityEngine.RectTransform barRect = (UnityEngine.RectTransform) bar.transform;
            barRect.sizeDelta = new UnityEngine.Vector2(PROGRESS_DISPLAY_SIZE, PROGRESS_DISPLAY_SIZE);
            barRect.anchoredPosition = new UnityEngine.Vector2(0.0f, PROGRESS_DISPLAY_SIZE);
            // Hidden until Refresh sees a progress value.
            bar.SetActive(false);
            tile.progress = bar;

            // The dim track below the filling ring
            GuiElementPalette.RawImage(barRect, "Track", Shapes.Ring(PROGRESS_SIZE, 6.0f, Theme.AccentFaint), false).rectTransform.Stretch();

            // A ring filled radially, clockwise from the top
            UnityEngine.Texture2D ring = Shapes.Ring(PROGRESS_SIZE, 6.0f, Theme.Accent);
            UnityEngine.UI.Image fill = new UnityEngine.GameObject
            (
                "Fill",
                typeof(UnityEngine.RectTransform),
                typeof(UnityEngine.UI.Image)
            ).GetComponent<UnityEngine.UI.Image>();
            fill.transform.SetParent(barRect, false);
            // A Filled Image needs a sprite, so the ring texture is wrapped whole with a centred
            // pivot.
            fill.sprite = UnityEngine.Sprite.Create
            (
                ring,
                new UnityEngine.Rect(0.0f, 0.0f, PROGRESS_SIZE, PROGRESS_SIZE),
                new UnityEngine.Vector2(0.5f, 0.5f)
            );
            fill.type = UnityEngine.UI.Image.Type.Filled;
            fill.fillMethod = UnityEngine.UI.Image.FillMethod.Radial360;
            // Radial from the top, clockwise: fillAmount 0.25 covers the arc from the top to the
            // right-hand side.
            fill.fillOrigin = (int) UnityEngine.UI.Image.Origin360.Top;
            fill.fillClockwise = true;
            fill.fillAmount = 0.0f;
            fill.raycastTarget = false;
            fill.rectTransform.Stretch();
            tile.progressFill = fill;

            TMPro.TMP_Text percent = palette.Label(barRect, "Percent");
            percent.enableAutoSizing = false;
            // Auto-sizing is turned off first so the scaled size sticks. For example, 20 becomes
            // 12.
            percent.fontSize *= PROGRESS_FONT_SCALE;
            percent.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Center;
            percent.verticalAlignment = TMPro.VerticalAlignmentOptions.Middle;
            percent.raycastTarget = false;
            percent.rectTransform.Stretch();
            tile.progressPercent = percent;
        }
    }
}
