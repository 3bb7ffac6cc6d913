/*
 * Runs a LocationSimulation for the preview's current generator when the button is clicked. Each
 * batch of placed locations becomes icon images under the map, some with outlined captions. The
 * field simulatedGenerator records which generator instance the icons belong to. Place, Show,
 * Simulate and RefreshButton compare it by reference with preview.Generator, so once the preview
 * has a different generator, the icons are cleared and the button is enabled again. Initialize
 * must run before RefreshButton or any click, and ResetSession cancels any run in progress.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.Compat;
using Worldhalla.Plugin.Localization;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Locations;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.CreateWorld;

/// <summary>
/// Plans the generator's own location placement and shows where the planned
/// locations land in the world.
/// </summary>
public class LocationsLayer : MonoBehaviour
{
    private const float ICON_SIZE = 32f;
    private const float CAPTION_FONT_SIZE = 16f;
    private const float CAPTION_WIDTH = 240f;
    private const float CAPTION_OUTLINE_WIDTH = 0.35f;
    private const string LOCATIONS = "$wh_preview_locations";
    private const string LOCATIONS_PROGRESS = "$wh_preview_locations_progress";

    public RectTransform iconParent = null!;
    public Button button = null!;
    public GameObject note = null!;
    public GuiElementPalette palette = null!;
    private WorldPreview preview = null!;
    private TMP_Text buttonLabel = null!;
    /// <summary>
    /// Each icon is stored with its world position. Place uses x and z as the map's two axes.
    /// </summary>
    private readonly List<(RectTransform icon, Vector3 position)> icons = [];
    /// <summary>
    /// Set as soon as a run starts, so the button is disabled while it runs. After a run that
    /// placed nothing, it is cleared again.
    /// </summary>
    private WorldGenerator? simulatedGenerator;
    private CancellationTokenSource? simulation;
    private LocationSimulation.Progress? simulationProgress;
    private Material? captionMaterial;
    
    /// <summary>
    /// The button is disabled, and the note shown, whenever placement does not match vanilla.
    /// </summary>
    private static bool Simulable => LocationPlacementAccelerator.PlacesLikeVanilla;

    public void Initialize(WorldPreview worldPreview)
    {
        preview = worldPreview;
        buttonLabel = button.GetComponentInChildren<TMP_Text>(includeInactive: true);

        button.onClick.AddListener(Simulate);
    }

    /// <summary>
    /// Starts the planning afresh.
    /// </summary>
    public void ResetSession()
    {
        simulation?.Cancel();
        simulatedGenerator = null;
        simulationProgress = null;

        ClearIcons();
    }

    public void ShowAvailability()
    {
        note.SetActive(!Simulable);
    }

    public void RefreshButton()
    {
        // Enabled only if simulation is possible, a generator exists and it has not already been
        // planned or is not being planned.
        button.interactable = Simulable && preview.Generator is not null && !ReferenceEquals(preview.Generator, simulatedGenerator);

        // While a run is active, the label shows a whole percentage; a fraction of 0.437 shows as
        // "43".
        buttonLabel.text = simulationProgress is { } progress
            ? Translations.Get(LOCATIONS_PROGRESS, Mathf.FloorToInt(progress.Fraction * 100f).ToString())
            : Translations.Get(LOCATIONS);
    }

    /// <summary>
    /// Places the icons for the view shown, or clears them when the planning no longer
    /// matches the preview's generator.
    /// </summary>
    public void Place(PreviewView view)
    {
        // If the icons belong to another generator, or there is no world radius to scale against,
        // the icons are removed instead of being placed.
        if (!ReferenceEquals(preview.Generator, simulatedGenerator) || preview.WorldRadius is not { } worldRadius)
        {
            ClearIcons();
            return;
        }

        foreach (var (icon, position) in icons)
        {
            var normalized = view.Normalized(new Vector2(position.x, position.z), worldRadius);
            // Both anchors are set to the same normalized point, so the icon's centre follows that
            // world position at every zoom, while its size stays fixed.
            icon.anchorMin = icon.anchorMax = normalized;
        }
    }

    private void OnDestroy()
    {
        if (captionMaterial is not null)
            Object.Destroy(captionMaterial);
    }

    private void Simulate()
    {
        if (!Simulable)
            return;

        // Does nothing if there is no generator, or if this one is already planned or running.
        if (preview.Generator is not { } generator || ReferenceEquals(generator, simulatedGenerator))
            return;

        simulatedGenerator = generator;
        // A newer run replaces the older one. Any batches the older run still delivers are dropped
        // by the generator check in Show.
        simulation?.Cancel();
        simulation = new CancellationTokenSource();

        ClearIcons();

        // The coroutine is bound to this component, so disabling or destroying it stops the run.
        StartCoroutine(RunSimulation(generator, simulation.Token));
    }

    private IEnumerator RunSimulation(WorldGenerator generator, CancellationToken token)
    {
        var progress = new LocationSimulation.Progress();
        simulationProgress = progress;

        yield return LocationSimulation.Run(generator, progress, Show, token);

        // If ResetSession or a newer run has replaced simulationProgress, this run is stale, so it
        // leaves the newer state untouched.
        if (!ReferenceEquals(simulationProgress, progress))
            yield break;

        simulationProgress = null;

        // A planning that placed nothing can be run again.
        if (icons.Count == 0 && ReferenceEquals(simulatedGenerator, generator))
            simulatedGenerator = null;
    }

    private void Show(List<LocationSimulation.Placed> placed)
    {
        // Drops batches from a run whose generator is no longer the preview's.
        if (!ReferenceEquals(preview.Generator, simulatedGenerator))
            return;

        foreach (var item in placed)
        {
            var iconObject = new GameObject(item.name, typeof(RectTransform), typeof(RawImage));
            iconObject.transform.SetParent(iconParent, worldPositionStays: false);

            var raw = iconObject.GetComponent<RawImage>();
            raw.texture = item.icon;
            raw.raycastTarget = false;

            var rect = raw.rectTransform;
            // Makes the icon a square 1.26 × 32 = 40.32 units on each side.
            rect.sizeDelta = 1.26f * ICON_SIZE * Vector2.one;
            // The real position comes from the anchors set in Place.
            rect.anchoredPosition = Vector2.zero;

            icons.Add((rect, item.position));

            // The caption hangs below the icon.
            if (item.caption is not null)
                AddCaption(rect, item.caption);
        }
    }

    private void AddCaption(RectTransform icon, string text)
    {
        var caption = palette.Label(icon, "Caption", "");
        // Every caption shares the one outlined material.
        caption.fontSharedMaterial = CaptionMaterial(caption);
        caption.text = text;
        caption.fontSize = CAPTION_FONT_SIZE;
        caption.horizontalAlignment = HorizontalAlignmentOptions.Center;
        caption.verticalAlignment = VerticalAlignmentOptions.Top;
        caption.textWrappingMode = TextWrappingModes.NoWrap;
        caption.raycastTarget = false;

        // Anchored to the icon so it keeps the spot and the offset at every zoom level.
        var rect = caption.rectTransform;
        var hang = new Vector2(0.5f, 0f);
        rect.anchorMax = hang;
        rect.anchorMin = hang;
        // With the pivot at the top centre, the 240 × 24 caption hangs down from the icon's bottom
        // edge.
        rect.pivot = new Vector2(0.5f, 1f);
        rect.sizeDelta = new Vector2(CAPTION_WIDTH, 24.0f);
        rect.anchoredPosition = Vector2.zero;
    }

    /// <summary>
    /// One outlined copy of the label's font material, shared by all captions.
    /// </summary>
    private Material CaptionMaterial(TMP_Text caption)
    {
        // Created the first time a caption needs it, and destroyed in OnDestroy because the layer
        // owns it.
        if (captionMaterial is not null)
            return captionMaterial;

        captionMaterial = new Material(caption.fontSharedMaterial);
        // The face dilate and the outline width use the same value.
        captionMaterial.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, CAPTION_OUTLINE_WIDTH);
        captionMaterial.SetFloat(TMPro.ShaderUtilities.ID_OutlineWidth, CAPTION_OUTLINE_WIDTH);
        captionMaterial.SetColor(TMPro.ShaderUtilities.ID_OutlineColor, IconOutline.Ink);

        return captionMaterial;
    }

    private void ClearIcons()
    {
        // Each caption is a child of its icon, so destroying the icon removes the caption too.
        foreach (var (icon, _) in icons)
            Destroy(icon.gameObject);

        icons.Clear();
    }
}
