/*
 * Runs a visual self-test of the boar tack inside a running game, along with two multiplayer
 * helpers. LookScene first runs Scene and checks the tack items and the recipe count, then saves
 * item icons and, if the MESH flag is set, dumps mesh and surface diagnostics. It then spawns
 * still, tamed boars with TameBoar, photographs them through MainShot and Look, and checks their
 * eyes, mesh reach (Stretched), LOD membership and riding. Results go into Check and _report, and
 * Flush closes the run. EnterServer joins a dedicated server and waits for the player to spawn;
 * GiveToServer stops nearby ZDOs from being released while _holdOwners is set, then hands one
 * boar's ZDO to the server peer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;
using HarmonyLib;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        /// <summary>
        /// Spawns a boar from the scene's prefab table and makes it a tame test subject that keeps
        /// still; the returned BoarGear is what the checks and shots work on.
        /// </summary>
        private Gameplay.BoarGear TameBoar(Vector3 at, float yaw, bool born = true, int level = 1, int stars = 0,
            Core.Coat coat = Core.Coat.Gold)
        {
            GameObject go = ZNetScene.instance.GetPrefab("Boar");
            // The y of the requested spot is ignored and replaced by the ground height at its x/z
            // plus 0.1 m.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            GameObject boar = UnityEngine.Object.Instantiate(go, at, Quaternion.Euler(0f, yaw, 0f));
            ZDO zdo = boar.GetComponent<ZNetView>().GetZDO();
            // Born is stored as 1 or -1 and the coat as its enum integer, both written to the ZDO
            // before Tame is called.
            zdo.Set(Gameplay.Keys.Born, born ? 1 : -1);
            zdo.Set(Gameplay.Keys.Coat, (int)coat);
            boar.GetComponent<Tameable>().Tame();
            Character ch = boar.GetComponent<Character>();
            // Stars map to character level stars + 1, so stars 2 gives level 3; with stars 0 the
            // prefab's own level is kept.
            if (stars > 0) { ch.SetLevel(stars + 1); }
            // The growth level is not set directly: the ZDO gets the XP that GrowRules.XpFor gives
            // for it.
            zdo.Set(Gameplay.Keys.Xp, Core.GrowRules.XpFor(level));
            // Health is filled after SetLevel, so it matches whatever maximum the new level gives.
            ch.SetHealth(ch.GetMaxHealth());
            MonsterAI ai = boar.GetComponent<MonsterAI>();
            // A huge wander interval, zero wander range and no follow target keep the boar where
            // it was put, so camera angles computed from its pose stay valid.
            ai.m_randomMoveInterval = 9999f;
            ai.m_randomMoveRange = 0f;
            ai.SetFollowTarget(null);
            return boar.GetComponent<Gameplay.BoarGear>();
        }

        /// <summary>Counts the renderers near a boar that reach farther from it than its size allows, and reports each.</summary>
        private int Stretched(Vector3 c, float size, string when)
        {
            int n = 0;
            // One scratch mesh is reused for every skinned bake and destroyed before returning.
            Mesh baked = new Mesh();
            // Allowed reach is 3 m times the size, with size floored at 1: size 0.5 allows 3 m,
            // size 2 allows 6 m.
            float limit = 3f * Mathf.Max(1f, size);
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) { continue; }
                if (r is ParticleSystemRenderer) { continue; }
                // Only renderers whose pivot lies within 2.5 times the size (at least 2.5 m) of c
                // are measured, and their reach is compared with the larger 3 times limit.
                if (Vector3.Distance(r.transform.position, c) > 2.5f * Mathf.Max(1f, size)) { continue; }
                // For non-skinned renderers, reach is estimated from the world bounds as the
                // distance to their centre plus their half-diagonal.
                float far = 0f;
                if (r is SkinnedMeshRenderer skin && skin.sharedMesh != null)
                {
                    // The skinned mesh is baked in its current pose and each vertex is moved to
                    // world space, so the farthest posed vertex sets the reach.
                    skin.BakeMesh(baked, true);
                    foreach (Vector3 v in baked.vertices) { far = Mathf.Max(far, Vector3.Distance(skin.transform.TransformPoint(v), c)); }
                }
                else { far = Vector3.Distance(r.bounds.center, c) + r.bounds.extents.magnitude; }
                if (far <= limit) { continue; }
                n++;
                string path = r.name;
                // Walks up to the root to build a full hierarchy path such as root/child/name for
                // the report line.
                for (Transform t = r.transform.parent; t != null; t = t.parent) { path = t.name + "/" + path; }
                _report.Add($"  stretched ({when}): {r.GetType().Name} {path} reaches {far:0.0} m");
            }
            UnityEngine.Object.Destroy(baked);
            return n;
        }

        /// <summary>
        /// Adds one tack item of the given kind and quality to the player's inventory, variant 0,
        /// with the player's id and name as crafter, and returns the added item for TryEquip.
        /// </summary>
        private ItemDrop.ItemData GiveTack(Player p, Core.TackKind kind, int quality)
        {
            return p.GetInventory().AddItem(Items.PrefabName(kind), 1, quality, 0, p.GetPlayerID(), p.GetPlayerName());
        }

        /// <summary>The middle of a boar's body.</summary>
        private static Vector3 Middle(Gameplay.BoarGear g)
        {
            // The point is 0.55 m above the root, scaled by the x scale: a boar at scale 2 gives
            // 1.1 m.
            return g.transform.position + Vector3.up * 0.55f * g.transform.localScale.x;
        }

        private IEnumerator LookScene()
        {
            Player p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));

            // Each kind must have both its own prefab and an ObjectDB entry under its prefab name.
            Check(Items.Kinds.All(k => Items.Prefab(k) != null && ObjectDB.instance.GetItemPrefab(Items.PrefabName(k)) != null),
                "all six tack items are in ObjectDB");
            // Recipes are counted by name prefix, and exactly 34 must be present.
            int recipes = ObjectDB.instance.m_recipes.Count(r => r != null && r.name.StartsWith("Recipe_PigRiding_"));
            Check(recipes == 34, $"recipes registered (must be 34) = {recipes}");
            foreach (Core.TackKind kind in Items.Kinds)
            {
                // Icons for qualities 1 to 7 are saved as PNG files under _out; qualities with no
                // sprite are skipped.
                for (int q = 1; q <= 7; q++)
                {
                    Sprite s = Items.Icon(kind, q);
                    if (s != null) { SavePng(s.texture, Path.Combine(_out, $"icon_{kind}_{q}.png")); }
                }
            }

            if (Flag("MESH"))
            {
                // Builds a heavy barding item at quality 3 and reports, for each mesh, its
                // material, vertex count, lowest point relative to the item root and longest
                // triangle edge.
                GameObject ware = Visual.TackModel.BuildItem(Core.TackKind.HeavyBarding, 3);
                foreach (MeshFilter mf in ware.GetComponentsInChildren<MeshFilter>(true))
                {
                    Vector3[] v = mf.sharedMesh.vertices;
                    int[] tri = mf.sharedMesh.triangles;
                    float low = float.MaxValue;
                    float longest = 0f;
                    int longestAt = -1;
                    // Triangles are read three indices at a time; edge e joins corner e to corner
                    // (e + 1) % 3, which gives edges 0-1, 1-2 and 2-0.
                    for (int t = 0; t + 2 < tri.Length; t += 3)
                    {
                        for (int e = 0; e < 3; e++)
                        {
                            float len = Vector3.Distance(v[tri[t + e]], v[tri[t + (e + 1) % 3]]);
                            // The stored position is the start vertex of the longest edge, and it
                            // stays -1 for a mesh with no triangles, which prints "-".
                            if (len > longest) { longest = len; longestAt = tri[t + e]; }
                        }
                    }
                    foreach (Vector3 w in v) { low = Mathf.Min(low, mf.transform.TransformPoint(w).y - ware.transform.position.y); }
                    _report.Add($"MESH {mf.name} mat {mf.GetComponent<Renderer>()?.sharedMaterial?.name} verts {v.Length} lowest {low:0.00} " +
                        $"longest edge {longest:0.00} at {(longestAt >= 0 ? v[longestAt].ToString("F2") : "-")}");
                }
                UnityEngine.Object.Destroy(ware);

                Visual.RestBody rest = Visual.TackModel.BoarRest();
                // Surf is a non-public method of TackModel, so it is fetched and invoked by
                // reflection as a static call.
                MethodInfo surf = AccessTools.Method(typeof(Visual.TackModel), "Surf");
                // Samples along from 0.4 down in 0.095 steps while above -0.52, which gives ten
                // values from 0.4 to -0.455, each also tested 0.055 to either side.
                for (float along = 0.4f; along > -0.52f; along -= 0.095f)
                {
                    foreach (float step in new[] {along - 0.055f, along, along + 0.055f})
                    {
                        Vector3 prev = Vector3.zero;
                        // Thirteen angles from -80 to 80 degrees, about 13.3 degrees apart; when
                        // two neighbouring surface points are more than 0.1 apart, a jump is
                        // logged with the top height at that z.
                        for (int i = 0; i < 13; i++)
                        {
                            float angle = Mathf.Lerp(-80f, 80f, i / 12f);
                            Vector3 here = (Vector3)surf.Invoke(null, new object[] {rest, step, angle, Vector3.zero, 0.3f});
                            if (i > 0 && Vector3.Distance(here, prev) > 0.1f)
                            {
                                _report.Add($"SURF jump z {step:0.000} th {angle:0} {prev.ToString("F2")} → {here.ToString("F2")} top {rest.TopAt(step):0.00}");
                            }
                            prev = here;
                        }
                    }
                }
                _report.Add("SURF top samples: " + string.Join(" ", new[] {-0.5f, -0.3f, 0f, 0.3f, 0.45f}.Select(z => z.ToString("0.00") + ":" + rest.TopAt(z).ToString("0.00"))));
            }

            // One boar of each coat, two of them not born.
            List<Gameplay.BoarGear> coats = new List<Gameplay.BoarGear>
            {
                TameBoar(_spot + new Vector3(-6f, 0f, -4f), 0f, born: false, level: 1, stars: 0, coat: Core.Coat.Gold),
                TameBoar(_spot + new Vector3(-3f, 0f, -4f), 0f, born: false, level: 1, stars: 2, coat: Core.Coat.Gold),
                TameBoar(_spot + new Vector3(0f, 0f, -4f), 0f, born: true, level: 1, stars: 0, coat: Core.Coat.Gold),
                TameBoar(_spot + new Vector3(3f, 0f, -4f), 0f, born: true, level: 1, stars: 0, coat: Core.Coat.Ash),
                TameBoar(_spot + new Vector3(6f, 0f, -4f), 0f, born: true, level: 1, stars: 0, coat: Core.Coat.Night),
            };
            // Gives the five coat boars time to settle before they are turned side-on (yaw 90) and
            // one frame is waited.
            yield return new WaitForSecondsRealtime(2.5f);
            foreach (Gameplay.BoarGear g in coats) { g.transform.rotation = Quaternion.Euler(0f, 90f, 0f); }
            yield return null;
            // The player is moved 18 m along x from the middle boar before the group shot.
            Stand(p, _spot + new Vector3(18f, 0f, -4f));
            yield return new WaitForSecondsRealtime(0.3f);
            yield return StartCoroutine(MainShot("l_coats", Look(_spot + new Vector3(0f, 0.6f, -4f), 180f, 9f, 1.2f)));

            // A born boar has eyes of its own.
            foreach (Gameplay.BoarGear g in coats)
            {
                // Only born boars are expected to have their own eyes; unborn ones are skipped.
                if (g.Growth == null || !g.Growth.IsBorn) { continue; }
                GameObject eyes = g.Growth.Eyes;
                // Eye parts are found by name prefix and must sit under this boar, so other boars'
                // eyes are not counted; if there is no Eyes object the list is empty.
                List<MeshRenderer> mine = eyes != null
                    ? FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).Where(m => m.name.StartsWith("PigRiding_Eye") && m.transform.IsChildOf(g.transform)).ToList()
                    : new List<MeshRenderer>();
                LODGroup gr = g.GetComponentInChildren<LODGroup>();
                // With no LODGroup, the LOD count equals the part count, so only the six-part
                // check matters.
                int inGroup = gr == null ? mine.Count : gr.GetLODs().SelectMany(l => l.renderers).Count(x => x != null && x.name.StartsWith("PigRiding_Eye"));
                // Passes only with exactly six enabled eye parts and at least six eye entries
                // summed over all LOD levels.
                Check(mine.Count == 6 && mine.All(m => m.enabled) && inGroup >= 6,
                    $"{g.Growth.Coat} Jofurr has eyes of its own ({mine.Count} parts, {inGroup} in its LOD)");
                Transform head = g.Rig != null ? g.Rig.Bone("Head") : null;
                if (head != null)
                {
                    // The camera aims 0.15 m (scaled) in front of the head bone, turned 70 degrees
                    // from the boar's yaw.
                    Vector3 there = head.position + g.transform.forward * 0.15f * g.transform.localScale.x;
                    yield return StartCoroutine(MainShot($"l_eyes_{g.Growth.Coat}",
                        Look(there, g.transform.eulerAngles.y - 70f, 1.1f * g.transform.localScale.x, 0.1f)));
                }
            }
            // The coat boars are destroyed through their network views before the tack row is
            // spawned.
            foreach (Gameplay.BoarGear g in coats) { g.NView.Destroy(); }

            // One boar for each piece of tack, each at its own quality.
            var row = new List<(Core.TackKind, int)>
            {
                (Core.TackKind.Saddle, 1), (Core.TackKind.LightBarding, 2), (Core.TackKind.HeavyBarding, 3),
                (Core.TackKind.Saddlebags, 4), (Core.TackKind.LightWarHarness, 5), (Core.TackKind.HeavyWarHarness, 7),
            };
            List<Gameplay.BoarGear> boars = new List<Gameplay.BoarGear>();
            for (int i = 0; i < row.Count; i++)
            {
                // Six boars at growth level 4, 5 m apart along x from -12.5 to 12.5, all facing
                // yaw 90.
                boars.Add(TameBoar(_spot + new Vector3(-12.5f, 0f, 2f) + new Vector3(i * 5f, 0f, 0f), 90f, level: 4));
            }
            yield return new WaitForSecondsRealtime(2f);
            for (int i = 0; i < row.Count; i++)
            {
                Gameplay.BoarGear g = boars[i];
                Check(g != null, $"boar {i} has BoarGear");
                if (g == null) { continue; }
                // Each boar receives a freshly added item of its row's kind and quality; the
                // return value of TryEquip is the pass condition.
                bool ok = g.TryEquip(p, GiveTack(p, row[i].Item1, row[i].Item2));
                Check(ok, $"put {row[i].Item1} q{row[i].Item2} on boar {i}");
            }
            yield return new WaitForSecondsRealtime(1.5f);
            for (int i = 0; i < row.Count; i++)
            {
                Gameplay.BoarGear g = boars[i];
                if (g == null) { continue; }
                // After a 1.5 s wait, the stored kind, the quality and the kind actually shown
                // must all match the row entry.
                Check(g.Kind == row[i].Item1 && g.Quality == row[i].Item2 && g.ShownKind == row[i].Item1,
                    $"boar {i} wears {g.Kind} q{g.Quality} (shown {g.ShownKind})");
                float s = g.transform.localScale.x;
                float yaw = g.transform.eulerAngles.y;
                // Look at the middle of the body, not its feet.
                Vector3 mid = Middle(g);
                // Side, front and back shots scale both distance and height with the boar's size,
                // so larger boars are framed the same way.
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_side", Look(mid, yaw - 90f, 2.6f * s, 0.35f * s)));
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_front", Look(mid, yaw + 45f, 2.5f * s, 0.7f * s)));
                yield return StartCoroutine(MainShot($"l{i}_{row[i].Item1}_q{row[i].Item2}_back", Look(mid, yaw + 205f, 2.5f * s, 0.9f * s)));
            }
            yield return StartCoroutine(MainShot("l_row", Look(_spot + new Vector3(0f, 0.8f, 2f), 180f, 16f, 3f)));

            // The sum over all boars must be zero; each renderer that reaches too far also gets
            // its own report line.
            Check(boars.Where(w => w != null).Sum(w => Stretched(w.transform.position, w.transform.localScale.x, "standing")) == 0,
                "no mesh near a standing boar reaches too far");
            // The LODGroup's renderer list must hold every tack renderer, so the tack is culled with the boar.
            foreach (Gameplay.BoarGear w in boars.Where(b => b != null))
            {
                LODGroup group = w.GetComponentInChildren<LODGroup>();
                int tackInGroup = 0;
                int tackTotal = 0;
                if (group != null)
                {
                    foreach (LOD lod in group.GetLODs())
                    {
                        foreach (Renderer r in lod.renderers)
                        {
                            if (r == null) { continue; }
                            // A renderer counts as tack when its own name or its parent's name
                            // starts with PigRiding.
                            if (r.name.StartsWith("PigRiding") || (r.transform.parent != null && r.transform.parent.name.StartsWith("PigRiding")))
                            {
                                tackInGroup++;
                            }
                        }
                    }
                }
                foreach (Renderer r in w.GetComponentsInChildren<Renderer>(true))
                {
                    if (r.name.StartsWith("PigRiding") || (r.transform.parent != null && r.transform.parent.name.StartsWith("PigRiding"))) { tackTotal++; }
                }
                // Passes when there is no LODGroup or when the group holds at least as many tack
                // entries as tack renderers; a renderer listed in several LOD levels counts once
                // per level.
                Check(group == null || tackInGroup >= tackTotal,
                    $"{w.Kind}: the tack is culled with the boar ({tackInGroup} LOD entries for {tackTotal} renderers)");
            }

            // And with a rider on it.
            Gameplay.BoarGear ridden = boars[5];   // the heavy war harness
            // Index 5 of the row is the heavy war harness; riding is tested only if that boar
            // exists and has a Saddle.
            if (ridden != null && ridden.Saddle != null)
            {
                Stand(p, ridden.transform.position + new Vector3(0f, 0f, -2f));
                yield return new WaitForSecondsRealtime(0.5f);
                // After interacting with the saddle, the player's riding state is polled each
                // frame for up to 5 s of real time.
                ridden.Saddle.Interact(p, false, false);
                float until = Time.realtimeSinceStartup + 5f;
                while (!p.IsRiding() && Time.realtimeSinceStartup < until) { yield return null; }
                Check(p.IsRiding(), "player mounted the harness boar");
                yield return new WaitForSecondsRealtime(1.5f);
                Check(Stretched(ridden.transform.position, ridden.transform.localScale.x, "ridden") == 0,
                    "no mesh near the ridden boar reaches too far");
                // The ridden shots aim 1 m (scaled) above the root, higher than Middle, so the
                // rider is framed too.
                Vector3 mid = ridden.transform.position + Vector3.up * 1f * ridden.transform.localScale.x;
                yield return StartCoroutine(MainShot("r_ride_side", Look(mid, 180f + ridden.transform.eulerAngles.y - 90f, 4.4f, 0.3f)));
                yield return StartCoroutine(MainShot("r_ride_front", Look(mid, ridden.transform.eulerAngles.y + 40f, 4.4f, 0.7f)));
                yield return StartCoroutine(MainShot("r_ride_back", Look(mid, ridden.transform.eulerAngles.y + 200f, 4.4f, 1.3f)));
                yield return StartCoroutine(Shot("r_ride_hud"));
                // Releases the boar's controls and detaches the player before the run ends.
                p.StopDoodadControl();
                p.AttachStop();
            }

            Flush();
        }

        /// <summary>Skips the release of nearby ZDOs while owners are held.</summary>
        private static bool HoldOwners() => !_holdOwners;

        /// <summary>Has this game join the server at the given address.</summary>
        private IEnumerator EnterServer(string address)
        {
            FejdStartup fejd = FejdStartup.instance;
            // Without a FejdStartup instance the coroutine logs and stops, because joining goes
            // through it.
            if (fejd == null) { _report.Add("join: no FejdStartup"); yield break; }

            // A dedicated profile is created, named, marked as already spawned and saved before
            // Game.SetProfile selects it.
            PlayerProfile profile = new PlayerProfile("pigridingmp", (FileHelpers.FileSource)2);
            profile.SetName("RiderMP");
            profile.m_firstSpawn = false;
            profile.Save();
            Game.SetProfile("pigridingmp", (FileHelpers.FileSource)2);

            // The server's password comes from the environment.
            string password = Environment.GetEnvironmentVariable("PIGRIDING_SELFTEST_PASSWORD");
            // The password is set only when the environment variable is non-empty; the setter is
            // found by reflection, including non-public ones, and is skipped quietly if the
            // property is absent.
            if (!string.IsNullOrEmpty(password))
            {
                typeof(FejdStartup).GetProperty("ServerPassword")?.GetSetMethod(true)?.Invoke(null, new object[] { password });
            }

            fejd.SetServerToJoin(new ServerJoinData(new ServerJoinDataDedicated(address)));
            fejd.JoinServer();
            _report.Add("join: connecting to " + address);

            // Waits up to 240 s for a local player and a scene to exist and for teleporting to
            // end.
            float timeout = Time.realtimeSinceStartup + 240f;
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting())
                && Time.realtimeSinceStartup < timeout)
            {
                yield return null;
            }
            // If the wait timed out with no player the run stops; otherwise it waits another 8 s
            // before logging position, server role and peer count.
            if (Player.m_localPlayer == null) { _report.Add("join: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(8f);
            _report.Add($"join: spawned at {Player.m_localPlayer.transform.position}, server {ZNet.instance.IsServer()}, peers {ZNet.instance.GetPeers().Count}");
        }

        /// <summary>Hands the boar's ZDO to the server.</summary>
        private IEnumerator GiveToServer(Gameplay.BoarGear g)
        {
            // The Harmony instance is created once, and the prefix is installed only if this id
            // has none on ReleaseNearbyZDOS, so repeated calls do not stack prefixes.
            if (_testHarmony == null) { _testHarmony = new Harmony("zap.pigriding.selftest"); }
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"));
            if (patches == null || !patches.Prefixes.Any(x => x.owner == "zap.pigriding.selftest"))
            {
                _testHarmony.Patch(AccessTools.Method(typeof(ZDOMan), "ReleaseNearbyZDOS"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(HoldOwners)));
            }
            // From here on HoldOwners returns false, and a false Harmony prefix skips
            // ReleaseNearbyZDOS entirely.
            _holdOwners = true;   // hold the hand-out off

            // The server peer's uid, or 0 when no server peer is known, becomes the new owner.
            long server = ZNet.instance.GetServerPeer()?.m_uid ?? 0;
            g.NView.GetZDO().SetOwner(server);
            ZDOMan.instance.ForceSendZDO(g.NView.GetZDO().m_uid);

            float until = Time.realtimeSinceStartup + 10f;
            // Waits up to 10 s for this client to lose ownership, then 3 s more, and reports who
            // owns the ZDO.
            while (g.NView.IsOwner() && Time.realtimeSinceStartup < until) { yield return null; }
            yield return new WaitForSecondsRealtime(3f);
            _report.Add($"owner: {(g.NView.IsOwner() ? "this client" : "another peer")} ({g.NView.GetZDO().GetOwner()}, server peer {server}, me {ZDOMan.GetSessionID()})");
        }
    }
}
