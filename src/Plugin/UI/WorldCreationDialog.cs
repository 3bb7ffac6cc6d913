/*
 * Runs the new-world dialog: it lists vanilla plus every registered generator, keeps the chosen
 * generator's settings, and shows a preview that stays hidden until the player accepts a spoiler
 * warning. Initialize must run once before Open, because Open, ResetSession and Update all use the
 * preview and textures it creates. After that, Update drives everything each frame: it fires the
 * seed debounce, ticks the preview, logs new failures, reads gamepad input and refreshes the
 * images and buttons. An optional details overlay pans and zooms a larger render, and a location
 * simulation for the current preview places captioned pins on it, which stay tied to that
 * preview's generator.
 */
using System.Linq;
using GUIFramework;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Compat;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.Localization;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Locations;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static Worldhalla.Plugin.UI.Preview.Locations.LocationSimulation;
using static ZInput;

namespace Worldhalla.Plugin.UI;

public class WorldCreationDialog : MonoBehaviour
{
	/// <summary>
	/// Always dropdown entry 0; that entry maps to no registered generator, so SelectedWorldgen
	/// returns null for it.
	/// </summary>
	private const string VANILLA_OPTION = "Valheim";

	private const string GUID_COLOR = "#8a8a8a";

	/// <summary>How long the preview waits after the last seed change before regenerating.</summary>
	private const float SEED_DEBOUNCE_SECONDS = 0.5f;

	/// <summary>
	/// Negative, so the spinner turns the opposite way to a positive Z rotation; one full turn
	/// takes 360 / 270 ≈ 1.33 seconds.
	/// </summary>
	private const float SPINNER_DEGREES_PER_SECOND = -270f;

	/// <summary>
	/// The details frame is scaled down to fit within 95% of the overlay, and never scaled up.
	/// </summary>
	private const float DETAILS_SCREEN_FRACTION = 0.95f;

	private const float LOCATION_ICON_SIZE = 32f;

	private const float CAPTION_FONT_SIZE = 16f;

	private const float CAPTION_WIDTH = 240f;

	private const float CAPTION_OUTLINE_WIDTH = 0.35f;

	/// <summary>
	/// Pan speed, in details pixels (a 1024-wide space), at full stick deflection.
	/// </summary>
	private const float GAMEPAD_PAN_PIXELS_PER_SECOND = 600f;

	/// <summary>
	/// Stick input with magnitude at or below this is ignored for both panning and description
	/// scrolling.
	/// </summary>
	private const float GAMEPAD_DEAD_ZONE = 0.2f;

	private const float GAMEPAD_SCROLL_PIXELS_PER_SECOND = 150f;

	private const string SPOILER_HEADER = "$wh_spoiler_header";

	private const string SPOILER_TEXT = "$wh_spoiler_text";

	private const string CLICK_TO_REVEAL = "$wh_preview_click_to_reveal";

	private const string GENERATING = "$wh_preview_generating";

	private const string FAILED = "$wh_preview_failed";

	private const string LOCATIONS = "$wh_preview_locations";

	private const string LOCATIONS_PROGRESS = "$wh_preview_locations_progress";

	private const string VANILLA_DESCRIPTION = "$wh_vanilla_description";

	public FejdStartup startup;

	public GuiElementPalette palette;

	public GuiInputField nameField;

	public GuiInputField seedField;

	public TMP_Dropdown generatorDropdown;

	public ScrollRect generatorDescription;

	public TMP_Text worldSettingsSummary;

	public TMP_Text generatorSettingsSummary;

	public RawImage previewImage;

	public Button previewButton;

	public TMP_Text previewLabel;

	public RectTransform spinner;

	public GameObject progress;

	public Image progressFill;

	public TMP_Text progressPercent;

	public Texture2D discTexture;

	/// <summary>
	/// Side length shared by the preview renderer and its display texture.
	/// </summary>
	public int previewSize;

	public Button hideButton;

	public Button detailsButton;

	public Button worldSettingsButton;

	public Button generatorSettingsButton;

	public Button newSeedButton;

	public Button doneButton;

	public Button cancelButton;

	public GameObject detailsOverlay;

	public RectTransform detailsFrame;

	public RawImage detailsImage;

	public RawImage detailsWholeImage;

	public DragAndScroll detailsInput;

	public UIGroupHandler detailsGroup;

	public GameObject detailsRing;

