using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PigRiding.Example
{
    /// <summary>
    /// Plays the game's part: makes the stand-in world, loads the plug-in as BepInEx does and
    /// runs the game's frames. The start and the tests boot through here.
    /// </summary>
    public sealed class StandInWorld
    {
        public BaseUnityPlugin Plugin { get; private set; }
        public string ConfigPath => Path.Combine(Paths.ConfigPath, PigRidingPlugin.PluginGuid + ".cfg");

        public static Player Player => Player.m_localPlayer;

        /// <summary>
        /// Boots a fresh world; the plug-in's config lives under folder/BepInEx/config. With betterRiding, the
        /// stand-in of that plug-in is loaded as if installed.
        /// </summary>
        public static StandInWorld Start(string folder, bool headless = false, bool betterRiding = false)
        {
            EngineLoop.Reset();
            PrefabManager.ResetStandIn();
            Chainloader.PluginInfos.Clear();
            MessageHud.Log.Clear();
            Localization.instance.SetLanguage("English");
            GUIManager.HeadlessStandIn = headless;
            // The game's own physics setting.
            Physics.gravity = new Vector3(0f, -20f, 0f);
            var world = new StandInWorld();

            // The start scene: BepInEx loads the plug-ins as the game starts.
            SceneManager.LoadScene("start");
            Paths.ConfigPath = Path.Combine(folder, "BepInEx", "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            if (betterRiding)
                Object.DontDestroyOnLoad(new GameObject("BetterRiding").AddComponent<BetterRiding.Behaviour.MountAttackController>().gameObject);
            world.Plugin = Chainloader.LoadPluginStandIn(typeof(PigRidingPlugin), typeof(PigRidingPlugin).Assembly.Location);

            // The main scene: the network, the scene's prefabs, then the item database.
            SceneManager.LoadScene("main");
            var items = ItemPrefabs.Build();
            var prefabs = new List<GameObject>(items);
            prefabs.AddRange(CreaturePrefabs.Build(items));
            var game = new GameObject("_GameMain");
            game.SetActive(false);
            game.AddComponent<ZNet>();
            game.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs);
            game.AddComponent<FejdStartup>();
            game.AddComponent<MessageHud>();
            game.AddComponent<InventoryGui>();
            game.AddComponent<Hud>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<EnvMan>();
            game.SetActive(true);
            new GameObject("_GameCamera").AddComponent<GameCamera>();
            PrefabManager.RaiseVanillaPrefabsAvailable();

            var dbHolder = new GameObject("_ObjectDB");
            dbHolder.SetActive(false);
            var db = dbHolder.AddComponent<ObjectDB>();
            foreach (var item in items)
                if (item.GetComponent<ItemDrop>() != null) db.m_items.Add(item);
            dbHolder.SetActive(true);

            // The local player on flat ground.
            var body = new GameObject("Player");
            body.SetActive(false);
            body.AddComponent<Rigidbody>().mass = 60f;
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.4f;
            body.AddComponent<ZNetView>();
            body.AddComponent<ZSyncAnimation>();
            var player = body.AddComponent<Player>();
            body.AddComponent<PlayerController>();
            body.SetActive(true);
            player.SetLocalPlayer();
            player.SetPlayerID(1L, "Rider");
            world.Frames(2);
            return world;
        }

        public void Frames(int count)
        {
            for (var i = 0; i < count; i++) EngineLoop.Frame(0.02f);
        }

        /// <summary>Runs the game for a while, 50 frames a second.</summary>
        public void Wait(float seconds)
        {
            Frames(Mathf.Max(1, Mathf.RoundToInt(seconds * 50f)));
        }

        /// <summary>The messages shown since the last call.</summary>
        public List<string> TakeMessages()
        {
            var shown = new List<string>(MessageHud.Log);
            MessageHud.Log.Clear();
            return shown;
        }
    }
}
