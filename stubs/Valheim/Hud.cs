// Stand-in for the game's Localization, MessageHud, ZInput, Terminal/Chat/Console, Menu and TextInput (Valheim).
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public partial class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private string m_language = "English";

    /// <summary>Made on first use, as the game does, in English.</summary>
    public static Localization instance => s_instance ?? (s_instance = new Localization());

    public string GetSelectedLanguage() => m_language;

    /// <summary>Switches the language: "English" or "German".</summary>
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Replaces every "$token" in the text with its translation in the current language.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, m => Translate(m.Groups[1].Value));
    }

    /// <summary>
    /// One token, without "$": a key binding for "KEY_" tokens, else the mods' translations (Jotunn) in the
    /// current language, then the game's own, then English, and at last the token itself.
    /// </summary>
    public string Translate(string word)
    {
        if (word.StartsWith("KEY_")) return ZInput.GetBoundKeyString(word.Substring(4));
        var jotunn = LocalizationManager.Instance;
        if (jotunn.TryTranslate(m_language, word, out var text)) return text;
        if (Words.TryGetValue(word, out var pair) && m_language == "German") return pair[1];
        if (jotunn.TryTranslate("English", word, out text)) return text;
        return pair != null ? pair[0] : word;
    }

    // The game's own words the stand-in shows: English, German.
    private static readonly Dictionary<string, string[]> Words = new Dictionary<string, string[]>
    {
        ["item_deerhide"] = new[] { "Deer hide", "Hirschleder" },
        ["item_leatherscraps"] = new[] { "Leather scraps", "Lederreste" },
        ["item_wood"] = new[] { "Wood", "Holz" },
        ["item_stone"] = new[] { "Stone", "Stein" },
        ["item_resin"] = new[] { "Resin", "Harz" },
        ["item_flint"] = new[] { "Flint", "Feuerstein" },
        ["item_trollhide"] = new[] { "Troll hide", "Trollhaut" },
        ["item_bronze"] = new[] { "Bronze", "Bronze" },
        ["item_iron"] = new[] { "Iron", "Eisen" },
        ["item_chain"] = new[] { "Chain", "Kette" },
        ["item_wolfpelt"] = new[] { "Wolf pelt", "Wolfsfell" },
        ["item_silver"] = new[] { "Silver", "Silber" },
        ["item_loxpelt"] = new[] { "Lox pelt", "Loxfell" },
        ["item_linenthread"] = new[] { "Linen thread", "Leinenfaden" },
        ["item_blackmetal"] = new[] { "Black metal", "Schwarzmetall" },
        ["item_scalehide"] = new[] { "Scale hide", "Schuppenhaut" },
        ["item_carapace"] = new[] { "Carapace", "Panzerplatte" },
        ["item_jute_blue"] = new[] { "Blue jute", "Blaue Jute" },
        ["item_eitr"] = new[] { "Eitr", "Eitr" },
        ["item_yggdrasilwood"] = new[] { "Yggdrasil wood", "Yggdrasilholz" },
        ["item_askhide"] = new[] { "Asksvin hide", "Asksvinhaut" },
        ["item_flametal"] = new[] { "Flametal", "Flammenmetall" },
        ["item_morgensinew"] = new[] { "Morgen sinew", "Morgensehne" },
        ["item_charredbone"] = new[] { "Charred bone", "Verkohlter Knochen" },
        ["item_boar_meat"] = new[] { "Boar meat", "Eberfleisch" },
        ["item_blueberries"] = new[] { "Blueberries", "Blaubeeren" },
        ["item_mushroomcommon"] = new[] { "Mushroom", "Pilz" },
        ["item_raspberries"] = new[] { "Raspberries", "Himbeeren" },
        ["item_trophy_boar"] = new[] { "Boar trophy", "Ebertrophäe" },
        ["item_saddle_lox"] = new[] { "Lox saddle", "Loxsattel" },
        ["item_quality"] = new[] { "Quality", "Qualität" },
        ["item_weight"] = new[] { "Weight", "Gewicht" },
        ["item_crafter"] = new[] { "Crafted by", "Hergestellt von" },
        ["piece_workbench"] = new[] { "Workbench", "Werkbank" },
        ["piece_forge"] = new[] { "Forge", "Schmiede" },
        ["piece_artisanstation"] = new[] { "Artisan table", "Handwerkstisch" },
        ["piece_blackforge"] = new[] { "Black forge", "Schwarzschmiede" },
        ["piece_workbench_ext"] = new[] { "Chopping block", "Hackklotz" },
        ["piece_forge_ext"] = new[] { "Forge bellows", "Schmiedeblasebalg" },
        ["piece_blackforge_ext"] = new[] { "Black forge cooler", "Schwarzschmiedekühler" },
        ["piece_chestwood"] = new[] { "Chest", "Truhe" },
        ["piece_use"] = new[] { "Use", "Benutzen" },
        ["piece_container_open"] = new[] { "Open", "Öffnen" },
        ["piece_container_empty"] = new[] { "Empty", "Leer" },
        ["biome_meadows"] = new[] { "Meadows", "Wiesen" },
        ["biome_blackforest"] = new[] { "Black Forest", "Schwarzwald" },
        ["biome_swamp"] = new[] { "Swamp", "Sumpf" },
        ["biome_mountain"] = new[] { "Mountain", "Berge" },
        ["biome_plains"] = new[] { "Plains", "Ebenen" },
        ["biome_mistlands"] = new[] { "Mistlands", "Nebelland" },
        ["biome_ashlands"] = new[] { "Ashlands", "Aschland" },
        ["enemy_boar"] = new[] { "Boar", "Eber" },
        ["enemy_boarpiggy"] = new[] { "Piggy", "Ferkel" },
        ["enemy_lox"] = new[] { "Lox", "Lox" },
        ["enemy_neck"] = new[] { "Neck", "Neck" },
        ["hud_pet"] = new[] { "Pet", "Streicheln" },
        ["hud_tame"] = new[] { "Tame", "Zahm" },
        ["hud_tamedone"] = new[] { "is now tame", "ist jetzt zahm" },
        ["hud_tamelove"] = new[] { "loves you", "mag dich" },
        ["hud_tamestay"] = new[] { "stays", "bleibt" },
        ["hud_tamefollow"] = new[] { "follows", "folgt" },
        ["hud_saddle_already"] = new[] { "already has a saddle", "hat schon einen Sattel" },
        ["hud_saddle_ready"] = new[] { "is saddled", "ist gesattelt" },
        ["msg_inuse"] = new[] { "In use", "Wird benutzt" },
        ["inventory_pickup"] = new[] { "Pick up", "Aufheben" },
        ["inventory_full"] = new[] { "Inventory full", "Inventar voll" },
        ["msg_crafted"] = new[] { "Crafted", "Hergestellt" },
        ["msg_upgraded"] = new[] { "Upgraded", "Verbessert" },
        ["msg_added"] = new[] { "Added", "Erhalten" },
    };
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    /// <summary>Stand-in only: every message shown, localized, oldest first, for the start to print.</summary>
    public static readonly List<string> Log = new List<string>();

    public static MessageHud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        Log.Add(text);
    }
}

