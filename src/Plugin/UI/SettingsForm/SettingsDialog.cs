/*
 * Shows a modal form built from a list of Controls, with a label and a bound widget per control
 * cloned from hidden templates. Each widget writes its control, and the control's Changed event
 * writes back to the widget and revalidates. Validation runs the caller's settings builder and
 * shows either its error or an enabled Ok. Initialize must run once before Open so the buttons
 * have listeners, and Clear releases every binding and row before the form is reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Worldhalla.API.Settings;
using Worldhalla.API.Settings.Controls;
using Worldhalla.Plugin.Localization;
using Worldhalla.Plugin.UI.Util;
using GuiInputField = GUIFramework.GuiInputField;

namespace Worldhalla.Plugin.UI.SettingsForm;

public class SettingsDialog : MonoBehaviour
{
    private const float WIDTH = 560f;
    private const float PADDING = 16f;
    private const float TITLE_HEIGHT = 30f;
    private const float LABEL_HEIGHT = 26f;
    private const float FIELD_HEIGHT = 35f;
    private const float ROW_GAP = 10f;
    private const float BUTTON_WIDTH = 136f;
    private const float BUTTON_HEIGHT = 45f;
    private const float ERROR_HEIGHT = 40f;
    private const float BUTTON_GAP = 8f;
    private const string BUILD_FAILED = "$wh_settings_build_failed";

    /// <summary>
    /// Each entry unsubscribes one handler from a control's Changed event, so a control that
    /// outlives this form no longer reaches its widgets.
    /// </summary>
    private readonly List<Action> unbind = new();

    public RectTransform frame;
    public TMP_Text title;
    public RectTransform rows;
    public TMP_Text error;
    public Button okButton;
    public Button cancelButton;
    public TMP_Text labelTemplate;
    public TMP_Dropdown dropdownTemplate;
    public GuiInputField textFieldTemplate;
    public UIGroupHandler group;

    /// <summary>
    /// Non-null only between a successful Open and the next Clear; calling it builds the settings
    /// and returns the hand-over to onAccepted.
    /// </summary>
    private Func<Action> build;
    /// <summary>
    /// The first widget added, used as the group's default selection.
    /// </summary>
    private GameObject firstField;

    public bool IsOpen => build != null;

    public void Initialize()
    {
        okButton.onClick.AddListener(Accept);
        cancelButton.onClick.AddListener(Close);
        gameObject.SetActive(false);
    }

    // `buildSettings` makes the complete settings object from the current control values and throws
    // a SettingsException while any value is invalid; Ok is enabled exactly while it doesn't.
    public void Open<T>(string heading, IReadOnlyList<Control> controls, Func<T> buildSettings, Action<T> onAccepted)
    {
        // Drops any earlier form's rows and bindings so a reopened dialog doesn't stack rows.
        Close();

        try
        {
            // Rows start below the padding, the title and a gap: -(16 + 30 + 10) = -56.
            float y = -(PADDING + TITLE_HEIGHT + ROW_GAP);
            foreach (var control in controls)
                y = AddRow(control, y);

            // The settings are captured when build is called, so Accept hands over the exact
            // object it just validated.
            build = () => {
                var settings = buildSettings();
                return () => onAccepted(settings);
            };
        }
        catch (Exception e)
        {
            // An unsupported control or a failing template leaves the form cleared, and since
            // Close already hid it, nothing is shown.
            Logger.LogError($"Can't show settings form: {e}");
            Clear();
            return;
        }

        title.text = heading;
        Layout(controls.Count);

        // With no controls there is no field, so Cancel takes the initial selection.
        group.m_defaultElement = firstField != null ? firstField : cancelButton.gameObject;
        gameObject.SetActive(true);
        // Runs after activation so the error text and Ok state match the initial values before any
        // edit.
        Validate();
    }

    public void Close()
    {
        Clear();
        gameObject.SetActive(false);
    }

    private void Clear()
    {
        // Bindings are released before their widgets are destroyed.
        foreach (var action in unbind)
            action();
        unbind.Clear();

        foreach (Transform row in rows)
            Destroy(row.gameObject);

        build = null;
        firstField = null;
    }

    // Adds a label and its control below y and returns the top of the next row.
    private float AddRow(Control control, float y)
    {
        var label = Instantiate(labelTemplate.gameObject, rows).GetComponent<TMP_Text>();
        label.gameObject.SetActive(true);
        label.text = control.Label;
        // Each row takes 26 for the label, 35 for the field and 10 for the gap, 71 in all.
        Place(label.rectTransform, y, LABEL_HEIGHT);
        y -= LABEL_HEIGHT;

        var view = control switch {
            Select select => BindSelect(select),
            TextField textField => BindTextField(textField),
            _ => throw new NotSupportedException($"Control {control.GetType().Name} isn't supported by this Worldhalla version"),
        };
        Place((RectTransform)view.transform, y, FIELD_HEIGHT);
        firstField ??= view;

        return y - FIELD_HEIGHT - ROW_GAP;
    }

    private GameObject BindSelect(Select select)
    {
        var dropdown = Instantiate(dropdownTemplate.gameObject, rows).GetComponent<TMP_Dropdown>();
        dropdown.gameObject.SetActive(true);
        dropdown.ClearOptions();
        dropdown.AddOptions(select.Options.ToList());
        // Setting without notify keeps the initial sync from writing back into the control.
        dropdown.SetValueWithoutNotify(select.Selected);
        dropdown.RefreshShownValue();

        // The dropdown only writes the control; revalidation happens in Reflect when the control
        // raises Changed.
        dropdown.onValueChanged.AddListener(index => {
            select.Selected = index;
        });

        select.Changed += Reflect;
        unbind.Add(() => select.Changed -= Reflect);

        // A named method so the owner's delegate list can find it.
        void Reflect()
        {
            // Without notify, so reflecting a change doesn't fire onValueChanged and write the
            // value back.
            dropdown.SetValueWithoutNotify(select.Selected);
            dropdown.RefreshShownValue();
            Validate();
        }

        return dropdown.gameObject;
    }

    private GameObject BindTextField(TextField textField)
    {
        var input = Instantiate(textFieldTemplate.gameObject, rows).GetComponent<GuiInputField>();
        input.gameObject.SetActive(true);
        input.VirtualKeyboardTitle = textField.Label;
        input.SetTextWithoutNotify(textField.Text);

        // Every edit writes the control immediately, not on submit.
        input.onValueChanged.AddListener(text => textField.Text = text);

        // The text can change outside this field; show it here too.
        textField.Changed += Reflect;
        unbind.Add(() => textField.Changed -= Reflect);

        // A named method so the owner's delegate list can find it.
        void Reflect()
        {
            // Skips rewriting when the text already matches, as it does after this field's own
            // typing.
            if (input.text != textField.Text) input.SetTextWithoutNotify(textField.Text);
            Validate();
        }

        return input.gameObject;
    }

    private void Validate()
    {
        // Builds a whole settings object on every change only to test validity; the hand-over is
        // discarded.
        string error = TryBuild(out _);
        this.error.text = error ?? "";
        okButton.interactable = error == null;
    }

    private void Accept()
    {
        // Rebuilds on click instead of trusting the button state; if the values are invalid the
        // click does nothing.
        if (TryBuild(out var apply) != null) return;
        // Close runs before apply, so an onAccepted that opens the dialog again isn't undone by
        // this Close.
        Close();
        apply();
    }

    // Returns the error to show, or null with the action that hands the settings over.
    private string TryBuild(out Action handOver)
    {
        handOver = null;
        // A closed form has no builder and reports the generic failure.
        if (build == null)
            return Translations.Get(BUILD_FAILED);

        try
        {
            handOver = build();
            return null;
        }
        catch (SettingsException e)
        {
            // A SettingsException's message is shown to the user as is.
            return e.Message;
        }
        catch (Exception e)
        {
            // Any other exception is logged and replaced by the generic message.
            Logger.LogError($"Settings form failed to build settings: {e}");
            return Translations.Get(BUILD_FAILED);
        }
    }

    private void Layout(int rowCount)
    {
        // With two rows: 16 + 30 + 10 + 2 × 71 + 40 + 45 + 16 = 299.
        float height = PADDING + TITLE_HEIGHT + ROW_GAP + rowCount * (LABEL_HEIGHT + FIELD_HEIGHT + ROW_GAP)
            + ERROR_HEIGHT + BUTTON_HEIGHT + PADDING;
        frame.sizeDelta = new Vector2(WIDTH, height);
        // A long settings list would otherwise spill past the overlay's edges and leave Ok or
        // Cancel off-screen with no way to reach them.
        Rects.ScaleToFit(frame, (RectTransform)transform);

        Place(title.rectTransform, -PADDING, TITLE_HEIGHT);
        // Buttons sit above the bottom padding; with 299 this is -(299 - 16 - 45) = -238.
        float bottom = -(height - PADDING - BUTTON_HEIGHT);
        // The error band starts right under the last row, at -198 for two rows.
        Place(error.rectTransform, -(PADDING + TITLE_HEIGHT + ROW_GAP + rowCount * (LABEL_HEIGHT + FIELD_HEIGHT + ROW_GAP)), ERROR_HEIGHT);
        // 68 + 4 = 72, so buttons centred at ±72 leave an 8 gap between them.
        float step = BUTTON_WIDTH / 2 + BUTTON_GAP / 2;
        Rects.PlaceFromTop(okButton.transform, -step, bottom, BUTTON_WIDTH, BUTTON_HEIGHT);
        Rects.PlaceFromTop(cancelButton.transform, +step, bottom, BUTTON_WIDTH, BUTTON_HEIGHT);
    }

    private static void Place(RectTransform rect, float top, float height)
    {
        // Rows span the frame width minus both paddings, 560 - 32 = 528, centred horizontally.
        Rects.PlaceFromTop(rect, 0, top, WIDTH - 2 * PADDING, height);
    }

    private void OnDestroy()
    {
        // A form destroyed with its screen may have bindings yet to release.
        foreach (var action in unbind.ToList())
            action();
    }
}
