using BepInEx.Bootstrap;
using HarmonyLib;
using PigRiding.Core;
using UnityEngine;

namespace PigRiding.Gameplay
{
    /// <summary>
    /// Harmony patches for boar tack. _armourNow is one static slot shared by every hit, which
    /// relies on damage being handled one hit at a time.
    /// </summary>
    public static class Patches
    {
        // Armour of the boar taking the current hit, applied once after resistances
        private static float _armourNow;

        /// <summary>
        /// The target is looked up by name, so this assembly needs no reference to BetterRiding.
        /// </summary>
        public static void PatchSoftDependencies(Harmony harmony)
        {
            // BetterRiding is optional; when it is absent nothing is patched
            TryPatch(harmony, "BetterRiding.Behaviour.MountAttackController", "Update",
                "SkipBetterRidingOnBoars", prefix: true);
        }

        private static void TryPatch(Harmony harmony, string typeName, string method,
            string patch, bool prefix)
        {
            try
            {
                var type = AccessTools.TypeByName(typeName);
                var target = type == null ? null : AccessTools.Method(type, method);
                // An absent mod gives a null type or method, and then nothing is patched and
                // nothing is logged.
                if (target == null) return;
                var hm = new HarmonyMethod(typeof(Patches), patch);
                if (prefix) harmony.Patch(target, prefix: hm);
                else harmony.Patch(target, postfix: hm);
                PigRidingPlugin.Log.LogInfo($"Compatibility: patched {typeName}.{method}");
            }
            catch (System.Exception ex) // never let a third-party mod break us
            {
                PigRidingPlugin.Log.LogWarning($"Compatibility patch for {typeName}.{method} failed: {ex.Message}");
            }
        }

        // BetterRiding's mounted attacks stay off while riding a boar with our gear
        private static bool SkipBetterRidingOnBoars()
        {
            var p = Player.m_localPlayer;
            // Returning true lets BetterRiding's Update run. It is skipped only while the local
            // player sits on a saddle whose boar has our gear.
            if (p == null || p.GetDoodadController() is not Sadle saddle) return true;
            return BoarGear.Of(saddle) == null;
        }

        // ---- the boar, and fitting tack onto it ----

        // Every tameable gets growth and gear components when it wakes
        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class FitBoars
        {
            private static void Prefix(Tameable __instance)
            {
                BoarGrowth.Attach(__instance);
                BoarGear.Attach(__instance);
            }
        }

        // Tack used on something that is not a boar is refused with a reason
        [HarmonyPatch(typeof(Tameable), "UseItem")]
        private static class UseTackOnBoar
        {
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item,
                ref bool __result)
            {
                var gear = __instance.GetComponent<BoarGear>();
                // This check comes before the gear check, so an ordinary item used on any tameable
                // keeps vanilla handling.
                if (Items.KindOf(item) == TackKind.None) return true; // not ours; vanilla message
                if (gear == null)
                {
                    user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_notboar", Lang.L(item.m_shared.m_name)));
                    // Setting the result to true with the original skipped marks the use as
                    // handled, so no second message follows.
                    __result = true;
                    return false;
                }
                __result = gear.TryEquip(user, item);
                return false;
            }
        }

        // Tack used on the saddle goes to the boar it sits on
        [HarmonyPatch(typeof(Sadle), "UseItem")]
        private static class UseTackOnSaddle
        {
            private static void Postfix(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                // This only runs when vanilla refused the item, so vanilla saddle uses are never
                // overridden.
                if (__result) return;
                var gear = BoarGear.Of(__instance);
                if (gear != null) __result = gear.TryEquip(user, item);
            }
        }

