// Stand-in for the game's input, HUD and menus (nothing is drawn: each keeps the state that
// `world` prints and reacts to the typed buttons where the game would), its console and chat,
// the world-modifier sliders, global keys and random events.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using StandIn;
using UnityEngine;
using UnityEngine.StandIn;

namespace TMPro
{
    /// <summary>
    /// TMP_Text here is a plain class with a public text field that starts as an empty string. In
    /// TextMeshPro it is an abstract UI component, and text is a property whose setter updates the
    /// rendered text.
    /// </summary>
    public class TMP_Text { public string text = ""; }
    /// <summary>
    /// TMP_InputField here is a plain class with just a text field that starts as an empty string.
    /// In TextMeshPro it is a selectable UI component, and text is a property whose setter updates
    /// the field and raises its value-changed event.
    /// </summary>
    public class TMP_InputField { public string text = ""; }
}

namespace GUIFramework
{
    public class GuiInputField { }
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and processes (string.GetHashCode does not).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381, hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            return hash1 + hash2 * 1566083941;
        }
    }
}

// Messages of the stand-in itself, printed like the game's log.
public static class GameLog
{
    public static void Info(string text) => System.Console.Out.WriteLine("[Game] " + text);
    public static void Error(string text) => System.Console.Out.WriteLine("[Game] ERROR " + text);
}

public static class ZInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => InputState.IsHeld(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => InputState.IsDown(name);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static float GetJoyLeftStickX() => Input.GetAxis("JoyLeftStickX");
    public static float GetJoyLeftStickY() => Input.GetAxis("JoyLeftStickY");
    public static float GetJoyRightStickX() => Input.GetAxis("JoyRightStickX");
    public static float GetJoyRightStickY() => Input.GetAxis("JoyRightStickY");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static void Show() { }
}

public class Localization
{
    public static Localization instance = new Localization();
    /// <summary>
    /// Localize gives back the text unchanged, so any $-prefixed tokens stay in the string. The
    /// game's Localize would replace them with translated text.
    /// </summary>
    public string Localize(string text) => text;
}

public class Talker
{
    public enum Type { Normal = 1 }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) => System.Console.Out.WriteLine("[Message] " + text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public Transform m_radialMenu;
    internal bool m_pieceSelection;

    void Awake()
    {
        instance = this;
        m_radialMenu = new GameObject("RadialMenu").transform;
        m_radialMenu.gameObject.SetActive(false);
    }

    void OnDestroy() { if (instance == this) { instance = null; if (m_radialMenu != null) Destroy(m_radialMenu.gameObject); } }

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !player.TakeInput()) return;
        if (player.InPlacementMode() && ZInput.GetButtonDown("BuildMenu")) TogglePieceSelection();
        if (ZInput.GetButtonDown("OpenRadial")) m_radialMenu.gameObject.SetActive(true);
    }

    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelection;
    public static void HidePieceSelection() { if (instance != null) instance.m_pieceSelection = false; }
    public static bool InRadial() => instance != null && instance.m_radialMenu.gameObject.activeSelf;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TogglePieceSelection()
    {
        m_pieceSelection = !m_pieceSelection;
        if (m_pieceSelection) BuildUi.instance?.OpenBuildMenu();
    }
}

public class BuildUi : MonoBehaviour
{
    public static BuildUi instance;
    internal int m_opened;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBuildMenu() { m_opened++; }
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { Small = 1, Large }
    public static Minimap instance;
    internal MapMode m_mode = MapMode.Small;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (Player.m_localPlayer != null && ZInput.GetButtonDown("Map"))
            SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
    }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapMode(MapMode mode) { m_mode = mode; }
}

public class Menu : MonoBehaviour
{
    static bool s_visible;
    public static bool IsVisible() => s_visible;

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        s_visible = !s_visible;
        GameLog.Info(s_visible ? "Menu opened" : "Menu closed");
    }
}

public class Container : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMPro.TMP_Text m_weight = new TMPro.TMP_Text();
    bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_visible;

    void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (ZInput.GetButtonDown("Inventory")) { if (m_visible) Hide(); else Show(null, 1); }
        if (m_visible) UpdateInventoryWeight(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Container container, int activeGroup = 1) { m_visible = true; }

    public void Hide() { m_visible = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInventoryWeight(Player player)
    {
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
    }
}

public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { m_visible = true; }

    void Hide() { m_visible = false; }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    bool m_visible;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_visible;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(string topic, string text, int charLimit) { m_visible = true; }

    public void Hide() { m_visible = false; }
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    internal string m_shown = "";
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(string topic, string text) { m_shown = topic; }
}

