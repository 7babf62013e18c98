using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using UnityEngine;
using PigRiding.Core;
using PigRiding.Visual;

namespace PigRiding.Gameplay
{
    // Put on a boar, everything else follows.
    public class BoarGear : MonoBehaviour
    {
        public const string RideAnimation = "attach_asksvin";

        public static readonly List<BoarGear> All = new List<BoarGear>();
        /// <summary>
        /// -1 means nothing has been shown yet, so the first Update with a valid view calls Show
        /// and builds the stats and the look.
        /// </summary>
        public TackKind ShownKind { get; private set; } = (TackKind)(-1);
        internal readonly List<HoverBox> Boxes = new List<HoverBox>();
        /// <summary>
        /// -1 makes the first PlaceSeat call place the seat, since a real scale is not within 0.002
        /// of it.
        /// </summary>
        private float _seatScale = -1f;
        private TackKind _seatKind = (TackKind)(-1);
        /// <summary>
        /// -1 means the boar's own setting has not been saved; SmoothWhileRidden restores the body
        /// only when a value is held here.
        /// </summary>
        private RigidbodyInterpolation _ownInterpolation = (RigidbodyInterpolation)(-1);
        private GameObject _look;
        private GameObject _saddleGo;
        private TackPart _bagsPart;
        private TackPart _bardingPart;
        public Character Character { get; private set; }
        public Humanoid Humanoid { get; private set; }
        public Tameable Tameable { get; private set; }
        public ZNetView NView { get; private set; }
        public MonsterAI AI { get; private set; }
        public Sadle Saddle { get; private set; }
        public Container Bags { get; private set; }
        public BodyRig Rig { get; private set; }
        public BoarGrowth Growth { get; private set; }
        public int ShownQuality { get; private set; }

        // ZDO is the whole truth. Nothing here is the component's memory.
        public TackKind Kind =>
            NView != null && NView.IsValid() ? (TackKind)NView.GetZDO().GetInt(Keys.Kind) : TackKind.None;

        public int Quality =>
            NView != null && NView.IsValid()
                ? TackRules.ClampQuality(NView.GetZDO().GetInt(Keys.Quality, 1))
                : 1;

        public TackStats Stats => TackRules.For(Kind, Quality, Cfg.Current);

        public bool IsRidden =>
            Saddle != null && Saddle.isActiveAndEnabled && Saddle.HaveValidUser();

        public bool ChargeActive => Time.time < m_heavyUntil;

        public bool ChargeRunning => Time.time < m_chargeUntil;

        public bool CanCarry => Growth == null || Growth.CanCarry;

        public bool Asleep => Growth != null && Growth.Sleeping;

        // A short heavy attack after a hit, for close work.
        internal float m_heavyUntil;
        private float m_heavyStart;

        // Run at what is in front of us, and keep running into what is in front of us.
        public const float ChargeSeconds = 0.9f;
        public const float ChargeSpeed = 1.6f;
        internal float m_chargeUntil;
        internal Vector3 m_chargeDir;

        private readonly HashSet<Character> _rammed = new HashSet<Character>();

        public const float RampageSeconds = 3f;
        public const float RampageSpeed = 1.6f;
        internal float m_rampageUntil;

        public static BoarGear Of(Component c) => c == null ? null : c.GetComponentInParent<BoarGear>();

        internal static void Attach(Tameable t)
        {
            try
            {
                // Skips boars that are already fitted, prefabs not in the configured list, objects
                // without a ZDO, and characters that are not Humanoid, since goring needs a
                // Humanoid.
                if (t == null || t.GetComponent<BoarGear>() != null) return;
                if (!RecipeText.Matches(Utils.GetPrefabName(t.gameObject), Cfg.Boars.Value)) return;
                var nv = t.GetComponent<ZNetView>();
                if (nv == null || nv.GetZDO() == null) return;
                if (!(t.GetComponent<Character>() is Humanoid)) return;
                t.gameObject.AddComponent<BoarGear>().Init(t, nv);
            }
            catch (Exception e)
            {
                // A failure is logged here rather than thrown back to the caller.
                PigRidingPlugin.Log.LogWarning("Could not fit tack to " + (t != null ? t.name : "?") + ": " + e);
            }
        }

