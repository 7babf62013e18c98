// Stand-in for Jotunn's entities (Jotunn.Entities): a custom item and a mod's translations.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomItem
    {
        /// <summary>A copy of the vanilla prefab <paramref name="basePrefabName"/>, renamed; null parts when that is missing.</summary>
        public CustomItem(string name, string basePrefabName)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
            {
                System.Console.Out.WriteLine($"[Warning:    Jotunn] Failed to clone {basePrefabName} as {name}");
                return;
            }
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop != null) ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
    }

    public partial class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokenValue)
        {
            if (!_languages.TryGetValue(language, out var tokens))
            {
                _languages[language] = tokens = new Dictionary<string, string>();
            }
            foreach (var kv in tokenValue)
            {
                tokens[kv.Key] = kv.Value;
            }
        }

        internal bool TryTranslate(string language, string token, out string text)
        {
            text = null;
            return language != null && _languages.TryGetValue(language, out var tokens) && tokens.TryGetValue(token, out text);
        }
    }
}
