// Stand-in for the game's Player class (Valheim): the local player, the look, hover and use, riding, stamina and crafting costs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxInteractDistance = 5f;
    public float m_maxStamina = 100f;
    public float m_staminaRegen = 5f;
    public float m_staminaRegenDelay = 1f;
    public float m_runStaminaDrain = 10f;
    public EffectList m_skillLevelupEffects = new EffectList();

    [NonSerialized] public float m_lookPitch;
    [NonSerialized] public Quaternion m_lookYaw = Quaternion.identity;
    private float m_stamina;
    private float m_staminaRegenTimer;
    private bool m_godMode;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private float m_lastHoverInteractTime;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();

    // A person's gait and jump, where a creature's defaults are larger.
    public Player()
    {
        m_faction = Faction.Players;
        m_name = "Human";
        m_walkSpeed = 1.6f;
        m_speed = 4f;
        m_runSpeed = 7f;
        m_jumpForce = 8f;
        m_jumpForceForward = 2f;
        m_health = 25f;
    }

    public override void Awake()
    {
        base.Awake();
        if (m_eye == null)
        {
            m_eye = transform.Find("EyePos");
            if (m_eye == null)
            {
                m_eye = new GameObject("EyePos").transform;
                m_eye.SetParent(transform, false);
                m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
            }
        }
        m_lookYaw = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        m_stamina = m_maxStamina;
        UpdateEyeRotation();
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    // The player this game is played as.
    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public override bool IsPlayer() => true;

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("playerID", 0L) : 0L;

    public string GetPlayerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString("playerName", "...") : "";

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("playerID", playerID);
        m_nview.GetZDO().Set("playerName", name);
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public override bool InGodMode() => m_godMode;

    // There are no graves or respawn screen: the player gets up again where they fell.
    public override void OnDeath()
    {
        m_onDeath?.Invoke();
        Message(MessageHud.MessageType.Center, "You died");
        SetHealth(GetMaxHealth());
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (m_nview == null || !m_nview.IsValid() || this != m_localPlayer || MessageHud.instance == null) return;
        MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // The stand-in teleports at once.
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        AttachStop();
        transform.SetPositionAndRotation(pos, rot);
        if (m_body != null)
        {
            m_body.position = pos;
            m_body.linearVelocity = Vector3.zero;
        }
        m_lookYaw = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        UpdateEyeRotation();
        return true;
    }

    /// <summary>
    /// This is always false here, since TeleportTo finishes at once, while the game's Player
    /// reports true as long as a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    // ---- the look ----

    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        var flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude > 1e-6f) m_lookYaw = Quaternion.LookRotation(flat.normalized);
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        UpdateEyeRotation();
    }

    public void UpdateEyeRotation()
    {
        if (m_eye == null) return;
        m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
        m_lookDir = m_eye.forward;
    }

    // ---- each frame: hover, use, the look ----

    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || this != m_localPlayer) return;
        if (m_doodadController != null && !m_doodadController.IsValid()) StopDoodadControl();
        UpdateHover();
        if (TakeInput())
        {
            bool alt = ZInput.GetButton("AltPlace");
            if (ZInput.GetButtonDown("Use"))
            {
                if (m_hovering != null) Interact(m_hovering, false, alt);
                else if (m_doodadController != null) StopDoodadControl();
            }
            else if (ZInput.GetButton("Use") && m_hovering != null)
            {
                Interact(m_hovering, true, alt);
            }
        }
        UpdateEyeRotation();
    }

    private static bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible()
            && !TextInput.IsVisible() && !Menu.IsVisible();
    }

    private void UpdateHover()
    {
        if (IsDead() || m_doodadController != null)
        {
            m_hovering = null;
            m_hoveringCreature = null;
            return;
        }
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    // The first thing the camera's ray meets (the player's own parts left out), by the box of its
    // collider or of what is drawn of it; it is hovered when it lies within reach of the eye.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        // The game's Player casts a physics ray against its interactable layers. This stub instead
        // tests the axis-aligned bounds of every enabled collider and renderer, so a hit can land
        // in empty space inside a box around an object.
        hover = null;
        hoverCreature = null;
        if (GameCamera.instance == null) return;
        Transform cam = GameCamera.instance.transform;
        var ray = new Ray(cam.position, cam.forward);
        GameObject best = null;
        float bestDist = 50f;
        foreach (Collider c in FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (c.enabled) Nearer(c.gameObject, c.bounds, ray, ref best, ref bestDist);
        }
        foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
        {
            if (r.enabled) Nearer(r.gameObject, r.bounds, ray, ref best, ref bestDist);
        }
        if (best == null) return;
        Rigidbody body = best.GetComponentInParent<Rigidbody>();
        hoverCreature = body != null ? body.GetComponent<Character>() : null;
        if (Vector3.Distance(m_eye.position, ray.origin + ray.direction * bestDist) >= m_maxInteractDistance) return;
        if (best.GetComponent<Hoverable>() != null) hover = best;
        else if (body != null) hover = body.gameObject;
        else hover = best;
    }

    private void Nearer(GameObject go, Bounds box, Ray ray, ref GameObject best, ref float bestDist)
    {
        if (!go.activeInHierarchy || go.transform.IsChildOf(transform)) return;
        if (!box.IntersectRay(ray, out float d) || d > bestDist) return;
        best = go;
        bestDist = d;
    }

    public override GameObject GetHoverObject() => m_hovering;

    // Uses (E) or alt-uses (Shift+E) the Interactable the object belongs to.
    public void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack()) return;
        if (hold && Time.time - m_lastHoverInteractTime < 0.2f) return;
        var interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        m_lastHoverInteractTime = Time.time;
        interactable.Interact(this, hold, alt);
    }

    // ---- the controls, each physics step ----

    // The keys of this step: steering a doodad when controlling one, else walking, jumping and
    // attacking. Moving gets the player off a seat that steers nothing; jumping or attacking lets
    // go of a doodad.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        if (IsAttached() && m_doodadController == null
            && (movedir != Vector3.zero || attack || secondaryAttack || block || blockHold || jump || crouch))
        {
            attack = attackHold = secondaryAttack = secondaryAttackHold = false;
            AttachStop();
        }
        if (m_doodadController != null)
        {
            if (m_doodadController.IsValid()) m_doodadController.ApplyControlls(movedir, GetLookDir(), run, autoRun, blockHold);
            movedir = Vector3.zero;
            run = autoRun = false;
            if (jump || attack || secondaryAttack || dodge)
            {
                attack = attackHold = secondaryAttack = secondaryAttackHold = false;
                StopDoodadControl();
            }
        }
        if (movedir.magnitude > 1f) movedir.Normalize();
        m_moveDir = m_lookYaw * new Vector3(movedir.x, 0f, movedir.z);
        m_run = run;
        if (run) m_walk = false;
        if (jump) Jump();
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public override void FixedUpdate()
    {
        base.FixedUpdate();
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        UpdateStamina(Time.fixedDeltaTime);
        UpdateEyeRotation();
    }

    // ---- stamina ----

    public float GetStamina() => m_stamina;

    public float GetMaxStamina() => m_maxStamina;

    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void UseStamina(float stamina)
    {
        if (stamina == 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    private void UpdateStamina(float dt)
    {
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer > 0f || InAttack()) return;
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    // Running costs stamina each step; with none left the player jogs.
    protected override bool CheckRun(Vector3 moveDir, float dt)
    {
        if (!base.CheckRun(moveDir, dt) || !HaveStamina()) return false;
        UseStamina(m_runStaminaDrain * dt);
        return true;
    }

    // ---- doodads (a saddle) and seats ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        if (m_doodadController == null) return;
        if (m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;

    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (m_attached || attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        m_moveDir = Vector3.zero;
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, true);
        if (m_body != null) m_body.useGravity = false;
        UpdateAttached();
    }

    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null) transform.position = m_attachPoint.TransformPoint(m_detachOffset);
        if (m_body != null)
        {
            m_body.position = transform.position;
            m_body.useGravity = true;
        }
        if (m_zanim != null && m_attachAnimation.Length > 0) m_zanim.SetBool(m_attachAnimation, false);
        m_attached = false;
        m_attachPoint = null;
    }

    public override bool IsAttached() => m_attached;

    public Transform GetAttachPoint() => m_attachPoint;

    // Sits on the seat and moves along with what it belongs to.
    protected override void UpdateAttached()
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
        if (m_body == null) return;
        m_body.position = transform.position;
        m_body.rotation = transform.rotation;
        Rigidbody carrier = m_attachPoint.GetComponentInParent<Rigidbody>();
        m_body.linearVelocity = carrier != null ? carrier.linearVelocity : Vector3.zero;
    }

    // ---- crafting ----

    public void AddKnownRecipe(Recipe recipe)
    {
        if (recipe != null && recipe.m_item != null) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        if (item != null) m_knownMaterial.Add(item.m_shared.m_name);
    }

    // The station the crafting window is open at.
    private static CraftingStation GetCurrentCraftingStation() =>
        InventoryGui.instance != null && InventoryGui.IsVisible() ? InventoryGui.instance.m_currentStation : null;

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && !RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        return HaveRequirementItems(recipe, discover, qualityLevel, amount);
    }

    // The recipe's station (its repair station for an upgrade when it names none) at the level
    // the quality needs.
    private static bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation need = recipe.m_craftingStation != null ? recipe.m_craftingStation
            : qualityLevel > 1 ? recipe.m_repairStation : null;
        if (need == null) return true;
        CraftingStation at = GetCurrentCraftingStation();
        if (at == null || at.m_name != need.m_name) return false;
        return !checkLevel || at.GetLevel() >= recipe.GetRequiredStationLevel(qualityLevel);
    }

    // Enough of every material in the inventory; for discovery, every material seen once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (req.m_amount > 0 && !m_knownMaterial.Contains(name)) return false;
                continue;
            }
            if (m_inventory.CountItems(name) < req.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}
