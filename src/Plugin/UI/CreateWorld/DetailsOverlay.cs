/*
 * Shows the world preview as a 1024-pixel map that the player can pan and zoom, with mouse drag
 * and scroll or with the gamepad stick and zoom buttons. Initialize must run once before use: it
 * creates both textures, keeps the placeholder and hooks up the input events. Open resets the view
 * to the whole world and shows the overlay. Refresh is then called repeatedly with the current
 * preview; it applies gamepad navigation, places the location icons, and uploads and positions the
 * whole-world and detailed renders. The input handlers only change the view, and the images follow
 * at the next Refresh.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Locations;
using Worldhalla.Plugin.UI.Preview.Rendering;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.CreateWorld;

public class DetailsOverlay : MonoBehaviour
{
    public RectTransform frame = null!;
    public RawImage image = null!;
    public RawImage wholeImage = null!;
    public DragAndScroll input = null!;
    public UIGroupHandler group = null!;
    public GameObject ring = null!;
    public Button closeButton = null!;
    public LocationsLayer locations = null!;

    private PreviewTexture texture = null!;
    private PreviewTexture wholeTexture = null!;
    private Texture placeholder = null!;
    private PreviewView view = PreviewView.Whole;
    /// <summary>
    /// The view as it was when the current drag began. Pan works from it, so the offset that
    /// Dragged reports is taken as the total movement since the drag started.
    /// </summary>
    private PreviewView dragStart;

    private const float GAMEPAD_PAN_PIXELS_PER_SECOND = 600f;
    private const float GAMEPAD_DEAD_ZONE = 0.2f;
    /// <summary>
    /// Keeps the fractional pixels of stick panning from frame to frame. Only whole-pixel steps are
    /// applied, so a slight tilt still adds up over time.
    /// </summary>
    private Vector2 gamepadPan;

    public void Initialize()
    {
        texture = new PreviewTexture(1024);
        wholeTexture = new PreviewTexture(1024);
        // Keeps the texture the builder gave the image, so it can be shown whenever the preview
        // has no details yet.
        placeholder = image.texture;

        closeButton.onClick.AddListener(Close);

        input.DragStarted += () => dragStart = view;
        input.Dragged += Pan;
        input.Scrolled += Zoom;

        gameObject.SetActive(false);
    }

    public void Open()
    {
        locations.ShowAvailability();
        frame.ScaleToFit((RectTransform)transform);

        view = PreviewView.Whole;
        gamepadPan = Vector2.zero;

        gameObject.SetActive(true);
    }

    public void Close() => gameObject.SetActive(false);

    public void Refresh(WorldPreview preview)
    {
        // While the overlay is hidden, everything is skipped, gamepad navigation included.
        if (!gameObject.activeSelf)
            return;

        Navigate();

        ring.SetActive(view.IsWhole);
        locations.Place(view);

        var details = preview.EnsureDetails(view);
        var whole = preview.WholeDetails;

        wholeImage.enabled = whole is not null;

        if (whole is not null)
        {
            wholeTexture.Show(whole);
            wholeImage.texture = wholeTexture.texture;
            Place(wholeImage, whole.view.PlacementIn(view));
        }
        
        // If details and whole are the same object, the whole image already shows it, so this
        // image is hidden. With no details it stays visible to show the placeholder.
        image.enabled = details is null || !ReferenceEquals(details, whole);
        
        if (details is not null)
        {
            texture.Show(details);
            image.texture = texture.texture;
            Place(image, details.view.PlacementIn(view));
        }
        else
        {
            image.texture = placeholder;
            // The placeholder fills the entire map area.
            Place(image, new Rect(0, 0, 1, 1));
        }
    }

    private void Pan(Vector2 offset)
    {
        view = dragStart.Panned(ToPixels(offset));
    }

    private void Zoom(Vector2 at, float scroll)
    {
        if (scroll == 0)
            return;

        // The scroll position is converted to 1024-pixel space and shifted by 512 on each axis.
        // The zoom is centred on that point, which matches the 512,512 centre that Navigate zooms
        // around.
        view = view.Zoomed(ToPixels(at) + 512f * Vector2.one, scroll > 0);
    }

    private void Navigate()
    {
        if (!group.IsActive)
            return;

        var stick = ZInput.GetJoyLeftStick();

        if (stick.magnitude > GAMEPAD_DEAD_ZONE)
        {
            // The stick's sign is reversed before it is added. At 60 fps a full tilt adds 600 / 60
            // = 10 pixels per frame.
            gamepadPan -= stick * (GAMEPAD_PAN_PIXELS_PER_SECOND * Time.unscaledDeltaTime);
            
            var step = new Vector2(Mathf.Round(gamepadPan.x), Mathf.Round(gamepadPan.y));
            
            // Only the leftover fraction is kept. For example, 0.4 a frame rounds to 0, then 0.8
            // rounds to 1, which leaves -0.2.
            gamepadPan -= step;
            view = view.Panned(step);
        }

        // The zoom buttons zoom around the map centre. If both are pressed in one frame, zooming
        // in wins.
        var zoomIn = ZInput.GetButtonDown("JoyMapZoomIn");

        if (zoomIn || ZInput.GetButtonDown("JoyMapZoomOut"))
            view = view.Zoomed(512f * Vector2.one, zoomIn);
    }

    private Vector2 ToPixels(Vector2 local)
    {
        // Converts from the input rect's units to texture pixels. With a rect 512 units wide, the
        // scale is 2.
        var scale = 1024f / ((RectTransform)input.transform).rect.width;
        
        return local * scale;
    }

    /// <summary>
    /// The placement is a normalized rect, so the anchors make the image span that fraction of the
    /// map area.
    /// </summary>
    private static void Place(RawImage image, Rect placement)
    {
        image.rectTransform.anchorMin = placement.min;
        image.rectTransform.anchorMax = placement.max;
    }
}
