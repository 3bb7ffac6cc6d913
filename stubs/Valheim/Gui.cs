// Stand-in for the game's GUI pieces the plugin uses: input field, tooltip, UI groups, gamepad input and popups.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;

namespace GUIFramework
{
    public class OnInputSubmitEvent : UnityEvent<string> { }

    public class GuiInputField : TMP_InputField
    {
        public OnInputSubmitEvent OnInputSubmit = new();
        public string VirtualKeyboardTitle { get; set; }
    }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public RectTransform m_anchor;
    public Vector2 m_fixedPosition;

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
        m_anchor = anchor;
        m_fixedPosition = fixedPosition;
    }
}

// The active group with the highest priority takes input.
public class UIGroupHandler : MonoBehaviour
{
    static readonly List<UIGroupHandler> s_enabled = new();

    public GameObject m_defaultElement;
    public int m_groupPriority;

    public bool IsActive => s_enabled.Contains(this) && s_enabled.TrueForAll(other => other.m_groupPriority <= m_groupPriority);

    void OnEnable() => s_enabled.Add(this);
    void OnDisable() => s_enabled.Remove(this);
}

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
    public KeyCode m_keyCode;
    public string m_zinputKey;

    // A press clicks the button while it is interactable and the UI group above it, if any, takes input.
    void Update()
    {
        if (!ZInput.GetButtonDown(m_zinputKey) || GetComponent<UnityEngine.UI.Button>() is not { } button)
            return;
        var group = transform;
        while (group != null && group.GetComponent<UIGroupHandler>() == null)
            group = group.parent;
        if (group == null || group.GetComponent<UIGroupHandler>().IsActive)
            button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null));
    }
}

// Translates the texts on its object and below it when it wakes.
public class Localize : MonoBehaviour
{
    void Awake()
    {
        foreach (var label in GetComponentsInChildren<TMP_Text>(true))
            label.text = Localization.instance.Localize(label.text);
        foreach (var label in GetComponentsInChildren<UnityEngine.UI.Text>(true))
            label.text = Localization.instance.Localize(label.text);
    }
}

public class ServerListGui : MonoBehaviour
{
    public UnityEngine.UI.Button m_serverRefreshButton;
}

// Reads a stand-in gamepad: idle unless a test sets it.
public static class ZInput
{
    public static Vector2 LeftStick;
    public static float RightStickY;
    public static HashSet<string> ButtonsDown = new();

    public static Vector2 GetJoyLeftStick() => LeftStick;
    public static float GetJoyRightStickY() => RightStickY;
    public static bool GetButtonDown(string name) => ButtonsDown.Contains(name);
}

public delegate void PopupButtonCallback();

public abstract class PopupBase { }

public class YesNoPopup : PopupBase
{
    private readonly PopupButtonCallback m_yes;
    private readonly PopupButtonCallback m_no;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeHeader = true, bool localizeText = true)
    {
        Header = localizeHeader ? Localization.instance.Localize(header) : header;
        Text = localizeText ? Localization.instance.Localize(text) : text;
        m_yes = yesCallback;
        m_no = noCallback;
    }

    public string Header { get; }
    public string Text { get; }

    public void Answer(bool yes) => (yes ? m_yes : m_no)?.Invoke();
}

public static class UnifiedPopup
{
    /// <summary>
    /// Popups here are only kept on this stack and nothing is drawn, unlike the game, which shows
    /// them on screen.
    /// </summary>
    private static readonly Stack<PopupBase> s_popups = new();

    public static PopupBase Top => s_popups.TryPeek(out var top) ? top : null;

    public static bool IsVisible() => s_popups.Count > 0;
    public static void Push(PopupBase popup) => s_popups.Push(popup);
    public static void Pop() => s_popups.TryPop(out _);
}