	public Button detailsCloseButton;

	public Button locationsButton;

	public GameObject locationsNote;

	public SettingsDialog settingsDialog;

	/// <summary>Whether the location scatter pass can be simulated.</summary>
	private static bool LocationsSimulable => LocationPlacementAccelerator.PlacesLikeVanilla;

	private NavigationGrid navigation;

	private UIGroupHandler group;

	private WorldPreview preview;

	private PreviewTexture previewTexture;

	private PreviewTexture detailsTexture;

	private PreviewTexture detailsWholeTexture;

	/// <summary>The image that stands in for details not yet rendered.</summary>
	private Texture detailsPlaceholder;

	/// <summary>
	/// Region of the world the details overlay shows; OpenDetails resets it to the whole world.
	/// </summary>
	private PreviewView detailsView = PreviewView.Whole;

	/// <summary>
	/// Snapshot taken when a drag starts; PanDetails applies the drag's total offset to it rather
	/// than adding up per-event deltas.
	/// </summary>
	private PreviewView detailsDragStart;

	/// <summary>
	/// Sub-pixel remainder of gamepad panning, carried between frames so slow stick motion still
	/// adds up.
	/// </summary>
	private Vector2 gamepadPan = Vector2.zero;

	/// <summary>
	/// Sorted generators; dropdown entry i + 1 shows generators[i].
	/// </summary>
	private List<global::Worldhalla.Plugin.Core.RegisteredGenerator> generators = new List<global::Worldhalla.Plugin.Core.RegisteredGenerator>();

	/// <summary>
	/// Null while vanilla is selected; otherwise the generator's defaults or the last settings
	/// accepted in the settings dialog.
	/// </summary>
	private ISettings settings;

	private WorldhallaSettings worldhallaSettings = WorldhallaSettings.Default;

	private bool revealed;

	/// <summary>The spoiler popup was confirmed; revealing no longer asks.</summary>
	private bool spoilerAccepted;

	/// <summary>
	/// Unscaled time of the latest seed edit while revealed; null when no regeneration is pending.
	/// </summary>
	private float? seedChangedAt;

	/// <summary>
	/// Last logged failure, so each distinct exception is logged once however many frames report
	/// it.
	/// </summary>
	private global::System.Exception reportedFailure;

	/// <summary>The generation whose locations are on the preview, while the pins are placed on it.</summary>
	private WorldGenerator simulatedGenerator;

	private CancellationTokenSource simulation;

	/// <summary>
	/// Progress of the current simulation run; RunSimulation compares against it to learn whether
	/// it has been superseded.
	/// </summary>
	private Progress simulationProgress;

	private TMP_Text locationsLabel;

	/// <summary>
	/// Each pin with its world position; anchors are recomputed from the position every frame while
	/// details are open.
	/// </summary>
	private readonly List<(RectTransform rect, Vector3 position)> locationIcons = new List<(RectTransform, Vector3)>();

	/// <summary>
	/// One material shared by all captions, built on first use and destroyed in OnDestroy.
	/// </summary>
	private Material captionMaterial;

	/// <summary>
	/// Dropdown value minus one indexes generators: value 0 gives -1 and returns null (vanilla);
	/// value 2 returns generators[1].
	/// </summary>
	public Worldhalla.Plugin.Core.RegisteredGenerator SelectedWorldgen
	{
		get
		{
			int index = generatorDropdown.value - 1;
			if (index < 0 || index >= generators.Count)
			{
				return null;
			}
			return generators[index];
		}
	}

	public ISettings Settings => settings;

	public WorldhallaSettings WorldhallaSettings => worldhallaSettings;