public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    internal readonly List<Character> m_shown = new List<Character>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // A HUD shows for every other living character near the local player.
    void LateUpdate()
    {
        m_shown.Clear();
        foreach (Character c in Character.GetAllCharacters().ToList())
            if (c != null && TestShow(c, true)) m_shown.Add(c);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    bool TestShow(Character c, bool isVisible)
    {
        Player local = Player.m_localPlayer;
        return isVisible && local != null && (object)c != local && !c.IsDead() && Vector3.Distance(c.transform.position, local.transform.position) < 30f;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        internal void Run(ConsoleEventArgs args) => m_action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    protected virtual string Prefix => "[Console] ";

    public void AddString(string text) => System.Console.Out.WriteLine(Prefix + text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryRunCommand(string text)
    {
        string[] words = (text ?? "").Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        AddString("> " + text);
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command)) { AddString("Unknown command " + words[0]); return; }
        try { command.Run(new ConsoleEventArgs { Args = words, Context = this }); }
        catch (Exception e) { AddString("Command failed: " + e.Message); }
    }

    // The stand-in's own commands: world time, events and the server's ban tools.
    static Terminal()
    {
        new ConsoleCommand("help", "List the commands.", a => a.Context.AddString(string.Join(", ", commands.Keys.OrderBy(k => k))));
        new ConsoleCommand("skiptime", "skiptime SECONDS: advance world time.", a => OnServer(a, () => ZNet.instance.SkipTime(a.Length > 1 && double.TryParse(a.Args[1], out double s) ? s : 240.0)));
        new ConsoleCommand("sleep", "Skip to the next morning.", a => OnServer(a, () => ZNet.instance.SleepUntilMorning()));
        new ConsoleCommand("event", "event NAME: start a random event.", a => OnServer(a, () => RandEventSystem.instance.StartEvent(a.Length > 1 ? a.Args[1] : "army_eikthyr")));
        new ConsoleCommand("stopevent", "End the running random event.", a => OnServer(a, () => RandEventSystem.instance.StopEvent()));
        new ConsoleCommand("kick", "kick NAME/ACCOUNT", a => Admin(a, "Kick", n => ZNet.instance.Kick(n)));
        new ConsoleCommand("ban", "ban NAME/ACCOUNT", a => Admin(a, "Ban", n => ZNet.instance.Ban(n)));
        new ConsoleCommand("unban", "unban ACCOUNT", a => Admin(a, "Unban", n => ZNet.instance.Unban(n)));
        new ConsoleCommand("banned", "List the banned accounts.", a => Admin(a, "PrintBanned", n => a.Context.AddString("Banned: " + string.Join(", ", ZNet.instance.Banned))));
    }

    static void OnServer(ConsoleEventArgs args, Action action)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer()) args.Context.AddString("Only the server runs " + args.Args[0] + ".");
        else action();
    }

    static void Admin(ConsoleEventArgs args, string rpc, Action<string> local)
    {
        string user = args.Length > 1 ? string.Join(" ", args.Args.Skip(1)) : "";
        if (ZNet.instance == null) return;
        if (ZNet.instance.IsServer()) local(user);
        else ZNet.instance.SendRemote(rpc, user);
    }
}

public class Console : Terminal
{
    public static Console instance;
    public Transform m_chatWindow;
    void Awake() { instance = this; m_chatWindow = new GameObject("ConsoleWindow").transform; m_chatWindow.gameObject.SetActive(false); }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeSelf;
}

public class Chat : Terminal
{
    public static Chat instance;
    public TMPro.TMP_InputField m_input = new TMPro.TMP_InputField();
    protected override string Prefix => "[Chat] ";
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }

    // Typed chat arrives whole through the `chat` command, so the field never keeps focus.
    public bool HasFocus() => false;

    // Text typed into the chat field: a leading "/" runs it as a command, anything else is said.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InputText()
    {
        string text = m_input.text;
        if (string.IsNullOrWhiteSpace(text)) return;
        if (text.StartsWith("/")) TryRunCommand(text.Substring(1));
        else SendText(Talker.Type.Normal, text);
    }

    public void SendText(Talker.Type type, string text)
    {
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, "ChatMessage", GameRuntime.PlayerName, text);
    }

    internal void OnChatMessage(string name, string text) => AddString(name + ": " + text);
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    internal string m_activeEvent = "";
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    internal void StartEvent(string name) { m_activeEvent = name; GameLog.Info("Event started: " + name); }
    internal void StopEvent() { GameLog.Info(m_activeEvent.Length > 0 ? "Event stopped: " + m_activeEvent : "No event running"); m_activeEvent = ""; }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    internal static List<string> s_loadedKeys = new List<string>();
    readonly List<string> m_globalKeys = new List<string>();
    internal readonly Dictionary<string, float> m_rates = new Dictionary<string, float>();

    void Awake()
    {
        instance = this;
        if (ZNet.instance != null && ZNet.instance.IsServer()) m_globalKeys.AddRange(s_loadedKeys);
        UpdateWorldRates();
    }

    void OnDestroy() { if (instance == this) instance = null; }

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    void GlobalKeyAdd(string name, bool canSaveToServerOptionKeys = true)
    {
        name = name.ToLowerInvariant();
        if (!m_globalKeys.Contains(name)) m_globalKeys.Add(name);
    }

    void GlobalKeyRemove(string name, bool canSaveToServerOptionKeys = true) => m_globalKeys.Remove(name.ToLowerInvariant());

    internal void SendGlobalKeys(long peer)
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (string key in m_globalKeys) pkg.Write(key);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", pkg);
    }

    internal void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        if (ZNet.instance == null || ZNet.instance.IsServer()) return;
        m_globalKeys.Clear();
        for (int i = pkg.ReadInt(); i > 0; i--) m_globalKeys.Add(pkg.ReadString());
        UpdateWorldRates();
    }

    // Multipliers the world's modifier keys set (a key "name value" is a percentage).
    public void UpdateWorldRates()
    {
        m_rates.Clear();
        foreach (string rate in new[] { "resourcerate", "enemydamage", "playerdamage", "eventrate" }) m_rates[rate] = 1f;
        foreach (string key in m_globalKeys)
        {
            string[] parts = key.Split(' ');
            if (parts.Length == 2 && m_rates.ContainsKey(parts[0]) && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float value))
                m_rates[parts[0]] = value / 100f;
        }
    }
}

