/*
 * Builds the details overlay hierarchy in code. It makes a frame holding a title, a clipped
 * 1024-unit map area with stacked images, and a row with two buttons and a note. It then adds a
 * LocationsLayer to the given host and a DetailsOverlay to the overlay, assigns all their
 * references, and calls Initialize. That call leaves the overlay inactive. The y value acts as a
 * cursor that moves down the frame, one row at a time.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.CreateWorld;

public static class DetailsOverlayBuilder
{
    private const string NAME = "WorldhallaPreviewDetails";
    private const float MAP_SIZE = 1024f;
    private const float PADDING = 12f;
    private const float TITLE_HEIGHT = 30f;
    private const float WIDTH = MAP_SIZE + 2 * PADDING;
    /// <summary>
    /// The total of the padding, the title, the map, a button row and a 16-unit margin. That is
    /// 1024 + 24 + 30 + 16 + Theme.BUTTON_HEIGHT.
    /// </summary>
    private const float HEIGHT = MAP_SIZE + 2 * PADDING + TITLE_HEIGHT + Theme.BUTTON_HEIGHT + 16f;
    private const float LOCATIONS_BUTTON_WIDTH = 200f;

    public static DetailsOverlay Build(GuiElementPalette palette, Transform root, GameObject locationsHost)
    {
        var overlay = palette.Overlay(root, NAME);
        var frame = palette.Frame(overlay);
        frame.sizeDelta = new Vector2(WIDTH, HEIGHT);

        // Starts one padding below the frame's top edge. After each row it moves down by that
        // row's height plus an 8-unit gap.
        var y = HEIGHT / 2f - PADDING;

        var title = palette.Label(frame, "topic", "$wh_preview_title");
        title.horizontalAlignment = HorizontalAlignmentOptions.Center;
        title.transform.Place(0f, y, MAP_SIZE, TITLE_HEIGHT);
        y -= TITLE_HEIGHT + 8f;

        // RectMask2D clips the images and icons to the map square when zoomed in. The transparent
        // Image gives the area a graphic that can receive the pointer events for the DragAndScroll
        // added below.
        var map = new GameObject("Map", typeof(RectTransform), typeof(RectMask2D), typeof(Image));
        map.transform.SetParent(frame, worldPositionStays: false);
        map.GetComponent<Image>().color = Color.clear;
        map.transform.Place(0f, y, MAP_SIZE, MAP_SIZE);

        // Siblings created later draw on top, so the stack is whole first, then view, then ring.
        var whole = GuiElementPalette.RawImage(map.transform, "Whole", Texture2D.blackTexture);
        whole.rectTransform.Stretch();

        // This disc texture becomes the placeholder that DetailsOverlay keeps in Initialize.
        var image = GuiElementPalette.RawImage(map.transform, "View", 
            Shapes.Disc(1024, Theme.Disc));
        image.rectTransform.Stretch();

        var ring = GuiElementPalette.RawImage(map.transform, "Ring", 
            Shapes.Ring(1024, 6f, Theme.Ring));
        ring.rectTransform.Stretch();

        y -= MAP_SIZE + 8f;

        var close = palette.Button(frame, "Close", "$wh_preview_close", "ButtonB");
        var locations = palette.Button(frame, "Locations", "$wh_preview_locations", "ButtonY");

        // Turns off automatic selection navigation on both buttons.
        var noNavigation = new Navigation { mode = Navigation.Mode.None };
        locations.navigation = close.navigation = noNavigation;

        var group = GuiElementPalette.OverlayGroup(overlay);

        // The locations button sits left of centre and the close button right of it, with an
        // 8-unit gap between them.
        locations.transform.Place(-4f - LOCATIONS_BUTTON_WIDTH / 2f, y, LOCATIONS_BUTTON_WIDTH, Theme.BUTTON_HEIGHT);
        close.transform.Place(4f + Theme.BUTTON_WIDTH / 2f, y, Theme.BUTTON_WIDTH, Theme.BUTTON_HEIGHT);

        var note = palette.Label(frame, "LocationsNote", "$wh_preview_locations_lpa");
        note.horizontalAlignment = HorizontalAlignmentOptions.Right;
        note.verticalAlignment = VerticalAlignmentOptions.Middle;
        note.textWrappingMode = TextWrappingModes.Normal;
        note.enableAutoSizing = false;
        note.fontSize *= Theme.SMALL_FONT_SCALE;
        note.raycastTarget = false;

        // The note runs from the map's left edge to 8 units before the locations button. That
        // gives noteMax = -212 and noteMin = -512, so it is 300 wide and centred at -362.
        const float noteMax = -4f - LOCATIONS_BUTTON_WIDTH - 8f;
        const float noteMin = -MAP_SIZE / 2f;
        var noteWidth = noteMax - noteMin;

        note.transform.Place(noteMax - noteWidth / 2f, y, noteWidth, Theme.BUTTON_HEIGHT);

        // The layer is only wired here. Its Initialize, which takes the preview, is not called in
        // this method.
        var layer = locationsHost.AddComponent<LocationsLayer>();
        layer.iconParent = (RectTransform)map.transform;
        layer.button = locations;
        layer.note = note.gameObject;
        layer.palette = palette;

        var details = overlay.AddComponent<DetailsOverlay>();

        details.frame = frame;
        details.image = image;
        details.wholeImage = whole;
        details.input = map.AddComponent<DragAndScroll>();
        details.group = group;
        details.ring = ring.gameObject;
        details.closeButton = close;
        details.locations = layer;
        // This runs last, because Initialize reads image.texture and input, and both must already
        // be assigned.
        details.Initialize();

        return details;
    }
}
