// Stand-in for Jotunn's managers (Jotunn.Managers): prefabs, items, translations, sync, GUI and icon rendering.
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public partial class PrefabManager
    {
        private static PrefabManager _instance;
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private GameObject _container;

        public static PrefabManager Instance => _instance ?? (_instance = new PrefabManager());

        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Stand-in only: the host raises this once the game's prefabs exist.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            OnVanillaPrefabsAvailable?.Invoke();
        }

        /// <summary>A prefab by name: Jotunn's own first, then the scene's, then the item database's.</summary>
        public GameObject GetPrefab(string name)
        {
            if (_prefabs.TryGetValue(name, out var own) && own != null) return own;
            var inScene = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (inScene != null) return inScene;
            if (ObjectDB.instance != null) return ObjectDB.instance.GetItemPrefab(name);
            return null;
        }

        /// <summary>A copy of a prefab under an inactive holder, so it stays a prefab and never wakes.</summary>
        internal GameObject CreateClonedPrefab(string name, string baseName)
        {
            var original = GetPrefab(baseName);
            if (original == null) return null;
            if (_container == null)
            {
                _container = new GameObject("Prefabs");
                _container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_container);
            }
            var copy = UnityEngine.Object.Instantiate(original, _container.transform);
            copy.name = name;
            return copy;
        }

        internal void Register(GameObject prefab)
        {
            _prefabs[prefab.name] = prefab;
        }

        /// <summary>Stand-in only: forgets everything registered, for a fresh world in the same process.</summary>
        public static void ResetStandIn()
        {
            _instance = null;
            OnVanillaPrefabsAvailable = null;
            ItemManager.Instance.Items.Clear();
            SynchronizationManager.ResetStandIn();
        }
    }

    public partial class ItemManager
    {
        private static ItemManager _instance;

        private ItemManager()
        {
            var harmony = new Harmony(Main.ModGuid);
            harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(ItemManager), nameof(RegisterItems))) { priority = Priority.First });
        }

        public static ItemManager Instance => _instance ?? (_instance = new ItemManager());

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null) return false;
            foreach (var item in Items)
            {
                if (item.ItemPrefab.name == customItem.ItemPrefab.name)
                {
                    System.Console.Out.WriteLine($"[Warning:    Jotunn] Custom item {customItem.ItemPrefab.name} already added");
                    return false;
                }
            }
            Items.Add(customItem);
            PrefabManager.Instance.Register(customItem.ItemPrefab);
            return true;
        }

        /// <summary>Puts the custom items into the waking item database and into the scene's prefabs.</summary>
        private static void RegisterItems(ObjectDB __instance)
        {
            foreach (var item in Instance.Items)
            {
                var prefab = item.ItemPrefab;
                if (prefab == null) continue;
                if (!__instance.m_items.Contains(prefab)) __instance.m_items.Add(prefab);
                var scene = ZNetScene.instance;
                if (scene != null && !scene.m_prefabs.Contains(prefab))
                {
                    scene.m_prefabs.Add(prefab);
                    scene.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                }
            }
            __instance.UpdateRegisters();
        }
    }

    public partial class LocalizationManager
    {
        private static LocalizationManager _instance;
        private readonly CustomLocalization _localization = new CustomLocalization();

        public static LocalizationManager Instance => _instance ?? (_instance = new LocalizationManager());

        public CustomLocalization GetLocalization()
        {
            return _localization;
        }

        /// <summary>
        /// Stand-in only, called by the game's Localization stand-in: the text of a token (without
        /// "$") in exactly that language, if one was added.
        /// </summary>
        public bool TryTranslate(string language, string token, out string text)
        {
            return _localization.TryTranslate(language, token, out text);
        }
    }

    public partial class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; set; }
    }

    public static partial class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>Stand-in only: the host raises this when the server's settings have arrived.</summary>
        public static void RaiseConfigurationSynchronized(bool initial)
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs { InitialSynchronization = initial });
        }

        internal static void ResetStandIn()
        {
            OnConfigurationSynchronized = null;
        }
    }

    public static partial class GUIManager
    {
        /// <summary>Stand-in only: the host sets this when it runs without graphics.</summary>
        public static bool HeadlessStandIn { get; set; }

        public static bool IsHeadless()
        {
            return HeadlessStandIn;
        }
    }

    public partial class RenderManager
    {
        private static RenderManager _instance;

        public static RenderManager Instance => _instance ?? (_instance = new RenderManager());

        public partial class RenderRequest
        {
            public RenderRequest(GameObject target)
            {
                Target = target;
            }

            public GameObject Target { get; set; }
            public Quaternion Rotation { get; set; } = Quaternion.identity;
            public int Width { get; set; } = 128;
            public int Height { get; set; } = 128;
            public float ParticleSimulationTime { get; set; } = 5f;
            public bool UseCache { get; set; }
        }

        /// <summary>The renderer is not rebuilt: the icon is a blank sprite of the requested size.</summary>
        public Sprite Render(RenderRequest renderRequest)
        {
            var texture = new Texture2D(renderRequest.Width, renderRequest.Height);
            return Sprite.Create(texture, new Rect(0, 0, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f));
        }
    }
}