	public void Initialize()
	{
		// Two columns for controller navigation: the form fields on the left, the preview and
		// dialog buttons on the right; a row with two entries puts them side by side.
		navigation = new NavigationGrid(new Selectable[][][]
		{
			new Selectable[][]
			{
				new Selectable[1] { nameField },
				new Selectable[2] { seedField, newSeedButton },
				new Selectable[1] { generatorDropdown },
				new Selectable[1] { worldSettingsButton },
				new Selectable[1] { generatorSettingsButton }
			},
			new Selectable[][]
			{
				new Selectable[1] { previewButton },
				new Selectable[2] { hideButton, detailsButton },
				new Selectable[2] { doneButton, cancelButton }
			}
		});
		group = GetComponent<UIGroupHandler>();
		preview = new WorldPreview(previewSize);
		previewTexture = new PreviewTexture(previewSize);
		detailsTexture = new PreviewTexture(1024);
		detailsWholeTexture = new PreviewTexture(1024);
		// Captured before any render replaces it, so RefreshDetails can restore it when no details
		// render exists.
		detailsPlaceholder = detailsImage.texture;
		seedField.onValueChanged.AddListener(delegate
		{
			OnSeedChanged();
		});
		generatorDropdown.onValueChanged.AddListener(delegate
		{
			OnGeneratorChanged();
		});
		newSeedButton.interactable = true;
		newSeedButton.onClick.AddListener(delegate
		{
			// Setting the text fires onValueChanged, so a new seed goes through the same debounce
			// as typing.
			seedField.text = World.GenerateSeed();
		});
		previewButton.onClick.AddListener(OnPreviewClicked);
		hideButton.onClick.AddListener(Hide);
		detailsButton.onClick.AddListener(OpenDetails);
		detailsCloseButton.onClick.AddListener(CloseDetails);
		locationsButton.onClick.AddListener(SimulateLocations);
		locationsLabel = locationsButton.GetComponentInChildren<TMP_Text>(includeInactive: true);
		detailsInput.DragStarted += delegate
		{
			detailsDragStart = detailsView;
		};
		detailsInput.Dragged += PanDetails;
		detailsInput.Scrolled += ZoomDetails;
		worldSettingsButton.onClick.AddListener(delegate
		{
			// The button only logs; RefreshButtons still enables it whenever a generator other
			// than vanilla is selected.
			Logger.LogInfo("World settings screen is not implemented yet");
		});
		generatorSettingsButton.onClick.AddListener(OpenGeneratorSettings);
	}

	public void Open()
	{
		// Ordering by name, then GUID, keeps dropdown positions stable between openings.
		generators = (from generator in Registry.Generators.Values
			orderby generator.Name, generator.Guid
			select generator).ToList();
		generatorDropdown.ClearOptions();
		// noparse keeps rich-text tags inside a generator's name or GUID from being interpreted;
		// only the GUID is tinted.
		generatorDropdown.AddOptions(new string[1] { VANILLA_OPTION }.Concat(from generator in generators
			select "<noparse>" + generator.Name + "</noparse> <color=" + GUID_COLOR + ">(<noparse>" + generator.Guid + "</noparse>)</color>").ToList());
		// Set without notifying, then OnGeneratorChanged is called once at the end, after the
		// session and settings are reset.
		generatorDropdown.SetValueWithoutNotify(0);
		generatorDropdown.RefreshShownValue();
		ResetSession();
		worldhallaSettings = WorldhallaSettings.Default;
		OnGeneratorChanged();
	}

	private void OnDisable()
	{
		ResetSession();
	}

	private void OnDestroy()
	{
		if (captionMaterial != null)
		{
			UnityEngine.Object.Destroy(captionMaterial);
		}
	}

	/// <summary>
	/// Returns the dialog to its hidden, unconfirmed state; cancelling and clearing
	/// simulationProgress makes a running RunSimulation exit without touching later state.
	/// </summary>
	private void ResetSession()
	{
		revealed = false;
		spoilerAccepted = false;
		seedChangedAt = null;
		preview.Clear();
		CloseDetails();
		settingsDialog.Close();
		simulation?.Cancel();
		simulatedGenerator = null;
		simulationProgress = null;
		ClearLocationIcons();
	}

	/// <summary>
	/// The order matters: the debounced request goes out before Tick, failures are read after Tick,
	/// and gamepad input is applied before the refreshes so this frame draws the latest view.
	/// </summary>
	private void Update()
	{
		// Example: edits at t = 10.0 and t = 10.3 leave seedChangedAt at 10.3, so the preview is
		// requested at the first frame at or after t = 10.8.
		if (seedChangedAt.HasValue && UnityEngine.Time.unscaledTime - seedChangedAt.Value >= SEED_DEBOUNCE_SECONDS)
		{
			seedChangedAt = null;
			RequestPreview();
		}
		preview.Tick();
		ReportFailure();
		NavigateDetails();
		ScrollDescription();
		RefreshPreview();
		RefreshDetails();
		RefreshButtons();
		navigation.Apply();
	}

