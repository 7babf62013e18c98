// Stand-in for the game's Tameable class (Valheim): taming, hunger, petting and commands, the saddle.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Tameable : MonoBehaviour, Interactable, Hoverable
{
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public Skills.SkillType m_levelUpOwnerSkill;
    public ItemDrop m_saddleItem;
    public Sadle m_saddle;
    public bool m_dropSaddleOnDeath = true;
    public Vector3 m_dropSaddleOffset = new Vector3(0f, 1f, 0f);

    [NonSerialized] public ZNetView m_nview;
    private Character m_character;
    private MonsterAI m_monsterAI;

    private float m_tamingTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem += OnConsumedItem;
        if (m_character != null) m_character.m_onDeath += OnDeath;
        if (m_nview == null || m_nview.GetZDO() == null) return;
        if (m_saddle != null)
        {
            m_nview.Register("AddSaddle", RPC_AddSaddle);
            m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
            m_nview.Register<Vector3>("RemoveSaddle", RPC_RemoveSaddle);
            SetSaddle(HaveSaddle());
        }
    }

    // Every three seconds a fed, calm wild creature comes a little closer to tame.
    private void Update()
    {
        m_tamingTimer += Time.deltaTime;
        if (m_tamingTimer < 3f) return;
        m_tamingTimer = 0f;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        if (IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        float left = GetRemainingTime() - 3f;
        m_nview.GetZDO().Set("TameTimeLeft", left);
        if (left <= 0f) Tame();
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    public float GetRemainingTime() => m_nview.GetZDO().GetFloat("TameTimeLeft", m_tamingTime);

    // Percent of the taming done.
    public int GetTameness() => (int)((1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)) * 100f);

    public void Tame()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        // This stub plays no effects when a creature is tamed, fed or petted, unlike the game's
        // Tameable.
        m_monsterAI.MakeTame();
        var player = Player.m_localPlayer;
        if (player != null && Vector3.Distance(player.transform.position, transform.position) < 30f)
            player.Message(MessageHud.MessageType.Center, m_character.m_name + " $hud_tamedone");
    }

    // The console's "tame": every creature near the point that can be tamed is.
    public static void TameAllInArea(Vector3 point, float radius)
    {
        foreach (var c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == null || c.IsPlayer() || Vector3.Distance(c.transform.position, point) > radius) continue;
            var t = c.GetComponent<Tameable>();
            if (t != null) t.Tame();
        }
    }

    public bool IsHungry()
    {
        var zdo = m_nview != null ? m_nview.GetZDO() : null;
        if (zdo == null) return false;
        var fed = new DateTime(zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L));
        return (ZNet.instance.GetTime() - fed).TotalSeconds > m_fedDuration;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.instance.GetTime().Ticks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid()) return "";
        string text = Localization.instance.Localize(m_character.m_name);
        if (IsTamed())
        {
            text = GetHoverName() + Localization.instance.Localize(" ( $hud_tame, " + GetStatusString() + " )");
            return text + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet");
        }
        int tameness = GetTameness();
        return text + Localization.instance.Localize(tameness <= 0
            ? " ( $hud_wild, " + GetStatusString() + " )"
            : " ( $hud_tameing " + tameness + "%, " + GetStatusString() + " )");
    }

    private string GetStatusString()
    {
        if (m_monsterAI != null && m_monsterAI.IsAlerted()) return "$hud_tamefrightened";
        if (IsHungry()) return "$hud_tamehungry";
        return IsTamed() ? "$hud_tamehappy" : "$hud_tameinprogress";
    }

    public string GetHoverName()
    {
        string name = IsTamed() ? GetText() : "";
        return name.Length > 0 ? name : Localization.instance.Localize(m_character.m_name);
    }

    // The name its owner gave it.
    public string GetText() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("TamedName", "") : "";

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Alt-use does nothing in this stub, while in the game it lets a player rename a tame
        // creature.
        if (hold || alt || m_nview == null || !m_nview.IsValid() || !IsTamed()) return false;
        if (m_commandable && m_monsterAI != null) Command(user);
        else user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamelove");
        return true;
    }

    // Follow me / stay here.
    public void Command(Humanoid user)
    {
        if (m_monsterAI.GetFollowTarget() == user.gameObject)
        {
            m_monsterAI.SetFollowTarget(null);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamestay");
        }
        else
        {
            m_monsterAI.SetFollowTarget(user.gameObject);
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_tamefollow");
        }
    }

    // The saddle item puts the saddle on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_nview == null || !m_nview.IsValid() || m_saddleItem == null || !IsTamed()) return false;
        if (item.m_shared.m_name != m_saddleItem.m_itemData.m_shared.m_name) return false;
        if (HaveSaddle())
        {
            user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_already");
            return true;
        }
        m_nview.InvokeRPC("AddSaddle");
        user.GetInventory().RemoveItem(item, 1);
        user.Message(MessageHud.MessageType.Center, GetHoverName() + " $hud_saddle_ready");
        return true;
    }

    public bool HaveSaddle() => m_saddle != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);

    private void RPC_AddSaddle(long sender)
    {
        if (!m_nview.IsOwner() || HaveSaddle()) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
    }

    private void RPC_SetSaddle(long sender, bool enabled)
    {
        SetSaddle(enabled);
    }

    private void SetSaddle(bool enabled)
    {
        if (m_saddle != null) m_saddle.gameObject.SetActive(enabled);
    }

    private void RPC_RemoveSaddle(long sender, Vector3 userPoint)
    {
        if (m_nview.IsOwner() && !m_saddle.HaveValidUser()) DropSaddle(userPoint);
    }

    // Takes the saddle off and throws its item toward the user.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, false);
        m_nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", false);
        if (m_saddleItem == null) return true;
        var at = transform.TransformPoint(m_dropSaddleOffset);
        var go = Instantiate(m_saddleItem.gameObject, at, Quaternion.identity);
        var body = go.GetComponent<Rigidbody>();
        if (body != null)
        {
            var away = userPoint - transform.position;
            away.y = 0f;
            body.AddForce((Vector3.up + away.normalized) * 4f, ForceMode.VelocityChange);
        }
        return true;
    }

    private void OnDeath()
    {
        if (m_dropSaddleOnDeath && m_nview.IsValid() && m_nview.IsOwner()) DropSaddle(transform.position);
    }
}
