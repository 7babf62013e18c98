/*
 * Serves as the BepInEx entry point. Awake keeps the instance, logger and plugin folder in static
 * properties for the rest of the mod, binds config, registers text, hooks item and recipe
 * registration, applies every Harmony patch in the assembly plus those for optional mods, and
 * starts a self test. OnDestroy removes the patches.
 */
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PigRiding.Core;
using PigRiding.Dev;
using PigRiding.Gameplay;
using UnityEngine;

namespace PigRiding
{
    /// <summary>
    ///     Boar Riding and Tack. Tack to put on a tame boar, and a boar big enough to carry a rider.
    ///     Six pieces, two of them bound from a saddle, a barding and saddlebags.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency(BetterRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(WolfRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(BearRidingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(StarbornGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class PigRidingPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "zap.pigriding";
        public const string PluginName = "Pig Riding";
        public const string PluginVersion = "1.1.0";

        /// <summary>
        /// Declared as soft dependencies: when these mods are present BepInEx loads them first, and
        /// the plugin still loads without them.
        /// </summary>
        public const string BetterRidingGuid = "Ygg.BetterRiding";
        public const string WolfRidingGuid = "zap.wolfriding";
        public const string BearRidingGuid = "zap.bearriding";
        public const string StarbornGuid = "zap.starbornbreeding";

        private Harmony _harmony;

        public static PigRidingPlugin Instance { get; private set; }
        public static string PluginDir { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public static string AssetPath(string fileName)
        {
            // A null PluginDir becomes "", leaving a relative "Assets" path.
            return Path.Combine(PluginDir ?? "", "Assets", fileName);
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);

            // Config is bound before anything reads Cfg, and text is registered before items whose
            // names and descriptions use those tokens.
            Cfg.Bind(Config);
            Lang.Register();
            Items.Init();
            Recipes.Init();

            _harmony = new Harmony(PluginGuid);
            // Picks up the nested patch classes, such as the icon and tooltip postfixes in Items.
            _harmony.PatchAll(typeof(PigRidingPlugin).Assembly);
            // Patches for optional mods are applied separately through the same Harmony instance,
            // so UnpatchSelf removes them too.
            Gameplay.Patches.PatchSoftDependencies(_harmony);

            SelfTest.TryStart(gameObject);
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }
    }
}
