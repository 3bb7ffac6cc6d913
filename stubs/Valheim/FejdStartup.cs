// Stand-in for the game's start menu: FejdStartup and the scene objects it owns.
using System;
using System.Collections.Generic;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    internal static bool s_connectErrorShown;

    public GameObject m_createWorldPanel;
    public GuiInputField m_newWorldName;
    public GuiInputField m_newWorldSeed;
    public Button m_newWorldDone;
    public GameObject m_serverListPanel;
    public GameObject m_settingsPrefab;
    public Scrollbar m_patchLogScroll;
    public GameObject m_worldListElement;
    public RectTransform m_worldListRoot;
    public Button m_worldStart;
    public Button m_worldNew;
    public GameObject m_connectionFailedPanel;
    public TMP_Text m_connectionFailedError;
    public GameObject m_worldSourceInfoPanel;
    public RectTransform m_tooltipAnchor;
    public RectTransform m_tooltipSecondaryAnchor;

    public List<World> m_worlds = new();
    public List<GameObject> m_worldListElements = new();
    public World m_world;
    public bool m_startingWorld;

    private string m_serverName;
    private string m_worldName;
    private int m_serverPort = 2456;

    public void Awake()
    {
        instance = this;
        if (Launcher.HasArg("-nographics") || Launcher.HasArg("-batchmode"))
        {
            if (!ParseServerArguments())
            {
                Application.Quit();
                return;
            }
            ZNet.StartServer(m_world, m_serverPort, true);
            return;
        }
        if (Launcher.GetArg("-connect") is { } address)
        {
            var parts = address.Split(':');
            ZNet.StartClient(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 2456);
            return;
        }
        var panel = m_newWorldName.transform.parent;
        m_worldStart.onClick.AddListener(OnWorldStart);
        m_worldNew.onClick.AddListener(OnWorldNew);
        m_newWorldDone.onClick.AddListener(OnNewWorldDone);
        panel.Find("Cancel").GetComponent<Button>().onClick.AddListener(() => m_createWorldPanel.SetActive(false));
        panel.Find("GenerateSeed").GetComponent<Button>().onClick.AddListener(() => m_newWorldSeed.text = World.GenerateSeed());
        UpdateWorldList(true);
    }

    public bool ParseServerArguments()
    {
        m_serverName = Launcher.GetArg("-name") ?? "Dedicated";
        m_worldName = Launcher.GetArg("-world");
        if (Launcher.GetArg("-savedir") is { } saveDir)
            SaveSystem.SaveDir = saveDir;
        if (m_worldName == null)
        {
            Console.WriteLine("Missing -world <name>");
            return false;
        }
        if (Launcher.GetArg("-port") is { } port && !int.TryParse(port, out m_serverPort))
        {
            Console.WriteLine($"-port '{port}' is not a number");
            return false;
        }
        m_world = World.GetCreateWorld(m_worldName, FileHelpers.FileSource.Local);
        return true;
    }

    public void OnWorldNew()
    {
        m_createWorldPanel.SetActive(true);
        m_newWorldName.text = "";
        m_newWorldSeed.text = World.GenerateSeed();
    }

    public void OnNewWorldDone()
    {
        string name = m_newWorldName.text;
        string seed = m_newWorldSeed.text;
        if (name.Length == 0)
            return;
        m_world = new World(name, seed);
        m_world.SaveWorldMetaData(DateTime.Now);
        m_createWorldPanel.SetActive(false);
        UpdateWorldList(true);
        int index = m_worlds.FindIndex(w => w.m_name == name);
        if (index >= 0)
            SelectWorld(index);
    }

    public void OnWorldStart()
    {
        if (m_world == null || m_startingWorld || m_world.m_dataError != World.SaveDataError.NoError)
            return;
        m_startingWorld = true;
        // This starts the server at once, on the fixed port 2456. The game instead loads its main
        // scene to start the world.
        ZNet.StartServer(m_world, 2456, false);
        if (ZNet.m_loadError)
        {
            m_startingWorld = false;
            Destroy(ZNet.instance.gameObject);
            ShowConnectError();
            return;
        }
        Console.WriteLine($"Started world '{m_world.m_name}'");
    }

    public void SelectWorld(int index) => m_world = m_worlds[index];

    /// <summary>
    /// centerSelection is ignored in this stub. The game uses it to scroll the list to the selected
    /// world.
    /// </summary>
    public void UpdateWorldList(bool centerSelection)
    {
        m_worlds = SaveSystem.GetWorldList();
        foreach (var element in m_worldListElements)
            Destroy(element);
        m_worldListElements.Clear();
        for (int i = 0; i < m_worlds.Count; i++)
        {
            var world = m_worlds[i];
            var element = Instantiate(m_worldListElement, m_worldListRoot);
            element.name = world.m_name;
            element.transform.Find("name").GetComponent<TMP_Text>().text = world.m_name;
            element.GetComponent<UITooltip>().Set(world.m_name, "Seed: " + world.m_seedName);
            int index = i;
            element.GetComponent<Button>().onClick.AddListener(() => SelectWorld(index));
            m_worldListElements.Add(element);
        }
    }

    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        var status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.GetConnectionStatus();
        // These are fixed English texts. The game sets this label from localized $error_ keys
        // instead.
        m_connectionFailedError.text = status switch
        {
            ZNet.ConnectionStatus.ErrorVersion => "Incompatible version",
            ZNet.ConnectionStatus.ErrorDisconnected => "Disconnected",
            ZNet.ConnectionStatus.ErrorConnectFailed => "Failed to connect",
            ZNet.ConnectionStatus.ErrorPassword => "Wrong password",
            ZNet.ConnectionStatus.ErrorAlreadyConnected => "Already connected",
            ZNet.ConnectionStatus.ErrorBanned => "Banned",
            ZNet.ConnectionStatus.ErrorFull => "Server is full",
            _ => ZNet.m_loadError ? "Failed to load the world" : status.ToString(),
        };
        m_connectionFailedPanel.SetActive(true);
        s_connectErrorShown = true;
    }
}

