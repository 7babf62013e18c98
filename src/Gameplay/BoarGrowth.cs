using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using PigRiding.Core;
using PigRiding.Visual;
using UnityEngine;

namespace PigRiding.Gameplay
{
    /// <summary>
    /// Tamed boars gain levels from their own kills and from the distance they walk with
    /// their owner or carry a rider. Every level makes a boar a little larger, tougher and
    /// harder-hitting, and a big enough boar can be ridden.
    ///
    /// Some boars are born special: they always grow, wear a tinted coat and eyes, take
    /// longer to tame, and when tamed they fall asleep instead of dying unless a player
    /// dealt the killing blow. Piglets of such a mother may inherit it.
    /// </summary>
    public class BoarGrowth : MonoBehaviour
    {
        internal static int GrowingBlood; // 1 a piglet of a born mother growing up / -1 any other piglet / 0 none

        public Character Character { get; private set; }
        public ZNetView NView { get; private set; }
        public Tameable Tameable { get; private set; }
        public MonsterAI AI { get; private set; }

        private readonly List<Renderer> _bristles = new List<Renderer>();
        private readonly Dictionary<Renderer, Material> _tintedFrom =
            new Dictionary<Renderer, Material>();
        private bool _lookDone;
        private float _baseScale = 1f;
        private float _prefabVisual = 1f;
        private Vector3 _lastPos;
        private bool _hasLastPos;
        private float _baseTaming;
        private Transform _levelVisual;
        private GameObject _eyes;
        private static Character _mother;

        // Checked once, on first use.
        private static bool? _starborn;

        /// <summary>
        /// Looked up once, then cached in _starborn.
        /// </summary>
        private static bool StarbornLoaded =>
            _starborn ?? (_starborn = BepInEx.Bootstrap.Chainloader.PluginInfos
                              .ContainsKey(PigRidingPlugin.StarbornGuid)).Value;

        // 1 born, -1 not born, 0 not decided yet.
        public int BornState => NView != null && NView.IsValid()
            ? NView.GetZDO().GetInt(Keys.Born, 0) : 0;
        public bool IsBorn => BornState == 1;
        /// <summary>
        /// Clamped to 0..2, the same range Decide draws from.
        /// </summary>
        public Coat Coat => (Coat)Mathf.Clamp(NView.GetZDO().GetInt(Keys.Coat), 0, 2);
        public float Xp => NView != null && NView.IsValid() ? NView.GetZDO().GetFloat(Keys.Xp) : 0f;

        /// <summary>Born ones always grow; others only once tamed and if the setting allows it.</summary>
        public bool Grows => IsBorn || (Cfg.TameBoarsGrow.Value && Character != null && Character.IsTamed());

        /// <summary>
        /// A boar that does not grow always reports level 1.
        /// </summary>
        public int Level => Grows ? GrowRules.LevelFor(Xp) : 1;

        /// <summary>
        /// The scale the level visual currently shows, relative to the prefab's own.
        /// 1 when there is no level visual.
        /// </summary>
        public float ShownStar => _levelVisual != null
            ? Mathf.Max(0.01f, _levelVisual.localScale.x) / _prefabVisual : 1f;

        /// <summary>The factor taken from the shown star size - 1 when there is no character.</summary>
        public float StarFactor => Character != null
            ? GrowRules.StarFactor(ShownStar, Character.GetLevel(), StarbornLoaded, Cfg.Grow) : 1f;

        /// <summary>The whole growing part of this boar's size.</summary>
        public float TotalSize => GrowRules.Total(Level, IsBorn, StarFactor, Cfg.Grow);

        /// <summary>Big enough to carry a rider.</summary>
        public bool CanCarry => GrowRules.CanCarry(TotalSize, Cfg.RideMinSize.Value);

        /// <summary>Portions needed to stop asking - how big this boar is.</summary>
        public float Appetite => GrowRules.Appetite(TotalSize, Level, Cfg.Grow);

        /// <summary>Portions eaten toward the next feed (0..Appetite).</summary>
        public float MealEaten => NView != null && NView.IsValid() ? NView.GetZDO().GetFloat(Keys.Meal) : 0f;

        /// <summary>The level from which this boar can be ridden - 0 if none.</summary>
        public int RideLevel =>
            GrowRules.RideLevelFor(IsBorn, StarFactor, Cfg.RideMinSize.Value, Cfg.Grow);

