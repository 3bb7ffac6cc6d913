/*
 * Assembles the settings dialog's hierarchy under the given root: an overlay, a frame, a stretched
 * rows container, title and error labels, hidden templates and the two buttons. It hands these to
 * a SettingsDialog on the overlay and then calls Initialize, which wires the buttons and hides the
 * overlay.
 */
using TMPro;
using UnityEngine;
using Worldhalla.Plugin.UI.Util;

namespace Worldhalla.Plugin.UI.SettingsForm;

public static class SettingsDialogBuilder
{
    private const string NAME = "WorldhallaSettings";

    // Starts disabled until it is opened.
    public static SettingsDialog Build(GuiElementPalette palette, Transform root)
    {
        var overlay = palette.Overlay(root, NAME);

        // This is the dialog's frame; every child below is parented to it.
        var frame = palette.Frame(overlay);

        // Rows live in their own rect, stretched over the frame.
        var content = new GameObject("Rows", typeof(RectTransform));
        content.transform.SetParent(frame, false);
        // Stretched over the frame so rows placed from the top share the frame's top-centre
        // reference.
        Rects.Stretch((RectTransform)content.transform);

        var title = palette.Label(frame, "topic");
        title.horizontalAlignment = HorizontalAlignmentOptions.Center;

        var error = palette.Label(frame, "error");
        error.horizontalAlignment = HorizontalAlignmentOptions.Center;
        error.verticalAlignment = VerticalAlignmentOptions.Middle;
        error.textWrappingMode = TextWrappingModes.Normal;
        error.color = Theme.Error;
        error.enableAutoSizing = false;
        // Auto-sizing is turned off first so TextMesh Pro keeps the scaled fixed size.
        error.fontSize *= Theme.ERROR_FONT_SCALE;

        var labelTemplate = palette.Label(frame, "LabelTemplate");
        labelTemplate.horizontalAlignment = HorizontalAlignmentOptions.Left;
        // Templates stay inactive; the dialog clones them and activates each clone.
        labelTemplate.gameObject.SetActive(false);

        var dropdownTemplate = palette.Dropdown(frame, "DropdownTemplate");
        dropdownTemplate.gameObject.SetActive(false);

        var textFieldTemplate = palette.TextField(frame, "TextField");
        textFieldTemplate.gameObject.SetActive(false);

        // On the overlay, so the dialog's SetActive shows and hides the overlay with everything in
        // it.
        var dialog = overlay.AddComponent<SettingsDialog>();
        dialog.frame = frame;
        dialog.title = title;
        dialog.rows = (RectTransform)content.transform;
        dialog.error = error;
        dialog.okButton = palette.Button(frame, "Ok", "$wh_settings_ok", "ButtonX");
        dialog.cancelButton = palette.Button(frame, "Cancel", "$wh_settings_cancel", "ButtonB");
        dialog.group = GuiElementPalette.OverlayGroup(overlay);
        dialog.labelTemplate = labelTemplate;
        dialog.dropdownTemplate = dropdownTemplate;
        dialog.textFieldTemplate = textFieldTemplate;
        // Last, because it adds listeners to the buttons assigned above.
        dialog.Initialize();

        return dialog;
    }
}