	/// <summary>
	/// While hidden, seed edits do nothing; Reveal later requests a preview with whatever the field
	/// then holds.
	/// </summary>
	private void OnSeedChanged()
	{
		if (revealed)
		{
			preview.Clear();
			seedChangedAt = UnityEngine.Time.unscaledTime;
		}
	}

	private void OnGeneratorChanged()
	{
		Worldhalla.Plugin.Core.RegisteredGenerator registeredGenerator = SelectedWorldgen;
		// Switching generators discards settings edited for the previous one and starts from the
		// new one's defaults.
		settings = registeredGenerator?.DefaultSettings;
		generatorDescription.content.GetComponent<TMP_Text>().text = ((registeredGenerator != null) ? registeredGenerator.Description : Translations.Get(VANILLA_DESCRIPTION));
		generatorDescription.content.anchoredPosition = UnityEngine.Vector2.zero;
		worldSettingsSummary.text = "";
		generatorSettingsSummary.text = settings?.Summary() ?? "";
		// A generator switch regenerates at once and drops any pending seed debounce, since the
		// request already uses the current seed.
		if (revealed)
		{
			seedChangedAt = null;
			RequestPreview();
		}
	}

	/// <summary>
	/// Does nothing for vanilla or for a generator without a settings handler; if the handler
	/// throws while building its form, the error is logged and no dialog opens.
	/// </summary>
	private void OpenGeneratorSettings()
	{
		global::Worldhalla.Plugin.Core.RegisteredGenerator registeredGenerator = SelectedWorldgen;
		if (registeredGenerator == null)
		{
			return;
		}
		ISettingsHandler handler = registeredGenerator.SettingsHandler;
		if (handler == null || settings == null)
		{
			return;
		}
		ISettingsForm form;
		try
		{
			form = handler.CreateForm(settings);
		}
		catch (global::System.Exception ex)
		{
			Logger.LogError(string.Format("{0} failed to create its settings form: {1}", SelectedWorldgen.Guid, ex));
			return;
		}
		// The build delegate runs the form's result through WorldPayload.CheckSettings before
		// returning it; OnGeneratorSettingsAccepted is passed as the acceptance callback.
		settingsDialog.Open(Translations.Get("$wh_settings_title", SelectedWorldgen.Name), form.Controls, delegate
		{
			ISettings settings = form.Build();
			global::Worldhalla.Plugin.Core.WorldPayload.CheckSettings(settings);
			return settings;
		}, OnGeneratorSettingsAccepted);
	}

	private void OnGeneratorSettingsAccepted(ISettings accepted)
	{
		settings = accepted;
		generatorSettingsSummary.text = accepted.Summary();
		if (revealed)
		{
			seedChangedAt = null;
			RequestPreview();
		}
	}

	/// <summary>
	/// The spoiler popup appears only until it is confirmed once in a session; Open resets that,
	/// but Hide does not.
	/// </summary>
	private void OnPreviewClicked()
	{
		if (!revealed)
		{
			if (spoilerAccepted)
			{
				Reveal();
			}
			else
			{
				UnifiedPopup.Push(new YesNoPopup(Translations.Get(SPOILER_HEADER), Translations.Get(SPOILER_TEXT), delegate
				{
					UnifiedPopup.Pop();
					spoilerAccepted = true;
					Reveal();
				}, UnifiedPopup.Pop, false, false));
			}
		}
	}

	private void Reveal()
	{
		revealed = true;
		RequestPreview();
	}

	/// <summary>
	/// Leaves spoilerAccepted set, so the next reveal skips the popup.
	/// </summary>
	private void Hide()
	{
		revealed = false;
		seedChangedAt = null;
		preview.Clear();
		CloseDetails();
		settingsDialog.Close();
	}

	/// <summary>
	/// Seed, generator and settings are copied into locals, so the request uses the values from
	/// this moment even if the fields change later.
	/// </summary>
	private void RequestPreview()
	{
		string seed = seedField.text;
		global::Worldhalla.Plugin.Core.RegisteredGenerator worldgen = SelectedWorldgen;
		ISettings worldSettings = settings;
		preview.Request(delegate
		{
			return PreviewGeneration.Start(worldgen, seed, worldSettings);
		});
	}