// Builds the start menu the way the scene holds it: objects and fields set before FejdStartup wakes.
internal static class MenuBuilder
{
    public static FejdStartup Build()
    {
        var menu = new GameObject("Menu", typeof(RectTransform));
        menu.SetActive(false);
        ((RectTransform)menu.transform).sizeDelta = new Vector2(1920f, 1080f);
        var s = menu.AddComponent<FejdStartup>();
        var root = menu.transform;
        // Prefabs live under an inactive holder, so they never wake.
        var prefabs = Node("Prefabs", root);
        prefabs.gameObject.SetActive(false);

        s.m_createWorldPanel = Node("CreateWorld", root).gameObject;
        s.m_createWorldPanel.SetActive(false);
        Stretch((RectTransform)s.m_createWorldPanel.transform);
        var panel = Node("Panel", s.m_createWorldPanel.transform);
        Stretch(panel);
        panel.gameObject.AddComponent<CanvasGroup>();
        panel.gameObject.AddComponent<UIGroupHandler>().m_groupPriority = 1;
        Add<Image>(Node("bkg", panel));
        Text("topic", panel, "$menu_newworld", 32f);
        Text("name", panel, "$menu_worldname", 20f);
        Text("name_tip", panel, "$menu_worldnametip", 16f);
        s.m_newWorldName = Field("WorldName", panel, 20);
        Text("seed", panel, "$menu_seed", 20f);
        s.m_newWorldSeed = Field("WorldSeed", panel, 10);
        Add<Image>(Node("Image", ButtonNode("GenerateSeed", panel, 35f, 35f).transform));
        s.m_newWorldDone = ButtonNode("Done", panel, 200f, 45f);
        Text("Text", s.m_newWorldDone.transform, "$menu_create", 24f);
        var hint = Node("gamepad_hint", s.m_newWorldDone.transform);
        Text("Text", hint, "$KEY_ButtonA", 16f);
        var gamePad = s.m_newWorldDone.gameObject.AddComponent<UIGamePad>();
        gamePad.m_hint = hint.gameObject;
        gamePad.m_zinputKey = "JoyButtonA";
        Text("Text", ButtonNode("Cancel", panel, 200f, 45f).transform, "$menu_cancel", 24f);

        s.m_serverListPanel = Node("ServerList", root).gameObject;
        s.m_serverListPanel.SetActive(false);
        var refresh = ButtonNode("Refresh", s.m_serverListPanel.transform, 35f, 35f);
        Add<Image>(Node("Image", refresh.transform));
        s.m_serverListPanel.AddComponent<ServerListGui>().m_serverRefreshButton = refresh;

        s.m_settingsPrefab = Node("Settings", prefabs).gameObject;
        var dropdownNode = Node("Language", s.m_settingsPrefab.transform, 300f, 35f);
        var dropdown = Add<TMP_Dropdown>(dropdownNode);
        dropdown.targetGraphic = Add<Image>(dropdownNode);
        Text("Title", dropdownNode, "$settings_language", 20f);
        dropdown.captionText = Text("Label", dropdownNode, "", 20f);
        Add<Image>(Node("Arrow", dropdownNode, 20f, 20f));
        var template = Node("Template", dropdownNode);
        template.gameObject.SetActive(false);
        dropdown.itemText = Text("Item Label", Node("Item", template), "", 20f);
        dropdown.AddOptions(["English"]);
        dropdown.RefreshShownValue();

        var patchLog = Node("PatchLog", root, 400f, 300f);
        s.m_patchLogScroll = Add<Scrollbar>(Node("Scrollbar", patchLog, 10f, 300f));
        s.m_patchLogScroll.targetGraphic = Add<Image>(s.m_patchLogScroll.transform);
        s.m_patchLogScroll.direction = Scrollbar.Direction.BottomToTop;

        var tooltip = Node("Tooltip", prefabs, 300f, 120f);
        var tooltipBkg = Node("Bkg", tooltip);
        Add<Image>(tooltipBkg);
        Add<VerticalLayoutGroup>(tooltipBkg).spacing = 6f;
        var topic = Text("Topic", tooltipBkg, "", 22f);
        topic.fontStyle = FontStyles.Bold;
        topic.color = new Color(1f, 0.63f, 0.24f);
        Text("Text", tooltipBkg, "", 18f);

        var worldList = Node("WorldList", root, 600f, 500f);
        s.m_worldListRoot = Node("List", worldList, 600f, 460f);
        var element = Node("WorldElement", prefabs, 560f, 40f);
        Add<Button>(element).targetGraphic = Add<Image>(element);
        Add<UITooltip>(element).m_tooltipPrefab = tooltip.gameObject;
        var name = Text("name", element, "", 20f).rectTransform;
        // The name column hangs from the row's left edge.
        name.anchorMin = Vector2.zero;
        name.anchorMax = new Vector2(0f, 1f);
        name.offsetMin = new Vector2(10f, 0f);
        name.offsetMax = new Vector2(550f, 0f);
        s.m_worldListElement = element.gameObject;
        s.m_worldStart = ButtonNode("Start", worldList, 200f, 45f);
        Text("Text", s.m_worldStart.transform, "$menu_start", 24f);
        s.m_worldNew = ButtonNode("New", worldList, 200f, 45f);
        Text("Text", s.m_worldNew.transform, "$menu_newworld", 24f);
        s.m_worldSourceInfoPanel = Node("SourceInfo", worldList).gameObject;
        s.m_worldSourceInfoPanel.SetActive(false);
        s.m_tooltipAnchor = Node("TooltipAnchor", worldList, 0f, 0f);
        s.m_tooltipSecondaryAnchor = Node("TooltipSecondaryAnchor", worldList, 0f, 0f);

        s.m_connectionFailedPanel = Node("ConnectionFailed", root, 600f, 200f).gameObject;
        s.m_connectionFailedPanel.SetActive(false);
        s.m_connectionFailedError = Text("Error", s.m_connectionFailedPanel.transform, "", 24f);

        menu.SetActive(true);
        return s;
    }