public enum WorldModifiers { Combat = 1, DeathPenalty, Resources, Raids, Portals }
public enum WorldModifierOption { Default, None, Less, MuchLess, More, MuchMore, Most, Casual, VeryEasy, Easy, Hard, VeryHard, Hardcore, Any, NoBossPortals, NoPortals }

public class KeyUI : MonoBehaviour { }

public class KeySlider : KeyUI
{
    [Serializable]
    public class SliderSetting
    {
        public string m_name;
        public WorldModifierOption m_modifierValue;
        public List<string> m_keys = new List<string>();
    }

    public WorldModifiers m_modifier;
    public List<SliderSetting> m_settings = new List<SliderSetting>();
    public int m_defaultIndex;

    void Awake() { }
}

// The world-modifier page of the game's server options; its sliders are built when it loads.
public class ServerOptionsGUI : MonoBehaviour
{
    static KeyUI[] m_modifiers;

    internal static void Build(Transform parent)
    {
        var sliders = new List<KeyUI>();
        foreach (var (modifier, defaultIndex, settings) in Sliders)
        {
            var go = new GameObject("Slider_" + modifier);
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            KeySlider slider = go.AddComponent<KeySlider>();
            slider.m_modifier = modifier; slider.m_defaultIndex = defaultIndex;
            foreach (var (name, option, keys) in settings)
                slider.m_settings.Add(new KeySlider.SliderSetting { m_name = name, m_modifierValue = option, m_keys = keys.ToList() });
            go.SetActive(true);
            sliders.Add(slider);
        }
        m_modifiers = sliders.ToArray();
    }

    static readonly (WorldModifiers, int, (string, WorldModifierOption, string[])[])[] Sliders =
    {
        (WorldModifiers.Combat, 2, new[] { ("Very easy", WorldModifierOption.VeryEasy, new[] { "playerdamage 200", "enemydamage 50" }), ("Easy", WorldModifierOption.Easy, new[] { "playerdamage 150", "enemydamage 75" }),
            ("Normal", WorldModifierOption.Default, new string[0]), ("Hard", WorldModifierOption.Hard, new[] { "enemydamage 150" }), ("Very hard", WorldModifierOption.VeryHard, new[] { "playerdamage 75", "enemydamage 200" }) }),
        (WorldModifiers.DeathPenalty, 2, new[] { ("Casual", WorldModifierOption.Casual, new[] { "deathkeepall" }), ("Easy", WorldModifierOption.Easy, new[] { "deathkeepequip" }),
            ("Normal", WorldModifierOption.Default, new string[0]), ("Hard", WorldModifierOption.Hard, new[] { "deathdeleteunequipped" }), ("Hardcore", WorldModifierOption.Hardcore, new[] { "deathdeleteall", "deathskillsreset" }) }),
        (WorldModifiers.Resources, 2, new[] { ("Much less", WorldModifierOption.MuchLess, new[] { "resourcerate 50" }), ("Less", WorldModifierOption.Less, new[] { "resourcerate 75" }),
            ("Normal", WorldModifierOption.Default, new string[0]), ("More", WorldModifierOption.More, new[] { "resourcerate 150" }), ("Much more", WorldModifierOption.MuchMore, new[] { "resourcerate 200" }), ("Most", WorldModifierOption.Most, new[] { "resourcerate 300" }) }),
        (WorldModifiers.Raids, 3, new[] { ("None", WorldModifierOption.None, new[] { "eventrate 0" }), ("Much less", WorldModifierOption.MuchLess, new[] { "eventrate 20" }), ("Less", WorldModifierOption.Less, new[] { "eventrate 50" }),
            ("Normal", WorldModifierOption.Default, new string[0]), ("More", WorldModifierOption.More, new[] { "eventrate 150" }), ("Much more", WorldModifierOption.MuchMore, new[] { "eventrate 300" }) }),
        (WorldModifiers.Portals, 1, new[] { ("Teleport all", WorldModifierOption.Any, new[] { "teleportall" }), ("Normal", WorldModifierOption.Default, new string[0]),
            ("No boss portals", WorldModifierOption.NoBossPortals, new[] { "nobossportals" }), ("No portals", WorldModifierOption.NoPortals, new[] { "noportals" }) }),
    };
}
