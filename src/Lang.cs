/*
 * Holds English and German text for every token the mod shows, in two tables: Pieces for the tack
 * names and descriptions, Texts for messages, hints and tooltip lines. Register copies both tables
 * into one dictionary per language, adds a "_desc" token for each piece, and hands them to
 * Jotunn's localization. T localizes a token after prefixing "$" and fills its placeholders; L
 * localizes a string that already carries its prefix. Token and KindName map a TackKind back
 * through Pieces, and Name combines a piece's localized name with its quality.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using PigRiding.Core;

namespace PigRiding
{
    /// <summary>
    ///     All player-visible text with an English and a German translation.
    /// </summary>
    public static class Lang
    {
        /// <summary>The English/German name and description of every piece of tack, keyed by its own token.</summary>
        private static readonly (TackKind kind, string token, string en, string de, string enDesc, string deDesc)[] Pieces =
        {
            (TackKind.Saddle, "pr_saddle", "Boar Saddle", "Ebersattel",
                "A riding saddle cut to a boar's broad back, with a girth strap and short stirrups. Put it on a tame boar that is big enough to carry you.",
                "Ein Reitsattel für den breiten Rücken eines Ebers, mit Bauchgurt und kurzen Steigbügeln. Leg ihn einem zahmen Eber auf, der groß genug ist, dich zu tragen."),
            (TackKind.LightBarding, "pr_barding_light", "Light Boar Barding", "Leichter Eberharnisch",
                "A padded coat with studs over back, flanks and chest. More armour and health, and the boar stays as fast as ever.",
                "Ein gepolsterter Rock mit Nieten über Rücken, Flanken und Brust. Mehr Rüstung und Leben, und der Eber bleibt so schnell wie zuvor."),
            (TackKind.HeavyBarding, "pr_barding_heavy", "Heavy Boar Barding", "Schwerer Eberharnisch",
                "Overlapping plates over neck, back and flanks, and a plate for the brow. Much more armour and health, but the boar is slower.",
                "Überlappende Platten über Nacken, Rücken und Flanken und ein Stirnschild. Viel mehr Rüstung und Leben, aber der Eber wird langsamer."),
            (TackKind.Saddlebags, "pr_bags", "Boar Saddlebags", "Eber-Satteltaschen",
                "Two saddlebags on a strap across the back. A boar that wears them carries your load.",
                "Zwei Satteltaschen an einem Gurt über dem Rücken. Ein Eber, der sie trägt, schleppt deine Last."),
            (TackKind.LightWarHarness, "pr_harness_light", "Light Boar War Harness", "Leichtes Eber-Kriegsgeschirr",
                "Saddle, light barding and saddlebags bound into one harness: ride, fight and carry at once.",
                "Sattel, leichter Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich."),
            (TackKind.HeavyWarHarness, "pr_harness_heavy", "Heavy Boar War Harness", "Schweres Eber-Kriegsgeschirr",
                "Saddle, heavy barding and saddlebags bound into one harness: ride, fight and carry at once, armoured like Hildisvíni, Freyja's battle boar.",
                "Sattel, schwerer Harnisch und Satteltaschen zu einem Geschirr verbunden: reiten, kämpfen und tragen zugleich, gepanzert wie Hildisvíni, Freyjas Kampfeber.")
        };

        /// <summary>
        /// Linear scan over the six pieces; a kind not in the table, such as None, gives "pr_none",
        /// which neither table defines.
        /// </summary>
        public static string Token(TackKind k)
        {
            foreach (var p in Pieces)
            {
                if (p.kind == k)
                {
                    return p.token;
                }
            }

            return "pr_none";
        }

        public static string KindName(TackKind k)
        {
            // Lower-cased: it is used mid-sentence.
            foreach (var p in Pieces)
            {
                if (p.kind == k)
                {
                    // The English name is returned whatever the active language, e.g. "Boar
                    // Saddle" gives "boar saddle"; a kind not in the table gives the enum's own
                    // name.
                    return p.en.ToLowerInvariant();
                }
            }

            return k.ToString();
        }

        /// <summary>
        /// Tokens are stored without "$"; T adds it. Placeholders such as {0} and {1} must keep the
        /// same indices in both languages, or T shows the unformatted template.
        /// </summary>
        private static readonly (string token, string en, string de)[] Texts =
        {
            ("pr_wears", "Wears: {0}", "Trägt: {0}"),
            ("pr_quality", "quality {0}", "Stufe {0}"),
            ("pr_takeoff", "Take off {0}", "{0} abnehmen"),
            ("pr_open_bags", "Open the saddlebags", "Satteltaschen öffnen"),
            ("pr_bags_hover", "Saddlebags ({0}/{1})", "Satteltaschen ({0}/{1})"),
            ("pr_ride", "Ride", "Reiten"),
            ("pr_too_small_line", "Too small to carry you yet", "Noch zu klein, um dich zu tragen"),
            ("pr_meal_line", "Still hungry: {0} more to eat", "Noch hungrig: frisst noch {0}"),
            ("pr_msg_on", "{0} now wears the {1}.", "{0} trägt jetzt: {1}."),
            ("pr_msg_already", "{0} already wears the {1}. Take it off first.", "{0} trägt schon: {1}. Nimm es zuerst ab."),
            ("pr_msg_wild", "Only a tame boar lets you put tack on it.", "Nur ein zahmer Eber lässt sich etwas anlegen."),
            ("pr_msg_notboar", "The {0} only fits a boar.", "{0}: passt nur einem Eber."),
            ("pr_msg_small", "{0} is too small to carry you. It grows big enough at level {1}.", "{0} ist zu klein, um dich zu tragen. Ab Level {1} ist er groß genug."),
            ("pr_msg_small_never", "{0} is too small to carry you. Only a Jöfurr or a boar with two stars is big enough.", "{0} ist zu klein, um dich zu tragen. Nur ein Jöfurr oder ein Eber mit zwei Sternen ist groß genug."),
            ("pr_msg_off", "You take the {0} off.", "Abgenommen: {0}."),
            ("pr_msg_bags_full", "Empty the saddlebags first.", "Leere zuerst die Satteltaschen."),
            ("pr_msg_bags_open", "Someone has the saddlebags open.", "Jemand hat die Satteltaschen offen."),
            ("pr_msg_ridden", "Someone is riding this boar.", "Jemand reitet diesen Eber."),
            ("pr_msg_tired", "{0} is out of breath.", "{0} ist außer Atem."),
            ("pr_hint", "Gore [<color=yellow><b>$KEY_Attack</b></color>]  Charge [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Leap [<color=yellow><b>$KEY_Jump</b></color>]  Dismount [<color=yellow><b>$KEY_Use</b></color>]",
                "Hauer [<color=yellow><b>$KEY_Attack</b></color>]  Ansturm [<color=yellow><b>$KEY_SecondaryAttack</b></color>]  Satz [<color=yellow><b>$KEY_Jump</b></color>]  Absteigen [<color=yellow><b>$KEY_Use</b></color>]"),
            ("pr_tt_ride", "Lets you ride the boar", "Macht den Eber reitbar"),
            ("pr_tt_stamina", "Mount stamina: <color=orange>{0}</color>", "Ausdauer des Reittiers: <color=orange>{0}</color>"),
            ("pr_tt_armor", "Boar armour: <color=orange>{0}</color>", "Rüstung des Ebers: <color=orange>{0}</color>"),
            ("pr_tt_health", "Boar health: <color=orange>+{0} %</color>", "Leben des Ebers: <color=orange>+{0} %</color>"),
            ("pr_tt_speed", "Boar speed: <color=orange>{0} %</color>", "Tempo des Ebers: <color=orange>{0} %</color>"),
            ("pr_tt_fire", "Resistant to fire", "Widerstandsfähig gegen Feuer"),
            ("pr_tt_bags", "Saddlebags: <color=orange>{0}</color> slots", "Satteltaschen: <color=orange>{0}</color> Plätze"),
            ("pr_tt_use", "Use it on a tame boar to put it on. A boar wears one piece of tack at a time.",
                "Auf einen zahmen Eber anwenden, um es anzulegen. Ein Eber trägt immer nur ein Stück Geschirr."),
            ("pr_tt_size", "Only a boar big enough to carry you can be ridden: a Jöfurr, a boar with two stars, or a boar that has grown.",
                "Reiten lässt sich nur ein Eber, der groß genug ist: ein Jöfurr, ein Eber mit zwei Sternen oder einer, der gewachsen ist."),
            ("pr_tt_bind", "Bound from a saddle, a {0} and saddlebags of quality {1} or better. It takes the quality all three reach.",
                "Gebunden aus Sattel, Harnisch ({0}) und Satteltaschen, alle ab Stufe {1}. Es erhält die Stufe, die alle drei erreichen."),
            ("pr_tt_next", "Next quality at: {0} ({1})", "Nächste Stufe an: {0} ({1})"),
            ("pr_boarborn", "Jöfurr", "Jöfurr"),
            ("pr_hint_rampage", "Rampage [<color=yellow><b>{0}</b></color>]", "Sturmlauf [<color=yellow><b>{0}</b></color>]"),
            ("pr_coat_0", "golden bristles", "goldene Borsten"),
            ("pr_coat_1", "ash-grey bristles", "aschgraue Borsten"),
            ("pr_coat_2", "night-black bristles", "nachtschwarze Borsten"),

            // Growth and leveling.
            ("pr_level_line", "Level {0} · {1}", "Level {0} · {1}"),
            ("pr_level_xp", "{0}/{1} XP", "{0}/{1} EP"),
            ("pr_level_max", "fully grown", "ausgewachsen"),
            ("pr_born_sleep", "Sleeps off its wounds ({0} s)", "Schläft seine Wunden aus ({0} s)"),
            ("pr_msg_levelup", "{0} has grown: level {1}.", "{0} ist gewachsen: Level {1}."),
            ("pr_msg_canride", "{0} is big enough to carry you now.", "{0} ist jetzt groß genug, dich zu tragen."),
            ("pr_msg_hibernate", "{0} falls and sleeps off its wounds.", "{0} geht zu Boden und schläft seine Wunden aus."),
            ("pr_msg_wakes", "{0} wakes up.", "{0} wacht auf.")
        };

        public static void Register()
        {
            // Both dictionaries are built in full first, then each is added as one translation per
            // language.
            var loc = LocalizationManager.Instance.GetLocalization();
            var en = new Dictionary<string, string>();
            var de = new Dictionary<string, string>();

            // Written with indexer assignment, so a repeated token keeps the last value; pieces
            // are written after these texts and would win over a text with the same token.
            foreach (var (token, e, d) in Texts)
            {
                en[token] = e;
                de[token] = d;
            }

            foreach (var (_, token, enName, deName, enDesc, deDesc) in Pieces)
            {
                en[token] = enName;
                de[token] = deName;
                // E.g. "pr_saddle_desc", matching the m_description that Items.AddItem sets as the
                // display name plus "_desc".
                en[token + "_desc"] = enDesc;
                de[token + "_desc"] = deDesc;
            }

            // AddTranslation takes the language by ref, so the names are held in locals.
            var english = "English";
            loc.AddTranslation(ref english, en);
            var german = "German";
            loc.AddTranslation(ref german, de);
        }

        /// <summary>Looks up a token and formats it.</summary>
        public static string T(string token, params object[] args)
        {
            // Before the game's Localization exists, the bare token is used as the text. E.g.
            // T("pr_quality", 3) gives "quality 3" in English.
            var text = Localization.instance != null ? Localization.instance.Localize("$" + token) : token;
            if (args == null || args.Length == 0)
            {
                return text;
            }

            try
            {
                // Thrown when the braces are malformed or a placeholder index exceeds the
                // arguments, e.g. a "{1}" with one argument.
                return string.Format(text, args);
            }
            catch (FormatException)
            {
                // A translator mangled the placeholders. Showing the raw template is better than no text at all.
                return text;
            }
        }

        /// <summary>A builtin token such as "$item_wolfpelt" or "$biome_plains", without a prefix added to it.</summary>
        public static string L(string token)
        {
            // Unlike T, no "$" is added, so callers pass the full token.
            return Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        public static string Name(TackKind k, int quality)
        {
            // E.g. Saddle at quality 3 gives "Boar Saddle (quality 3)" in English.
            return L("$" + Token(k)) + " (" + T("pr_quality", TackRules.ClampQuality(quality)) + ")";
        }
    }
}
