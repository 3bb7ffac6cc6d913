/*
 * Runs the create-world dialog's session. Initialize wires gamepad navigation, the tile's events
 * and the field and dropdown listeners. Open rebuilds the generator list, selects the configured
 * default and clears per-session state. Each Update fires any delayed seed request, advances the
 * WorldPreview, logs new failures and pushes state to the tile, the details overlay and the
 * buttons. Previews are requested only while the tile is revealed. A seed edit waits for half a
 * second without further edits, while generator or settings changes request at once. Initialize
 * must run before Open, since ResetSession uses the preview that Initialize creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.API.Settings;
using Worldhalla.Plugin.Core;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.SettingsForm;
using Worldhalla.Plugin.UI.Util;
using static Worldhalla.Plugin.Localization.Translations;
using Logger = Worldhalla.Plugin.Logger;

namespace Worldhalla.Plugin.UI.CreateWorld
{
    // The custom-world layer over vanilla's create screen: a generator picker with its
    // settings, and a live preview of the chosen world in the right column.
    public class WorldCreationDialog : MonoBehaviour
    {
        /// <summary>
        /// Sorted in Open; dropdown entry i + 1 is generators[i], because entry 0 is vanilla.
        /// </summary>
        private List<RegisteredGenerator> generators = new List<RegisteredGenerator>();

        // Settings are per-world; the app-wide defaults are read at the start of each new one
        private WorldhallaSettings worldhallaSettings = WorldhallaSettings.Default;
        private const string VANILLA_OPTION = "Valheim";
        private const string GUID_COLOR = "#8a8a8a";

        public GuiInputField nameField;
        public GuiInputField seedField;
        public TMP_Dropdown generatorDropdown;
        public ScrollRect generatorDescription;
        public TMP_Text worldSettingsSummary;
        public TMP_Text generatorSettingsSummary;
        public Button worldSettingsButton;
        public Button generatorSettingsButton;
        public Button newSeedButton;
        public Button doneButton;
        public Button cancelButton;
        public PreviewTile tile;
        public DetailsOverlay details;
        public LocationsLayer locations;
        public SettingsDialog settingsDialog;

        // Gamepad navigation over the dialog's two columns
        private NavigationGrid navigation;
        private UIGroupHandler group;

        private WorldPreview preview;
        private ISettings settings;
        private const float SEED_DEBOUNCE_SECONDS = 0.5f;
        /// <summary>
        /// The time of the latest seed edit while revealed, or null when no delayed request is
        /// pending. Each edit restarts it: edits at 10.0 and 10.3 request on the first frame at
        /// 10.8 or later.
        /// </summary>
        private float? seedChangedAt;

        /// <summary>
        /// The last failure logged. It is compared by reference, so the same exception isn't logged
        /// every frame.
        /// </summary>
        private Exception reportedFailure;

        private const float GAMEPAD_DEAD_ZONE = 0.2f;
        private const float GAMEPAD_SCROLL_PIXELS_PER_SECOND = 150.0f;
        private const string VANILLA_DESCRIPTION = "$wh_vanilla_description";

        public void Initialize()
        {
            // Column 0: name, seed, generator and the two settings buttons;
            // column 1: the tile, its buttons and the start/cancel pair
            navigation = new NavigationGrid(new Selectable[][][]
            {
                new Selectable[][]
                {
                    new Selectable[] { nameField },
                    new Selectable[] { seedField, newSeedButton },
                    new Selectable[] { generatorDropdown },
                    new Selectable[] { worldSettingsButton },
                    new Selectable[] { generatorSettingsButton }
                },
                new Selectable[][]
                {
                    new Selectable[] { tile.button },
                    new Selectable[] { tile.hideButton, tile.detailsButton },
                    new Selectable[] { doneButton, cancelButton }
                }
            });
            
            // May be null; ScrollDescription then treats the dialog as active.
            group = GetComponent<UIGroupHandler>();
            preview = new WorldPreview(tile.size);
            
            locations.Initialize(preview);

            seedField.onValueChanged.AddListener(_ => OnSeedChanged());
            generatorDropdown.onValueChanged.AddListener(_ => OnGeneratorChanged());
            newSeedButton.interactable = true;
            // Setting the text fires onValueChanged, so a new seed goes through the same delay as
            // typing.
            newSeedButton.onClick.AddListener(() => seedField.text = World.GenerateSeed());
            
            // Revealing requests at once; only seed edits are delayed.
            tile.Revealed += RequestPreview;
            tile.Hidden += OnPreviewHidden;
            tile.DetailsRequested += details.Open;

            worldSettingsButton.onClick.AddListener(() => Logger.LogInfo
            (
                "World settings screen is not implemented yet"
            ));
            generatorSettingsButton.onClick.AddListener(OpenGeneratorSettings);
        }

        public void Open()
        {
            // Ties on name fall back to the GUID, so the order is stable.
            generators = Registry.Generators.Values
                .OrderBy(generator => generator.Name)
                .ThenBy(generator => generator.Guid)
                .ToList();
            const string noParse = "noparse";

            generatorDropdown.ClearOptions();
            // noparse keeps rich-text tags in names or GUIDs from being applied; the GUID is shown
            // in grey after the name.
            generatorDropdown.AddOptions(new[] { VANILLA_OPTION }
                .Concat(generators.Select(generator =>
                    $"<{noParse}>{generator.Name}</{noParse}> <color={GUID_COLOR}>(<{noParse}>{generator.Guid}</{noParse}>)</color>"))
                .ToList());
            // FindIndex gives -1 when the default GUID isn't registered, so -1 + 1 selects
            // vanilla. WithoutNotify keeps OnGeneratorChanged from running before the reset below.
            generatorDropdown.SetValueWithoutNotify(generators.FindIndex(generator =>
                    generator.Guid == NewWorldDefaults.WorldgenGuid)
                + 1);
            generatorDropdown.RefreshShownValue();

            // The session is reset first, so the tile is hidden and OnGeneratorChanged only sets
            // up settings without requesting a preview.
            ResetSession();
            worldhallaSettings = WorldhallaSettings.Default;
            OnGeneratorChanged();
        }

        private void OnDisable()
        {
            ResetSession();
        }

        // Revealing is part of the session: opening the dialog hides the map again
        private void ResetSession()
        {
            tile.ResetSession();
            seedChangedAt = null;
            preview.Clear();
            details.Close();
            settingsDialog.Close();
            locations.ResetSession();
        }

        private void Update()
        {
            // Fires once the quiet period has passed, and clears itself so it fires once per burst
            // of edits.
            if (seedChangedAt is { } changedAt && Time.unscaledTime - changedAt >= SEED_DEBOUNCE_SECONDS)
            {
                seedChangedAt = null;
                RequestPreview();
            }

            // Tick runs after any new request and before the failure check and the refreshes, so
            // this frame's state is what gets shown.
            preview.Tick();
            ReportFailure();
            // The pending flag lets the tile show the spinner during the delay.
            tile.Refresh(preview, seedChangedAt != null);
            details.Refresh(preview);
            ScrollDescription();
            
            RefreshButtons();
            
            navigation.Apply();
        }
        
        private void OnSeedChanged()
        {
            // Edits while hidden are ignored; a later reveal reads the current seed text.
            if (!tile.IsRevealed)
                return;
            preview.Clear();
            seedChangedAt = Time.unscaledTime;
        }

        private void OnGeneratorChanged()
        {
            RegisteredGenerator worldgen = SelectedWorldgen;
            // Vanilla has no settings, so it gets null.
            settings = worldgen == null ? null : InitialSettings(worldgen);
            
            generatorDescription.content.GetComponent<TMP_Text>().text = worldgen == null
                ? Get(VANILLA_DESCRIPTION)
                : worldgen.Description;
            // Resets the description's scroll offset for the new text.
            generatorDescription.content.anchoredPosition = Vector2.zero;
            
            worldSettingsSummary.text = "";
            generatorSettingsSummary.text = settings?.Summary() ?? "";
            RequestPreviewIfRevealed();
        }

        private static ISettings InitialSettings(RegisteredGenerator worldgen)
        {
            // Configured settings apply only to the default worldgen, and only when settings were
            // given and the generator has a handler.
            if (worldgen.Guid == NewWorldDefaults.WorldgenGuid
                && NewWorldDefaults.Settings is { } settingsArgs
                && worldgen.SettingsHandler is { } handler)
            {
                try
                {
                    // A parse or check failure of any kind is logged, and the generator's defaults
                    // are used.
                    ISettings configured = handler.BuildSettingsFromCommandLine(settingsArgs);
                    WorldPayload.CheckSettings(configured);
                    return configured;
                }
                catch (Exception exception)
                {
                    Logger.LogWarning
                    (
                        $"Configured settings '{settingsArgs}' for worldgen '{worldgen.Guid}' can't be used, starting from its defaults: {exception.Message}"
                    );
                }
            }

            return worldgen.DefaultSettings;
        }

        private void OpenGeneratorSettings()
        {
            RegisteredGenerator worldgen = SelectedWorldgen;
            // Needs both a handler and current settings, so vanilla never opens a form.
            if (worldgen?.SettingsHandler is not { } handler || settings == null)
                return;

            ISettingsForm form;
            try
            {
                form = handler.CreateForm(settings);
            }
            catch (Exception exception)
            {
                Logger.LogError($"{SelectedWorldgen.Guid} failed to create its settings form: {exception}");
                return;
            }

            // The local settings inside the builder shadow the field. The field changes only when
            // OnGeneratorSettingsAccepted receives the accepted value.
            settingsDialog.Open<ISettings>
            (
                Get("$wh_settings_title", SelectedWorldgen.Name),
                form.Controls,
                () =>
                {
                    ISettings settings = form.Build();
                    WorldPayload.CheckSettings(settings);
                    return settings;
                },
                OnGeneratorSettingsAccepted
            );
        }

        private void OnGeneratorSettingsAccepted(ISettings accepted)
        {
            settings = accepted;
            generatorSettingsSummary.text = accepted.Summary();
            RequestPreviewIfRevealed();
        }

        // A stale seed edit mustn't request a preview for a hidden map
        private void OnPreviewHidden()
        {
            // Any dialog showing the hidden map's details or settings is closed as well.
            seedChangedAt = null;
            preview.Clear();
            details.Close();
            settingsDialog.Close();
        }

        // Requests a preview for the current pick iff the player has asked to see one
        private void RequestPreviewIfRevealed()
        {
            if (!tile.IsRevealed)
                return;
            // A pending seed edit is dropped, since this request already reads the current seed
            // text.
            seedChangedAt = null;
            RequestPreview();
        }

        // The seed, the generator and its settings are captured on the main thread
        // before the request is made.
        private void RequestPreview()
        {
            string seed = seedField.text;
            RegisteredGenerator worldgen = SelectedWorldgen;
            ISettings generatorSettings = settings;
            // Later edits to the fields don't change a request already made, because the lambda
            // uses these locals.
            preview.Request(() => PreviewGeneration.Start(worldgen, seed, generatorSettings));
        }

        // Scrolls a long generator description with the gamepad's right stick
        private void ScrollDescription()
        {
            // Only an inactive group blocks scrolling; a missing one doesn't.
            if (group is { IsActive: false })
                return;

            float stick = ZInput.GetJoyRightStickY();
            float overflow = generatorDescription.content.rect.height
                - generatorDescription.viewport.rect.height;
            // Nothing happens inside the dead zone or when the text already fits.
            if (Mathf.Abs(stick) <= GAMEPAD_DEAD_ZONE || overflow <= 0.0f)
                return;

            // Pixels are turned into a fraction of the scrollable range. Stick 1 at dt 0.02 moves
            // 3 px; with 300 px of overflow that is 0.01, and a positive stick lowers the position
            // towards 0.
            float normalized = (stick * GAMEPAD_SCROLL_PIXELS_PER_SECOND * Time.unscaledDeltaTime)
                / overflow;
            generatorDescription.verticalNormalizedPosition = Mathf.Clamp01
            (
                generatorDescription.verticalNormalizedPosition - normalized
            );
        }

        // Logs each preview failure once
        private void ReportFailure()
        {
            Exception failure = preview.GetFailure();
            if (failure == null || ReferenceEquals(failure, reportedFailure))
                return;
            reportedFailure = failure;
            Logger.LogError($"World preview failed: {failure}");
        }

        private void RefreshButtons()
        {
            RegisteredGenerator worldgen = SelectedWorldgen;
            locations.RefreshButton();
            // World settings need a custom generator; generator settings also need a handler.
            worldSettingsButton.interactable = worldgen != null;
            generatorSettingsButton.interactable = worldgen?.SettingsHandler != null;
        }

        /// <returns>the worldgen selected in the dropdown, null while vanilla is picked</returns>
        public RegisteredGenerator SelectedWorldgen
        {
            get
            {
                int index = generatorDropdown.value - 1; // index 0 is vanilla
                // Anything out of range, vanilla included, gives null.
                return index < 0 || index >= generators.Count ? null : generators[index];
            }
        }

        public ISettings Settings
        {
            get => settings;
        }

        public WorldhallaSettings WorldhallaSettings
        {
            get => worldhallaSettings;
        }
    }
}
