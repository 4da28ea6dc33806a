// Stand-in for the game's UI singletons: MessageHud, Terminal, Console, Chat, TextInput, Hud, Menu, InventoryGui, StoreGui, TextViewer, Minimap, GameCamera and Localization; what a player would read goes to Host.Print (written from the mod's calls).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public void ShowMessage(MessageType type, string text) => Host.Print((type == MessageType.Center ? "[center] " : "[message] ") + Localization.instance.Localize(text));
}

// The console's command table (shared by every terminal) and its output.
public partial class Terminal : MonoBehaviour
{
    internal sealed class Command { internal string help; internal Action<string[], Terminal> run; }
    internal static readonly Dictionary<string, Command> commands = new Dictionary<string, Command>();

    public static void AddCommand(string name, string help, Action<string[], Terminal> run) => commands[name.ToLowerInvariant()] = new Command { help = help, run = run };
    public void AddString(string text) => Host.Print(text);

    // Runs "name arg arg..." if name is a command; the command gets the words after its name.
    public bool TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out Command c)) { AddString("Unknown command: " + words[0]); return false; }
        try { c.run(words.Skip(1).ToArray(), this); }
        catch (Exception e) { Host.Print("[Error  : Console] " + words[0] + ": " + e.GetType().Name + ": " + e.Message); }
        return true;
    }
}

// F5 shows or hides the console window (commands also run while it is hidden).
public partial class Console : Terminal
{
    public static Console instance;
    public bool m_open;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (Input.GetKeyDown(KeyCode.F5)) m_open = !m_open; }
    public static bool IsVisible() => instance && instance.m_open;
}

public partial class Chat : Terminal
{
    public static Chat instance;
    public bool m_focus;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focus;
}

public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_panel && instance.m_panel.activeInHierarchy;
}

public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;
    public bool m_userHidden;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsUserHidden() => instance && instance.m_userHidden;

    // The crosshair text: what the local player hovers, as its Hoverable describes it.
    void OnGUI()
    {
        GameObject hover = Player.m_localPlayer ? Player.m_localPlayer.GetHoverObject() : null;
        Hoverable text = hover ? hover.GetComponentInParent<Hoverable>() : null;
        if (text != null && !m_userHidden) GUI.Label(new Rect(Screen.width / 2f, Screen.height / 2f, 400f, 80f), "[hover] " + text.GetHoverText(), GUI.skin.label);
    }
}

public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public bool m_open;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_open;
}

// Tab opens and closes the inventory, Esc closes it.
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_open;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_open;
    void Update()
    {
        bool was = m_open;
        if (Input.GetKeyDown(KeyCode.Tab)) m_open = !m_open;
        else if (m_open && Input.GetKeyDown(KeyCode.Escape)) m_open = false;
        if (was != m_open) Host.Print(m_open ? "[inventory] opened" : "[inventory] closed");
    }
}

public partial class StoreGui : MonoBehaviour
{
    public static StoreGui instance;
    public bool m_open;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance && instance.m_open;
}

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_open;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    public bool IsVisible() => m_open;
}

// Map pins, and the small map's place on the screen (top right). M opens the large map.
public partial class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4 }
    public partial class PinData { public string m_name; public Vector3 m_pos; }
    [Serializable] public partial class SpriteData { public PinType m_name; public Sprite m_icon; }
    public partial class MapImage : Behaviour { public RectTransform rectTransform => GetComponent<RectTransform>(); }
    public List<SpriteData> m_icons = new List<SpriteData>();
    public GameObject m_smallRoot;
    public MapImage m_mapImageSmall;
    public bool m_open;
    public readonly List<PinData> m_pins = new List<PinData>();
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (Input.GetKeyDown(KeyCode.M)) m_open = !m_open; }
    public static bool IsOpen() => instance && instance.m_open;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_name = name };
        m_pins.Add(pin);
        Host.Print("[map] pin \"" + name + "\" at " + pos.x.ToString("0") + " " + pos.z.ToString("0"));
        return pin;
    }
    public void RemovePin(PinData pin) { if (m_pins.Remove(pin)) Host.Print("[map] pin \"" + pin.m_name + "\" removed"); }
}

// The player's view: sits at the local player's eyes and looks where they look.
public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    void Awake() { instance = this; }
    void OnDestroy() { if (instance == this) instance = null; }
    void LateUpdate()
    {
        Player p = Player.m_localPlayer;
        if (!p) return;
        transform.position = p.GetEyePoint();
        Vector3 look = p.GetLookDir();
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(look);
    }
}

// Replaces $words with their text ($KEY_Use becomes the Use key's name); unknown words stay as they are.
public partial class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ?? (s_instance = new Localization());
    internal readonly Dictionary<string, string> m_words = new Dictionary<string, string> { { "KEY_Use", "E" }, { "KEY_Jump", "Space" }, { "KEY_Crouch", "LeftControl" } };
    static readonly Regex s_word = new Regex(@"\$(\w+)");
    public string Localize(string text) => text == null ? null : s_word.Replace(text, m => m_words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}
