/*
 * Runs an in-game self test of the mod's tack crafting, plus a separate dump of a boar's skinned
 * mesh. CraftScene places one of each crafting station with its extensions and gives the player
 * the mod's recipes and materials. It then opens each station through UseStation, which snapshots
 * the craft and upgrade tabs into InventoryGui's recipe list so that Available() can query both.
 * DoCraft crafts or upgrades through InventoryGui directly. Findings are added to _report and
 * written by Flush. BodyResearch spawns a tame boar through SpawnTame and writes, per skinned
 * renderer, a rest-pose OBJ and a list of each vertex's dominant bone into _out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PigRiding.Core;
using UnityEngine;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // -- crafting scene ---------------------------------------

        private IEnumerator CraftScene()
        {
            // The scene is awaited first, then god mode is switched off and the inventory emptied,
            // so every material count checked below starts from nothing.
            Player p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            p.SetGodMode(false);
            Inventory inv = p.GetInventory();
            inv.RemoveAll();

            // one station of every kind, each with its extensions, a
            // few metres apart so the one under the player is the only
            // one in their area
            var stations = new Dictionary<string, CraftingStation>();
            // The stations land at x = -9, -3, 3 and 9 from _spot and 6 m forward, so each one
            // sits in its own area.
            float x = -9f;
            // Each pair is a station prefab and how many matching extension prefabs PlaceStation
            // should put around it; the artisan station gets none.
            foreach ((string prefab, int extensions) in new[] {
                ("piece_workbench", 1), ("forge", 2), ("piece_artisanstation", 0), ("blackforge", 2)
            })
            {
                stations[prefab] = PlaceStation(prefab, _spot + new Vector3(x, 0, 6f), extensions);
                x += 6f;
            }
            // The wait uses real time, so it is not affected by time scale, and gives the new
            // stations and extensions a moment before their levels are reported.
            yield return new WaitForSecondsRealtime(3f);

            foreach (KeyValuePair<string, CraftingStation> s in stations)
            {
                // If the station prefab has no CraftingStation, s.Value is null and the level
                // prints empty rather than throwing.
                _report.Add($"station {s.Key}: level {s.Value?.GetLevel(true)}");
            }

            // give every recipe, fresh and proper materials for the
            // boar saddle
            foreach (TackKind k in Items.Kinds)
            {
                p.AddKnownItem(ObjectDB.instance.GetItemPrefab(Items.PrefabName(k))
                                   .GetComponent<ItemDrop>().m_itemData);
            }
            // Only recipes whose names start with the mod's prefix are learnt.
            foreach (Recipe r in ObjectDB.instance.m_recipes.Where(
                r => r != null && r.name.StartsWith("Recipe_PigRiding_")))
            {
                p.AddKnownRecipe(r);
            }
            // The recipe list for a kind is indexed by quality minus one, so index 0 is the
            // quality 1 recipe text, which GiveMats turns into items.
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][0].Value);

            // -- first creation on the Workbench -------------------
            yield return StartCoroutine(UseStation(p, stations["piece_workbench"]));
            // A fresh craft is told apart from an upgrade entry by ItemData being null; upgrade
            // entries carry the item they would raise.
            Recipe q1 = Available().FirstOrDefault(x2 =>
                x2.Recipe.name == "Recipe_PigRiding_Saddle_Q1" && x2.ItemData == null).Recipe;
            Check(q1 != null, "the workbench offers the boar saddle");
            // Nothing later can run without this recipe, so the report is flushed and the
            // coroutine ends early.
            if (q1 == null) { Flush(); yield break; }
            // The arguments ask for quality level 1 and an amount of 1.
            Check(p.HaveRequirements(q1, false, 1, 1),
                  "with deer hide, leather scraps, wood and resin it can be crafted");
            DoCraft(q1, null);
            ItemDrop.ItemData saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 1, "crafted a quality 1 saddle");
            Check(inv.CountItems("$item_deerhide") == 0 && inv.CountItems("$item_resin") == 0,
                  "the workbench took the materials");

            // the workbench offers no upgrade for it
            yield return StartCoroutine(UseStation(p, stations["piece_workbench"]));
            // The comparison is by reference, against the exact saddle just crafted.
            Check(!Available().Any(x2 => x2.ItemData == saddle), "the workbench does not offer the ★2 upgrade");

            // -- the forge raises it to quality 2 ------------------
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][1].Value);
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            List<InventoryGui.RecipeDataPair> q2s = Available().Where(x2 => x2.ItemData == saddle).ToList();
            Check(q2s.Count == 1 && q2s[0].Recipe.name == "Recipe_PigRiding_Saddle_Q2",
                  "the forge offers exactly the ★2 upgrade (" +
                  string.Join(",", q2s.Select(u => u.Recipe.name)) + ")");
            if (q2s.Count > 0)
            {
                // Requirements are checked for quality level 2, the level the upgrade produces.
                Check(p.HaveRequirements(q2s[0].Recipe, false, 2, 1),
                      "the ★2 upgrade is affordable with troll hide and bronze");
                DoCraft(q2s[0].Recipe, saddle);
            }
            // The saddle is looked up again by kind, so the quality check reads whatever the
            // inventory holds after the upgrade.
            saddle = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.Saddle);
            Check(saddle != null && saddle.m_quality == 2, $"the saddle is now quality {saddle?.m_quality}");
            // Troll hide comes only from the quality 2 list given just before, so none left means
            // that list was charged exactly once.
            Check(inv.CountItems("$item_trollhide") == 0, "the upgrade took exactly its own list");

            // -- and is offered only the next step -----------------
            GiveMats(inv, Cfg.Recipes[TackKind.Saddle][1].Value);
            yield return StartCoroutine(UseStation(p, stations["forge"]));
            List<string> again = Available().Where(x2 => x2.ItemData == saddle)
                                            .Select(x2 => x2.Recipe.name).ToList();
            Check(again.SequenceEqual(new[] { "Recipe_PigRiding_Saddle_Q3" }),
                  "a ★2 saddle is offered only the ★3 upgrade (" + string.Join(",", again) + ")");

            // -- the harness from the Artisan Table ----------------
            inv.RemoveAll();
            // The parts are given at mixed qualities: saddles ★6 and ★5, light barding ★6 and ★3,
            // and saddlebags ★4.
            GiveTack(p, TackKind.Saddle, 6);
            GiveTack(p, TackKind.Saddle, 5);
            GiveTack(p, TackKind.LightBarding, 6);
            GiveTack(p, TackKind.LightBarding, 3);
            GiveTack(p, TackKind.Saddlebags, 4);
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][4].Value);
            yield return StartCoroutine(UseStation(p, stations["piece_artisanstation"]));
            // The ★5 harness recipe is taken straight from ObjectDB, so the requirement checks do
            // not depend on the station listing it.
            Recipe binding = ObjectDB.instance.m_recipes.FirstOrDefault(r =>
                r != null && r.name == "Recipe_PigRiding_LightWarHarness_Q5");
            Check(binding != null && !p.HaveRequirements(binding, false, 1, 1),
                  "bags of quality 4 cannot be bound into a harness");
            GiveTack(p, TackKind.Saddlebags, 5);
            Check(binding != null && p.HaveRequirements(binding, false, 1, 1),
                  "with ★5 bags the harness can be bound");

            // multi-crafting binds one, not as many as could be bound
            InventoryGui.instance.m_multiCrafting = true;
            InventoryGui.instance.m_multiCraftAmount = 5;
            if (binding != null) DoCraft(binding, null);
            InventoryGui.instance.m_multiCrafting = false;
            Check(inv.GetAllItems().Count(i => Items.KindOf(i) == TackKind.LightWarHarness) == 1,
                  "multi-crafting binds one harness only");
            ItemDrop.ItemData harness = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.LightWarHarness);
            // the harness takes the quality all its parts reach
            Check(harness != null && harness.m_quality == 5,
                  $"the harness takes the quality all three reach (must be 5) = {harness?.m_quality}");

            // cheapest first: the parts that just reach ★5 are used,
            // the rest is kept
            List<string> left = inv.GetAllItems()
                .Where(i => Items.KindOf(i) != TackKind.None && Items.KindOf(i) != TackKind.LightWarHarness)
                .Select(i => Items.KindOf(i) + "q" + i.m_quality).OrderBy(s => s).ToList();
            _report.Add("left after binding: " + string.Join(" ", left));
            // Worked case: saddles ★6 and ★5 give up the ★5, barding ★6 and ★3 can only give the
            // ★6, and bags ★4 and ★5 give up the ★5, which leaves barding ★3, bags ★4 and the ★6
            // saddle.
            Check(left.SequenceEqual(new[] { "LightBardingq3", "Saddlebagsq4", "Saddleq6" }),
                  "the cheapest parts that reach ★5 were used, the ★6 saddle is kept");

            // -- the black forge raises the harness to ★6 ----------
            GiveMats(inv, Cfg.Recipes[TackKind.LightWarHarness][5].Value);
            yield return StartCoroutine(UseStation(p, stations["blackforge"]));
            List<InventoryGui.RecipeDataPair> up = Available().Where(x2 => x2.ItemData == harness).ToList();
            Check(up.Count == 1 && up[0].Recipe.name == "Recipe_PigRiding_LightWarHarness_Q6",
                  "the black forge offers the ★6 harness upgrade");
            if (up.Count > 0)
            {
                // The upgrade runs only if it is affordable at level 6; if it is not, the failure
                // shows up in the quality check that follows.
                if (p.HaveRequirements(up[0].Recipe, false, 6, 1))
                    DoCraft(up[0].Recipe, harness);
            }
            harness = inv.GetAllItems().FirstOrDefault(i => Items.KindOf(i) == TackKind.LightWarHarness);
            Check(harness != null && harness.m_quality == 6, $"the harness is now quality {harness?.m_quality}");

            // close the station window
            InventoryGui.instance.Hide();
            Flush();
        }

        /// <summary>
        /// Returns InventoryGui's live list, which UseStation last refilled with both crafts and
        /// upgrades.
        /// </summary>
        private static List<InventoryGui.RecipeDataPair> Available() => InventoryGui.instance.m_availableRecipes;

        /// <summary>
        /// Adds the amount of each material parsed from recipe text; a name that does not resolve
        /// to an item prefab is skipped without notice.
        /// </summary>
        private static void GiveMats(Inventory inv, string recipe)
        {
            foreach (KeyValuePair<string, int> m in RecipeText.Parse(recipe, null))
            {
                GameObject o = ObjectDB.instance.GetItemPrefab(m.Key);
                if (o != null) inv.AddItem(o, m.Value);
            }
        }

        /// <summary>
        /// Puts a station down with its extensions around it, needing
        /// neither roof nor fire.
        /// </summary>
        private CraftingStation PlaceStation(string prefab, Vector3 at, int extensions)
        {
            // The station is snapped to ground height at its x and z.
            at.y = ZoneSystem.instance.GetGroundHeight(at);
            GameObject made = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            CraftingStation st = made.GetComponent<CraftingStation>();
            st.m_craftRequireRoof = false;
            st.m_craftRequireFire = false;
            // Takes the first prefabs in ZNetScene whose StationExtension names this station
            // prefab, at most the requested count; fewer are placed if fewer exist, and the report
            // records how many.
            List<GameObject> ext = ZNetScene.instance.m_prefabs
                .Where(pf => pf != null && pf.GetComponent<StationExtension>() != null &&
                             pf.GetComponent<StationExtension>().m_craftingStation != null &&
                             pf.GetComponent<StationExtension>().m_craftingStation.name == prefab)
                .Take(extensions).ToList();
            // Extensions go on a 1.6 m circle, stepping 1.2 radians, so two of them sit at angles
            // 0 and 1.2.
            float a = 0f;
            foreach (GameObject e in ext)
            {
                Vector3 p = at + new Vector3(Mathf.Cos(a) * 1.6f, 0, Mathf.Sin(a) * 1.6f);
                p.y = ZoneSystem.instance.GetGroundHeight(p);
                UnityEngine.Object.Instantiate(e, p, Quaternion.identity);
                a += 1.2f;
            }
            _report.Add($"placed {prefab} with {ext.Count} extensions: {string.Join(",", ext.Select(e => e.name))}");
            return st;
        }

        /// <summary>Stands at a station, opens it and gathers both its tabs.</summary>
        private IEnumerator UseStation(Player p, CraftingStation st)
        {
            // Closing any open window first lets the visibility wait below detect this station's
            // window opening.
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(0.3f);
            // The player is moved 1.5 m from the station along -z before interacting.
            Stand(p, st.transform.position + new Vector3(0, 0, -1.5f));
            yield return new WaitForSecondsRealtime(0.3f);
            // Waits up to 3 real seconds for the window; if it never opens the coroutine still
            // continues, and the report logs the window state.
            st.Interact(p, false, false);
            float until = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
            yield return null;
            // The upgrade tab is pressed, then the craft tab, each followed by a frame before the
            // list is read; ToList copies are taken because the same list is refilled on each tab
            // switch.
            InventoryGui.instance.OnTabUpgradePressed();
            yield return null;
            List<InventoryGui.RecipeDataPair> upgrades = InventoryGui.instance.m_availableRecipes.ToList();
            InventoryGui.instance.OnTabCraftPressed();
            yield return null;
            List<InventoryGui.RecipeDataPair> crafts = InventoryGui.instance.m_availableRecipes.ToList();
            _report.Add($"  at {st.name} (level {st.GetLevel(true)}): window {InventoryGui.IsVisible()}, " +
                        "crafts [" + string.Join(",", crafts.Where(c => c.Recipe.name.StartsWith("Recipe_PigRiding")).Select(c => c.Recipe.name)) +
                        "] upgrades [" + string.Join(",", upgrades.Where(c => c.Recipe.name.StartsWith("Recipe_PigRiding")).Select(c => c.Recipe.name + "/q" + c.ItemData?.m_quality)) + "]");
            // The list is overwritten with crafts followed by upgrades, so Available can find both
            // kinds of entry.
            InventoryGui.instance.m_availableRecipes.Clear();
            InventoryGui.instance.m_availableRecipes.AddRange(crafts.Concat(upgrades));
        }

        /// <summary>
        /// Sets the recipe, the item to upgrade (null for a new item) and variant 0 on
        /// InventoryGui, crafts for the local player, then clears recipe and upgrade item so they
        /// do not linger.
        /// </summary>
        private static void DoCraft(Recipe recipe, ItemDrop.ItemData upgrade)
        {
            InventoryGui g = InventoryGui.instance;
            g.m_craftRecipe = recipe;
            g.m_craftUpgradeItem = upgrade;
            g.m_craftVariant = 0;
            g.DoCrafting(Player.m_localPlayer);
            g.m_craftRecipe = null;
            g.m_craftUpgradeItem = null;
        }

        private IEnumerator BodyResearch()
        {
            Player me = Player.m_localPlayer;
            me.SetGodMode(true);
            // The boar is spawned 8 m along x from the player, who is put in god mode.
            Vector3 at = me.transform.position + new Vector3(8, 0, 0);
            Character boar = SpawnTame("Boar", at);
            yield return new WaitForSecondsRealtime(2f);
            Transform root = boar.transform;
            foreach (SkinnedMeshRenderer r in boar.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = r.sharedMesh;
                _report.Add($"SMR {r.name} mesh {mesh?.name} readable {mesh?.isReadable} verts {mesh?.vertexCount} " +
                            $"bones {r.bones.Length} root {r.rootBone?.name} " +
                            $"rendererLocal pos {r.transform.localPosition} rot {r.transform.localEulerAngles} scale {r.transform.lossyScale} " +
                            $"mats {string.Join(",", r.sharedMaterials.Select(x => x?.name + "[" + x?.shader.name + "]"))}");
                if (mesh == null) continue;
                // the live pose, vertex to root
                Matrix4x4 meshToRoot = root.worldToLocalMatrix * r.transform.localToWorldMatrix;
                // where the model started, each bone's rest position
                // from the bind poses, bone to root
                Matrix4x4[] binds = mesh.bindposes;
                for (int i = 0; i < r.bones.Length && i < binds.Length; i++)
                {
                    // A bind pose maps mesh space into a bone's space at bind time, so its inverse
                    // carries the bone's origin back to mesh space and then on to root space,
                    // giving the rest position.
                    Matrix4x4 boneToRoot = meshToRoot * binds[i].inverse;
                    Vector3 rest = boneToRoot.MultiplyPoint3x4(Vector3.zero);
                    _report.Add($"BIND {i} {r.bones[i].name} pos {rest.ToString("F3")} parent {r.bones[i].parent?.name}");
                }
                // Vertices and weights cannot be read from a mesh that is not CPU-readable, so
                // only the bone lines are reported for it.
                if (!mesh.isReadable) continue;
                // These are the stored mesh vertices, not the animated ones, moved into root
                // space.
                Vector3[] verts = mesh.vertices.Select(v => meshToRoot.MultiplyPoint3x4(v)).ToArray();
                StringBuilder obj = new StringBuilder();
                // Invariant formatting keeps the decimal point a dot, as OBJ files expect.
                foreach (Vector3 p in verts) obj.Append(FormattableString.Invariant($"v {p.x:F5} {p.y:F5} {p.z:F5}\n"));
                int[] tri = mesh.triangles;
                // OBJ face indices start at 1, hence the +1; a trailing partial triangle is
                // ignored by the t + 2 bound.
                for (int t = 0; t + 2 < tri.Length; t += 3)
                    obj.Append($"f {tri[t] + 1} {tri[t + 1] + 1} {tri[t + 2] + 1}\n");
                File.WriteAllText(Path.Combine(_out, r.name + "_rest.obj"), obj.ToString());
                // which bone each vertex leans hardest on
                BoneWeight[] sk = mesh.boneWeights;
                StringBuilder w = new StringBuilder();
                for (int i = 0; i < sk.Length; i++)
                {
                    BoneWeight b = sk[i];
                    int best = b.boneIndex0; float bw = b.weight0;
                    if (b.weight1 > bw) { best = b.boneIndex1; bw = b.weight1; }
                    if (b.weight2 > bw) { best = b.boneIndex2; bw = b.weight2; }
                    if (b.weight3 > bw) { best = b.boneIndex3; }
                    w.Append(r.bones[best].name).Append('\n');
                }
                File.WriteAllText(Path.Combine(_out, r.name + "_bones.txt"), w.ToString());
                // Logs the root-space bounding box of the vertices to two decimals.
                _report.Add($"ENVELOPE {r.name} n {verts.Length} x {verts.Min(p => p.x):F2}..{verts.Max(p => p.x):F2} " +
                            $"y {verts.Min(p => p.y):F2}..{verts.Max(p => p.y):F2} z {verts.Min(p => p.z):F2}..{verts.Max(p => p.z):F2}");
            }
            Flush();
        }

        /// <summary>A character of the given prefab, tamed and kept in place.</summary>
        private Character SpawnTame(string prefab, Vector3 at)
        {
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            // A missing prefab is reported and yields null.
            if (go == null) { _report.Add("spawn: no " + prefab); return null; }
            // The character is placed 0.2 m above ground height.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.2f;
            GameObject made = UnityEngine.Object.Instantiate(go, at, Quaternion.Euler(0, 0, 0));
            Character c = made.GetComponent<Character>();
            Tameable t = made.GetComponent<Tameable>();
            if (t != null) t.Tame();
            MonsterAI ai = made.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // A random-move interval of 9999 s and a range of 0 keep it from wandering, and
                // clearing the follow target stops it trailing the player.
                ai.m_randomMoveInterval = 9999f;
                ai.m_randomMoveRange = 0f;
                ai.SetFollowTarget(null);
            }
            return c;
        }
    }
}
