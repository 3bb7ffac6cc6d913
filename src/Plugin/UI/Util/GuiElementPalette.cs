/*
 * Builds template UI elements once, copying widgets from the start screen. Each copy is stripped
 * of vanilla listeners, tooltips, placeholders and localizers, then parked under an inactive shelf
 * object. The factory methods clone a template under a given parent, rename it, and apply per-use
 * tweaks such as text, icons or gamepad bindings. The templates live under the startup transform,
 * so the constructor must run before any instance factory call. The static helpers build their
 * objects from scratch and need no templates.
 */
using System;
using System.Linq;
using GUIFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Worldhalla.Plugin.UI.Util
{
    /// <summary>
    /// Hands out copies of vanilla elements, taken once from the start screen and kept on a hidden shelf. <br /><br />
    ///
    /// Use <see cref="Theme"/> for reuseable styles!
    /// </summary>
    public sealed class GuiElementPalette
    {
        public const string GAMEPAD_BACK = "ButtonB";
        public const string GAMEPAD_CONFIRM = "ButtonX";
        public const string GAMEPAD_ACTION = "ButtonY";

        private const string ICON_CHILD = "Image";
        private const string LABEL_SOURCE = "seed";
        private const string BACKGROUND = "bkg";

        private const int OVERLAY_GROUP_PRIORITY = 2;

        private readonly TMPro.TMP_Text label;
        private readonly Button button;
        private readonly Button iconButton;
        private readonly TMPro.TMP_Dropdown dropdown;
        private readonly GuiInputField textField;
        private readonly GameObject textBox;
        private readonly Scrollbar scrollbar;
        /// <summary>
        /// Null when the panel has no child named BACKGROUND. Frame then adds no background copy.
        /// </summary>
        private readonly GameObject? background;

        public GuiElementPalette(FejdStartup startup)
        {
            var shelf = NewShelf(startup, "WorldhallaPalette");

            // The world name field's parent is used as the panel, and the label and background
            // templates are found among its children by name.
            var panel = startup.m_newWorldName.transform.parent;

            // If no child named LABEL_SOURCE exists, Find yields null and this line throws. The
            // template's text is emptied so copies start blank.
            label = Copy(panel.Find(LABEL_SOURCE).gameObject, shelf, "Label").GetComponent<TMPro.TMP_Text>();
            label.text = "";

            Transform? background = panel.Find(BACKGROUND);
            if (background != null)
                this.background = Copy(background.gameObject, shelf, BACKGROUND);

            button = Copy(startup.m_newWorldDone.gameObject, shelf, "Button").GetComponent<Button>();
            // Forced on so every copy starts clickable, whatever state the source button was in.
            button.interactable = true;

            iconButton = Copy(startup.m_serverListPanel.GetComponentInChildren<ServerListGui>(true).m_serverRefreshButton.gameObject, shelf, "IconButton").GetComponent<Button>();

            foreach (var clickable in new[] { button, iconButton })
            {
                // Fresh event objects drop any listeners the source buttons carried, so a copy's
                // clicks reach only handlers added later. Tooltips are destroyed too, so copies
                // carry none.
                clickable.onClick = new Button.ButtonClickedEvent();
                foreach (var tooltip in clickable.GetComponentsInChildren<UITooltip>(true))
                    UnityEngine.Object.DestroyImmediate(tooltip);
            }

            // Takes the first dropdown found in the settings prefab, inactive ones included.
            dropdown = Copy(startup.m_settingsPrefab.GetComponentInChildren<TMPro.TMP_Dropdown>(true).gameObject, shelf, "Dropdown").GetComponent<TMPro.TMP_Dropdown>();
            // Leaves the caption as the only text directly under the dropdown.
            RemoveExternalCaption(dropdown);
            // Long option text is cut off with an ellipsis instead of overflowing, and rich text
            // tags in options are rendered.
            dropdown.captionText.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            dropdown.itemText.overflowMode = TMPro.TextOverflowModes.Ellipsis;

            dropdown.captionText.richText = true;
            dropdown.itemText.richText = true;

            // Drops the listeners of the source dropdown.
            dropdown.onValueChanged = new TMPro.TMP_Dropdown.DropdownEvent();

            // The seed field serves as the single-line free-text template.
            textField = Copy(startup.m_newWorldSeed.gameObject, shelf, "TextField").GetComponent<GuiInputField>();
            ClearTextField(textField);

            // The world name field is copied, but ClearTextBox turns it into plain, non-editable
            // text.
            textBox = Copy(startup.m_newWorldName.gameObject, shelf, "TextBox");
            ClearTextBox(textBox);

            scrollbar = Copy(startup.m_patchLogScroll.gameObject, shelf, "Scrollbar").GetComponent<Scrollbar>();
            scrollbar.onValueChanged = new Scrollbar.ScrollEvent();
            // Navigation is off, so keyboard or gamepad focus never lands on the scrollbar.
            // BottomToTop puts value 1 at the top, matching ScrollRect's vertical position.
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
        }

        /// <summary> Copy of the panel's own label, showing <paramref name="text"/>. </summary>
        public TMPro.TMP_Text Label(Transform parent, string name, string text = "")
        {
            // Copies the label template, then SetText may add a Localize component.
            TMPro.TMP_Text label = Instantiate(this.label, parent, name);
            SetText(label, text);

            return label;
        }

        /// <summary> Copy of vanilla's button. </summary>
        public Button Button(Transform parent, string name, string text, string? gamepadButton = null)
        {
            var button = Instantiate(this.button, parent, name);
            // Runs before the caption is set. With a null key, every UIGamePad under the copy is
            // removed, so the button shows no hint.
            SetGamepadButton(button, gamepadButton);
            // Only the first text component found under the button gets the caption.
            SetText(button.GetComponentInChildren<TMPro.TMP_Text>(true), text);
            return button;
        }

        /// <summary> Copy of vanilla's refresh button, optionally with another icon. </summary>
        public Button IconButton(Transform parent, string name, Sprite? icon = null)
        {
            Button button = Instantiate(this.iconButton, parent, name);
            // Icon buttons never keep a gamepad binding.
            SetGamepadButton(button, gamepadButton: null);

            if (icon != null)
                button.transform.Find(ICON_CHILD).GetComponent<Image>().sprite = icon;

            return button;
        }

        /// <summary> Vanilla options-style dropdown. </summary>
        public TMPro.TMP_Dropdown Dropdown(Transform parent, string name)
        {
            return Instantiate(this.dropdown, parent, name);
        }

        /// <summary> Free form single line text field. </summary>
        public GuiInputField TextField(Transform parent, string name)
        {
            return Instantiate(this.textField, parent, name);
        }

        /// <summary>
        /// Plain text box, NOT a text field. <br /><br />
        ///
        /// Set text by accessing <see cref="TMPro.TMP_Text.text"/> field.
        /// </summary>
        public TMPro.TMP_Text TextBox(Transform parent, string name)
        {
            // The template is a GameObject, so it is cloned directly. The returned value is the
            // inner text component, not the copy's root.
            GameObject textBox = UnityEngine.Object.Instantiate(this.textBox, parent);
            textBox.name = name;

            return textBox.GetComponentInChildren<TMPro.TMP_Text>(true);
        }

        /// <summary>
        /// Plain text box that scrolls vertically, with a scrollbar to the right. <br />
        /// <paramref name="name"/> names the copied text box, not the text object.
        /// </summary>
        public ScrollRect ScrollingTextBox(Transform parent, string name)
        {
            TMPro.TMP_Text text = TextBox(parent, name);
            // Switches from the Ellipsis mode set by ClearTextBox to Overflow, so the text grows
            // instead of being cut.
            text.overflowMode = TMPro.TextOverflowModes.Overflow;

            var rect = text.rectTransform;
            // Anchored across the top edge with a top pivot and zero offsets. The width follows
            // the viewport while the ContentSizeFitter sets the height from the text, so content
            // grows downward from the top.
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 1f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Treats the text's parent as the viewport and that parent's parent as the scroll
            // host.
            var viewport = (RectTransform)rect.parent;
            // The RectMask2D clips text outside the viewport. It is added only when none is there.
            if (viewport.GetComponent<RectMask2D>() == null)
                viewport.gameObject.AddComponent<RectMask2D>();

            // Vanilla scrollbar
            var grandparent = viewport.parent;
            // The scrollbar becomes a sibling of the viewport under the scroll host.
            var scrollbar = Instantiate(this.scrollbar, grandparent, "Scrollbar");
            var scrollbarRect = (RectTransform)scrollbar.transform;

            // The width is read before the anchors change, so it is the template's own width. The
            // bar then stretches to full height along the right edge at that width.
            float scrollWidth = scrollbarRect.rect.width;
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = Vector2.one;
            scrollbarRect.pivot = new Vector2(1f, 0.5f);
            scrollbarRect.sizeDelta = new Vector2(scrollWidth, 0f);
            scrollbarRect.anchoredPosition = Vector2.zero;

            // Margin z is the right margin, so adding the scrollbar width keeps text from running
            // under the bar. For example, a 20-wide bar adds 20 on the right.
            text.margin += new Vector4(0, 0, scrollWidth, 0);

            var view = grandparent.gameObject.AddComponent<ScrollRect>();
            view.viewport = viewport;
            view.content = rect;
            view.horizontal = false;
            view.vertical = true;
            view.movementType = ScrollRect.MovementType.Clamped;
            view.inertia = false;
            // Each scroll delta moves the content by that many font sizes. For example, at font
            // size 18, one notch of delta 1 moves 18 units.
            view.scrollSensitivity = text.fontSize;
            view.verticalScrollbar = scrollbar;
            // The scrollbar hides itself while the text fits inside the viewport.
            view.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            return view;
        }

        /// <summary> Stretched overlay in the theme's overlay color. </summary>
        public GameObject Overlay(Transform root, string name)
        {
            // Built from scratch rather than copied, so no template is needed.
            var graphic = new GameObject(name, typeof(RectTransform), typeof(Image));
            graphic.transform.SetParent(root, worldPositionStays: false);
            Rects.Stretch((RectTransform)graphic.transform);
            graphic.GetComponent<Image>().color = Theme.Overlay;

            return graphic;
        }

        /// <summary> A frame on the overlay, with a copy of the vanilla panel background if there was one. </summary>
        public RectTransform Frame(GameObject overlay)
        {
            var frame = new GameObject("Frame", typeof(RectTransform)).transform;
            frame.SetParent(overlay.transform, worldPositionStays: false);

            // The background copy sits under the frame and is named BACKGROUND. It is skipped when
            // the panel had no background.
            if (background != null)
                UnityEngine.Object.Instantiate(background, frame).name = BACKGROUND;

            return (RectTransform)frame;
        }

        /// <summary> Adds a private <see cref="UIGroupHandler"/> to an overlay, just make sure to deactivate to restore input. </summary>
        public static UIGroupHandler OverlayGroup(GameObject overlay)
        {
            // Both components go on the overlay itself, so deactivating the overlay also
            // deactivates its group handler.
            overlay.AddComponent<CanvasGroup>();
            var handler = overlay.AddComponent<UIGroupHandler>();
            handler.m_groupPriority = OVERLAY_GROUP_PRIORITY;
            return handler;
        }

        /// <summary> Raw image showing <paramref name="texture"/>, not a raycast target unless asked. </summary>
        public static RawImage RawImage(Transform parent, string name, Texture texture, bool raycastTarget = false)
        {
            var imageObject = new GameObject(name, typeof(RectTransform), typeof(RawImage));
            imageObject.transform.SetParent(parent, worldPositionStays: false);

            RawImage image = imageObject.GetComponent<RawImage>();
            image.texture = texture;
            // Defaults to false so decorative images don't catch pointer events.
            image.raycastTarget = raycastTarget;
            return image;
        }

        /// <summary> Colors that show the graphic only while highlighted, selected or pressed. </summary>
        public static ColorBlock ShownWhenSelected(ColorBlock colors)
        {
            // ColorBlock is a struct, so the caller's value is untouched and the result must be
            // assigned back. With normal and disabled clear and the rest white at multiplier 1,
            // the graphic is invisible unless highlighted, selected or pressed.
            colors.normalColor = colors.disabledColor = Color.clear;
            colors.highlightedColor = colors.selectedColor = colors.pressedColor = Color.white;
            colors.colorMultiplier = 1f;
            return colors;
        }

        internal static Transform NewShelf(FejdStartup startup, string name)
        {
            var shelf = new GameObject(name, typeof(RectTransform));
            // Deactivated before parenting, so templates under the shelf never become active or
            // visible while the startup screen is.
            shelf.SetActive(false);
            shelf.transform.SetParent(startup.transform, worldPositionStays: false);
            return shelf.transform;
        }

        private static T Instantiate<T>(T template, Transform parent, string name) where T : UnityEngine.Component
        {
            // Cloning a component clones its whole GameObject and returns the matching component
            // on the copy.
            var instance = UnityEngine.Object.Instantiate(template, parent);
            instance.name = name;

            return instance;
        }

        internal static GameObject Copy(GameObject original, Transform shelf, string name)
        {
            var copy = UnityEngine.Object.Instantiate(original, shelf);
            copy.name = name;

            // Avoid magically setting localized ones, unless we set that ourselves.
            foreach (var localize in copy.GetComponentsInChildren<Localize>(true))
                UnityEngine.Object.DestroyImmediate(localize);

            return copy;
        }

        private static void ClearTextField(GuiInputField field)
        {
            // With the placeholder gone, an empty field shows nothing.
            if (field.placeholder != null)
                UnityEngine.Object.DestroyImmediate(field.placeholder.gameObject);

            // Don't let any vanilla observers react to whatever we let the user type.
            field.onValueChanged = new TMPro.TMP_InputField.OnChangeEvent();
            field.onEndEdit = new TMPro.TMP_InputField.SubmitEvent();
            field.onSubmit = new TMPro.TMP_InputField.SubmitEvent();
            field.OnInputSubmit = new OnInputSubmitEvent();

            // Type whatever you want.
            field.contentType = TMPro.TMP_InputField.ContentType.Standard;
            field.lineType = TMPro.TMP_InputField.LineType.SingleLine;
            // A limit of 0 means no character limit. The text carried over from the source is
            // cleared.
            field.characterLimit = 0;
            field.text = "";
        }

        private static void ClearTextBox(GameObject copy)
        {
            // Assumes the copied name field has a TMP_InputField on its root. The text component
            // is read before the field is destroyed, because it is reached only through the field.
            var field = copy.GetComponent<TMPro.TMP_InputField>();
            var text = field.textComponent;

            if (field.placeholder != null)
                UnityEngine.Object.DestroyImmediate(field.placeholder.gameObject);

            // Not modifiable anyway.
            UnityEngine.Object.DestroyImmediate(field);

            text.text = "";
            text.textWrappingMode = TMPro.TextWrappingModes.Normal;
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            text.horizontalAlignment = TMPro.HorizontalAlignmentOptions.Left;
            text.verticalAlignment = TMPro.VerticalAlignmentOptions.Top;

            // Auto sizing is turned off first so it can't override the scaled size. Scaling the
            // template once means every text box copy inherits the smaller font.
            text.enableAutoSizing = false;
            text.fontSize *= Theme.SMALL_FONT_SCALE;
        }

        private static void SetGamepadButton(Button copy, string? gamepadButton)
        {
            // With a key, each UIGamePad under the button is rebound. Without one, each is
            // destroyed together with its hint object.
            foreach (var gamePad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                if (gamepadButton != null)
                {
                    SetGamepadButton(gamePad, gamepadButton);
                    continue;
                }

                if (gamePad.m_hint != null)
                    UnityEngine.Object.DestroyImmediate(gamePad.m_hint);

                UnityEngine.Object.DestroyImmediate(gamePad);
            }
        }

        private static void SetGamepadButton(UIGamePad gamePad, string button)
        {
            // For example, GAMEPAD_BACK yields the zinput key "JoyButtonB" and the hint text
            // "$KEY_ButtonB". KeyCode.None leaves only the zinput key active.
            gamePad.m_zinputKey = "Joy" + button;
            gamePad.m_keyCode = KeyCode.None;

            if (gamePad.m_hint == null)
                return;

            foreach (var text in gamePad.m_hint.GetComponentsInChildren<TMPro.TMP_Text>(true))
                text.text = "$KEY_" + button;

            foreach (var text in gamePad.m_hint.GetComponentsInChildren<Text>(true))
                text.text = "$KEY_" + button;

            // Added after the hint text is set, so the "$KEY_" token gets localized. Copy had
            // removed any earlier Localize.
            gamePad.m_hint.AddComponent<Localize>();
        }

        private static void RemoveExternalCaption(TMPro.TMP_Dropdown dropdown)
        {
            // ToList snapshots the children first, because DestroyImmediate changes the child list
            // during iteration. Only direct children are checked.
            foreach (var child in dropdown.transform.Cast<Transform>().ToList())
                if (child.GetComponent<TMPro.TMP_Text>() != null && child != dropdown.captionText.transform)
                    UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        private static void SetText(TMPro.TMP_Text label, string text)
        {
            label.text = text;
            // Only text starting with '$' gets a Localize component. Plain and empty text stay
            // exactly as given.
            if (text.StartsWith("$"))
                label.gameObject.AddComponent<Localize>();
        }
    }
}
