using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PigRiding.Core;
using PigRiding.Gameplay;
using PigRiding.Visual;
using Jotunn.Managers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PigRiding.Dev
{
    /// <summary>In-game self test: spawns creatures near the player, runs the kit over them, and writes a pass/fail report plus screenshots.</summary>
    public partial class SelfTest : MonoBehaviour
    {
        private readonly List<string> _report = new List<string>();
        private float _footJolt = 3f;

        /// <summary>The mesh parts of a character: its height and its length, matrix-true, skinned and static both.</summary>
        private static Vector2 Baked(Character c)
        {
            var any = false;
            var box = new Bounds();
            var mesh = new Mesh();
            var verts = new List<Vector3>();
            var sk = RestBody.BodyRenderer(c.transform);
            if (sk != null)
            {
                sk.BakeMesh(mesh);
                mesh.GetVertices(verts);
                // Unit scale only: BakeMesh already bakes the renderer's scale into the vertices,
                // so applying it again would grow the box twice.
                var m = Matrix4x4.TRS(sk.transform.position, sk.transform.rotation, Vector3.one);
                foreach (var v in verts)
                {
                    var p = m.MultiplyPoint3x4(v);
                    // The first vertex seeds the box. A default Bounds holds the origin, which
                    // would stretch the box to it.
                    if (any) box.Encapsulate(p);
                    else
                    {
                        box = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                }
            }

            // The scratch mesh is made on every call, so it is destroyed here.
            UnityEngine.Object.Destroy(mesh);
            // Length is the longer horizontal side, so the result does not depend on which way the
            // creature faces. Without a skinned body it is zero.
            return any ? new Vector2(box.size.y, Mathf.Max(box.size.x, box.size.z)) : Vector2.zero;
        }

        /// <summary>The root spine's own size -- what Star Growth grows.</summary>
        private static float SpineScale(BoarGear g)
        {
            var spine = g.Rig != null ? g.Rig.Bone("Spine1") : null;
            // Falls back to the root scale. The magnitude of a uniform scale s is about 1.732 s,
            // so compare only against values measured the same way.
            return spine != null ? spine.lossyScale.magnitude : g.transform.lossyScale.magnitude;
        }

        /// <summary>The breeding plugin's Star Growth entry -- read live so the check follows the pack's balance.</summary>
        private static ConfigEntry<float> StarGrowthEntry()
        {
            // Null when the plugin or the entry is absent, so callers must handle null.
            if (!Chainloader.PluginInfos.TryGetValue(PigRidingPlugin.StarbornGuid, out var info)) return null;
            var cfg = info.Instance != null ? info.Instance.Config : null;
            return cfg != null && cfg.TryGetEntry<float>("3 - Size", "StarGrowth", out var entry) ? entry : null;
        }

        /// <summary>THE shrink check: Lox's baked height and length against a boar's, with pictures.</summary>
        private IEnumerator LoxScene()
        {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));

            var made = new List<Character>();
            foreach (var (prefab, off) in new (string, Vector3)[] { ("Lox", new Vector3(-6, 0, 0)), ("Boar", new Vector3(4, 0, 0)) })
            {
                var p = _spot + off;
                // Spawned 0.2 m above the ground so they do not start inside it.
                p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.2f;
                var go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), p, Quaternion.Euler(0f, 90f, 0f));
                go.GetComponent<ZNetView>().GetZDO().Set(Keys.Born, -1);
                go.GetComponent<Tameable>()?.Tame();
                made.Add(go.GetComponent<Character>());
            }

            // Gives the spawned creatures time to land and settle before measuring.
            yield return new WaitForSecondsRealtime(2f);
            var sums = new Vector2[made.Count];
            // Eight bakes 0.5 s apart are averaged, so one animation pose does not set the size.
            for (var k = 0; k < 8; k++)
            {
                for (var i = 0; i < made.Count; i++) sums[i] += Baked(made[i]);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            for (var i = 0; i < made.Count; i++)
            {
                // The divisor must match the eight samples taken above.
                var b = sums[i] / 8f;
                var cap = made[i].GetComponent<CapsuleCollider>();
                _report.Add($"LOX {made[i].name}: baked height {b.x:0.000} length {b.y:0.000}, capsule h {cap?.height:0.00} r {cap?.radius:0.00}, root {made[i].transform.localScale.x:0.00}");
            }
            // measured against the boar, so a lox one the game eases to fit cannot hide
            var lox = sums[0] / 8f;
            // Index 0 is the lox and index 1 the boar, following the spawn array order.
            var boar = sums[1] / 8f;
            _report.Add($"LOX ratio lox/boar: height {lox.x / boar.x:0.000}, length {lox.y / boar.y:0.000}");
            yield return StartCoroutine(MainShot("x_lox_boar", Look(_spot + new Vector3(-1f, 1.5f, 0f), 180f, 14f, 1.5f)));
            foreach (var c in made) c.m_nview.Destroy();
            Flush();
        }

        /// <summary>The motion facts: what the body is doing and the collider it stands on -- how the mount stops being allowed to move.</summary>
        private static string Motion(BoarGear g)
        {
            var c = g.Character;
            var cap = c.GetComponent<CapsuleCollider>();
            return $"canMove {c.CanMove()} liquid {c.InLiquidDepth():0.00} ground {c.IsOnGround()} " +
                   $"groundCol {(c.m_lastGroundCollider != null ? c.m_lastGroundCollider.name : "-")} " +
                   $"groundBody {(c.m_lastGroundBody != null ? c.m_lastGroundBody.name : "-")} normal {c.m_lastGroundNormal.ToString("F2")} " +
                   $"curVel {c.m_currentVel.ToString("F1")} bodyVel {c.m_body.linearVelocity.ToString("F1")} kinematic {c.m_body.isKinematic} mass {c.m_body.mass:0} " +
                   $"constraints {c.m_body.constraints} cap r {cap?.radius:0.00} h {cap?.height:0.00} lossy {c.transform.lossyScale.x:0.00} slide {c.m_slippage} interpolation {c.m_body.interpolation} tiltNormal {c.m_groundTiltNormal.magnitude:0.00}";
        }

        /// <summary>A patch of bare brow with headroom, where the ground actually climbs: a spin around the riding itself found only a small step at the boar's own feet.</summary>
        private static Vector3 Uphill(Vector3 c, out Vector3 dir, out float slopeDeg)
        {
            var w = WorldGenerator.instance;
            Vector3 best = c;
            dir = Vector3.forward;
            slopeDeg = 0f;
            // Rings every 6 m out to 60 m, 16 bearings and 8 climb directions make 1408 probes.
            for (var d = 0f; d <= 60f; d += 6f)
            {
                for (var a = 0; a < 16; a++)
                {
                    var p = c + Quaternion.Euler(0f, a * 22.5f, 0f) * Vector3.forward * d;
                    for (var s = 0; s < 8; s++)
                    {
                        var dd = Quaternion.Euler(0f, s * 45f, 0f) * Vector3.forward;
                        var h0 = w.GetHeight(p.x, p.z);
                        var h1 = w.GetHeight(p.x + dd.x * 15f, p.z + dd.z * 15f);
                        // The midpoint at 7.5 m must lie within 0.6 m of the straight line between
                        // the ends, so bumps and dips are rejected. The start must be at least 1 m
                        // above water.
                        if (Mathf.Abs(w.GetHeight(p.x + dd.x * 7.5f, p.z + dd.z * 7.5f) - (h0 + h1) * 0.5f) > 0.6f || h0 < ZoneSystem.instance.m_waterLevel + 1f) continue;
                        // Rise over a 15 m run. A 5 m rise gives about 18.4°.
                        var slope = Mathf.Atan2(h1 - h0, 15f) * Mathf.Rad2Deg;
                        // This keeps the steepest slope under 26°. If nothing qualifies, the
                        // centre, forward and 0 come back.
                        if (slope > slopeDeg && slope < 26f)
                        {
                            slopeDeg = slope;
                            best = p;
                            dir = dd;
                        }
                    }
                }
            }

            return best;
        }

        /// <summary>The riding, frame by frame: the player and the camera together, read on the real frames.</summary>
        private IEnumerator RecordRide(List<RideFrame> frames, BoarGear g, float seconds, Vector3 move, bool run)
        {
            var p = Player.m_localPlayer;
            var cam = Utils.GetMainCamera();
            var look = g.transform.forward;
            var t0 = Time.time;
            // The ride stops early once the boar is destroyed.
            while (Time.time - t0 < seconds && g != null)
            {
                // Looks along the boar's heading at the start for the whole ride.
                p.SetLookDir(look, 0f);
                Ride(p, move, run, false, false, false);
                // the whole frame: the camera rides in LateUpdate, so read after it
                yield return new WaitForEndOfFrame();
                // Without a camera there is nothing to record.
                if (cam == null) break;
                // the rider's hips against the saddle's attach point
                var anim = p.GetComponentInChildren<Animator>();
                var hips = anim != null ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
                var at = g.Saddle.m_attachPoint;
                frames.Add(new RideFrame { T = Time.time - t0, Dt = Time.deltaTime, Cam = cam.transform.position, CamRot = cam.transform.rotation, Boar = g.transform.position, Rider = p.transform.position, Up = g.transform.up, Fwd = g.transform.forward, Seat = at.position,
                    HipsOverSeat = hips != null ? hips.position.y - at.position.y : 0f });
            }
        }

        /// <summary>How often the frames were taken.</summary>
        private static float Fps(List<RideFrame> f) => f.Count >= 2 ? f.Count / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T) : 0f;

        /// <summary>The camera-jolt figure, so tests that print the number beside a limit read the measurement, not the line they report into.</summary>
        private float RideJitter(string what, List<RideFrame> f, bool check = true)
        {
            float Rms(List<float> r) => r.Count == 0 ? 0f : Mathf.Sqrt(r.Average(x => x * x));
            // The index rounds down and stays below Count, because 0.95 n < n.
            float P95(List<float> s) => s.Count == 0 ? 0f : s.OrderBy(x => x).ElementAt((int)(s.Count * 0.95f));

            if (f.Count < 10)
            {
                _report.Add($"jitter {what}: only {f.Count} frames");
                return 0f;
            }

            // each frame against the point between its neighbours, weighted by the frame times
            var cam = new List<float>();
            var rot = new List<float>();
            var seat = new List<float>();
            var boar = new List<float>();
            for (var i = 1; i + 1 < f.Count; i++)
            {
                var a = f[i].Dt;
                var b = f[i + 1].Dt;
                // Dt of frame i is the time since frame i-1, so the midpoint is placed by elapsed
                // time. With a = 0.016 and b = 0.032 it sits a third of the way from i-1 to i+1.
                Vector3 Mid(Vector3 p0, Vector3 p2) => p0 + (p2 - p0) * (a / (a + b));
                // A zero frame time would make a / (a + b) divide by zero, so such frames are
                // skipped rather than counted as a jolt.
                if (a <= 0f || b <= 0f) continue;
                cam.Add((f[i].Cam - Mid(f[i - 1].Cam, f[i + 1].Cam)).magnitude * 1000f);
                boar.Add((f[i].Boar - Mid(f[i - 1].Boar, f[i + 1].Boar)).magnitude * 1000f);
                rot.Add(Quaternion.Angle(f[i].CamRot, Quaternion.Slerp(f[i - 1].CamRot, f[i + 1].CamRot, a / (a + b))));
                var inv = Quaternion.Inverse(Quaternion.LookRotation(f[i].Fwd, f[i].Up));
                var inv0 = Quaternion.Inverse(Quaternion.LookRotation(f[i - 1].Fwd, f[i - 1].Up));
                // Both offsets are turned into the boar's own frame, so the boar's travel and
                // turning cancel out and only the rider shifting on its back is counted.
                seat.Add(((inv * (f[i].Rider - f[i].Boar)) - (inv0 * (f[i - 1].Rider - f[i - 1].Boar))).magnitude * 1000f);
            }

            // where the rider is against the saddle
            var off = f.Select(x => (x.Rider - x.Seat).magnitude * 1000f).ToList();
            var height = f.Select(x => x.HipsOverSeat * 1000f).ToList();
            // The seat check is skipped when the first seat point sits at the world origin.
            if (check && f[0].Seat != Vector3.zero)
            {
                _report.Add($"seat {what}: rider off the seat point max {off.Max():0.0} mm, hips over the seat {height.Min():0} to {height.Max():0} mm");
                Check(off.Max() < 5f && height.Max() - height.Min() < 40f, $"seat {what}: the rider stays in the saddle (off {off.Max():0.0} mm, hips range {height.Max() - height.Min():0} mm)");
            }

            var fps = f.Count / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);
            _report.Add(
                $"jitter {what}: {f.Count} frames at {fps:0} fps; camera jolt rms {Rms(cam):0.0} mm (95% {P95(cam):0.0}), " +
                $"turn jolt {Rms(rot):0.00}°, rider on the back moves {Rms(seat):0.0} mm a frame (95% {P95(seat):0.0}), boar jolt {Rms(boar):0.0} mm");
            // Labels with "seated" are held to 3 mm. Others take the larger of 3 mm and _footJolt.
            var limit = what.Contains("seated") ? 3f : Mathf.Max(3f, _footJolt);
            // "leaping" runs are reported but never checked.
            if (check && !what.Contains("leaping"))
                Check(Rms(cam) < limit && Rms(rot) < 0.1f, $"jitter {what}: the picture stays still (camera jolt {Rms(cam):0.0} mm, limit {limit:0.0}, turn {Rms(rot):0.00}°)");
            // The camera figure comes back even when the checks are skipped.
            return Rms(cam);
        }

        /// <summary>The boars for the climb check: a small plain one and two Jofurr.</summary>
        private static readonly (string Label, bool Born, int Level, int Stars)[] ClimbBoars =
        {
            ("small (plain 2* L1)", false, 1, 2),
            ("Jofurr 1* L5", true, 5, 1),
            ("Jofurr 2* L1", true, 1, 2),
        };

        /// <summary>Damage seen during a test: who took it, who dealt it, the damage and the push.</summary>
        private static readonly List<(Character Target, Character Attacker, float Damage, float Push)> Hits = new List<(Character Target, Character Attacker, float Damage, float Push)>();

        /// <summary>The largest damage among the hits the filter picks, 0 when there are none.</summary>
        private static float MaxHit(Func<(Character Target, Character Attacker, float Damage, float Push), bool> pick)
        {
            return Hits.Where(pick).Select(h => h.Damage).DefaultIfEmpty(0f).Max();
        }
    }
}