        // Plain use mounts the boar, alt-use takes the tack off
        [HarmonyPatch(typeof(Sadle), "Interact")]
        private static class SaddleTakeOff
        {
            private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt,
                ref bool __result)
            {
                // Held-key repeats go to vanilla untouched.
                if (repeat) return true;
                var gear = BoarGear.Of(__instance);
                if (gear == null) return true;
                // Out of reach falls through to vanilla, which has its own range handling.
                if (!__instance.InUseDistance(character)) return true;
                if (alt)
                {
                    gear.RequestUnequip(character);
                    __result = true;
                    return false;
                }
                if (!gear.CanCarry)
                {
                    gear.TooSmall(character); // too small to carry a rider yet
                    __result = true;
                    return false;
                }
                return true; // plain use goes on to the vanilla mount request
            }
        }

        // One rider at a time, and the bags stay shut while somebody sits on it
        [HarmonyPatch(typeof(Sadle), "RPC_RequestControl")]
        private static class MountOnlyWhenFree
        {
            private static bool Prefix(Sadle __instance, long sender)
            {
                // Only the owner of the saddle's network view decides. Other peers pass through to
                // vanilla.
                if (!__instance.m_nview.IsOwner()) return true;
                var gear = BoarGear.Of(__instance);
                if (gear == null) return true;
                // A rider is accepted only with the bags shut, a rideable kind, a boar big enough
                // to carry, and the boar awake. Otherwise the sender gets an explicit refusal.
                if (!gear.BagsOpen && TackRules.IsRideable(gear.Kind) && gear.CanCarry && !gear.Asleep) return true;
                __instance.m_nview.InvokeRPC(sender, "RequestRespons", false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class BagsShutWhileRidden
        {
            private static bool Prefix(Container __instance, long uid)
            {
                var gear = __instance.GetComponentInParent<BoarGear>();
                // This only applies to the boar's own bag container, and only on the owner of its
                // view.
                if (gear == null || gear.Bags != __instance || !gear.NView.IsOwner()) return true;
                // The bags open only when the worn kind has bags and nobody is riding.
                if (TackRules.HasBags(gear.Kind) && !gear.HasRider()) return true;
                gear.NView.InvokeRPC(uid, "OpenRespons", false);
                return false;
            }
        }

        // A boar with our gear never drops a vanilla saddle
        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static class NoVanillaSaddleDrop
        {
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                if (__instance.GetComponent<BoarGear>() == null) return true; // ordinary pig
                // A false result reports that no saddle was dropped.
                __result = false;
                return false;
            }
        }

        // Saddle hover names the worn tack and the ride and take-off keys
        [HarmonyPatch(typeof(Sadle), "GetHoverText")]
        private static class SaddleHover
        {
            private static void Postfix(Sadle __instance, ref string __result)
            {
                var gear = BoarGear.Of(__instance);
                if (gear == null || Player.m_localPlayer == null
                    || !__instance.InUseDistance(Player.m_localPlayer)) return;
                var kind = gear.Kind;
                // With a gamepad in non-classic input the alt-use binding is a different key pair.
                var alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
                var text = gear.Tameable.GetHoverName() + " – " + Lang.Name(kind, gear.Quality) + "\n"
                           + "[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("pr_ride") + "\n"
                           + "[<color=yellow><b>" + alt + "</b></color>] "
                           + Lang.T("pr_takeoff", Lang.L("$" + Lang.Token(kind)));
                // The vanilla hover text is replaced entirely, not extended.
                __result = Localization.instance.Localize(text);
            }
        }

        // Name plate names the worn tack
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class BoarHover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var gear = __instance.GetComponent<BoarGear>();
                if (gear == null || gear.Kind == TackKind.None || string.IsNullOrEmpty(__result)) return;
                // the tack goes on its own line right after the name
                var nl = __result.IndexOf('\n');
                var wears = "\n" + Lang.T("pr_wears", Lang.Name(gear.Kind, gear.Quality));
                // A single-line hover has no newline, so the line is appended instead.
                __result = nl < 0 ? __result + wears : __result.Insert(nl, wears);
            }
        }

        // ---- worn gear stays clickable where it hangs off the boar ----

        // The nearest tack box along the camera ray takes the hover
        [HarmonyPatch(typeof(Player), "FindHoverObject")]
        private static class HoverTack
        {
            private static void Postfix(ref GameObject hover)
            {
                if (hover == null || GameCamera.instance == null) return;
                var gear = hover.GetComponentInParent<BoarGear>();
                if (gear == null || gear.Boxes.Count == 0) return;
                var ray = new Ray(GameCamera.instance.transform.position,
                                  GameCamera.instance.transform.forward);
                var best = float.MaxValue;
                GameObject hit = null;
                // The nearest box wins. A negative distance counts as a miss.
                foreach (var box in gear.Boxes)
                {
                    var d = box.Hit(ray);
                    if (d >= 0f && d < best) { best = d; hit = box.Target; }
                }
                // If no box is hit, the original hover object stands.
                if (hit != null) hover = hit;
            }
        }

        // ---- what the worn tack actually does ----

        // The boar's armour is held until the resistances have been applied
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class BardingArmour
        {
            private static void Prefix(Character __instance)
            {
                // This is reset first so a previous hit's armour can never carry over. Players and
                // non-owners get none.
                _armourNow = 0f;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner() || __instance.IsPlayer()) return;
                var gear = __instance.GetComponent<BoarGear>();
                if (gear != null) _armourNow = gear.Stats.Armor;
            }

            // cleared even for a hit that never reaches the resistances
            private static void Finalizer() { _armourNow = 0f; }
        }

        [HarmonyPatch(typeof(HitData), "ApplyResistance")]
        private static class ArmourAfterResistance
        {
            private static void Postfix(HitData __instance)
            {
                // The value is one-shot: it is cleared after use, so a second ApplyResistance call
                // on the same hit adds no more armour.
                if (_armourNow <= 0f) return;
                __instance.ApplyArmor(_armourNow);
                _armourNow = 0f;
            }
        }

        // A charging boar hits harder and pushes further
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class ChargeHit
        {
            private static void Prefix(HitData hit)
            {
                var attacker = hit?.GetAttacker();
                if (attacker == null) return;
                var gear = attacker.GetComponent<BoarGear>();
                if (gear == null || !gear.ChargeActive) return;
                // For example, 40 damage becomes 70, and push force doubles.
                hit.m_damage.Modify(1.75f);
                hit.m_pushForce *= 2f;
            }
        }

        // Worn tack raises the boar's maximum health
        [HarmonyPatch(typeof(Character), "GetMaxHealth")]
        private static class BardingHealth
        {
            // late, after other health patches
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__instance.IsPlayer()) return;
                var gear = __instance.GetComponent<BoarGear>();
                if (gear == null) return;
                var mod = gear.Stats.HealthBonus;
                // For example, a bonus of 0.5 turns 200 into 300. Zero or negative bonuses leave
                // health unchanged.
                if (mod > 0f) __result *= 1f + mod; // a pig with no tack reads zero
            }
        }

        // Fire-resistant tack lifts a normal or weak fire modifier to resistant
        [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
        private static class FlametalKeepsEmbersOff
        {
            private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (__instance.IsPlayer()) return;
                var gear = __instance.GetComponent<BoarGear>();
                if (gear == null || !gear.Stats.FireResistant) return;
                // Resistant, VeryResistant and Immune are left as they are, so this never lowers
                // protection.
                if (__result.m_fire == HitData.DamageModifier.Normal ||
                    __result.m_fire == HitData.DamageModifier.Weak ||
                    __result.m_fire == HitData.DamageModifier.VeryWeak)
                    __result.m_fire = HitData.DamageModifier.Resistant; // Immune already passes
            }
        }

        // Tack, Charge, Rampage and a flat run change the boar's speed
        [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
        private static class HeavyPlatesSlow
        {
            private static void Postfix(SEMan __instance, ref float speed)
            {
                var c = __instance.m_character;
                if (c == null || c.IsPlayer()) return;
                var gear = c.GetComponent<BoarGear>();
                if (gear == null) return;
                var mod = gear.Stats.SpeedModifier;
                // For example, a modifier of -0.2 gives 0.8 times the speed.
                if (mod != 0f) speed *= 1f + mod; // a pig with no tack reads zero
                if (gear.ChargeRunning) speed *= BoarGear.ChargeSpeed;
                // Both running at once give 1.6 × 1.6 = 2.56 times the speed.
                if (gear.RampageRunning) speed *= BoarGear.RampageSpeed; // multiplicative stack with Charge

                // flat-run boost: a ridden boar running on near-level ground
                if (gear.IsRidden
                    && c.IsRunning()
                    && c.IsOnGround()
                    && Vector3.Angle(c.m_lastGroundNormal, Vector3.up) < 12f)
                    speed *= 1f + Cfg.FlatRunBonus.Value; // no rider, no bonus
            }
        }

        // While riding a boar, jump leaps, attack gores and secondary attack charges;
        // the vanilla inputs are then cleared.
        [HarmonyPatch(typeof(Player), "SetControls")]
        private static class RiderControls
        {
            /// <summary>
            /// This runs first so it sees the raw inputs. Clearing them then hides them from later
            /// prefixes and from vanilla.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref bool attack, ref bool attackHold,
                ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool jump, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer) return;
                if (__instance.GetDoodadController() is not Sadle saddle) return;
                var gear = BoarGear.Of(saddle);
                if (gear == null) return;
                var look = __instance.GetLookDir();
                if (jump) gear.Leap();
                // Attack wins over secondary attack in the same frame. Jump is handled separately.
                if (attack) gear.Gore(look);
                else if (secondaryAttack) gear.Charge(look);
                attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
            }
        }

        // A ridden boar: Rampage drives it along the rider's facing, Charge along the charge
        // line, otherwise it stays put unless it is set to fight on its own.
        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static class MountObeys
        {
            private static void Postfix(Sadle __instance, ref bool __result)
            {
                var gear = BoarGear.Of(__instance);
                if (gear == null || gear.AI == null) return;
                var alive = __instance.isActiveAndEnabled && __instance.HaveValidUser()
                            && gear.Character.IsTamed();
                // Rampage is checked before Charge, so it takes precedence when both run.
                if (alive && gear.RampageRunning && !gear.Character.InAttack())
                {
                    // Drive along the local rider's look direction, kept level; falls back
                    // to the boar's heading when the local player is not on this saddle.
                    Vector3 dir;
                    if (Player.m_localPlayer is Player rider && rider.GetDoodadController() is Sadle riderSaddle
                        && riderSaddle == __instance)
                        dir = rider.GetLookDir();
                    else
                        dir = gear.transform.forward;
                    dir.y = 0f;
                    gear.Character.SetWalk(false);
                    // A look direction that is almost vertical leaves under 0.1 length after
                    // levelling, so the boar's own heading is used.
                    gear.AI.MoveTowards(dir.sqrMagnitude > 0.01f ? dir.normalized : gear.transform.forward, true);
                    __result = true;
                    return;
                }
                if (alive && gear.ChargeRunning && !gear.Character.InAttack())
                {
                    gear.Character.SetWalk(false);
                    gear.AI.MoveTowards(gear.m_chargeDir, true);
                    __result = true;
                    return;
                }
                gear.Character.SetWalk(alive && __instance.m_speed == Sadle.Speed.Walk);
                // If vanilla already handled riding, if the boar is not alive, or if it fights on
                // its own, vanilla's outcome stands.
                if (__result || !alive || Cfg.MountFightsOnItsOwn.Value) return;
                if (!gear.Character.InAttack()) gear.AI.StopMoving();
                // Reporting true means riding was handled even though the boar stays put.
                __result = true;
            }
        }

        // Puts the rider on the seat before the camera updates, so the camera follows
        // this frame's seat position.
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class SnapRiderBeforeCamera
        {
            private static void Prefix()
            {
                var player = Player.m_localPlayer;
                if (player == null || !player.IsAttached()) return;
                if (player.GetDoodadController() is not Sadle saddle || BoarGear.Of(saddle) == null) return;

                var seat = saddle.m_attachPoint;
                // The snap only happens while the player is attached to this saddle's own seat.
                if (seat == null || player.GetAttachPoint() != seat) return;

                player.transform.SetPositionAndRotation(seat.position, seat.rotation);
                // The eye rotation is refreshed after the move, so it matches the new seat
                // rotation.
                player.UpdateEyeRotation();
            }
        }

        // Eye point for the local rider on a boar, eased relative to the boar and smoothed
        internal static class RiderEye
        {
            /// <summary>
            /// The eye point is worked out once per frame and cached, because both camera patches
            /// below ask for it. A seat change forces a recompute.
            /// </summary>
            private static int s_frame = -1;
            private static Transform s_seat;
            private static Vector3 s_head;      // head, rider-local
            private static Vector3 s_eased;     // eased head, boar-local
            private static Vector3 s_point;
            private static Vector3 s_smooth;
            private static Vector3 s_smoothVel;
            private static float  s_since;
            private const float Ease = 0.3f;
            private const float MinDwell = 1f;

            public static bool Point(Player player, out Vector3 point)
            {
                point = Vector3.zero;
                var gear = player != null && player == Player.m_localPlayer && player.IsAttached()
                           && player.GetDoodadController() is Sadle saddle
                    ? BoarGear.Of(saddle) : null;
                var seat = gear != null ? player.GetAttachPoint() : null;
                // Clearing the seat makes the next mount count as new, so the eye snaps instead of
                // easing.
                if (seat == null) { s_seat = null; return false; }

                if (s_frame != Time.frameCount || s_seat != seat)
                {
                    var head = player.transform.InverseTransformPoint(player.GetHeadPoint());
                    var boar = gear.transform;

                    var mounted = seat != s_seat;
                    if (mounted) { s_seat = seat; s_since = Time.time; }
                    // The head is sampled only during the first MinDwell second after mounting and
                    // is then frozen, so later pose motion does not move the eye.
                    if (Time.time - s_since < MinDwell) s_head = head;

                    var target = boar.InverseTransformPoint(player.transform.TransformPoint(s_head));
                    // This is a frame-rate-independent ease with a 0.3 s time constant. At 60 fps
                    // each frame covers about 5.4% of the gap.
                    s_eased = mounted ? target : Vector3.Lerp(s_eased, target, 1f - Mathf.Exp(-Time.deltaTime / Ease));

                    s_point = boar.TransformPoint(s_eased) + Vector3.up * 0.3f;

                    // Smoother than vanilla, more so for a grown boar; a jump over 5m snaps.
                    var growth = gear.Growth != null ? gear.Growth.TotalSize : 1f;
                    // Growth below 1 counts as 1. For example, size 4 with smoothness 0.1 gives
                    // 1.6 × 2 × 0.1 = 0.32 s.
                    var smoothness = 1.6f * Mathf.Sqrt(Mathf.Max(1f, growth)) * (GameCamera.instance != null ? GameCamera.instance.m_smoothness : 0.1f);

                    // The eye snaps on mounting or when the gap exceeds 5 m, and the velocity is
                    // reset with it.
                    if (mounted || Vector3.Distance(s_smooth, s_point) > 5f)
                    {
                        s_smooth = s_point;
                        s_smoothVel = Vector3.zero;
                    }
                    else
                    {
                        // A maximum speed of 999 leaves the damping effectively uncapped.
                        s_smooth = Vector3.SmoothDamp(s_smooth, s_point, ref s_smoothVel, smoothness, 999f, Time.deltaTime);
                    }
                    s_point = s_smooth;

                    s_frame = Time.frameCount;
                }

                point = s_point;
                return true;
            }
        }
        // While riding a boar the camera is centred on the steadied eye point instead of
        // the bobbing player transform.
        [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
        private static class SteadyCameraOnBoar
        {
            private static bool Prefix(Player player, ref Vector3 __result)
            {
                if (!RiderEye.Point(player, out var point)) return true; // on foot: vanilla
                // The result is expressed as an offset from the player transform.
                __result = point - player.transform.position;
                return false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "GetOffsetedEyePos")]
        private static class EyeOnBoar
        {
            private static bool Prefix(GameCamera __instance, ref Vector3 __result)
            {
                var player = Player.m_localPlayer;
                if (!RiderEye.Point(player, out var point)) return true;
                __result = point + __instance.GetCameraOffset(player);
                return false;
            }
        }

        // A ridden boar moving up steeply gets its body's climb speed raised, up to Climb.
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        private static class BoarsClimb
        {
            public const float Climb = 6f;

            private static void Postfix(Character __instance)
            {
                if (__instance.IsPlayer() || !__instance.IsOnGround() || __instance.m_body == null) return;
                var vel = __instance.m_currentVel;
                // Only upward motion faster than 3 m/s counts as a climb.
                if (vel.y <= 3f) return;
                var gear = __instance.GetComponent<BoarGear>();
                if (gear == null || !gear.IsRidden) return;
                var body = __instance.m_body;
                var lin = body.linearVelocity;
                float want = Mathf.Min(vel.y, Climb);
                // The speed is only ever raised. For example, a wanted 8 is capped at 6, and a
                // body already at 7 is left alone.
                if (lin.y < want)
                    __instance.m_body.linearVelocity = new Vector3(lin.x, want, lin.z);
            }
        }

        // The local rider on a boar keeps a calm seated pose: forward speed clamped,
        // no sideways speed, always grounded.
        [HarmonyPatch(typeof(Character), "UpdateMotion")]
        private static class RiderSitsStill
        {
            // Limit of the rider's forward speed in the animator
            public const float PosePace = 1f;

            private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
            private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
            private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");

            private static void Postfix(Character __instance)
            {
                if (__instance is not Player player || player != Player.m_localPlayer) return;
                if (!player.IsAttached()) return;
                if (player.GetDoodadController() is not Sadle saddle || BoarGear.Of(saddle) == null) return;
                var anim = player.m_zanim;
                if (anim == null) return;
                // For example, 5 m/s forward is shown as 1 and -3 m/s as -1.
                float want = Vector3.Dot(player.m_body.linearVelocity, player.transform.forward);
                anim.SetFloat(ForwardSpeed, Mathf.Clamp(want, -PosePace, PosePace));
                anim.SetFloat(SidewaySpeed, 0f);
                anim.SetBool(OnGround, true);
            }
        }

        // A controls hint when somebody gets on a boar
        [HarmonyPatch(typeof(Player), "StartDoodadControl")]
        private static class RidingHint
        {
            private static void Postfix(Player __instance, IDoodadController shipControl)
            {
                if (__instance != Player.m_localPlayer || !Cfg.ShowHints.Value) return;
                if (shipControl is not Sadle saddle || BoarGear.Of(saddle) == null) return;
                var gear = BoarGear.Of(saddle);
                var text = Lang.T("pr_hint");
                // The Rampage hint appears only once the boar's growth reports IsBorn.
                if (gear.Growth != null && gear.Growth.IsBorn)
                    text += "  " + Lang.T("pr_hint_rampage", Cfg.RampageKey.Value);
                // If MessageHud is not up yet, the hint is silently skipped.
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize(text));
            }
        }
    }
}
