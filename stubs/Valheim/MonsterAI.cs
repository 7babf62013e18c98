// Stand-in for the game's MonsterAI class (Valheim): riding, eating, following, wandering.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 9999f;
    public float m_circleTargetInterval;
    public float m_minAttackInterval;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 1f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public Action<ItemDrop> m_onConsumedItem;

    private GameObject m_follow;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private Tameable m_tamable;

    protected override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
    }

    // A rider steers first; then food, the one it follows, and idle wandering.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        // This stub has no target search or attacks, unlike the game's MonsterAI, so m_alertRange,
        // m_circleTargetInterval and m_minAttackInterval are never read.
        if (!base.UpdateAI(dt)) return false;
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return true;
        if (UpdateConsumeItem(dt)) return true;
        if (m_follow != null)
        {
            Follow(m_follow, dt);
            return true;
        }
        IdleMovement(dt);
        return true;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
        // Left behind, it keeps to where it was told to stay.
        if (go == null) m_spawnPoint = transform.position;
    }

    public GameObject GetFollowTarget() => m_follow;

    public void MakeTame()
    {
        m_character.SetTamed(true);
        SetAlerted(false);
    }

    private void Follow(GameObject go, float dt)
    {
        float d = Utils.DistanceXZ(go.transform.position, transform.position);
        if (d < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 0f, d > 10f);
    }

    // A hungry creature looks for food now and then, walks to it and eats one.
    private bool UpdateConsumeItem(float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            m_consumeTarget = m_tamable != null && !m_tamable.IsHungry() ? null : FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        if (!MoveTo(dt, m_consumeTarget.transform.position, m_consumeRange, false)) return true;
        var food = m_consumeTarget;
        m_consumeTarget = null;
        RemoveOne(food);
        m_onConsumedItem?.Invoke(food);
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float range)
    {
        ItemDrop best = null;
        float bestDist = range;
        foreach (var drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
        {
            if (drop.m_itemData == null || drop.m_itemData.m_shared == null || !IsFood(drop.m_itemData.m_shared.m_name)) continue;
            float d = Vector3.Distance(drop.transform.position, transform.position);
            if (d > bestDist) continue;
            bestDist = d;
            best = drop;
        }
        return best;
    }

    private bool IsFood(string name)
    {
        foreach (var food in m_consumeItems)
            if (food != null && food.m_itemData.m_shared.m_name == name) return true;
        return false;
    }

    // One off the stack; the last one takes the drop away.
    private static void RemoveOne(ItemDrop drop)
    {
        if (drop.m_itemData.m_stack > 1)
        {
            drop.m_itemData.m_stack--;
            drop.Save();
            return;
        }
        var nview = drop.GetComponent<ZNetView>();
        if (nview != null) nview.Destroy();
        else UnityEngine.Object.Destroy(drop.gameObject);
    }
}