        /// <summary>
        /// Any positive value counts as sleeping, even after the time has passed, until the owner's
        /// UpdateSleep writes 0.
        /// </summary>
        public bool Sleeping => NView != null && NView.IsValid() && NView.GetZDO().GetLong(Keys.SleepUntil) > 0;

        public float SleepLeft
        {
            get
            {
                long until = NView.GetZDO().GetLong(Keys.SleepUntil);
                if (until <= 0 || ZNet.instance == null) return 0f;
                // The ZDO holds DateTime ticks of network time, the same clock TryHibernate used
                // to write it.
                return Mathf.Max(0f, (float)(new DateTime(until) - ZNet.instance.GetTime()).TotalSeconds);
            }
        }

        public static BoarGrowth Of(Component c) =>
            c != null ? c.GetComponentInParent<BoarGrowth>() : null;

        // ---------------------------------------------------------------- setup

        internal static void Attach(Tameable t)
        {
            try
            {
                if (t == null || t.GetComponent<BoarGrowth>() != null) return;
                if (!RecipeText.Matches(Utils.GetPrefabName(t.gameObject), Cfg.Boars.Value)) return;
                ZNetView nview = t.GetComponent<ZNetView>();
                if (nview == null || nview.GetZDO() == null) return; // dummies carry none

                t.gameObject.AddComponent<BoarGrowth>().Init(t, nview);
            }
            catch (Exception e) { PigRidingPlugin.Log.LogWarning($"Growth setup failed on {(t != null ? t.name : "?")}: {e}"); }
        }

        private void Init(Tameable t, ZNetView nview)
        {
            Tameable = t;
            NView = nview;
            Character = GetComponent<Character>();
            AI = GetComponent<MonsterAI>();
            _baseTaming = t.m_tamingTime;
            // Recorded before Update starts rescaling the root.
            _baseScale = Mathf.Max(0.01f, transform.localScale.x);

            // Every boar can be commanded to follow.
            if (Cfg.BoarsFollow.Value) t.m_commandable = true;

            // LevelEffects resizes the visual child, not the root - whose localScale we set.
            var fx = GetComponentInChildren<LevelEffects>(true);
            _levelVisual = fx != null ? fx.transform : null;
            _prefabVisual = PrefabVisualScale(_levelVisual);

            var body = RestBody.BodyRenderer(transform);
            if (body != null) _bristles.Add(body);

            // PR_Xp is applied by the owner; PR_News is shown to players nearby.
            NView.Register<float>(Keys.RpcXp, RPC_Xp);
            NView.Register<string, int>(Keys.RpcNews, RPC_News);

            // A piglet growing up right now decides here, from its mother's blood.
            if (GrowingBlood != 0 && NView.IsOwner() && BornState == 0)
                Decide(GrowingBlood > 0 &&
                       GrowRules.IsBorn(UnityEngine.Random.value, Cfg.BoarbornInheritChance.Value));
        }

        /// <summary>
        /// The scale the prefab gives the shown visual, found by the same path below the root.
        /// 1 when it cannot be found.
        /// </summary>
        private float PrefabVisualScale(Transform shown)
        {
            if (shown == null || ZNetScene.instance == null) return 1f;
            var prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(gameObject));
            if (prefab == null) return 1f;
            // When the level visual is the root itself, the prefab root's scale is used.
            if (shown == transform) return Mathf.Max(0.01f, prefab.transform.localScale.x);

            // Builds the path below the root, for example "Visual/Body", so Transform.Find can
            // locate the same child on the prefab.
            string path = shown.name;
            for (var p = shown.parent; p != null && p != transform; p = p.parent)
                path = p.name + "/" + path;
            var ofPrefab = prefab.transform.Find(path);
            return ofPrefab != null ? Mathf.Max(0.01f, ofPrefab.localScale.x) : 1f;
        }

        private void Decide(bool born)
        {
            ZDO zdo = NView.GetZDO();
            zdo.Set(Keys.Born, born ? 1 : -1);
            // Range with ints excludes the upper bound, so the coat is 0, 1 or 2.
            if (born) zdo.Set(Keys.Coat, UnityEngine.Random.Range(0, 3));
        }

        // ---------------------------------------------------------------- ticking

