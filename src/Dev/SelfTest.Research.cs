/*
 * A research coroutine that fixes the scene (god mode, debug time 0.4, "Clear" environment), then
 * appends text lines about creatures, items, crafting stations, material-like item names and
 * animator parameters to _report. It then spawns three tamed creatures next to the player and logs
 * their bounds, level, animator parameters and renderer materials. Next it sweeps the plain boar
 * through four scales, attaching the player with two attach names at each scale and calling
 * MainShot each time. Flush is reached only after every wait and shot has finished.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator Research()
        {
            Player player = Player.m_localPlayer;
            player.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.4f;
            EnvMan.instance.m_debugEnv = "Clear";

            foreach (var creature in new[] { "Boar", "Boar_piggy", "Wolf", "Lox", "Asksvin" })
            {
                DumpCreature(creature);
            }
            foreach (var item in new[] { "SaddleLox", "SaddleAsksvin", "TrophyBoar",
                "ArmorLeatherChest", "ArmorTrollLeatherChest", "ArmorBronzeChest", "ArmorIronChest",
                "ArmorRootChest", "ArmorWolfChest", "ArmorPaddedCuirass", "ArmorCarapaceChest", "ArmorFlametalChest" })
            {
                DumpItem(item);
            }
            foreach (var station in new[] { "piece_workbench", "forge", "piece_artisanstation", "blackforge", "piece_magetable", "piece_stonecutter", "piece_cauldron" })
            {
                var go = ZNetScene.instance.GetPrefab(station);
                var cs = go != null ? go.GetComponent<CraftingStation>() : null;
                // A missing prefab and a prefab without a CraftingStation component both log as
                // "missing".
                _report.Add("STATION " + station + ": " + (cs == null ? "missing" : cs.m_name + " range " + cs.m_rangeBuild));
            }

            // Null entries are skipped and names are sorted, so the ITEMS line is alphabetical.
            var items = ObjectDB.instance.m_items.Where(i => i != null).Select(i => i.name).OrderBy(n => n).ToList();
            var mats = new[] { "hide", "pelt", "leather", "metal", "iron", "silver", "flametal", "sinew", "scale",
                "carapace", "linen", "thread", "eitr", "bone", "chitin", "gland", "fang", "boar", "jute", "bronze",
                "copper", "tin", "resin", "root", "guck", "ooze", "flint", "tusk", "bristle", "troll", "mandible", "charred" };
            // Matching is a case-insensitive substring test, so "TrophyBoar" matches "boar" and
            // "ArmorIronChest" matches "iron".
            _report.Add("ITEMS(mat) " + string.Join(" ", items.Where(n => mats.Any(m => n.IndexOf(m, System.StringComparison.OrdinalIgnoreCase) >= 0))));

            var anim = player.GetComponentInChildren<Animator>();
            if (anim != null)
            {
                // The filter runs on the formatted "name:type" string, but the name comes first,
                // so it still keeps only parameters whose names start with "attach".
                _report.Add("PLAYER anim params: " + string.Join(" ", anim.parameters.Select(x => x.name + ":" + x.type).Where(x => x.StartsWith("attach"))));
            }

            Vector3 basePoint = FlatSpot(player.transform.position);
            ClearArea(basePoint, 40f);
            // The player stands 6 units along negative x from the spawn point, clear of the
            // creatures.
            Stand(player, basePoint + new Vector3(-6f, 0f, 0f));
            // Realtime waits count real seconds, so they do not depend on Time.timeScale.
            yield return new WaitForSecondsRealtime(2f);

            Character boar = SpawnTame("Boar", basePoint);
            Character starBoar = SpawnTame("Boar", basePoint + new Vector3(0f, 0f, 6f));
            Character wolf = SpawnTame("Wolf", basePoint + new Vector3(0f, 0f, -6f));
            // SpawnTame can return null, so the level is set only when the second boar exists,
            // giving a level-3 boar to compare with the plain one.
            if (starBoar != null)
            {
                starBoar.SetLevel(3);
            }
            yield return new WaitForSecondsRealtime(3f);
            foreach (var creature in new[] { boar, starBoar, wolf })
            {
                // A failed spawn is skipped here and in later steps.
                if (creature == null) continue;
                var bounds = RendererBounds(creature.gameObject);
                var creatureAnim = creature.GetComponentInChildren<Animator>();
                var levelFx = creature.GetComponentInChildren<LevelEffects>();
                // Bounds min and max are logged relative to the creature's position, so they read
                // as offsets from its origin.
                _report.Add(string.Format(
                    "LIVE {0} pos {1} bounds size {2} min {3} max {4} scale {5:0.00} level {6} tamed {7} levelfx on {8}",
                    creature.name, creature.transform.position, bounds.size, bounds.min - creature.transform.position,
                    bounds.max - creature.transform.position, creature.transform.localScale.x, creature.GetLevel(), creature.IsTamed(),
                    levelFx == null ? "-" : BonePath(levelFx.transform, creature.transform) + " scale " + levelFx.transform.localScale.x));
                if (creatureAnim != null)
                {
                    _report.Add("LIVE " + creature.name + " anim params: " + string.Join(" ", creatureAnim.parameters.Select(x => x.name + ":" + x.type)));
                }
                foreach (var r in creature.GetComponentsInChildren<Renderer>(true))
                {
                    _report.Add("LIVE " + creature.name + " renderer " + BonePath(r.transform, creature.transform) + " (" + r.GetType().Name + ") mats " +
                        string.Join(", ", r.sharedMaterials.Where(m => m != null).Select(m => m.name + " [" + m.shader.name + "]" +
                            (m.HasProperty("_Hue") ? string.Format(" hsv {0:0.00}/{1:0.00}/{2:0.00}", m.GetFloat("_Hue"), m.GetFloat("_Saturation"), m.GetFloat("_Value")) : ""))));
                }
                if (creature == boar)
                {
                    // Bones are dumped only for the unscaled plain boar.
                    DumpBones(creature.transform, creature.name);
                }
            }
            if (boar != null)
            {
                // The anchor is not parented to the boar, so it keeps its rotation and its
                // position until this code sets them again.
                var anchor = new GameObject("research_seat").transform;
                anchor.rotation = boar.transform.rotation;
                yield return StartCoroutine(MainShot("r00_boar_player_side",
                    Look(boar.transform.position + Vector3.up * 0.6f, -90f + boar.transform.eulerAngles.y, 5.0f, 0.4f)));

                // scale sweep with the player attached on the withers
                foreach (float scale in new[] { 1f, 1.3f, 1.6f, 2f })
                {
                    boar.transform.localScale = Vector3.one * scale;
                    yield return new WaitForSecondsRealtime(0.4f);
                    var b = RendererBounds(boar.gameObject);
                    _report.Add(string.Format("SCALE {0:0.0} bounds size {1} top {2:F2}",
                        scale, b.size.ToString("F2"), b.max.y - boar.transform.position.y));
                    // The seat sits 0.08×scale below the bounds top and 0.1×scale behind the
                    // boar's centre; at scale 2 that is 0.16 down and 0.2 back.
                    anchor.position = new Vector3(boar.transform.position.x, b.max.y - 0.08f * scale, boar.transform.position.z) - boar.transform.forward * 0.1f * scale;
                    foreach (var attachName in new[] { "attach_asksvin", "attach_lox" })
                    {
                        // Four scales times two attach names give eight attach-and-shot cycles,
                        // each with a 0.5 up offset.
                        player.AttachStart(anchor, boar.gameObject, false, false, false, attachName, new Vector3(0f, 0.5f, 0f), null);
                        yield return new WaitForSecondsRealtime(1.2f);
                        // The third Look argument grows with scale: 5.0 at scale 1 and 6.5 at
                        // scale 2. The 90° angle is the opposite of the first shot's -90°.
                        yield return StartCoroutine(MainShot(string.Format("r01_s{0:0.0}_{1}_side", scale, attachName),
                            Look(boar.transform.position + Vector3.up * 0.8f * scale, 90f + boar.transform.eulerAngles.y, 3.5f + 1.5f * scale, 0.6f)));
                        // Detaching before the next cycle means each attach name starts from a
                        // fresh AttachStart.
                        player.AttachStop();
                        yield return new WaitForSecondsRealtime(0.4f);
                    }
                }
                // The boar's scale is reset to 1 and the anchor is destroyed after the sweep.
                boar.transform.localScale = Vector3.one;
                UnityEngine.Object.Destroy(anchor.gameObject);
            }
            Flush();
        }
    }
}
