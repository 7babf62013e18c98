/*
 * Writes diagnostic text into the shared _report list and stages a scene of tacked boars for
 * screenshots. DumpCreature and DumpItem look up a prefab by name and add one summary line, then
 * indented detail lines for its AI, taming, saddle, materials, level looks and attacks. DumpBones,
 * FindBone and BonePath are transform helpers, and DumpCreature uses BonePath to print saddle and
 * attach-point paths. ShotsScene runs as a coroutine: it calls Scene and dresses the player, then
 * for each group spawns boars, equips tack, turns them with Face, takes shots with MainShot and
 * destroys the boars before the next group, ending with Flush.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PigRiding.Core;
using PigRiding.Gameplay;
using UnityEngine;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private void DumpCreature(string name)
        {
            // A name with no prefab adds a "missing" line and returns, so a bad name costs one
            // line instead of an exception.
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) { _report.Add($"CREATURE {name}: missing"); return; }
            // ch is null when the prefab has no Character, and h is null unless it is a Humanoid;
            // every use below goes through ?. so such prefabs still get a line, with blanks where
            // the values would be.
            var ch = prefab.GetComponent<Character>();
            var h = ch as Humanoid;
            var tame = prefab.GetComponent<Tameable>();
            var ai = prefab.GetComponent<MonsterAI>();
            var cap = prefab.GetComponent<CapsuleCollider>();
            var rb = prefab.GetComponent<Rigidbody>();
            _report.Add($"CREATURE {name} '{ch?.m_name}' type {ch?.GetType().Name} scale {prefab.transform.localScale.x:0.00} hp {ch?.m_health} speed {ch?.m_speed} walk {ch?.m_walkSpeed} run {ch?.m_runSpeed} turn {ch?.m_turnSpeed}/{ch?.m_runTurnSpeed} acc {ch?.m_acceleration} " +
                        $"jump {ch?.m_jumpForce} fwd {ch?.m_jumpForceForward} jumpStam {ch?.m_jumpStaminaUsage} swim {ch?.m_canSwim} {ch?.m_swimSpeed} depth {ch?.m_swimDepth} mass {rb?.mass} cap r {cap?.radius:0.00} h {cap?.height:0.00} c {cap?.center} " +
                        $"faction {ch?.m_faction} dmgMods {ch?.m_damageModifiers.m_blunt}/{ch?.m_damageModifiers.m_slash}/{ch?.m_damageModifiers.m_pierce}/{ch?.m_damageModifiers.m_fire}/{ch?.m_damageModifiers.m_frost}/{ch?.m_damageModifiers.m_poison}");
            // A null consume list is treated as empty, and null entries are dropped before their
            // names are joined.
            if (ai != null)
                _report.Add($"  AI follow? alert {ai.m_alertRange} view {ai.m_viewRange} circleTarget {ai.m_circleTargetInterval} interval {ai.m_minAttackInterval} avoidWater {ai.m_avoidWater} jumpInterval {ai.m_jumpInterval} consume [{string.Join(",", (ai.m_consumeItems ?? new List<ItemDrop>()).Where(i => i != null).Select(i => i.name))}]");
            // The saddle path is relative to the prefab root; "-" marks a tameable with no saddle.
            if (tame != null)
                _report.Add($"  TAME saddleItem {tame.m_saddleItem?.name} saddle {(tame.m_saddle == null ? "-" : BonePath(tame.m_saddle.transform, prefab.transform))} dropOffset {tame.m_dropSaddleOffset} fed {tame.m_fedDuration} taming {tame.m_tamingTime} commandable {tame.m_commandable} levelUpOwnerSkill {tame.m_levelUpOwnerSkill}");
            if (tame != null && tame.m_saddle != null)
            {
                var s = tame.m_saddle;
                // "local" converts the attach point's world position into the prefab root's local
                // space, so it does not depend on where the prefab sits.
                _report.Add($"  SADDLE anim {s.m_attachAnimation} attach {(s.m_attachPoint == null ? "-" : BonePath(s.m_attachPoint, prefab.transform))} local {(s.m_attachPoint == null ? "-" : prefab.transform.InverseTransformPoint(s.m_attachPoint.position).ToString())} detach {s.m_detachOffset} stamina {s.m_maxStamina} run {s.m_runStaminaDrain} swim {s.m_swimStaminaDrain} regen {s.m_staminaRegen}/{s.m_staminaRegenHungry} hoverOffset {s.m_hoverOffset} range {s.m_maxUseRange} icon {s.m_mountIcon?.name} hover '{s.m_hoverText}'");
                // Passing true includes inactive renderers; a texture name and width are shown
                // only when the shader has _MainTex and a texture is assigned.
                foreach (var r in s.GetComponentsInChildren<Renderer>(true))
                    _report.Add($"  SADDLE renderer {r.name} ({r.GetType().Name}) mats {string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => $"{m.name} [{m.shader.name}] tex {(m.HasProperty("_MainTex") && m.mainTexture != null ? $"{m.mainTexture.name} {m.mainTexture.width}" : "-")}"))}");
            }
            // Only the first LevelEffects found in the hierarchy is reported, with its setups
            // joined by " | ".
            var levels = prefab.GetComponentInChildren<LevelEffects>();
            if (levels != null)
                _report.Add("  LEVELS " + string.Join(" | ", levels.m_levelSetups.Select(l => $"scale {l.m_scale} hue {l.m_hue} sat {l.m_saturation} val {l.m_value} obj {l.m_enableObject?.name}")));
            // A null random-weapon array is replaced by an empty one so that Concat still works.
            if (h != null)
                foreach (var item in h.m_defaultItems.Concat(h.m_randomWeapon ?? new GameObject[0]))
                {
                    if (item == null) continue;
                    // Entries without an ItemDrop or item data are skipped rather than reported.
                    var d = item.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (d == null) continue;
                    var a = d.m_attack;
                    _report.Add($"  ATTACK {item.name} type {d.m_itemType} anim {a?.m_attackAnimation} atype {a?.m_attackType} range {a?.m_attackRange} height {a?.m_attackHeight} angle {a?.m_attackAngle} stam {a?.m_attackStamina} " +
                        $"aiRange {d.m_aiAttackRange} aiMin {d.m_aiAttackRangeMin} aiInterval {d.m_aiAttackInterval} aiMaxAngle {d.m_aiAttackMaxAngle} dmg slash {d.m_damages.m_slash} pierce {d.m_damages.m_pierce} blunt {d.m_damages.m_blunt} frost {d.m_damages.m_frost} " +
                        $"push {d.m_attackForce} jumpAttack? {a?.m_attackRandomAnimations} hitEffects {string.Join(",", d.m_hitEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} triggerEffects {string.Join(",", d.m_triggerEffect.m_effectPrefabs.Select(e => e.m_prefab?.name))} startEffect {string.Join(",", a?.m_startEffect.m_effectPrefabs.Select(e => e.m_prefab?.name) ?? new string[0])}");
                }
            // Lists only the components on the root object, not those on its children.
            _report.Add("  COMPONENTS " + string.Join(",", prefab.GetComponents<Component>().Select(x => x.GetType().Name)));
        }

        private void DumpItem(string name)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(name);
            if (prefab == null) { _report.Add($"ITEM {name}: missing"); return; }
            var d = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            // Takes the first recipe whose item prefab name matches exactly; with none, the
            // resources print as "-" and the station fields are blank.
            var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(x => x != null && x.m_item != null && x.m_item.name == name);
            // Each resource prints as name:amount+perLevel, for example "Wood:10+5".
            var req = recipe == null ? "-" : string.Join(",", recipe.m_resources.Select(q => $"{q.m_resItem?.name}:{q.m_amount}+{q.m_amountPerLevel}"));
            _report.Add($"ITEM {name} '{d.m_name}' type {d.m_itemType} weight {d.m_weight} q {d.m_maxQuality} armor {d.m_armor}+{d.m_armorPerLevel} move {d.m_movementModifier} dur {d.m_maxDurability}+{d.m_durabilityPerLevel} value {d.m_value} set {d.m_setName} " +
                $"recipe station {recipe?.m_craftingStation?.name} lvl {recipe?.m_minStationLevel} res {req} | icons {d.m_icons?.Length}");
            // One MAT line per renderer, inactive ones included, in the same material format as
            // the saddle renderers.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
                _report.Add($"  MAT {name}/{r.name} ({r.GetType().Name}): {string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => $"{m.name} [{m.shader.name}] tex {(m.HasProperty("_MainTex") && m.mainTexture != null ? $"{m.mainTexture.name} {m.mainTexture.width}" : "-")}"))}");
        }

        private void DumpBones(Transform root, string label)
        {
            // The tree is built as one text and then split, so every bone line can carry the BONE
            // label prefix.
            var sb = new System.Text.StringBuilder();
            void Walk(Transform t, int depth)
            {
                // The root is depth 0, so levels 0 to 14 are printed and anything deeper is cut
                // off.
                if (depth > 14) return;
                // Positions are relative to the dump root, not to each bone's parent, and the
                // indent is one space per depth.
                var p = root.InverseTransformPoint(t.position);
                sb.Append(new string(' ', depth)).Append(t.name).Append(" @").Append(p.ToString("F2")).Append('\n');
                foreach (Transform c in t) Walk(c, depth + 1);
            }
            Walk(root, 0);
            foreach (var line in sb.ToString().Split('\n'))
                if (line.Length > 0) _report.Add($"BONE {label} {line}");
        }

        /// <summary>
        /// Returns the match at zero-based index skip among the root and all descendants, inactive
        /// ones included, matching a case-insensitive substring; skip 1 gives the second match, and
        /// fewer matches give null.
        /// </summary>
        private static Transform FindBone(Transform root, string contains, int skip)
        {
            int seen = 0;
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
                if (t.name.IndexOf(contains, System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (seen == skip) return t;
                    seen++;
                }
            return null;
        }

        /// <summary>
        /// Collects names from t upward, stopping before root, so root's own name is left out:
        /// root/Body/Saddle gives "Body/Saddle", and t equal to root gives an empty string.
        /// </summary>
        private static string BonePath(Transform t, Transform root)
        {
            var parts = new System.Collections.Generic.List<string>();
            for (var x = t; x != null && x != root; x = x.parent) parts.Add(x.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        /// <summary>Stop our boars and turn them all to the given yaw.</summary>
        private static IEnumerator Face(List<BoarGear> boars, float yaw)
        {
            // Null entries are skipped, which also covers boars whose objects are already
            // destroyed.
            foreach (var b in boars)
                if (b != null)
                {
                    b.AI.StopMoving();
                    b.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                    // Sets the look direction to the new forward so the facing and the look
                    // direction agree.
                    b.Character.SetLookDir(b.transform.forward);
                }
            // Waiting two frames lets the new pose show before the caller takes its shot.
            yield return null;
            yield return null;
        }

        /// <summary>Poses tack variants, growth stages and riders and takes a shot of each.</summary>
        private IEnumerator ShotsScene()
        {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));
            EnvMan.instance.m_debugTime = 0.36f;                 // morning light
            // The player stands 16 m back from the spot along z.
            Stand(player, _spot + new Vector3(0f, 0f, -16f));

            // dress the rider in troll leather with a bronze spear
            foreach (var k in new[] { "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs", "HelmetTrollLeather", "CapeTrollHide", "SpearBronze" })
            {
                var armourItem = player.GetInventory().AddItem(k, 1, 2, 0, 0L, "", false, false);
                // Equips only when AddItem returned an item.
                if (armourItem != null) player.EquipItem(armourItem);
            }

            // id numbers the shots in order, written as two digits ("01", "02", ...).
            int id = 1;
            // The ground height at the spot sets the height of the camera targets for the row
            // shots.
            float ground = ZoneSystem.instance.GetGroundHeight(_spot);

            // each tack kind in all seven qualities, one row 2.4 m apart
            foreach (var kind in new[] { TackKind.Saddle, TackKind.LightBarding, TackKind.HeavyBarding, TackKind.Saddlebags })
            {
                var boars = new List<BoarGear>();
                for (int q = 1; q <= 7; q++)
                    boars.Add(TameBoar(_spot + new Vector3(-7.2f + (q - 1) * 2.4f, 0f, 0f), 90f, true, 1, 0, Coat.Gold));
                // The boars get a second to settle before tack is equipped.
                yield return new WaitForSecondsRealtime(1f);
                // boars[q - 1] is the boar at quality position q and receives tack of quality q.
                for (int q = 1; q <= 7; q++) boars[q - 1].TryEquip(player, GiveTack(player, kind, q));
                yield return new WaitForSecondsRealtime(3f);
                yield return StartCoroutine(Face(boars, 90f));
                // id++ uses the current value and then advances it, giving names such as
                // "01_Saddle_q1-7".
                yield return StartCoroutine(MainShot($"{id++:00}_{kind}_q1-7",
                    Look(new Vector3(_spot.x, ground + 0.7f, _spot.z), 180f, 11f, 1.2f)));
                // The row is destroyed through its network view before the next kind spawns, so
                // the rows do not overlap.
                foreach (var b in boars) b.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // untamed and tamed boars at three levels each, the tamed ones in different coats
            {
                // Untamed boars at levels 1, 5 and 10 on the left and tamed ones at the same
                // levels on the right, with gaps growing from left to right.
                var boars = new List<BoarGear>
                {
                    TameBoar(_spot + new Vector3(-8f, 0f, 0f), 90f, false, 1, 0, Coat.Gold),
                    TameBoar(_spot + new Vector3(-5.5f, 0f, 0f), 90f, false, 5, 0, Coat.Gold),
                    TameBoar(_spot + new Vector3(-2.6f, 0f, 0f), 90f, false, 10, 0, Coat.Gold),
                    TameBoar(_spot + new Vector3(0.8f, 0f, 0f), 90f, true, 1, 0, Coat.Gold),
                    TameBoar(_spot + new Vector3(4.2f, 0f, 0f), 90f, true, 5, 0, Coat.Ash),
                    TameBoar(_spot + new Vector3(8.4f, 0f, 0f), 90f, true, 10, 0, Coat.Night)
                };
                yield return new WaitForSecondsRealtime(5f);
                yield return StartCoroutine(Face(boars, 90f));
                yield return StartCoroutine(MainShot($"{id++:00}_growing_up",
                    Look(new Vector3(_spot.x + 0.6f, ground + 0.9f, _spot.z), 180f, 14.5f, 1.4f)));
                foreach (var b in boars) b.NView.Destroy();
            }
            yield return new WaitForSecondsRealtime(0.5f);

            // each war harness on its own boar, first alone and then with the rider mounted
            foreach (var kind in new[] { TackKind.LightWarHarness, TackKind.HeavyWarHarness })
            {
                // The heavy harness goes on a level 10 boar with Coat.None and quality 6 tack; the
                // light harness goes on a level 6 boar with Coat.Night and quality 5 tack.
                var boar = TameBoar(_spot, 60f, true, kind == TackKind.HeavyWarHarness ? 10 : 6,
                    0, kind == TackKind.HeavyWarHarness ? Coat.None : Coat.Night);
                yield return new WaitForSecondsRealtime(1f);
                boar.TryEquip(player, GiveTack(player, kind, kind == TackKind.HeavyWarHarness ? 6 : 5));
                yield return new WaitForSecondsRealtime(2f);
                // The later Look arguments are multiplied by sc so larger boars are framed alike;
                // with sc = 1.5 the first shot uses 3.2·1.5 = 4.8 and 0.8·1.5 = 1.2.
                float sc = boar.transform.localScale.x;
                var mid = Middle(boar);
                yield return StartCoroutine(MainShot($"{id++:00}_{kind}", Look(mid, boar.transform.eulerAngles.y + 120f, 3.2f * sc, 0.8f * sc)));
                yield return StartCoroutine(Mount(player, boar));
                yield return new WaitForSecondsRealtime(1.5f);
                // Once mounted, the target rises to 0.75·sc + 0.5 above the boar's origin, 1.25 m
                // at sc = 1, to take in the rider.
                mid = boar.transform.position + Vector3.up * (0.75f * sc + 0.5f);
                yield return StartCoroutine(MainShot($"{id++:00}_rider_{kind}", Look(mid, boar.transform.eulerAngles.y + 110f, 2.6f * sc + 1.6f, 0.5f)));
                // Only the heavy harness gets the extra "icon_source" shot, taken from a 55°
                // offset at a closer setting.
                if (kind == TackKind.HeavyWarHarness)
                    yield return StartCoroutine(MainShot("icon_source", Look(mid + Vector3.up * 0.1f, boar.transform.eulerAngles.y + 55f, 2.2f * sc + 1.4f, 0.25f)));
                // The rider leaves the mount before the boar is destroyed, and the short waits let
                // each step finish first.
                player.StopDoodadControl();
                yield return new WaitForSecondsRealtime(0.5f);
                boar.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }

            // Flush runs once, after every group has been shot.
            Flush();
        }
    }
}