/// <summary>
/// The game's input layer over Unity's: keys and named buttons. Stand-in only: Press and Hold hand a key
/// press on to Input's, so the player's keys reach the game on the next frame.
/// </summary>
public partial class ZInput
{
    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W,
        ["Backward"] = KeyCode.S,
        ["Left"] = KeyCode.A,
        ["Right"] = KeyCode.D,
        ["Run"] = KeyCode.LeftShift,
        ["Jump"] = KeyCode.Space,
        ["Crouch"] = KeyCode.LeftControl,
        ["Use"] = KeyCode.E,
        ["AltPlace"] = KeyCode.LeftShift,
        ["AltKeys"] = KeyCode.LeftControl,
        ["Attack"] = KeyCode.Mouse0,
        ["Block"] = KeyCode.Mouse1,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["Inventory"] = KeyCode.Tab,
    };

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);

    public static bool GetButton(string name) => Buttons.TryGetValue(name, out var key) && Input.GetKey(key);

    public static bool IsNonClassicFunctionality() => false;

    /// <summary>The stand-in is played with keyboard and mouse.</summary>
    public static bool IsGamepadActive() => false;

    /// <summary>The key bound to a button, as the game shows it in "$KEY_" tokens.</summary>
    public static string GetBoundKeyString(string name) => Buttons.TryGetValue(name, out var key) ? key.ToString() : name;

    /// <summary>Stand-in only: the key goes down on the next frame and counts as pressed for that frame alone.</summary>
    public static void Press(KeyCode key) => Input.PressKey(key);

    /// <summary>Stand-in only: Press for a button name ("Attack", "SecondaryAttack", "Jump", "Use", ...).</summary>
    public static void Press(string button)
    {
        if (Buttons.TryGetValue(button, out var key)) Input.PressKey(key);
    }

    /// <summary>Stand-in only: holds a key down from the next frame on, or lets it go.</summary>
    public static void Hold(KeyCode key, bool down) => Input.SetKey(key, down);

    /// <summary>Stand-in only: Hold for a button name ("Forward", "Run", ...).</summary>
    public static void Hold(string button, bool down)
    {
        if (Buttons.TryGetValue(button, out var key)) Input.SetKey(key, down);
    }
}

public partial class Terminal : MonoBehaviour
{
    /// <summary>Whether its input line takes the keys; the stand-in has no window to type into.</summary>
    protected bool m_focused;
}

public partial class Chat : Terminal
{
    public static Chat instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public bool HasFocus() => m_focused;
}

public partial class Console : Terminal
{
    public static Console instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_focused;
}

public partial class Menu : MonoBehaviour
{
    private bool m_open;

    public static Menu instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_open;
}

public partial class TextInput : MonoBehaviour
{
    private bool m_open;

    public static TextInput instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() => instance != null && instance.m_open;
}
