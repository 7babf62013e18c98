/*
 * Registers the mod's settings with BepInEx and keeps derived snapshots of them. The settings
 * cover the creature list, riding, growth, Boarborn, mount stamina, tack strength, crafting
 * stations and per-quality recipe costs, and all but the two client keys are marked admin-only.
 * Bind must run once with the plugin's ConfigFile before anything reads the public entries, which
 * stay null until then. Retune copies the growth and strength values into the Current and Grow
 * snapshots at the end of binding, and again whenever any setting in the file changes. Stations
 * and each Recipes array hold one entry per quality, with index 0 to 6 standing for qualities 1 to
 * 7, in the same order as Biomes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Jotunn.Configs;
using PigRiding.Core;
using UnityEngine;

namespace PigRiding
{
    public static class Cfg
    {
        /// <summary>
        /// Each entry is null until Bind assigns it. A setting's key in the file can differ from
        /// its field name: BornStarPower is stored as JofurrStarPower, Hibernation as
        /// FallenBoarbornSleep and ShowHints as ShowRidingHints. Renaming a key in Bind makes
        /// existing files fall back to the default for that setting.
        /// </summary>
        public static ConfigEntry<string> Boars;
        public static ConfigEntry<bool> MountFightsOnItsOwn;
        public static ConfigEntry<bool> BoarsFollow;
        public static ConfigEntry<float> RideMinSize;
        public static ConfigEntry<bool> TameBoarsGrow;
        public static ConfigEntry<float> XpScale;
        public static ConfigEntry<float> PlainMaxSize;
        public static ConfigEntry<float> BornMaxSize;
        public static ConfigEntry<float> BornStarPower;
        public static ConfigEntry<float> BornMaxTotal;
        public static ConfigEntry<float> AppetiteSizePower;
        public static ConfigEntry<float> AppetitePerLevel;
        public static ConfigEntry<float> BoarbornChance;
        public static ConfigEntry<float> BoarbornInheritChance;
        public static ConfigEntry<float> HibernationSeconds;
        public static ConfigEntry<bool> Hibernation;
        public static ConfigEntry<float> GoreStamina;
        public static ConfigEntry<float> ChargeStamina;
        public static ConfigEntry<float> LeapStamina;
        public static ConfigEntry<float> LeapUp;
        public static ConfigEntry<float> LeapForward;
        public static ConfigEntry<float> RunStaminaDrain;
        public static ConfigEntry<float> FlatRunBonus;
        public static ConfigEntry<float> RampageStamina;
        public static ConfigEntry<KeyCode> RampageKey;
        public static ConfigEntry<float> ArmorScale;
        public static ConfigEntry<float> HealthScale;
        public static ConfigEntry<bool> ShowHints;
        /// <summary>
        /// Retune rebuilds Current and Grow as new objects rather than changing them in place, so a
        /// caller that keeps a reference goes on seeing the values from when it took it. Before
        /// Bind runs they are default-constructed objects.
        /// </summary>
        public static Tuning Current { get; private set; } = new Tuning();
        public static GrowTuning Grow { get; private set; } = new GrowTuning();

        /// <summary>
        /// War harness costs get constants of their own because the harness has recipes only for
        /// qualities 5 to 7, and its Q5 cost is the binding recipe itself.
        /// </summary>
        private const string DefaultHarnessBind = "LinenThread:10,LoxPelt:2,BlackMetal:4";
        private const string DefaultHarnessQ6 = "Carapace:8,ScaleHide:4,JuteBlue:4";
        private const string DefaultHarnessQ7 = "FlametalNew:8,AskHide:6,MorgenSinew:2";
        /// <summary>
        /// Each call also adds another SettingChanged handler, so one call per ConfigFile is
        /// expected.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // One attribute object is shared by every server-side entry so configuration managers
            // can limit edits to admins. RampageKey and ShowRidingHints at the end are bound
            // without it.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            Boars = c.Bind("1 - General", "Boars", "Boar",
                new ConfigDescription(
                    "Prefab names of the creatures that can wear boar tack and grow up, comma separated, '*' as wildcard. Takes effect for creatures that load after the change.",
                    null, adminOnly));
            // A file that exists but contains no "JofurrStarPower" text was written before that
            // key existed, so three of its sizes may still hold earlier defaults. The text is read
            // before JofurrStarPower is bound, since binding can write the new key into the file.
            // A missing file counts as new, and a read error counts as not old, so in both cases
            // nothing is migrated.
            bool oldDefaults;
            try { oldDefaults = File.Exists(c.ConfigFilePath)
                        && !File.ReadAllText(c.ConfigFilePath).Contains("JofurrStarPower"); }
            catch (Exception) { oldDefaults = false; }

            RideMinSize = c.Bind("1 - General", "RideMinSize", 1.15f,
                new ConfigDescription(
                    "How big a boar must be to carry a rider, as a share of a plain boar's size (a two-star boar is 1.2). At the default a Jöfurr and a two-star boar are big enough from birth; others grow into it. 0 lets every tame boar be ridden.",
                    new AcceptableValueRange<float>(0f, 3f), adminOnly));
            BoarsFollow = c.Bind("1 - General", "BoarsFollow", true,
                new ConfigDescription(
                    "Tame boars follow you or stay when you tell them, like wolves (vanilla boars cannot be commanded). Needed for them to gain experience beside you.",
                    null, adminOnly));
            MountFightsOnItsOwn = c.Bind("1 - General", "MountFightsOnItsOwn", false,
                new ConfigDescription(
                    "A ridden boar that stands still may run after enemies by itself. Off: while you sit in the saddle, the boar only does what you tell it.",
                    null, adminOnly));

            TameBoarsGrow = c.Bind("2 - Growing", "TameBoarsGrow", true,
                new ConfigDescription(
                    "Every tame boar gains experience beside you, rises to level 10 and grows. Off: only Boarborn do.",
                    null, adminOnly));
            XpScale = c.Bind("2 - Growing", "XpScale", 1f,
                new ConfigDescription(
                    "Multiplies all experience (2 for every 25 m walked together, 15 for a killing blow).",
                    new AcceptableValueRange<float>(0f, 20f), adminOnly));
            PlainMaxSize = c.Bind("2 - Growing", "PlainMaxSize", 1.3f,
                new ConfigDescription(
                    "Size of a plain tame boar at level 10 (1 = as born). Stars add their own size on top.",
                    new AcceptableValueRange<float>(1f, 3f), adminOnly));
            BornStarPower = c.Bind("2 - Growing", "JofurrStarPower", 6.25f,
                new ConfigDescription(
                    "A Jöfurr's stars count for far more than a plain boar's: its star size is the plain one to this power (the game's 1.1 and 1.2 become 1.81 and 3.13), so a two-star Jöfurr stands as tall as a lox from level 1. 1 = like a plain boar.",
                    new AcceptableValueRange<float>(1f, 10f), adminOnly));
            BornMaxTotal = c.Bind("2 - Growing", "JofurrMaxSize", 5.5f,
                new ConfigDescription(
                    "A Jöfurr never grows past this many times a boar's size, stars included (a lox is 3.9).",
                    new AcceptableValueRange<float>(2f, 8f), adminOnly));
            BornMaxSize = c.Bind("2 - Growing", "BoarbornMaxSize", 1.625f,
                new ConfigDescription(
                    "Size of a Jöfurr at level 10, without stars. It is born at 1.25. Stars add their own size on top (see JofurrStarPower).",
                    new AcceptableValueRange<float>(1.25f, 4f), adminOnly));
            AppetiteSizePower = c.Bind("2 - Growing", "AppetiteSizePower", 1f,
                new ConfigDescription(
                    "Big boars eat more: a boar needs its size to this power portions per feeding (times the level part below). 1: a boar twice as big eats twice as much; 0: size does not count.",
                    new AcceptableValueRange<float>(0f, 3f), adminOnly));
            AppetitePerLevel = c.Bind("2 - Growing", "AppetitePerLevel", 0.03f,
                new ConfigDescription(
                    "Each level above 1 asks this much more food on top (0.03: +27 % at level 10). With AppetiteSizePower 0 and this 0 every boar eats one portion, as in the game.",
                    new AcceptableValueRange<float>(0f, 0.5f), adminOnly));
            // A value is replaced only when it still equals its earlier default (1.2, 1.5 or 2
            // within float tolerance). For example, an old file with PlainMaxSize = 1.5 becomes
            // 1.3, while a user's 1.4 stays. This needs all three entries bound first, because it
            // writes through their Value.
            if (oldDefaults)
            {
                if (Mathf.Approximately(RideMinSize.Value, 1.2f)) RideMinSize.Value = 1.15f;
                if (Mathf.Approximately(PlainMaxSize.Value, 1.5f)) PlainMaxSize.Value = 1.3f;
                if (Mathf.Approximately(BornMaxSize.Value, 2f)) BornMaxSize.Value = 1.625f;
            }

            BoarbornChance = c.Bind("3 - Boarborn", "BoarbornChance", 0.05f,
                new ConfigDescription(
                    "Chance that a wild boar is a Boarborn (0.05 = 1 in 20). Rolled once per boar, when it is first seen.",
                    new AcceptableValueRange<float>(0f, 1f), adminOnly));
            BoarbornInheritChance = c.Bind("3 - Boarborn", "BoarbornInheritChance", 0.25f,
                new ConfigDescription(
                    "Chance that a piglet of a Boarborn mother grows into a Boarborn. Piglets of plain boars never do.",
                    new AcceptableValueRange<float>(0f, 1f), adminOnly));
            Hibernation = c.Bind("3 - Boarborn", "FallenBoarbornSleep", true,
                new ConfigDescription(
                    "A tame Boarborn that falls sleeps off its wounds instead of dying (a player's blow still kills it).",
                    null, adminOnly));
            HibernationSeconds = c.Bind("3 - Boarborn", "SleepSeconds", 180f,
                new ConfigDescription(
                    "How long a fallen Boarborn sleeps before it wakes with 30 % health.",
                    new AcceptableValueRange<float>(10f, 3600f), adminOnly));

            RunStaminaDrain = c.Bind("4 - Riding", "RunStaminaDrain", 1f,
                new ConfigDescription(
                    "Mount stamina a running boar uses per second (halved at full riding skill, like the lox).",
                    new AcceptableValueRange<float>(0f, 20f), adminOnly));
            GoreStamina = c.Bind("4 - Riding", "GoreStamina", 10f,
                new ConfigDescription("Mount stamina for a tusk gore (attack button).",
                    new AcceptableValueRange<float>(0f, 100f), adminOnly));
            ChargeStamina = c.Bind("4 - Riding", "ChargeStamina", 25f,
                new ConfigDescription(
                    "Mount stamina for a charge (secondary attack button): a burst of speed and a gore that hits 75 % harder and throws the target back.",
                    new AcceptableValueRange<float>(0f, 100f), adminOnly));
            LeapStamina = c.Bind("4 - Riding", "LeapStamina", 15f,
                new ConfigDescription("Mount stamina for a leap (jump button).",
                    new AcceptableValueRange<float>(0f, 100f), adminOnly));
            LeapUp = c.Bind("4 - Riding", "LeapUp", 6.5f,
                new ConfigDescription(
                    "Upward push of a leap in m/s (6.5 clears about 1 m; the boar's own jump is 10).",
                    new AcceptableValueRange<float>(0f, 20f), adminOnly));
            LeapForward = c.Bind("4 - Riding", "LeapForward", 5f,
                new ConfigDescription("Forward push of a leap in m/s, on top of the boar's own jump.",
                    new AcceptableValueRange<float>(0f, 20f), adminOnly));
            FlatRunBonus = c.Bind("4 - Riding", "FlatRunBonus", 0.25f,
                new ConfigDescription(
                    "A ridden boar runs this much faster on level ground (0.25 = 10 m/s instead of 8; a lox runs 7, an asksvin 9). Gone on slopes steeper than 12°.",
                    new AcceptableValueRange<float>(0f, 1f), adminOnly));
            RampageStamina = c.Bind("4 - Riding", "RampageStamina", 30f,
                new ConfigDescription(
                    "Mount stamina for a Jöfurr's rampage (F): three seconds at 1.6 times its speed, running down whatever stands in the way.",
                    new AcceptableValueRange<float>(0f, 200f), adminOnly));

            ArmorScale = c.Bind("5 - Strength", "ArmorScale", 1f,
                new ConfigDescription("Multiplies the armour of all barding and war harnesses.",
                    new AcceptableValueRange<float>(0f, 5f), adminOnly));
            HealthScale = c.Bind("5 - Strength", "HealthScale", 1f,
                new ConfigDescription("Multiplies the extra health of all barding and war harnesses.",
                    new AcceptableValueRange<float>(0f, 5f), adminOnly));

            // Seven station entries are bound, one per quality. DefaultStations[q] and Biomes[q]
            // share the index, so both arrays must keep seven items in this order. Quality 5 (q ==
            // 4) is also where war harnesses are bound, as the description states.
            for (int q = 0; q < 7; q++)
            {
                Stations[q] = c.Bind("6 - Stations", "Quality" + (q + 1), DefaultStations[q],
                    new ConfigDescription(
                        $"Crafting station for quality {q + 1} ({Biomes[q]}), as prefab:level. " +
                        (q == 0 ? "Quality 1 is crafted here." : $"The upgrade to quality {q + 1} is done here.") +
                        (q == 4 ? " War harnesses are bound here." : ""), null, adminOnly));
            }

            // Each kind in DefaultRecipes gets seven keys built from its enum name plus Q1..Q7;
            // for example, SaddleQ3 defaults to "Iron:4,DeerHide:4,LeatherScraps:6". Renaming a
            // TackKind member therefore renames its keys, and existing values are lost. A kind
            // with fewer than seven default strings makes def.Value[q] throw.
            foreach (var def in DefaultRecipes)
            {
                var cost = new ConfigEntry<string>[7];
                for (int q = 0; q < 7; q++)
                {
                    cost[q] = c.Bind("7 - Recipes", def.Key + "Q" + (q + 1), def.Value[q],
                        new ConfigDescription(
                            (q == 0 ? "Cost to craft the " : $"Cost to upgrade to quality {q + 1} ({Biomes[q]}): the ")
                            + Lang.KindName(def.Key) + ", \"Item:amount,Item:amount\".", null, adminOnly));
                }
                Recipes[def.Key] = cost;
            }
            var harnessQ5 = c.Bind("7 - Recipes", "WarHarnessQ5", DefaultHarnessBind,
                new ConfigDescription(
                    "Cost to bind a war harness, on top of a saddle, a barding and saddlebags of quality 5 or better (the harness takes the quality all three reach).",
                    null, adminOnly));
            var harnessQ6 = c.Bind("7 - Recipes", "WarHarnessQ6", DefaultHarnessQ6,
                new ConfigDescription("Cost to upgrade a war harness to quality 6 (Mistlands).", null, adminOnly));
            var harnessQ7 = c.Bind("7 - Recipes", "WarHarnessQ7", DefaultHarnessQ7,
                new ConfigDescription("Cost to upgrade a war harness to quality 7 (Ashlands).", null, adminOnly));
            // The war harness arrays put null at indexes 0 to 3 so that indexing by quality minus
            // one still lines up, and any reader of Recipes meets null there. HeavyWarHarness
            // shares the very same array as LightWarHarness, so both kinds use the same three
            // entries and cost the same.
            Recipes[TackKind.LightWarHarness] = new[] { null, null, null, null, harnessQ5, harnessQ6, harnessQ7 };
            Recipes[TackKind.HeavyWarHarness] = Recipes[TackKind.LightWarHarness];

            // The handler is attached only here, after the migration writes above, so those writes
            // do not call Retune. The direct call that follows builds the first snapshots from the
            // final values. After that, a change to any entry in the file, client keys included,
            // reruns Retune.
            c.SettingChanged += (_, __) => Retune();
            Retune();

            // Client keys are bound after Retune because Retune reads neither of them. They use
            // the plain string-description overload without the admin-only attribute, so each
            // player sets them locally.
            RampageKey = c.Bind("9 - Client", "RampageKey", KeyCode.F,
                "Key for a Jöfurr's rampage while you ride it.");
            ShowHints = c.Bind("9 - Client", "ShowRidingHints", true,
                "Show the boar's riding keys (gore, charge, leap, dismount) as a message when you mount.");
        }

        /// <summary>
        /// Copies the current setting values into fresh Tuning and GrowTuning objects. Each ?.
        /// paired with ?? falls back to the same default as the matching Bind call when an entry is
        /// still null. A default changed in Bind therefore has to be changed here as well, or the
        /// early snapshot and a bound default will disagree.
        /// </summary>
        private static void Retune()
        {
            Current = new Tuning { ArmorScale = ArmorScale?.Value ?? 1f, HealthScale = HealthScale?.Value ?? 1f };
            Grow = new GrowTuning
            {
                XpScale = XpScale?.Value ?? 1f,
                PlainMaxSize = PlainMaxSize?.Value ?? 1.3f,
                BornMaxSize = BornMaxSize?.Value ?? 1.625f,
                BornStarPower = BornStarPower?.Value ?? 6.25f,
                BornMaxTotal = BornMaxTotal?.Value ?? 5.5f,
                AppetiteSizePower = AppetiteSizePower?.Value ?? 1f,
                AppetitePerLevel = AppetitePerLevel?.Value ?? 0.03f,
            };
        }
        /// <summary>
        /// Index q holds the station for quality q+1 as "prefab:level"; for example, index 1
        /// defaults to "forge:1", the forge at level 1, for quality 2. Bind fills every slot, and
        /// each slot is null before that.
        /// </summary>
        public static readonly ConfigEntry<string>[] Stations = new ConfigEntry<string>[7];
        /// <summary>
        /// Maps each tack kind to seven cost entries indexed by quality minus one, each in
        /// "Item:amount,Item:amount" form. Bind fills it, and the indexer assignments there
        /// overwrite any earlier value for a kind.
        /// </summary>
        public static readonly Dictionary<TackKind, ConfigEntry<string>[]> Recipes = new Dictionary<TackKind, ConfigEntry<string>[]>();
        /// <summary>
        /// Default costs in quality order from Meadows to Ashlands: each kind's first string is the
        /// crafting cost and the other six are upgrade costs. Only the four kinds listed here get
        /// seven recipe keys, and the war harness kinds are added separately in Bind.
        /// </summary>
        private static readonly Dictionary<TackKind, string[]> DefaultRecipes = new Dictionary<TackKind, string[]>
        {
            [TackKind.Saddle] = new[] {
                "DeerHide:4,LeatherScraps:6,Wood:4,Resin:2", "TrollHide:3,Bronze:2,LeatherScraps:4",
                "Iron:4,DeerHide:4,LeatherScraps:6", "WolfPelt:3,Silver:4,LeatherScraps:6",
                "LoxPelt:3,LinenThread:10,BlackMetal:4", "ScaleHide:3,Carapace:6,JuteBlue:3", "AskHide:4,FlametalNew:4,MorgenSinew:2" },
            [TackKind.LightBarding] = new[] {
                "DeerHide:6,LeatherScraps:8,Resin:4", "TrollHide:4,Bronze:2,LeatherScraps:4",
                "Iron:4,TrollHide:3,LeatherScraps:6", "WolfPelt:4,Silver:4,DeerHide:4",
                "LinenThread:15,LoxPelt:3,BlackMetal:4", "JuteBlue:4,ScaleHide:3,Carapace:8",
                "AskHide:6,LinenThread:10,FlametalNew:4" },
            [TackKind.HeavyBarding] = new[] {
                "Wood:10,LeatherScraps:10,DeerHide:4,Flint:6", "Bronze:10,TrollHide:3,LeatherScraps:6",
                "Iron:16,LeatherScraps:8,Chain:2", "Silver:14,WolfPelt:3,LeatherScraps:8",
                "BlackMetal:14,LoxPelt:3,LinenThread:10", "Carapace:18,ScaleHide:4,Eitr:4",
                "FlametalNew:16,AskHide:4,CharredBone:6" },
            [TackKind.Saddlebags] = new[] {
                "DeerHide:4,LeatherScraps:6,Wood:2", "TrollHide:4,Bronze:1,LeatherScraps:4",
                "Iron:2,TrollHide:3,LeatherScraps:6", "WolfPelt:3,Silver:2,LeatherScraps:6",
                "LoxPelt:3,LinenThread:15,BlackMetal:2", "JuteBlue:6,ScaleHide:3,YggdrasilWood:4",
                "AskHide:6,LinenThread:15,FlametalNew:2" },
        };

        /// <summary>
        /// These defaults line up with Biomes by index, for example "piece_artisanstation:1" with
        /// Plains for quality 5. Static initializers run before Cfg is first used, so these arrays
        /// are ready when Bind runs even though they are declared after it.
        /// </summary>
        private static readonly string[] DefaultStations =
            { "piece_workbench:2", "forge:1", "forge:2", "forge:3",
              "piece_artisanstation:1", "blackforge:1", "blackforge:3" };

        /// <summary>
        /// Used only to build the station and recipe descriptions; changing an entry changes what
        /// users read, not any key name.
        /// </summary>
        public static readonly string[] Biomes =
            { "Meadows", "Black Forest", "Swamp", "Mountains", "Plains", "Mistlands", "Ashlands" };
    }
}