        private void Update()
        {
            if (NView == null || !NView.IsValid()) return;

            int born = BornState;

            // A boar with no decision yet gets one from its owner; a tamed one is never born.
            if (born == 0 && NView.IsOwner())
            {
                // A boar already tamed when first decided is never born.
                Decide(!Character.IsTamed() &&
                       GrowRules.IsBorn(UnityEngine.Random.value, Cfg.BoarbornChance.Value));
                // Read back so the look below follows the stored decision this same frame.
                born = BornState;
            }

            if (born == 1)
            {
                if (!_lookDone) ApplyLook();
                Tint();
            }

            // Dividing by ShownStar cancels the scale the level visual already adds, since child
            // scales multiply with the root. Example: base 1, Total 1.5, shown star 1.2 gives a
            // root of 1.25, and 1.25 × 1.2 = 1.5 on screen.
            float target = _baseScale *
                GrowRules.Total(Level, born == 1, StarFactor, Cfg.Grow)
                / ShownStar;
            // Only writes the scale when it differs by more than 0.001, so localScale is not set
            // again every frame.
            if (Mathf.Abs(transform.localScale.x - target) > 0.001f)
                transform.localScale = Vector3.one * target;

            if (born == 1 && Sleeping) { UpdateSleep(); return; }

            // Resetting here makes the next counted frame start fresh instead of paying for the
            // distance moved meanwhile.
            if (Grows && NView.IsOwner() && Character.IsTamed()) UpdateWalk();
            else _hasLastPos = false;
        }

        private void ApplyLook()
        {
            _lookDone = true;
            Character.m_name = "$pr_boarborn";
            // Taken from the base time kept at Init, so it never compounds. Example: 1800 becomes
            // 2700.
            if (Tameable != null) Tameable.m_tamingTime = _baseTaming * 1.5f;

            // Headless servers skip the eyes.
            if (!GUIManager.IsHeadless())
            {
                try
                {
                    var gear = GetComponent<BoarGear>();
                    var rig = gear != null && gear.Rig != null ? gear.Rig : new BodyRig(transform);
                    _eyes = BoarEyes.Build(rig);
                }
                catch (Exception e) { PigRidingPlugin.Log.LogWarning($"Jofurr eyes: {e.Message}"); }
            }
        }

        /// <summary>The eyes built for a born boar, if any.</summary>
        internal GameObject Eyes => _eyes;

        private void Tint()
        {
            Coat c = Coat;
            foreach (var r in _bristles)
            {
                if (r == null) continue;
                var mat = r.sharedMaterial;
                if (mat == null) continue;

                // Already wearing this coat's tint of the material it was dressed from.
                if (_tintedFrom.TryGetValue(r, out var original) &&
                    Tints.TryGetValue((original, c), out var already) && already == mat) continue;

                if (!Tints.TryGetValue((mat, c), out var tinted))
                {
                    // A copy, so the shared source material other boars use stays untinted.
                    tinted = new Material(mat)
                    {
                        name = mat.name + "_boarborn" + (int)c,
                        hideFlags = HideFlags.DontUnloadUnusedAsset,
                    };
                    var (dHue, dSat, dVal) = CoatShift(c);
                    // Each shift is added to the source material's own value.
                    if (tinted.HasProperty(HueId)) tinted.SetFloat(HueId, mat.GetFloat(HueId) + dHue);
                    if (tinted.HasProperty(SatId)) tinted.SetFloat(SatId, mat.GetFloat(SatId) + dSat);
                    if (tinted.HasProperty(ValId)) tinted.SetFloat(ValId, mat.GetFloat(ValId) + dVal);
                    // A material and coat pair is tinted once and then reused by every boar.
                    Tints[(mat, c)] = tinted;
                    Tints[(tinted, c)] = tinted; // re-dressing from the copy finds it instead
                }

                // Records the material each renderer was dressed from, so a later swap of its
                // material is tinted again.
                _tintedFrom[r] = mat;
                var mats = r.sharedMaterials;
                // Only the first material slot is replaced; any others keep their materials.
                mats[0] = tinted;
                r.sharedMaterials = mats;
            }
        }

        internal static (float dHue, float dSat, float dVal) CoatShift(Coat c) => c switch
        {
            Coat.Gold => (0.025f, 0.12f, 0.07f),
            Coat.Ash => (0.0f, -0.55f, 0.10f),
            _ => (0.0f, -0.25f, -0.28f),
        };