        void Init(Tameable t, ZNetView nview)
        {
            Tameable = t;
            NView = nview;
            Character = GetComponent<Character>();
            Humanoid = Character as Humanoid;
            AI = GetComponent<MonsterAI>();

            Rig = new BodyRig(transform);
            Growth = GetComponent<BoarGrowth>();
            BuildSaddle();
            BuildBags();

            // The game reaches into the Tameable for its own saddle: dismount, detach and throw it away on death. Everything of ours is on our two doodads so that reaching in touches none of it.
            t.m_saddle = Saddle;
            var saddlePrefab = Items.Prefab(TackKind.Saddle);
            if (saddlePrefab != null) t.m_saddleItem = saddlePrefab.GetComponent<ItemDrop>();
            // OnDeath drops the piece itself, with its quality and crafter. Leaving this on would
            // let the game drop its own saddle item as well.
            t.m_dropSaddleOnDeath = false;
            Character.m_onDeath += OnDeath;
            // These RPC names have to be the same on every instance.
            NView.Register<ZPackage>(Keys.RpcEquip, RPC_Equip);
            NView.Register<Vector3>(Keys.RpcUnequip, RPC_Unequip);
            NView.Register<ZPackage>(Keys.RpcReturn, RPC_Return);
            NView.Register<string>(Keys.RpcMessage, RPC_Message);
            // OnDestroy removes it again.
            All.Add(this);
        }

        // The mount: the game's own saddle doodad, built on the boar.
        //
        // These settings are what ride the boar: where the rider sits, how far away you can still take it, and the stamina a run drains and what comes back.
        void BuildSaddle()
        {
            // The doodad is built inactive and switched on only once the Sadle is configured.
            _saddleGo = new GameObject("PigRiding_Saddle");
            _saddleGo.SetActive(false);
            _saddleGo.transform.SetParent(transform, false);
            _saddleGo.layer = gameObject.layer;

            // The seat follows Spine1 inside a frame of its own.
            var frame = Rig.Frame("Spine1", "PigRiding_Seat");
            var attach = new GameObject("attachpoint").transform;
            attach.SetParent(frame, false);
            attach.localPosition = BoarShape.SeatRest;
            attach.localRotation = Quaternion.identity;

            var s = _saddleGo.AddComponent<Sadle>();
            s.m_attachPoint = attach;
            s.m_attachAnimation = RideAnimation;
            s.m_detachOffset = new Vector3(-0.9f, -0.3f, 0f);
            // Update overwrites this every frame from the boar's size.
            s.m_maxUseRange = 4f;
            s.m_hoverText = "$" + Lang.Token(TackKind.Saddle);
            // These are starting values only; the first Show overwrites the stamina, regen and
            // drain from the tack's stats and the config.
            s.m_maxStamina = 120f;
            s.m_runStaminaDrain = 1f;
            s.m_swimStaminaDrain = 3f;
            s.m_staminaRegen = 1f;
            s.m_staminaRegenHungry = 0.5f;

            // The drowning effects are borrowed from the Lox's saddle.
            var lox = LoxSaddle();
            if (lox != null) s.m_drownEffects = lox.m_drownEffects;

            var icon = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("TrophyBoar") : null;
            if (icon != null) s.m_mountIcon = icon.GetComponent<ItemDrop>().m_itemData.GetIcon();

            Saddle = s;
            _saddleGo.SetActive(true);
        }

        static Sadle LoxSaddle()
        {
            var lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            var t = lox != null ? lox.GetComponent<Tameable>() : null;
            return t != null ? t.m_saddle : null;
        }

        // The saddlebags. A game container bound to the boar's own ZDO, so its contents are that object's. Dressed like a wooden chest.
        void BuildBags()
        {
            var go = new GameObject("PigRiding_Bags");
            go.SetActive(false);
            go.transform.SetParent(transform, false);
            var c = go.AddComponent<Container>();
            // Binds the container to the boar's ZDO, so the bags' contents are stored on the boar
            // and travel with it.
            c.m_rootObjectOverride = NView;
            c.m_name = "$" + Lang.Token(TackKind.Saddlebags);
            c.m_width = 5;
            c.m_height = 4;

            var chest = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            var chestC = chest != null ? chest.GetComponent<Container>() : null;
            if (chestC != null)
            {
                c.m_bkg = chestC.m_bkg;
                c.m_openEffects = chestC.m_openEffects;
                c.m_closeEffects = chestC.m_closeEffects;
            }
            // Awake reads the size, so it has to be set before the doodad comes to life.
            go.SetActive(true);
            Bags = c;
        }

        void OnDestroy()
        {
            All.Remove(this);
        }

