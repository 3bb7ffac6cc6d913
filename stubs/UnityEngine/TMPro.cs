// Stand-in for TextMesh Pro (TMPro): text components, dropdown and input field state and events.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro;

[Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
public enum HorizontalAlignmentOptions { Left = 1, Center = 2, Right = 4 }
public enum VerticalAlignmentOptions { Top = 256, Middle = 512, Bottom = 1024 }
public enum TextOverflowModes { Overflow, Ellipsis }
public enum TextWrappingModes { NoWrap, Normal }

/// <summary>
/// The property IDs are fixed constants here, unlike TextMesh Pro, where they come from
/// Shader.PropertyToID.
/// </summary>
public static class ShaderUtilities
{
    public static int ID_FaceDilate = 1;
    public static int ID_OutlineColor = 2;
    public static int ID_OutlineWidth = 3;
}

public class TMP_Text : MaskableGraphic
{
    public string text { get; set; } = "";
    public float fontSize { get; set; } = 36f;
    public FontStyles fontStyle { get; set; }
    public HorizontalAlignmentOptions horizontalAlignment { get; set; } = HorizontalAlignmentOptions.Left;
    public VerticalAlignmentOptions verticalAlignment { get; set; } = VerticalAlignmentOptions.Top;
    public TextOverflowModes overflowMode { get; set; }
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public Material fontSharedMaterial { get; set; } = new();
    public Vector4 margin { get; set; }
    public bool enableAutoSizing { get; set; }
    public bool richText { get; set; } = true;
}

public class TextMeshProUGUI : TMP_Text { }

public class TMP_Dropdown : Selectable
{
    [Serializable]
    public class OptionData
    {
        public string text;
        public Sprite image;
        public OptionData(string text) => this.text = text;
    }

    public class DropdownEvent : UnityEvent<int> { }

    int current;
    public List<OptionData> options { get; set; } = new();
    public TMP_Text captionText { get; set; }
    public TMP_Text itemText { get; set; }
    public DropdownEvent onValueChanged { get; set; } = new();

    public int value { get => current; set => Set(value, true); }
    public void SetValueWithoutNotify(int input) => Set(input, false);

    void Set(int input, bool notify)
    {
        if (input == current || options.Count == 0) return;
        current = Mathf.Clamp(input, 0, options.Count - 1);
        RefreshShownValue();
        if (notify) onValueChanged.Invoke(current);
    }

    public void RefreshShownValue()
    {
        if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(current, 0, options.Count - 1)].text : "";
    }

    public void AddOptions(List<string> names)
    {
        foreach (var n in names) options.Add(new OptionData(n));
        RefreshShownValue();
    }

    public void ClearOptions()
    {
        options.Clear();
        current = 0;
        RefreshShownValue();
    }
}

public class TMP_InputField : Selectable
{
    public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
    public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
    public class OnChangeEvent : UnityEvent<string> { }
    public class SubmitEvent : UnityEvent<string> { }

    string current = "";
    public OnChangeEvent onValueChanged { get; set; } = new();
    public SubmitEvent onEndEdit { get; set; } = new();
    public SubmitEvent onSubmit { get; set; } = new();
    public TMP_Text textComponent { get; set; }
    public Graphic placeholder { get; set; }
    public int characterLimit { get; set; }
    public ContentType contentType { get; set; }
    public LineType lineType { get; set; }

    public string text { get => current; set => Set(value, true); }
    public void SetTextWithoutNotify(string input) => Set(input, false);

    void Set(string input, bool notify)
    {
        input ??= "";
        if (characterLimit > 0 && input.Length > characterLimit) input = input.Substring(0, characterLimit);
        if (input == current) return;
        current = input;
        if (textComponent != null) textComponent.text = input;
        if (placeholder != null) placeholder.enabled = input.Length == 0;
        if (notify) onValueChanged.Invoke(input);
    }
}