	/// <summary>
	/// Example: a 1000×800 overlay gives 950×760 of room; a 1024×1024 frame gets scale min(1,
	/// 0.928, 0.742) = 0.742.
	/// </summary>
	private void OpenDetails()
	{
		locationsNote.SetActive(!LocationsSimulable);
		Vector2 available = ((RectTransform)detailsOverlay.transform).rect.size * DETAILS_SCREEN_FRACTION;
		Vector2 sizeDelta = detailsFrame.sizeDelta;
		float scale = Mathf.Min(1f, available.x / sizeDelta.x, available.y / sizeDelta.y);
		detailsFrame.localScale = new Vector3(scale, scale, 1f);
		detailsView = PreviewView.Whole;
		gamepadPan = Vector2.zero;
		detailsOverlay.SetActive(value: true);
	}

	/// <summary>
	/// Ignored when no preview generator exists or when that generator already has a run started;
	/// any earlier run is cancelled and its pins removed first.
	/// </summary>
	private void SimulateLocations()
	{
		if (!LocationsSimulable)
		{
			return;
		}
		WorldGenerator generator = preview.Generator;
		if (generator == null || generator == simulatedGenerator)
		{
			return;
		}
		simulatedGenerator = generator;
		simulation?.Cancel();
		simulation = new CancellationTokenSource();
		ClearLocationIcons();
		StartCoroutine(RunSimulation(generator, simulation.Token));
	}

	private IEnumerator RunSimulation(WorldGenerator generator, CancellationToken token)
	{
		Progress progress = new Progress();
		simulationProgress = progress;
		// Run comes from LocationSimulation and hands batches of placed locations to
		// ShowLocations.
		yield return Run(generator, progress, ShowLocations, token);
		// A newer run or a session reset has replaced simulationProgress, so this run leaves the
		// shared state alone.
		if (simulationProgress != progress)
		{
			yield break;
		}
		simulationProgress = null;
		// A run that produced no pins for its generator clears simulatedGenerator, which lets the
		// locations button be used again.
		if (locationIcons.Count == 0 && simulatedGenerator == generator)
		{
			simulatedGenerator = null;
		}
	}

	/// <summary>
	/// Results arriving after the preview moved to a different generator are dropped; new pins
	/// start at anchor zero until PlaceLocationIcons positions them.
	/// </summary>
	private void ShowLocations(List<Placed> placed)
	{
		if (preview.Generator != simulatedGenerator)
		{
			return;
		}
		foreach (Placed location in placed)
		{
			GameObject iconObject = new GameObject(location.name, typeof(RectTransform), typeof(RawImage));
			iconObject.transform.SetParent(detailsInput.transform, worldPositionStays: false);
			RawImage image = iconObject.GetComponent<RawImage>();
			image.texture = location.icon;
			image.raycastTarget = false;
			RectTransform rectTransform = image.rectTransform;
			rectTransform.sizeDelta = 40.32f * Vector2.one;
			rectTransform.anchoredPosition = Vector2.zero;
			locationIcons.Add((rect: rectTransform, position: location.position));
			if (location.caption != null)
			{
				AddCaption(rectTransform, location.caption);
			}
		}
	}

	/// <summary>
	/// The caption is anchored to the icon's bottom centre with its pivot at its top, so the text
	/// hangs just below the pin without wrapping.
	/// </summary>
	private void AddCaption(RectTransform icon, string text)
	{
		TMP_Text caption = palette.Label(icon, "Caption");
		caption.fontSharedMaterial = CaptionMaterial(caption);
		caption.text = text;
		caption.fontSize = CAPTION_FONT_SIZE;
		caption.horizontalAlignment = HorizontalAlignmentOptions.Center;
		caption.verticalAlignment = VerticalAlignmentOptions.Top;
		caption.textWrappingMode = TextWrappingModes.NoWrap;
		caption.raycastTarget = false;
		RectTransform rectTransform = caption.rectTransform;
		rectTransform.anchorMin = rectTransform.anchorMax = new Vector2(0.5f, 0f);
		rectTransform.pivot = new Vector2(0.5f, 1f);
		rectTransform.sizeDelta = new Vector2(CAPTION_WIDTH, 24f);
		rectTransform.anchoredPosition = Vector2.zero;
	}

