/*
 * Drives the clickable map disc each frame. Refresh reads the preview's phase and progress and
 * from them picks the image, the label, the spinner or progress ring, and which icon buttons are
 * usable. The first click in a session goes through a spoiler confirmation. Later clicks reveal at
 * once. Reveal and Hide flip IsRevealed and raise Revealed or Hidden, so the owner can start or
 * drop generation. Initialize must run after size and the button fields are set, since it builds
 * the texture from size and hooks the buttons.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.Plugin.UI.Preview;
using Worldhalla.Plugin.UI.Preview.Rendering;
using static Worldhalla.Plugin.Localization.Translations;

namespace Worldhalla.Plugin.UI.CreateWorld
{
    // The map disc, built from raw UGUI components.
    public class PreviewTile : MonoBehaviour
    {
        /// <summary>
        /// Negative, so the spinner turns clockwise at three quarters of a turn per second.
        /// </summary>
        private const float SPINNER_DEGREES_PER_SECOND = -270.0f;

        /// <summary>
        /// Translation keys, passed through Get before they are shown.
        /// </summary>
        private const string SPOILER_HEADER = "$wh_spoiler_header";
        private const string SPOILER_TEXT = "$wh_spoiler_text";
        private const string CLICK_TO_REVEAL = "$wh_preview_click_to_reveal";
        private const string GENERATING = "$wh_preview_generating";
        private const string FAILED = "$wh_preview_failed";

        public RawImage image;
        public Button button;
        public TMP_Text label;
        public RectTransform spinner;
        public GameObject progress;
        public Image progressFill;
        public TMP_Text progressPercent;
        public Texture2D discTexture;
        public int size;
        public Button hideButton;
        public Button detailsButton;

        public bool IsRevealed { get; private set; }
        public event Action Revealed;
        public event Action Hidden;
        public event Action DetailsRequested;

        private PreviewTexture texture;
        /// <summary>
        /// Set once the spoiler popup is accepted. Only ResetSession clears it, so after Hide a
        /// click reveals again without asking.
        /// </summary>
        private bool spoilerAccepted;

        public void Initialize()
        {
            texture = new PreviewTexture(size);
            button.onClick.AddListener(OnClicked);
            hideButton.onClick.AddListener(Hide);
            // The lambda reads the event at click time, so handlers added after Initialize still
            // run.
            detailsButton.onClick.AddListener(() => DetailsRequested?.Invoke());
        }

        // Revealing is part of the dialog session: opening the dialog hides the map.
        public void ResetSession()
        {
            IsRevealed = false;
            spoilerAccepted = false;
        }

        public void Refresh(WorldPreview preview, bool pending)
        {
            WorldPreview.Phase phase = preview.CurrentPhase;
            // A pending seed edit already counts as generating, so the spinner shows during the
            // caller's delay. A hidden tile never counts as generating.
            bool generating = IsRevealed && (phase == WorldPreview.Phase.Generating || pending);
            
            PreviewRender render = preview.Main;
            // A render shows while it is still being sampled as well as once it is done.
            if (render != null && phase is WorldPreview.Phase.Sampling or WorldPreview.Phase.Done)
            {
                texture.Show(render);
                image.texture = texture.texture;
            }
            else 
                image.texture = discTexture;
            
            // The order is priority: hidden wins over everything, then generating (so a failed
            // phase with a pending edit still reads as generating), then failed.
            label.text = Get
            (
                !IsRevealed ? CLICK_TO_REVEAL
                : generating ? GENERATING
                : phase == WorldPreview.Phase.Failed ? FAILED
                : ""
            );
            
            // While generating, a spinner until the first progress report; then the ring fills
            float? progressValue = !generating ? null : preview.GenerationProgress;
            // GenerationProgress may be null before the first report, which leaves the ring
            // hidden.
            progress.SetActive(progressValue.HasValue);
            if (progressValue is { } completion)
            {
                progressFill.fillAmount = completion;
                // Floored, so 0.999 reads 99% and 100% appears only at full completion.
                progressPercent.text = $"{Mathf.FloorToInt(completion * 100.0f)}%";
            }

            spinner.gameObject.SetActive(generating && progressValue == null);
            // The rotation builds up over frames. It uses unscaled time, so it keeps turning when
            // the time scale is zero.
            if (generating && progressValue == null)
                spinner.Rotate(0.0f, 0.0f, SPINNER_DEGREES_PER_SECOND * Time.unscaledDeltaTime);
            
            hideButton.interactable = IsRevealed;
            // Details also need the preview to say it can show them.
            detailsButton.interactable = IsRevealed && preview.CanShowDetails;
        }

        private void OnClicked()
        {
            // A click on an already revealed map does nothing.
            if (IsRevealed)
                return;
            if (spoilerAccepted)
            {
                Reveal();
                return;
            }

            // Yes closes the popup, remembers the acceptance and reveals. No only closes it,
            // leaving the tile hidden and the acceptance unset.
            UnifiedPopup.Push(new YesNoPopup
            (
                Get(SPOILER_HEADER),
                Get(SPOILER_TEXT),
                () =>
                {
                    UnifiedPopup.Pop();
                    spoilerAccepted = true;
                    Reveal();
                },
                UnifiedPopup.Pop
            ));
        }

        private void Reveal()
        {
            IsRevealed = true;
            Revealed?.Invoke();
        }

        private void Hide()
        {
            IsRevealed = false;
            Hidden?.Invoke();
        }
    }
}