        void Update()
        {
            if (NView == null || !NView.IsValid()) return;

            var kind = Kind;
            var quality = Quality;
            // The tack is rebuilt only when the kind or quality stored in the ZDO differs from
            // what is shown.
            if (kind != ShownKind || quality != ShownQuality) Show(kind, quality);

            if (Bags != null) GuardBags(kind);

            if (Saddle != null)
            {
                // Reach grows with size: TotalSize 1 gives 4, 2 gives 5.5, 0.5 gives 3.25; without
                // Growth it stays 4.
                Saddle.m_maxUseRange = 2.5f + 1.5f * (Growth != null ? Growth.TotalSize : 1f);
                PlaceSeat(kind);
                SmoothWhileRidden();
            }

            UpdateCharge();
            UpdateRampage();
            // Only the local rider's key starts a rampage, and only on a boar that is born.
            if (IsRidden && Growth != null && Growth.IsBorn && RampageKeyPressed()) Rampage();

            // The short one expires on its own.
            if (m_heavyUntil > 0 && Time.time > m_heavyStart + 0.3f && !Character.InAttack() && !ChargeRunning)
                m_heavyUntil = 0f;
        }

        // Only the owning instance keeps the bags in use; anywhere else the flag is dropped and an open window closed.
        void GuardBags(TackKind kind)
        {
            var showing = InventoryGui.instance != null
                && InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == Bags;
            if (Bags.m_inUse && !NView.IsOwner())
            {
                Bags.m_inUse = false;
                // uint.MaxValue matches no stored revision, so the next Load reads the ZDO again
                // instead of keeping this instance's copy.
                Bags.m_lastRevision = uint.MaxValue;
                if (showing) InventoryGui.instance.Hide();
                return;
            }
            // A window left open when the pack comes off must not go on being filled.
            if (showing && !TackRules.HasBags(kind)) InventoryGui.instance.Hide();
        }

        // The bags are open, on whichever instance the player touched.
        internal bool BagsOpen =>
            Bags != null && (Bags.IsInUse()
                || (InventoryGui.instance != null && InventoryGui.IsVisible()
                    && InventoryGui.instance.m_currentContainer == Bags));

        // Makes the bags read their contents from the ZDO again.
        internal void ReloadBags()
        {
            // While the bags are in use, the open copy is left alone so a reload does not replace
            // what is being edited.
            if (Bags == null || Bags.m_inUse) return;
            Bags.m_lastRevision = uint.MaxValue;
            Bags.Load();
        }

        internal bool HasRider()
        {
            if (Saddle == null || NView == null || !NView.IsValid()) return false;
            // The cheap part first, and the one most calls turn back on.
            if (NView.GetZDO().GetLong(ZDOVars.s_user, 0L) == 0L) return false;
            // The cached answer is refreshed before it is read.
            Saddle.CalculateHaveValidUser();
            return Saddle.HaveValidUser();
        }

        // The seat height changes with how much barding there is to sit over.
        void PlaceSeat(TackKind kind)
        {
            var attach = Saddle != null ? Saddle.m_attachPoint : null;
            if (attach == null || attach.parent == null || Rig == null || !Rig.Valid) return;
            var scale = transform.lossyScale.x;
            // The seat is placed again only when the scale moves by 0.002 or more, or when the
            // kind changes.
            if (Mathf.Abs(scale - _seatScale) < 0.002f && kind == _seatKind) return;
            _seatScale = scale;
            _seatKind = kind;

            var frame = attach.parent;
            float seatZ = BoarShape.SeatRest.z;
            // The seat is lifted a little higher over barding: 0.083 instead of 0.071 above the
            // body's rest top at the seat's Z.
            var clear = TackRules.BardingOf(kind) != Barding.None ? BoarShape.SeatOnBarding : BoarShape.SeatOnBack;
            var up = Rig.Rest.TopAt(seatZ) + clear;
            // 55mm along the frame's up.
            var sink = frame.InverseTransformVector(frame.up.normalized * BoarShape.RiderLift);
            attach.localPosition = new Vector3(0f, up, seatZ) + sink;
        }

        // The boar's own interpolation setting, read from the body while nothing has been changed.
        internal RigidbodyInterpolation OwnInterpolation =>
            (int)_ownInterpolation >= 0 ? _ownInterpolation : Character.m_body.interpolation;

        // Interpolates the body while the local player rides this boar, and puts the boar's own setting back afterwards.
        void SmoothWhileRidden()
        {
            var body = Character.m_body;
            if (body == null) return;

            bool mine = NView.IsOwner() && Player.m_localPlayer != null
                        && Player.m_localPlayer.GetDoodadController() as Sadle == Saddle;

            // The boar's own setting is saved only when it is changed. If the body already
            // interpolated, nothing is saved and nothing is restored later.
            if (mine && body.interpolation != RigidbodyInterpolation.Interpolate)
            {
                _ownInterpolation = body.interpolation;
                body.interpolation = RigidbodyInterpolation.Interpolate;
            }
            else if (!mine && (int)_ownInterpolation >= 0)
            {
                body.interpolation = _ownInterpolation;
                _ownInterpolation = (RigidbodyInterpolation)(-1);
            }
        }