        // ---------------------------------------------------------------- xp

        /// <summary>Metres walked following a player, or with a rider on its back.</summary>
        private void UpdateWalk()
        {
            Vector3 pos = transform.position;
            // The first frame only records a position, so nothing is counted from an unknown
            // start.
            if (!_hasLastPos) { _lastPos = pos; _hasLastPos = true; return; }

            float d = Utils.DistanceXZ(pos, _lastPos);
            _lastPos = pos;

            if (d <= 0.001f || d > 15f) return; // standing, or a spawn/teleport jump

            bool inCompany = AI != null && AI.GetFollowTarget() != null &&
                             AI.GetFollowTarget().GetComponent<Player>() != null;
            if (!inCompany && !IsRidden()) return;

            // The boar's own ZDO owns the metre count and the payment, whoever walks with it.
            ZDO zdo = NView.GetZDO();
            // The metres walked so far come back as walked and are stored, so short steps add up
            // across frames.
            float gain = GrowRules.XpForWalk(zdo.GetFloat(Keys.Walked) + d, Cfg.Grow,
                out float walked);
            zdo.Set(Keys.Walked, walked);
            if (gain > 0f) AddXp(gain);
        }

        private bool IsRidden()
        {
            var gear = GetComponent<BoarGear>();
            return gear != null && gear.IsRidden;
        }

        // Only the owner applies experience, and only to a tamed, growing boar.
        private void RPC_Xp(long sender, float amount)
        {
            // Taming or ownership may have changed since the sender decided to pay.
            if (!NView.IsOwner() || !Grows || !Character.IsTamed()) return;
            AddXp(amount);
        }

