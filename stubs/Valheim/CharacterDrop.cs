// Stand-in for the game's CharacterDrop class (Valheim): what a creature leaves when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        var character = GetComponent<Character>();
        if (character != null) character.m_onDeath += OnDeath;
    }

    private void OnDeath()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        foreach (var drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            // Unlike the game's CharacterDrop, the amount here is never multiplied by the
            // creature's level.
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount <= 0) continue;
            var at = transform.position + Vector3.up * 0.75f + UnityEngine.Random.insideUnitSphere * 0.5f;
            var item = Instantiate(drop.m_prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)).GetComponent<ItemDrop>();
            if (item != null && amount > 1) item.SetStack(amount);
        }
    }
}