        // Applies the stats and the look of the tack.
        void Show(TackKind kind, int quality)
        {
            ShownKind = kind;
            ShownQuality = quality;
            var st = TackRules.For(kind, quality, Cfg.Current);

            if (Saddle != null)
            {
                // The maximum is kept at 1 or more, even if the stats give 0.
                Saddle.m_maxStamina = Mathf.Max(1f, st.MountStamina);
                Saddle.m_staminaRegen = st.MountStaminaRegen;
                // Regen while hungry is half the normal rate.
                Saddle.m_staminaRegenHungry = st.MountStaminaRegen * 0.5f;
                Saddle.m_runStaminaDrain = Cfg.RunStaminaDrain.Value;
                Saddle.m_hoverText = "$" + Lang.Token(kind == TackKind.None ? TackKind.Saddle : kind);
            }

            // Without bags the size is left as it was.
            if (Bags != null && st.BagSlots > 0)
            {
                Bags.m_width = st.BagWidth;
                Bags.m_height = st.BagHeight;
                var inv = Bags.GetInventory();
                if (inv != null) { inv.m_width = st.BagWidth; inv.m_height = st.BagHeight; }
            }

            // The flag the Tameable reads for its saddle, pushed to every client through SetSaddle.
            if (NView.IsOwner() && NView.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) != st.Rideable)
            {
                NView.GetZDO().Set(ZDOVars.s_haveSaddleHash, st.Rideable);
                NView.InvokeRPC(ZNetView.Everybody, "SetSaddle", st.Rideable);
            }

            // The mount is only usable while the tack is rideable.
            if (_saddleGo != null && _saddleGo.activeSelf != st.Rideable) _saddleGo.SetActive(st.Rideable);

            BuildLook(kind, quality);
        }

        void BuildLook(TackKind kind, int quality)
        {
            // The old model, parts and hover boxes are thrown away before anything new is built,
            // so a rebuild never doubles them.
            if (_look != null) Destroy(_look);
            _look = null;
            Boxes.Clear();
            if (_bagsPart != null) Destroy(_bagsPart.gameObject);
            if (_bardingPart != null) Destroy(_bardingPart.gameObject);
            _bagsPart = _bardingPart = null;

            if (kind == TackKind.None) return;

            // A headless server builds no model, but the parts and hover boxes are still made.
            if (!GUIManagerHeadless())
            {
                try { _look = TackModel.BuildOnBoar(Rig, kind, quality); }
                catch (Exception e) { PigRidingPlugin.Log.LogWarning("Tack model failed: " + e); }
            }

            // Hover boxes for each piece of tack.
            if (TackRules.IsRideable(kind))
                Boxes.Add(new HoverBox(_saddleGo, Rig.Frame("Spine1", "PigRiding_Seat"), BoarShape.SeatBox));

            if (TackRules.HasBags(kind))
            {
                _bagsPart = TackPart.Create(this, TackPart.Role.Bags);
                var loins = Rig.Frame("Spine", "PigRiding_Loins");
                foreach (int side in new[] { -1, 1 })
                    Boxes.Add(new HoverBox(_bagsPart.gameObject, loins, BoarShape.BagBox(side)));
            }

            if (TackRules.BardingOf(kind) != Barding.None)
            {
                _bardingPart = TackPart.Create(this, TackPart.Role.Barding);
                Boxes.Add(new HoverBox(_bardingPart.gameObject, Rig.Frame("Neck", "PigRiding_Neck"), BoarShape.NeckBox));
            }
            // A pack without a saddle sits on the back, where the seat would be.
            else if (!TackRules.IsRideable(kind) && kind == TackKind.Saddlebags)
                Boxes.Add(new HoverBox(_bagsPart.gameObject, Rig.Frame("Spine1", "PigRiding_Seat"), BoarShape.PackBox));
        }

        static bool GUIManagerHeadless() => GUIManager.IsHeadless();

        // What the player puts on the boar.
        //
        // A client asks. The owner decides; the piece leaves the player's hand at once and a denied request gives it back.