        /// <summary>Owner only. Pays the level up, carries health across it, tells players nearby.</summary>
        internal void AddXp(float amount)
        {
            if (amount <= 0f || !Grows) return;

            // Level, ridability, max health and health are read before Xp changes, because
            // GetMaxHealth is patched to follow the level and returns the new maximum once Xp is
            // stored (and a health never stored reads as that maximum).
            int before = Level;
            bool wasRidable = CanCarry;
            float max = Character.GetMaxHealth(), health = Character.GetHealth();

            NView.GetZDO().Set(Keys.Xp, Xp + amount);

            int now = Level;
            // With no level change there is no health change and no news.
            if (now == before) return;

            // Current health is rescaled from the old maximum to the new one, so the level-up does
            // not leave the boar relatively more hurt.
            Character.SetHealth(TackRules.ScaleHealth(health, max, Character.GetMaxHealth()));
            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews,
                !wasRidable && CanCarry ? "pr_msg_canride" : "pr_msg_levelup", now);
        }

        /// <summary>
        /// Runs everywhere; only a local player near the boar is told.
        /// </summary>
        private void RPC_News(long sender, string token, int level)
        {
            Player local = Player.m_localPlayer;
            // Only a local player within 50 metres sees the message.
            if (local == null || Vector3.Distance(local.transform.position, transform.position) > 50f) return;
            string boarName = Tameable != null ? Tameable.GetHoverName() : Lang.T("pr_boarborn");
            local.Message(MessageHud.MessageType.Center, Lang.T(token, boarName, level));

            // A level-up also shows the skill level-up effect above the boar.
            if ((token == "pr_msg_levelup" || token == "pr_msg_canride") &&
                local.m_skillLevelupEffects != null)
                local.m_skillLevelupEffects.Create(transform.position + Vector3.up * TotalSize,
                    Quaternion.identity, null, 1f);
        }

        // ---------------------------------------------------------------- hibernation

        /// <summary>
        /// Called where death is about to happen: with hibernation on, a tamed born boar
        /// that did not die by a player's hand falls asleep instead. True means "it survived".
        /// </summary>
        internal bool TryHibernate()
        {
            // Only the owner writes the sleep state; other peers let the death go on.
            if (!Cfg.Hibernation.Value || !IsBorn || !Character.IsTamed() || !NView.IsOwner())
                return false;

            // A player's kill is a real death.
            Character attacker = Character.m_lastHit != null ? Character.m_lastHit.GetAttacker() : null;
            // With no recorded hit, or a non-player attacker, the boar sleeps.
            if (attacker != null && attacker.IsPlayer()) return false;

            // Stored as ticks of ZNet time, so every peer reads the same wake moment.
            DateTime until = ZNet.instance.GetTime().AddSeconds(Cfg.HibernationSeconds.Value);
            NView.GetZDO().Set(Keys.SleepUntil, until.Ticks);
            // At least 1 health, so the next CheckDeath does not find it dead again. Example: max
            // 300 gives 3; max 50 gives 0.5, raised to 1.
            Character.SetHealth(Mathf.Max(1f, Character.GetMaxHealth() * 0.01f));

            // Lying down while ridden dismounts the local rider.
            var gear = GetComponent<BoarGear>();
            if (gear != null && gear.IsRidden && Player.m_localPlayer != null)
            {
                var saddle = Player.m_localPlayer.GetDoodadController() as Sadle;
                if (saddle != null && saddle == gear.Saddle) Player.m_localPlayer.StopDoodadControl();
            }

            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews, "pr_msg_hibernate", Level);
            return true;
        }

        private void UpdateSleep()
        {
            if (!NView.IsOwner()) return;
            var anim = GetComponent<ZSyncAnimation>();
            if (anim != null) anim.SetBool("sleeping", true);
            if (AI != null) AI.StopMoving();

            // Until the time runs out, the sleep pose and the halt are reapplied every frame.
            if (SleepLeft > 0f) return;

            NView.GetZDO().Set(Keys.SleepUntil, 0L);
            // Wakes with 30% of its maximum health.
            Character.SetHealth(Character.GetMaxHealth() * 0.3f);
            if (anim != null) { anim.SetBool("sleeping", false); anim.SetTrigger("wakeup"); }
            NView.InvokeRPC(ZNetView.Everybody, Keys.RpcNews, "pr_msg_wakes", Level);
        }

        // ---------------------------------------------------------------- patches

        // One tinted copy per (source material, coat), shifted through the shader's
        // _Hue/_Saturation/_Value properties where it has them.
        private static readonly Dictionary<(Material, Coat), Material> Tints =
            new Dictionary<(Material, Coat), Material>();
        private static readonly int HueId = Shader.PropertyToID("_Hue");
        private static readonly int SatId = Shader.PropertyToID("_Saturation");
        private static readonly int ValId = Shader.PropertyToID("_Value");

        // -- Piglets. -------------------------------------------------------

        /// <summary>
        /// Remembers the mother for the duration of Procreation.Procreate, so the piglet
        /// spawned inside it can be marked.
        /// </summary>
        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static class NoteTheMother
        {
            private static void Prefix(Procreation __instance) => _mother = __instance.GetComponent<Character>();
            /// <summary>
            /// The finalizer runs even when Procreate throws, so a stale mother is never applied to
            /// later Awakes.
            /// </summary>
            private static void Finalizer() => _mother = null;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class MarkThePiglet
        {
            private static void Postfix(Character __instance)
            {
                try
                {
                    // The mother's own Awake, or any Awake outside Procreate, marks nothing.
                    if (_mother == null || __instance == _mother) return;
                    if (__instance.GetComponent<Growup>() == null) return; // babies only

                    var growth = _mother.GetComponent<BoarGrowth>();
                    var nview = __instance.GetComponent<ZNetView>();
                    if (growth != null && growth.IsBorn && nview != null && nview.GetZDO() != null)
                        nview.GetZDO().Set(Keys.Blood, 1);
                }
                catch (Exception e) { PigRidingPlugin.Log.LogWarning($"Piglet birth: {e.Message}"); }
            }
        }

        /// <summary>
        /// While a piglet grows up, its mark decides how the adult spawned from it is born;
        /// the value is reset as soon as the method is done.
        /// </summary>
        [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
        private static class CarryTheBlood
        {
            private static void Prefix(Growup __instance)
            {
                var nview = __instance.GetComponent<ZNetView>();
                // A piglet without the mark gets -1 rather than 0, so Init decides "not born" at
                // once instead of leaving the adult to Update's random roll.
                GrowingBlood = nview != null && nview.IsValid() && nview.GetZDO().GetInt(Keys.Blood) == 1 ? 1 : -1;
            }

            /// <summary>
            /// The finalizer runs even when GrowUpdate throws, so GrowingBlood never stays set into
            /// later setups.
            /// </summary>
            private static void Finalizer() => GrowingBlood = 0;
        }

        // -- Health and damage, as pure outputs of the level. --------------

        /// <summary>
        /// Health is scaled by the boar's level, applied to the base value each time.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        private static class GrownHealth
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__instance.IsPlayer()) return;
                var g = __instance.GetComponent<BoarGrowth>();
                if (g == null || !g.Grows) return;
                // Applied on every call to the stored base value, so the factor never compounds.
                __result *= GrowRules.HealthFactor(g.Level, g.IsBorn, Cfg.Grow);
            }
        }

        // Stores the base max health and clamps the current health to the grown maximum.
        [HarmonyPatch(typeof(Character), nameof(Character.SetMaxHealth))]
        private static class ClampToGrownHealth
        {
            private static bool Prefix(Character __instance, float health)
            {
                if (__instance.IsPlayer()) return true;
                var g = __instance.GetComponent<BoarGrowth>();
                if (g == null || !g.Grows || __instance.m_nview.GetZDO() == null) return true;

                // The base maximum is written straight to the ZDO and the original method is
                // skipped, so GetMaxHealth goes on to return base × level factor.
                __instance.m_nview.GetZDO().Set(ZDOVars.s_maxHealth, health);
                // The grown maximum, read back through the GrownHealth postfix.
                float clamped = __instance.GetMaxHealth();
                if (__instance.GetHealth() > clamped) __instance.SetHealth(clamped);
                return false;
            }
        }

        /// <summary>
        /// A grown boar's hits are scaled by its level.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class GrownTusks
        {
            private static void Prefix(HitData hit)
            {
                var attacker = hit?.GetAttacker();
                if (attacker == null || attacker.IsPlayer()) return;

                var g = attacker.GetComponent<BoarGrowth>();
                if (g == null || !g.Grows) return;

                float f = GrowRules.DamageFactor(g.Level, g.IsBorn, Cfg.Grow);
                if (f != 1f) hit.m_damage.Modify(f);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class TusksReachWithSize
        {
            private static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                if (!__result || character == null || character.IsPlayer()) return;
                if (character.GetComponent<BoarGrowth>() == null) return;

                float scale = character.transform.localScale.x;
                // Near unit scale, the attack is left as it is.
                if (Mathf.Abs(scale - 1f) < 0.01f) return;

                // Scaled only after a successful start, by the root's scale.
                __instance.m_attackRange *= scale;
                __instance.m_attackHeight *= scale;
                __instance.m_attackOffset *= scale;
                __instance.m_attackRayWidth *= scale;
                __instance.m_attackHeightChar1 *= scale;
                __instance.m_attackHeightChar2 *= scale;
            }
        }

        /// <summary>Keeps a scaled boar's ground tilt normal at unit length.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.UpdateGroundTilt))]
        private static class GroundTiltOfAGrownBoar
        {
            private static void Postfix(Character __instance)
            {
                if (Mathf.Abs(__instance.transform.localScale.x - 1f) < 0.01f) return;
                if (__instance.GetComponent<BoarGrowth>() == null) return;

                var n = __instance.m_groundTiltNormal;
                // A near-zero normal is left alone, since normalizing it would not give a
                // direction.
                if (n.sqrMagnitude > 1e-6f) __instance.m_groundTiltNormal = n.normalized;
            }
        }

        /// <summary>A sleeping boar takes no damage.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class NoHarmWhileSleeping
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Character __instance)
            {
                var g = __instance.GetComponent<BoarGrowth>();
                return g == null || !g.Sleeping;
            }
        }

        /// <summary>A tamed born boar falls asleep rather than dying - with hibernation on.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
        private static class SleepInsteadOfDeath
        {
            private static bool Prefix(Character __instance)
            {
                // Acts only when health has reached zero on a creature not yet dead.
                if (__instance.IsDead() || __instance.GetHealth() > 0f) return true;
                if (__instance.IsPlayer()) return true;
                var g = __instance.GetComponent<BoarGrowth>();
                // A true result from TryHibernate skips the original CheckDeath, so no death
                // happens.
                return g == null || !g.TryHibernate();
            }
        }

        [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateAI))]
        private static class StillWhileSleeping
        {
            private static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                var g = __instance.GetComponent<BoarGrowth>();
                if (g == null || !g.Sleeping) return true;
                __instance.StopMoving();
                __result = true;
                // Skips the original UpdateAI, so a sleeping boar does no thinking while it stays
                // still.
                return false;
            }
        }

        /// <summary>
        /// The kill credit: an untamed creature killed by a growing tamed boar pays that
        /// boar experience.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class KillXp
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Only the owner of the dying creature credits it, so one kill pays once.
                    if (__instance.m_nview == null || !__instance.m_nview.IsOwner()) return; // the dying side crediting
                    if (__instance.IsPlayer() || __instance.IsTamed() || __instance.m_lastHit == null) return;

                    Character attacker = __instance.m_lastHit.GetAttacker();
                    if (attacker == null || attacker == __instance || !attacker.IsTamed()) return;

                    var g = attacker.GetComponent<BoarGrowth>();
                    if (g == null || !g.Grows) return;

                    GrowTuning t = Cfg.Grow;
                    // Sent to the boar's owner, where RPC_Xp checks again and applies it.
                    g.NView.InvokeRPC(Keys.RpcXp, t.XpPerKill * t.XpScale);
                }
                catch (Exception e) { PigRidingPlugin.Log.LogWarning($"Kill experience: {e.Message}"); }
            }
        }

        // -- The meal ladder. ------------------------------------------------

        /// <summary>
        /// A bigger boar needs more portions before a feed counts. Each item eaten while
        /// hungry adds a portion; the game's own feeding only goes on once enough were eaten.
        /// </summary>
        [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
        private static class BigBoarsEatMore
        {
            private static bool Prefix(Tameable __instance)
            {
                var g = __instance.GetComponent<BoarGrowth>();
                var nview = __instance.m_nview;
                // For a non-owner, or a boar that is not hungry, the game's feeding runs
                // unchanged.
                if (g == null || nview == null || !nview.IsValid() || !nview.IsOwner() || !__instance.IsHungry())
                    return true;

                ZDO zdo = nview.GetZDO();
                bool fed = GrowRules.EatPortion(zdo.GetFloat(Keys.Meal),
                                                g.Appetite, out float left);
                zdo.Set(Keys.Meal, left);
                // Returning false skips the game's feeding until enough portions are eaten.
                return fed;
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class GrowthHover
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var g = __instance.GetComponent<BoarGrowth>();
                if (g == null || string.IsNullOrEmpty(__result)) return;

                var extra = new List<string>();
                if (g.IsBorn)
                {
                    if (g.Sleeping)
                        extra.Add(Lang.T("pr_born_sleep", Mathf.CeilToInt(g.SleepLeft)));
                    else if (!__instance.IsTamed())
                        extra.Add(Lang.T("pr_boarborn") + " · " + Lang.T("pr_coat_" + (int)g.Coat));
                }

                if (__instance.IsTamed() && g.Grows && !g.Sleeping)
                {
                    int lvl = g.Level;
                    // Level 10 and above show as maximum instead of an experience target.
                    string xp = lvl >= 10
                        ? Lang.T("pr_level_max")
                        : Lang.T("pr_level_xp", Mathf.FloorToInt(g.Xp),
                                 Mathf.RoundToInt(GrowRules.XpFor(lvl + 1)));
                    // When the tameable holds text of its own, the born title goes in front of the
                    // level line.
                    bool kept = !string.IsNullOrEmpty(__instance.GetText());
                    extra.Add((g.IsBorn && kept ? Lang.T("pr_boarborn") + " · " : "") +
                              Lang.T("pr_level_line", lvl, xp));
                    if (!g.CanCarry) extra.Add(Lang.T("pr_too_small_line"));
                    float need = g.Appetite;
                    // An appetite of one portion or less feeds on the first item, so no meal line
                    // is shown.
                    if (need > 1.001f && __instance.IsHungry())
                        extra.Add(Lang.T("pr_meal_line", GrowRules.PortionsLeft(g.MealEaten, need)));
                }

                if (extra.Count == 0) return;
                string added = "\n" + string.Join("\n", extra);

                // The growth lines go right beneath the first line (the name), above whatever
                // else the hover text already holds.
                int next = __result.IndexOf('\n');
                // Example: "Boar\nTamed" becomes "Boar\n<growth lines>\nTamed"; a single-line text
                // gets them appended.
                __result = next < 0 ? __result + added : __result.Insert(next, added);
            }
        }
    }
}