    static RectTransform Node(string name, Transform parent, float width = 100f, float height = 100f)
    {
        var node = new GameObject(name, typeof(RectTransform));
        node.transform.SetParent(parent, false);
        var rect = (RectTransform)node.transform;
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    static T Add<T>(Transform node) where T : Component => node.gameObject.AddComponent<T>();

    static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }

    static TMP_Text Text(string name, Transform parent, string text, float size)
    {
        var label = Add<TextMeshProUGUI>(Node(name, parent, 200f, size + 6f));
        label.text = text;
        label.fontSize = size;
        if (text.StartsWith('$'))
            label.gameObject.AddComponent<Localize>();
        return label;
    }

    static Button ButtonNode(string name, Transform parent, float width, float height)
    {
        var node = Node(name, parent, width, height);
        var button = Add<Button>(node);
        button.targetGraphic = Add<Image>(node);
        return button;
    }

    // An input field as TextMeshPro lays it out: a masked text area holding the placeholder and the text.
    static GuiInputField Field(string name, Transform parent, int limit)
    {
        var node = Node(name, parent, 360f, 35f);
        var field = Add<GuiInputField>(node);
        field.targetGraphic = Add<Image>(node);
        var area = Node("Text Area", node);
        Stretch(area);
        Add<RectMask2D>(area);
        var placeholder = Text("Placeholder", area, "...", 20f);
        placeholder.fontStyle = FontStyles.Italic;
        field.placeholder = placeholder;
        field.textComponent = Text("Text", area, "", 20f);
        Stretch(field.textComponent.rectTransform);
        field.characterLimit = limit;
        return field;
    }
}
