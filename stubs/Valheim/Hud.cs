// Stand-in for the game's Localization, MessageHud, ZInput, Terminal/Chat/Console, Menu and TextInput (Valheim).
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private string m_language = "English";

    // Made on first use, in English, as the game does.
    public static Localization instance => s_instance ?? (s_instance = new Localization());


    // "English" or "German".
    public void SetLanguage(string language) => m_language = language;

    // Every "$token" in the text, translated.
    public string Localize(string text) => string.IsNullOrEmpty(text) ? text : Token.Replace(text, m => Translate(m.Groups[1].Value));

    // A "KEY_" token is a key binding; else the mods' words (Jotunn) in the current language, the game's own,
    // then English; at last the token itself.
    public string Translate(string word)
    {
        if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
        var mods = LocalizationManager.Instance;
        if (mods.TryTranslate(m_language, word, out var text)) return text;
        if (Words.TryGetValue(word, out var pair) && m_language == "German") return pair[1];
        if (mods.TryTranslate("English", word, out text)) return text;
        return pair != null ? pair[0] : word;
    }

    // The game's own words the stand-in shows, one a line: token = English | German.
    private static readonly Dictionary<string, string[]> Words = Table(@"
item_deerhide = Deer hide | Hirschleder
item_leatherscraps = Leather scraps | Lederreste
item_wood = Wood | Holz
item_stone = Stone | Stein
item_resin = Resin | Harz
item_flint = Flint | Feuerstein
item_trollhide = Troll hide | Trollhaut
item_bronze = Bronze | Bronze
item_iron = Iron | Eisen
item_chain = Chain | Kette
item_wolfpelt = Wolf pelt | Wolfsfell
item_silver = Silver | Silber
item_loxpelt = Lox pelt | Loxfell
item_linenthread = Linen thread | Leinenfaden
item_blackmetal = Black metal | Schwarzmetall
item_scalehide = Scale hide | Schuppenhaut
item_carapace = Carapace | Panzerplatte
item_jute_blue = Blue jute | Blaue Jute
item_eitr = Eitr | Eitr
item_yggdrasilwood = Yggdrasil wood | Yggdrasilholz
item_askhide = Asksvin hide | Asksvinhaut
item_flametal = Flametal | Flammenmetall
item_morgensinew = Morgen sinew | Morgensehne
item_charredbone = Charred bone | Verkohlter Knochen
item_boar_meat = Boar meat | Eberfleisch
item_blueberries = Blueberries | Blaubeeren
item_mushroomcommon = Mushroom | Pilz
item_raspberries = Raspberries | Himbeeren
item_trophy_boar = Boar trophy | Ebertrophäe
item_saddle_lox = Lox saddle | Loxsattel
item_quality = Quality | Qualität
item_weight = Weight | Gewicht
item_crafter = Crafted by | Hergestellt von
piece_workbench = Workbench | Werkbank
piece_forge = Forge | Schmiede
piece_artisanstation = Artisan table | Handwerkstisch
piece_blackforge = Black forge | Schwarzschmiede
piece_workbench_ext = Chopping block | Hackklotz
piece_forge_ext = Forge bellows | Schmiedeblasebalg
piece_blackforge_ext = Black forge cooler | Schwarzschmiedekühler
piece_chestwood = Chest | Truhe
piece_use = Use | Benutzen
piece_container_open = Open | Öffnen
piece_container_empty = Empty | Leer
biome_meadows = Meadows | Wiesen
biome_blackforest = Black Forest | Schwarzwald
biome_swamp = Swamp | Sumpf
biome_mountain = Mountain | Berge
biome_plains = Plains | Ebenen
biome_mistlands = Mistlands | Nebelland
biome_ashlands = Ashlands | Aschland
enemy_boar = Boar | Eber
enemy_boarpiggy = Piggy | Ferkel
enemy_lox = Lox | Lox
enemy_neck = Neck | Neck
hud_pet = Pet | Streicheln
hud_tame = Tame | Zahm
hud_tamedone = is now tame | ist jetzt zahm
hud_tamelove = loves you | mag dich
hud_tamestay = stays | bleibt
hud_tamefollow = follows | folgt
hud_saddle_already = already has a saddle | hat schon einen Sattel
hud_wild = Wild | Wild
hud_tameing = Taming | Zähmung
hud_tameinprogress = Taming | Wird gezähmt
hud_tamehappy = Happy | Zufrieden
hud_tamehungry = Hungry | Hungrig
hud_tamefrightened = Frightened | Verängstigt
hud_ride = Ride | Reiten
hud_saddle = Saddle | Sattel
hud_saddle_remove = Remove saddle | Sattel abnehmen
piece_toofar = Too far | Zu weit weg
hud_saddle_ready = is saddled | ist gesattelt
msg_inuse = In use | Wird benutzt
inventory_pickup = Pick up | Aufheben
inventory_full = Inventory full | Inventar voll
msg_crafted = Crafted | Hergestellt
msg_upgraded = Upgraded | Verbessert
msg_added = Added | Erhalten");

    private static Dictionary<string, string[]> Table(string text)
    {
        var words = new Dictionary<string, string[]>();
        foreach (var line in text.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) words[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Split('|').Select(w => w.Trim()).ToArray();
        }
        return words;
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // Stand-in only: every message shown, localized, oldest first, for the start to print.
    public static readonly List<string> Log = new List<string>();

    public static MessageHud instance { get; private set; }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        Log.Add(amount > 1 ? text + " x" + amount : text);
    }
}

// The game's keys and named buttons over Unity's Input. Stand-in only: Press and Hold hand a key to Input,
// so it reaches the game on the next frame.
public partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Run"] = KeyCode.LeftShift, ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl,
        ["Use"] = KeyCode.E, ["AltPlace"] = KeyCode.LeftShift, ["AltKeys"] = KeyCode.LeftControl,
        ["Attack"] = KeyCode.Mouse0, ["Block"] = KeyCode.Mouse1, ["SecondaryAttack"] = KeyCode.Mouse2,
    };

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool IsNonClassicFunctionality() => false;

    // The stand-in is played with keyboard and mouse.
    public static bool IsGamepadActive() => false;

    // The key bound to a button, as "$KEY_" tokens show it.
    public static string GetBoundKeyString(string name) => Buttons.TryGetValue(name, out var key) ? key.ToString() : name;

    // Stand-in only: the key (or button: "Attack", "Jump", "Use", ...) is down for the next frame alone.
    public static void Press(KeyCode key) => Input.PressKey(key);
    public static void Press(string button) => Press(Buttons[button]);

    // Stand-in only: holds the key (or button: "Forward", "Run", ...) down from the next frame on, or lets it go.
    public static void Hold(KeyCode key, bool down) => Input.SetKey(key, down);
    public static void Hold(string button, bool down) => Hold(Buttons[button], down);
}

// The game's text windows and menu: the stand-in has none open, so none has the keys.
public partial class Terminal : MonoBehaviour
{
    protected bool m_focused = false;
}

public partial class Chat : Terminal
{
    public static Chat instance { get; private set; }

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_focused;
}

public partial class Menu : MonoBehaviour
{
    private bool m_open = false;

    public static Menu instance { get; private set; }

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_open;
}

public partial class TextInput : MonoBehaviour
{
    private bool m_open = false;

    public static TextInput instance { get; private set; }

    private void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_open;
}
