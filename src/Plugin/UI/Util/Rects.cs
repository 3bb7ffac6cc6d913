using UnityEngine;

namespace Worldhalla.Plugin.UI.Util;

// Pure rect arithmetic shared by the screen builders: sizing and placement with no textures,
// sprites, game statics or instantiation.
public static class Rects
{
    private static readonly Vector2 Centre = new(0.5f, 0.5f);
    private static readonly Vector2 TopCentre = new(0.5f, 1f);

    // A stack of controls grows down from the screen centre: x and top are offsets from it in the
    // parent's pixels. The pivot stays top-centre, so "top" names the top edge of the rect.
    public static RectTransform Place(this Transform transform, float x, float top, float width, float height)
    {
        return Place(transform, Centre, x, top, width, height);
    }

    // Anchored to the parent's top centre instead.
    public static RectTransform PlaceFromTop(Transform transform, float x, float top, float width, float height)
    {
        return Place(transform, TopCentre, x, top, width, height);
    }

    public static void Stretch(this RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        // Zero offsets on a full 0..1 anchor make the rect match its parent exactly.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    // Shrinks a frame — its own, and its children's through the local scale — just enough that it
    // fits within 95% of the overlay's width and height. Only ever shrinks: a frame that already
    // fits is left exactly as laid out, so the pixel coordinates above keep their meaning.
    public static void ScaleToFit(this RectTransform frame, RectTransform screen)
    {
        var available = screen.rect.size * Theme.OVERLAY_SCREEN_FRACTION;
        var size = frame.sizeDelta;
        // The scale is capped at 1 so it never enlarges. A zero sizeDelta would divide by zero and
        // yield infinity, which the Min then caps to 1.
        float scale = Mathf.Min(1f, available.x / size.x, available.y / size.y);
        frame.localScale = new Vector3(scale, scale, 1f);
    }

    private static RectTransform Place(
        Transform transform, Vector2 anchor, float x, float top, float width, float height)
    {
        var rect = (RectTransform)transform;
        rect.anchorMin = rect.anchorMax = anchor;
        // The pivot stays top-centre for both anchors, so "top" is always the rect's upper edge
        // and negative values move it down.
        rect.pivot = TopCentre;
        rect.sizeDelta = new Vector2(width, height);
        rect.anchoredPosition = new Vector2(x, top);
        return rect;
    }
}