        public bool TryEquip(Humanoid user, ItemDrop.ItemData item)
        {
            var kind = Items.KindOf(item);
            if (kind == TackKind.None) return false;

            // For any tack piece this returns true, whether it went on or not; false means only
            // that the item is not tack.
            if (!NView.IsValid()) return true;

            if (!Character.IsTamed())
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_wild"));
                return true;
            }

            var had = Kind;
            if (had != TackKind.None)
            {
                user.Message(MessageHud.MessageType.Center,
                    Lang.T("pr_msg_already", Tameable.GetHoverName(), Lang.Name(had, Quality)));
                return true;
            }

            // A boar too small to carry a rider says so instead.
            if (TackRules.IsRideable(kind) && !CanCarry)
            {
                TooSmall(user);
                return true;
            }

            // If nobody owns the boar, this instance claims it so that someone answers PR_Equip.
            if (!NView.GetZDO().HasOwner()) NView.ClaimOwnership();

            var pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_crafterID);

            // The piece leaves the inventory before the request is sent; if the owner refuses,
            // PR_Return gives it back.
            user.GetInventory().RemoveItem(item, 1);
            NView.InvokeRPC(Keys.RpcEquip, pkg);
            user.Message(MessageHud.MessageType.Center,
                Lang.T("pr_msg_on", Tameable.GetHoverName(), Lang.Name(kind, item.m_quality)));
            return true;
        }

        void RPC_Equip(long sender, ZPackage pkg)
        {
            // A non-owner does not read the package but sends it straight back, so RPC_Return gets
            // the same bytes the client wrote and the piece taken from the player's hand is given
            // back.
            if (!NView.IsOwner())
            {
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }
            int kind = pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            // The owner checks again because the slot may have been filled since the client
            // looked; a taken slot or an unknown kind sends the piece back.
            if (Kind != TackKind.None || !Enum.IsDefined(typeof(TackKind), kind) || kind == (int)TackKind.None)
            {
                // The fields were already read, so the package is rewound before it is sent back
                // for RPC_Return to read from the start.
                pkg.SetPos(0);
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }

            // The maximum and health are taken before the write because the tack changes them (a
            // health never stored reads as the maximum). Health is then rescaled from the old
            // maximum to the new one.
            float full = Character.GetMaxHealth(), health = Character.GetHealth();
            var zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, kind);
            zdo.Set(Keys.Quality, TackRules.ClampQuality(quality));
            zdo.Set(Keys.CrafterName, crafter);
            zdo.Set(Keys.CrafterId, crafterId);
            Character.SetHealth(TackRules.ScaleHealth(health, full, Character.GetMaxHealth()));
            // The change is shown at once instead of waiting for the next Update.
            Show(Kind, Quality);
        }

        void RPC_Return(long sender, ZPackage pkg)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var kind = (TackKind)pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            var prefab = Items.Prefab(kind);
            if (prefab == null) return;
            // If the inventory is full, the piece is dropped just above the player.
            var added = p.GetInventory().AddItem(prefab.name, 1, quality, 0, crafterId, crafter);
            if (added == null)
                DropPiece(kind, quality, crafter, crafterId, p.transform.position + Vector3.up, Vector3.zero);

            // The message names the tack already on the boar.
            p.Message(MessageHud.MessageType.Center,
                Lang.T("pr_msg_already", Tameable.GetHoverName(), Lang.Name(Kind, Quality)));
        }

        // What a player does with tack already on the boar. The owner empties the slot and throws the piece out toward where the player stands.

        public void RequestUnequip(Humanoid user)
        {
            if (Kind == TackKind.None) return;
            // These checks on the client only give a quick message. The owner repeats them in
            // RPC_Unequip, because this instance's view may be stale.
            if (Bags != null && TackRules.HasBags(Kind) && Bags.GetInventory().NrOfItems() > 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_bags_full"));
                return;
            }
            if (IsRidden)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_ridden"));
                return;
            }
            if (BagsOpen)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_bags_open"));
                return;
            }
            NView.InvokeRPC(Keys.RpcUnequip, user.transform.position);
        }

        void RPC_Unequip(long sender, Vector3 userPoint)
        {
            if (!NView.IsOwner()) return;
            var kind = Kind;
            if (kind == TackKind.None) return;
            if (BagsOpen)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "pr_msg_bags_open");
                return;
            }
            // The contents are reloaded from the ZDO before they are counted, so items put in on
            // another instance are seen.
            ReloadBags();
            if (TackRules.HasBags(kind) && Bags != null && Bags.GetInventory().NrOfItems() > 0)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "pr_msg_bags_full");
                return;
            }
            if (HasRider())
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "pr_msg_ridden");
                return;
            }
            // Quality and crafter are read before Clear resets them to 1 and empty.
            int quality = Quality;
            var zdo = NView.GetZDO();
            string crafter = zdo.GetString(Keys.CrafterName, "");
            long crafterId = zdo.GetLong(Keys.CrafterId, 0L);

            Clear();

            DropPiece(kind, quality, crafter, crafterId,
                transform.TransformPoint(Tameable.m_dropSaddleOffset), userPoint - transform.position);
            // The "key|token" form is split in RPC_Message into a message key and the name token
            // of the piece.
            NView.InvokeRPC(sender, Keys.RpcMessage, "pr_msg_off|" + Lang.Token(kind));
        }

        void RPC_Message(long sender, string text)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            var parts = text.Split('|');
            p.Message(MessageHud.MessageType.Center,
                parts.Length > 1 ? Lang.T(parts[0], Lang.L("$" + parts[1])) : Lang.T(parts[0]));
        }

        void Clear()
        {
            float full = Character.GetMaxHealth(), health = Character.GetHealth();
            var zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, (int)TackKind.None);
            zdo.Set(Keys.Quality, 1);
            zdo.Set(Keys.CrafterName, "");
            zdo.Set(Keys.CrafterId, 0L);
            Character.SetHealth(TackRules.ScaleHealth(health, full, Character.GetMaxHealth()));
            Show(TackKind.None, 1);
        }

        // Drops a tack piece with its quality and crafter, tossed up and toward the given direction.

        internal static ItemDrop DropPiece(TackKind kind, int quality, string crafter, long crafterId,
                                           Vector3 at, Vector3 toward)
        {
            var prefab = Items.Prefab(kind);
            if (prefab == null) return null;
            var go = Instantiate(prefab, at, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_quality = TackRules.ClampQuality(quality);
            drop.m_itemData.m_crafterName = crafter ?? "";
            drop.m_itemData.m_crafterID = crafterId;
            // Save writes the changed quality and crafter into the drop's own data.
            drop.Save();
            var body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                toward.y = 0f;
                // The piece is thrown up and level toward the player. For example, toward (3,0,4)
                // gives dir (0.6,1,0.8) and a velocity change of (2.4,4,3.2). A direction under
                // 0.1 throws it straight up.
                var dir = Vector3.up + (toward.magnitude > 0.1f ? toward.normalized : Vector3.zero);
                body.AddForce(dir * 4f, ForceMode.VelocityChange);
            }
            return drop;
        }

        void OnDeath()
        {
            try
            {
                // Only the owner drops anything, so one death gives a single copy of the piece and
                // the contents.
                if (!NView.IsValid() || !NView.IsOwner()) return;

                var kind = Kind;
                var zdo = NView.GetZDO();
                if (kind != TackKind.None)
                    DropPiece(kind, Quality,
                        zdo.GetString(Keys.CrafterName, ""),
                        zdo.GetLong(Keys.CrafterId, 0L),
                        transform.TransformPoint(Tameable.m_dropSaddleOffset), Vector3.zero);

                // The contents are reloaded so that what the ZDO holds is dropped.
                ReloadBags();
                if (Bags != null && Bags.GetInventory().NrOfItems() > 0)
                {
                    foreach (var it in Bags.GetInventory().GetAllItems())
                        ItemDrop.DropItem(it, 0, transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.3f,
                                          Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    // The inventory is emptied after dropping, so the same items are not dropped
                    // again or kept in the ZDO.
                    Bags.GetInventory().RemoveAll();
                }

                // Only the kind is reset. That is enough to stop a second drop, because nothing is
                // dropped while the kind is None.
                zdo.Set(Keys.Kind, (int)TackKind.None);
            }
            catch (Exception e) { PigRidingPlugin.Log.LogWarning("Dropping tack on death failed: " + e.Message); }
        }

        // What the player does with a boar they are riding. Each runs on the owner only, and a request that cannot be carried out is refused rather than doing some of it.

        public bool Gore(Vector3 lookDir) => StartGore(false, lookDir, Cfg.GoreStamina.Value);

        public bool Charge(Vector3 lookDir)
        {
            if (Humanoid == null || !NView.IsOwner() || Character.IsDead() || Asleep || ChargeRunning) return false;
            if (Character.InAttack() || Character.IsStaggering()) return false;
            float stamina = Cfg.ChargeStamina.Value;
            if (Saddle.GetStamina() < stamina) { Tired(); return false; }
            if (Weapon() == null || !Character.CanMove()) return false;

            lookDir.y = 0f;
            // A flat or zero look direction falls back to the way the boar faces.
            m_chargeDir = lookDir.sqrMagnitude > 0.01f ? lookDir.normalized : transform.forward;
            Character.SetLookDir(m_chargeDir);
            Saddle.UseStamina(stamina);
            m_heavyStart = Time.time;
            // The heavy window outlasts the run, so the attack that ends it lands heavy.
            m_chargeUntil = Time.time + ChargeSeconds;
            // The heavy window outlasts the run: started at t, the run ends at t+0.9 and the heavy
            // window at t+2.4.
            m_heavyUntil = m_chargeUntil + 1.5f;
            return true;
        }

        public bool RampageRunning => Time.time < m_rampageUntil;

        // A timed run that rams every enemy in front of the boar once.
        public bool Rampage()
        {
            if (Growth == null || !Growth.IsBorn || !NView.IsOwner() || !IsRidden
                || Character.IsDead() || Asleep || RampageRunning) return false;
            if (!Character.CanMove() || Character.IsStaggering()) return false;
            float stamina = Cfg.RampageStamina.Value;
            if (Saddle.GetStamina() < stamina) { Tired(); return false; }

            // A rampage cancels any charge in progress.
            StopCharge();
            Saddle.UseStamina(stamina);
            // Each rampage can ram every target once again.
            _rammed.Clear();
            m_rampageUntil = Time.time + RampageSeconds;
            return true;
        }

        internal void StopRampage()
        {
            m_rampageUntil = 0f;
        }

        void UpdateRampage()
        {
            if (m_rampageUntil <= 0f) return;
            if (!RampageRunning || !NView.IsOwner() || !IsRidden || Asleep)
            {
                StopRampage();
                return;
            }

            // Enemies close in front are rammed, each once per rampage.
            float k = transform.localScale.x;
            // Reach: scale 1 gives 1.4, scale 2 gives 2.3, plus the target's radius. The check
            // covers 70 degrees either side of forward.
            float reach = ChargeSeconds * k + 0.5f;
            var at = transform.position;
            var fwd = transform.forward;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == Character || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                if (_rammed.Contains(c)) continue;
                var rel = c.transform.position - at;
                // Targets count only from 1 below the boar to 1.2 times its scale above it.
                if (rel.y > 1.2f * k || rel.y < -1f) continue;
                rel.y = 0f;
                if (rel.magnitude > reach + c.GetRadius()) continue;
                if (Vector3.Angle(fwd, rel) > 70f) continue;
                if (!BaseAI.IsEnemy(Character, c)) continue;

                _rammed.Add(c);
                var weapon = Weapon();
                var dmg = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = fwd,
                    m_pushForce = 120f * k,
                    m_staggerMultiplier = 2f
                };
                if (weapon != null) dmg.m_damage = weapon.GetDamage();
                else dmg.m_damage.m_blunt = 10f;
                // Rams deal 1.5 times the weapon's damage; with no weapon, 10 blunt becomes 15.
                dmg.m_damage.Modify(1.5f);
                dmg.SetAttacker(Character);
                c.Damage(dmg);
            }
        }

        // Until something is in the way, or the run should end.
        void UpdateCharge()
        {
            if (m_chargeUntil <= 0f) return;
            // The charge stops as soon as this instance stops owning the boar, loses its rider, or
            // the boar sleeps.
            if (!NView.IsOwner() || !IsRidden || Asleep) { StopCharge(); return; }

            // The run goes on until time is up or an enemy is ahead.
            if (Time.time < m_chargeUntil && !EnemyAhead()) return;

            m_chargeUntil = 0f;
            // The charge turns into a heavy gore. If the gore cannot start, the heavy window
            // closes with it.
            if (!StartGore(true, m_chargeDir, 0f)) m_heavyUntil = 0f;
        }

        internal void StopCharge()
        {
            m_chargeUntil = 0f;
            m_heavyUntil = 0f;
        }

        // Whether an enemy is close in front of the charge.
        bool EnemyAhead()
        {
            float k = transform.localScale.x;
            // The charge looks further but narrower than a rampage: scale 1 gives 2.2 plus radius,
            // within 45 degrees of the charge direction.
            float reach = 1.6f * k + 0.6f;
            var at = transform.position;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == null || c == Character || c.IsDead() || c.IsPlayer() || c.IsTamed()) continue;
                var rel = c.transform.position - at;
                if (rel.y > 1.2f * k || rel.y < -1f) continue;
                rel.y = 0f;
                if (rel.magnitude > reach + c.GetRadius()) continue;
                if (Vector3.Angle(m_chargeDir, rel) > 45f) continue;
                if (!BaseAI.IsEnemy(Character, c)) continue;
                return true;
            }
            return false;
        }

        // Turns the boar and swings its weapon, on the owner only.
        bool StartGore(bool heavy, Vector3 lookDir, float cost)
        {
            if (Humanoid == null || !NView.IsOwner() || Character.IsDead() || Asleep) return false;
            if (Character.InAttack() || Character.IsStaggering()) return false;
            // A cost of 0, as used when a charge ends, skips the stamina check.
            if (cost > 0f && Saddle.GetStamina() < cost) { Tired(); return false; }

            var weapon = Weapon();
            if (weapon == null) return false;

            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.01f)
            {
                lookDir.Normalize();
                Character.SetLookDir(lookDir);
                transform.rotation = Quaternion.LookRotation(lookDir);
            }

            if (Humanoid.GetCurrentWeapon() != weapon) Humanoid.EquipItem(weapon, false);
            // Stamina is spent only when the attack actually started.
            if (!Character.StartAttack(null, false)) return false;
            if (cost > 0f) Saddle.UseStamina(cost);

            // A heavy gore restarts the 0.3 s timer in Update. A light one cancels any charge and
            // its heavy window.
            if (heavy) m_heavyStart = Time.time;
            else StopCharge();
            return true;
        }

        // The weapon the gore swings: the boar's own item, found in its inventory.
        ItemDrop.ItemData Weapon()
        {
            var inv = Humanoid.GetInventory();
            // The weapon is the boar's first default item, found in its inventory by shared name.
            if (inv == null || Humanoid.m_defaultItems == null || Humanoid.m_defaultItems.Length == 0) return null;
            var proto = Humanoid.m_defaultItems[0];
            if (proto == null) return null;
            string name = proto.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            foreach (var it in inv.GetAllItems())
                if (it.m_shared != null && it.m_shared.m_name == name) return it;
            return null;
        }

        // A longer, higher jump, scaled by the boar's size and its speed.
        public bool Leap()
        {
            if (!NView.IsOwner() || Character.IsDead() || Asleep || !Character.IsOnGround() || Character.InAttack()) return false;
            float stamina = Cfg.LeapStamina.Value;
            if (Saddle.GetStamina() < stamina) { Tired(); return false; }

            // Jump reads these forces, so they are swapped in for the leap and put back after.
            float f0 = Character.m_jumpForceForward, u0 = Character.m_jumpForce;
            float speed = Character.GetVelocity().magnitude;
            // Size counts only as its fourth root, with 0.5 as the floor: TotalSize 16 gives 2,
            // and anything under 0.5 gives about 0.84.
            float k = Mathf.Pow(Mathf.Max(0.5f, Growth != null ? Growth.TotalSize : 1f), 0.25f);

            // Forward force grows with speed: standing still gives 0.35 of it, and about 3.9 or
            // faster gives all of it.
            Character.m_jumpForceForward = Cfg.LeapForward.Value * k * Mathf.Clamp01(0.35f + speed / 6f);
            Character.m_jumpForce = Cfg.LeapUp.Value * k;
            var v0 = Character.GetVelocity();
            Character.Jump(true);
            Character.m_jumpForceForward = f0;
            Character.m_jumpForce = u0;

            // A leap counts only if upward speed rose by more than 0.5, and stamina is spent only
            // then.
            bool leaped = Character.GetVelocity().y > v0.y + 0.5f;
            if (leaped) Saddle.UseStamina(stamina);
            return leaped;
        }

        void Tired()
        {
            var p = Player.m_localPlayer;
            if (p != null) p.Message(MessageHud.MessageType.Center,
                Lang.T("pr_msg_tired", Tameable.GetHoverName()));
        }

        bool RampageKeyPressed()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.GetDoodadController() as Sadle != Saddle) return false;
            if (Chat.instance != null && Chat.instance.HasFocus()) return false;
            // The key is ignored while chat, console, text input, a menu or the inventory is up.
            if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return false;
            return ZInput.GetKeyDown(Cfg.RampageKey.Value);
        }

        internal void TooSmall(Humanoid user)
        {
            // Names the level at which the boar can carry a rider, or says it never will if it
            // does not grow.
            int level = Growth != null ? Growth.RideLevel : 0;
            bool grows = Growth != null && Growth.Grows;
            user.Message(MessageHud.MessageType.Center,
                level > 0 && grows
                    ? Lang.T("pr_msg_small", Tameable.GetHoverName(), level)
                    : Lang.T("pr_msg_small_never", Tameable.GetHoverName()));
        }
    }
}