	/// <summary>
	/// Copies the font material of the first caption it is given; every later caption shares that
	/// copy.
	/// </summary>
	private Material CaptionMaterial(TMP_Text caption)
	{
		if (captionMaterial != null)
		{
			return captionMaterial;
		}
		captionMaterial = new Material(caption.fontSharedMaterial);
		captionMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, 0.35f);
		captionMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, CAPTION_OUTLINE_WIDTH);
		captionMaterial.SetColor(ShaderUtilities.ID_OutlineColor, IconOutline.Ink);
		return captionMaterial;
	}

	private void ClearLocationIcons()
	{
		foreach (var locationIcon in locationIcons)
		{
			UnityEngine.Object.Destroy(locationIcon.rect.gameObject);
		}
		locationIcons.Clear();
	}

	/// <summary>Keeps the pins where they would be on the map at the current view.</summary>
	private void PlaceLocationIcons()
	{
		if (preview.Generator != simulatedGenerator || !preview.WorldRadius.HasValue)
		{
			ClearLocationIcons();
			return;
		}
		float worldRadius = preview.WorldRadius.Value;
		foreach (var locationIcon in locationIcons)
		{
			RectTransform rect = locationIcon.rect;
			Vector3 position = locationIcon.position;
			Vector2 anchor = detailsView.Normalized(new Vector2(position.x, position.z), worldRadius);
			rect.anchorMin = (rect.anchorMax = anchor);
		}
	}

	/// <summary>
	/// Offset is the drag's total so far, converted to details pixels and applied to the view saved
	/// at drag start.
	/// </summary>
	private void PanDetails(Vector2 offset)
	{
		detailsView = detailsDragStart.Panned(ToDetailsPixels(offset));
	}

	/// <summary>
	/// Zooms in for positive scroll and out for negative, about the cursor point in details pixels
	/// shifted by 512 (half the 1024 width).
	/// </summary>
	private void ZoomDetails(Vector2 at, float scroll)
	{
		if (scroll != 0f)
		{
			detailsView = detailsView.Zoomed(ToDetailsPixels(at) + 512f * Vector2.one, scroll > 0f);
		}
	}

	/// <summary>The left stick pans and the bumpers zoom.</summary>
	private void NavigateDetails()
	{
		if (!detailsOverlay.activeSelf || !detailsGroup.IsActive)
		{
			return;
		}
		Vector2 joyLeftStick = GetJoyLeftStick();
		if (joyLeftStick.magnitude > GAMEPAD_DEAD_ZONE)
		{
			// Example: full right stick at dt = 0.016 gives gamepadPan.x = -9.6, which pans by -10
			// and carries +0.4 into the next frame.
			gamepadPan -= joyLeftStick * (GAMEPAD_PAN_PIXELS_PER_SECOND * Time.unscaledDeltaTime);
			Vector2 wholePixels = new Vector2(Mathf.Round(gamepadPan.x), Mathf.Round(gamepadPan.y));
			gamepadPan -= wholePixels;
			detailsView = detailsView.Panned(wholePixels);
		}
		bool zoomIn = GetButtonDown("JoyMapZoomIn");
		if (zoomIn || GetButtonDown("JoyMapZoomOut"))
		{
			// The bumpers zoom about the same point a scroll at local (0, 0) would use.
			detailsView = detailsView.Zoomed(512f * Vector2.one, zoomIn);
		}
	}

	/// <summary>The right stick scrolls the generator description.</summary>
	private void ScrollDescription()
	{
		// A null group counts as active, so scrolling still works without a UIGroupHandler.
		if (group != null && !group.IsActive)
		{
			return;
		}
		float joyRightStickY = GetJoyRightStickY();
		float scrollable = generatorDescription.content.rect.height - generatorDescription.viewport.rect.height;
		if (Mathf.Abs(joyRightStickY) > GAMEPAD_DEAD_ZONE && scrollable > 0f)
		{
			// Pixels are converted to a normalized step: stick 1, dt 0.02 and 300 scrollable
			// pixels give 3 / 300 = 0.01.
			float step = joyRightStickY * GAMEPAD_SCROLL_PIXELS_PER_SECOND * Time.unscaledDeltaTime / scrollable;
			generatorDescription.verticalNormalizedPosition = Mathf.Clamp01(generatorDescription.verticalNormalizedPosition - step);
		}
	}

	private Vector2 ToDetailsPixels(Vector2 local)
	{
		// Scales local input units to the 1024-pixel details space; a 512-wide input area gives a
		// factor of 2.
		return local * (1024f / ((RectTransform)detailsInput.transform).rect.width);
	}

	private void CloseDetails()
	{
		detailsOverlay.SetActive(value: false);
	}

	private void ReportFailure()
	{
		Exception failure = preview.GetFailure();
		if (failure != null && failure != reportedFailure)
		{
			reportedFailure = failure;
			Logger.LogError(string.Format("World preview failed: {0}", failure));
		}
	}

	/// <summary>
	/// Busy covers both an active generation and a pending seed debounce; the last main render
	/// stays visible while generating, and the disc stands in otherwise.
	/// </summary>
	private void RefreshPreview()
	{
		WorldPreview.Phase currentPhase = preview.CurrentPhase;
		bool busy = revealed && (currentPhase == WorldPreview.Phase.Generating || seedChangedAt.HasValue);
		PreviewRender main = preview.Main;
		if (main != null && (currentPhase == WorldPreview.Phase.Generating || currentPhase == WorldPreview.Phase.Showing))
		{
			previewTexture.Show(main);
			previewImage.texture = previewTexture.texture;
		}
		else
		{
			previewImage.texture = discTexture;
		}
		previewLabel.text = Translations.Get(revealed ? (busy ? GENERATING : ((currentPhase == WorldPreview.Phase.Failed) ? FAILED : "")) : CLICK_TO_REVEAL);
		float? generationProgress = (busy ? preview.GenerationProgress : null);
		// A progress bar is shown when the preview reports a fraction, and the spinner when it
		// does not; percent is floored, so 0.999 reads 99%.
		progress.SetActive(generationProgress.HasValue);
		if (generationProgress.HasValue)
		{
			float fraction = generationProgress.Value;
			progressFill.fillAmount = fraction;
			progressPercent.text = string.Format("{0}%", Mathf.FloorToInt(fraction * 100f));
		}
		spinner.gameObject.SetActive(busy && !generationProgress.HasValue);
		if (busy && !generationProgress.HasValue)
		{
			spinner.Rotate(0f, 0f, SPINNER_DEGREES_PER_SECOND * Time.unscaledDeltaTime);
		}
	}

	/// <summary>
	/// The whole-world render is drawn underneath, and the render for the current view is drawn
	/// over it only when it is a different render; with no render, the placeholder fills the frame.
	/// </summary>
	private void RefreshDetails()
	{
		if (!detailsOverlay.activeSelf)
		{
			return;
		}
		detailsRing.SetActive(detailsView.IsWhole);
		PlaceLocationIcons();
		DetailsRender detailsRender = preview.EnsureDetails(detailsView);
		DetailsRender wholeDetails = preview.WholeDetails;
		detailsWholeImage.enabled = wholeDetails != null;
		if (wholeDetails != null)
		{
			detailsWholeTexture.Show(wholeDetails);
			detailsWholeImage.texture = detailsWholeTexture.texture;
			Place(detailsWholeImage, wholeDetails.view.PlacementIn(detailsView));
		}
		detailsImage.enabled = detailsRender == null || detailsRender != wholeDetails;
		if (detailsRender != null)
		{
			detailsTexture.Show(detailsRender);
			detailsImage.texture = detailsTexture.texture;
			Place(detailsImage, detailsRender.view.PlacementIn(detailsView));
		}
		else
		{
			detailsImage.texture = detailsPlaceholder;
			Place(detailsImage, new Rect(0f, 0f, 1f, 1f));
		}
	}

	private static void Place(RawImage image, Rect placement)
	{
		image.rectTransform.anchorMin = placement.min;
		image.rectTransform.anchorMax = placement.max;
	}

	/// <summary>
	/// The locations button stays disabled while the current preview's generator has a run in
	/// progress or finished with pins; the label shows the floored percent during a run.
	/// </summary>
	private void RefreshButtons()
	{
		global::Worldhalla.Plugin.Core.RegisteredGenerator selectedWorldgen = SelectedWorldgen;
		hideButton.interactable = revealed;
		detailsButton.interactable = revealed && preview.CanShowDetails;
		locationsButton.interactable = LocationsSimulable && preview.Generator != null && preview.Generator != simulatedGenerator;
		locationsLabel.text = ((simulationProgress != null) ? Translations.Get(LOCATIONS_PROGRESS, Mathf.FloorToInt(simulationProgress.Fraction * 100f).ToString()) : Translations.Get(LOCATIONS));
		worldSettingsButton.interactable = selectedWorldgen != null;
		generatorSettingsButton.interactable = ((selectedWorldgen != null) ? selectedWorldgen.SettingsHandler : null) != null;
	}
}
