/*
 * Runs a scripted test scene that spawns tamed boars and checks their size and riding against
 * expected values, adding results to _report and counting failures in _fail. For StarGrowth values
 * 1 and 2 it spawns a grid of plain and born boars. It compares each boar's star factor, total
 * size and drawn spine scale with GrowRules.Total, and photographs the grid. It then records the
 * player running on foot as a jitter yardstick. For four sizes it mounts a saddled boar and
 * records it seated, running, braking, leaping and climbing a slope. Finally it restores the saved
 * StarGrowth value and flushes the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PigRiding.Core;
using PigRiding.Gameplay;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        // A step with one bad coroutine must not keep the rest from
        // running.
        IEnumerator Safe(IEnumerator inner)
        {
            // C# does not allow a yield return inside a try that has a catch, so MoveNext and
            // Current run inside the try and the value is yielded outside it. An exception ends
            // only this wrapper, after it is logged and counted.
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext()) yield break;
                    current = inner.Current;
                }
                catch (Exception e) { _report.Add("step failed: " + e); _fail++; yield break; }
                yield return current;
            }
        }

        /// <summary>
        /// One sampled frame of a recording. In the on-foot recording, Boar and Rider both hold the
        /// player's position, and Seat and HipsOverSeat keep their defaults.
        /// </summary>
        struct RideFrame
        {
            public float T;
            public float Dt;
            public Vector3 Cam;
            public Vector3 Boar;     // the boar's transform
            public Vector3 Rider;    // the player
            public Vector3 Up;       // the boar's up
            public Vector3 Fwd;      // the boar's forward
            public Vector3 Seat;     // the saddle
            public float HipsOverSeat;
            public Quaternion CamRot;
        }

        IEnumerator SizesScene()
        {
            var player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));

            _report.Add("CFG RideMinSize " + Cfg.RideMinSize.Value + " PlainMaxSize " + Cfg.PlainMaxSize.Value
                + " BoarbornMaxSize " + Cfg.BornMaxSize.Value + " JofurrStarPower " + Cfg.BornStarPower.Value
                + " JofurrMaxSize " + Cfg.BornMaxTotal.Value);
            // These are the same values as the GrowTuning defaults for PlainMaxSize, BornMaxSize,
            // BornStarPower and BornMaxTotal.
            Check(Mathf.Approximately(Cfg.RideMinSize.Value, 1.15f)
                && Mathf.Approximately(Cfg.PlainMaxSize.Value, 1.3f)
                && Mathf.Approximately(Cfg.BornMaxSize.Value, 1.625f)
                && Mathf.Approximately(Cfg.BornStarPower.Value, 6.25f)
                && Mathf.Approximately(Cfg.BornMaxTotal.Value, 5.5f),
                "the size settings are the new balance (an old config's defaults moved over)");

            var starGrowth = StarGrowthEntry();
            Check(starGrowth != null, "Starborn Breeding 1.0.2 is loaded with its StarGrowth setting");
            // Without the setting the grid cannot vary star growth, so the scene reports and
            // stops. The value is saved on the next line and put back at the end.
            if (starGrowth == null) { Flush(); yield break; }
            var starGrowthWas = starGrowth.Value;

            // The grid runs twice. After each change of StarGrowth it waits one frame before any
            // boar is tamed.
            foreach (float value in new[] { 1f, 2f })
            {
                starGrowth.Value = value;
                yield return null;

                var rows = new List<(string Name, BoarGear Gear, int Stars, bool Born, int Level)>();
                float offset = -10f;
                // The row order is relied on below: rows[0] is the size reference, rows[2] is
                // plain two-star, rows[5] is born two-star at level 1, and rows[6] is born
                // two-star at level 10. Note the tuple order (born, stars, level). The x offsets
                // run -10, -7.4, -4.8, -2.2, 1.2, 4.6, 8.0.
                foreach (var (born, stars, level) in new[] {
                    (false, 0, 1), (false, 1, 1), (false, 2, 1),
                    (true, 0, 1), (true, 1, 1), (true, 2, 1), (true, 2, 10)})
                {
                    var gear = TameBoar(_spot + new Vector3(offset, 0f, 0f), 90f, born, level, stars, Coat.Gold);
                    rows.Add((((born ? "born" : "plain") + $" {stars}* L{level}"), gear, stars, born, level));
                    offset += born ? 3.4f : 2.6f;
                }
                yield return new WaitForSecondsRealtime(2.5f);

                // Heights are reported relative to the plain zero-star level-1 boar.
                float baseHeight = Baked(rows[0].Gear.Character).x;
                foreach (var row in rows)
                {
                    var g = row.Gear.Growth;
                    // A LevelEffects child's scale multiplies into the root scale. A boar without
                    // one counts as 1.
                    var effects = row.Gear.Character.GetComponentInChildren<LevelEffects>()?.transform;
                    float effectsScale = effects != null ? effects.localScale.x : 1f;
                    float modelScale = row.Gear.transform.localScale.x * effectsScale;

                    // Worked example: growth 2 with 2 stars gives 1 + max(0.2, 0.4) = 1.4, and
                    // growth 1 with 1 star gives 1.1. Because value is never below 1 here, the
                    // second term always wins.
                    float starStep = row.Stars == 0
                        ? 1f
                        : 1f + Mathf.Max(0.1f * row.Stars, value * 0.1f * row.Stars);
                    float wantedTotal = GrowRules.Total(
                        row.Level, row.Born, starStep, Cfg.Grow);
                    // The Max calls keep the ratios finite if the reference measures zero.
                    float bakedRatio = Baked(row.Gear.Character).x / Mathf.Max(0.01f, baseHeight);
                    float spineRatio = SpineScale(row.Gear) / Mathf.Max(0.0001f, SpineScale(rows[0].Gear));
                    _report.Add($"SIZE growth {value} {row.Name}: root {row.Gear.transform.localScale.x:0.000}"
                        + $" visual {effectsScale:0.000} model {modelScale:0.000}"
                        + $" star part {g.StarFactor:0.000} total {g.TotalSize:0.000}"
                        + $" (must be {wantedTotal:0.000})"
                        + $", baked height ×{bakedRatio:0.000}"
                        + $", rides {g.CanCarry} from level {g.RideLevel}");

                    Check(Mathf.Abs(g.StarFactor - starStep) < 0.01f,
                        $"growth {value}, {row.Name}: the star part comes from the model (must be {starStep:0.00}) = {g.StarFactor:0.000}");
                    Check(Mathf.Abs(modelScale - wantedTotal) < 0.01f && Mathf.Abs(g.TotalSize - wantedTotal) < 0.01f,
                        $"growth {value}, {row.Name}: level size × star size = {wantedTotal:0.000} (model {modelScale:0.000})");
                    // The spine tolerance scales with size, for example 0.04 at a total of 4.
                    Check(Mathf.Abs(spineRatio - wantedTotal) < 0.01f * wantedTotal,
                        $"growth {value}, {row.Name}: the body is drawn at that size (spine ×{spineRatio:0.000}, baked height ×{bakedRatio:0.000})");
                }

                // A two-star Jofurr is as big as a lox by level 1, and over
                // twice the two-star boar once grown.
                var two = rows[6].Gear;
                // This is what a two-star plain boar would reach at level 10. It is computed from
                // rows[2]'s measured star factor; no such boar is spawned.
                float plain = GrowRules.Total(10, false, rows[2].Gear.Growth.StarFactor, Cfg.Grow);
                Check(two.Growth.TotalSize >= 3.885f && two.Growth.TotalSize > 2f * plain,
                    $"growth {value}: a grown two-star Jofurr ({two.Growth.TotalSize:0.00}) is at least a lox (3.89) and over twice a grown two-star boar ({plain:0.00})");
                Check(rows[5].Gear.Growth.TotalSize >= 3.885f,
                    $"growth {value}: a two-star Jofurr is as big as a lox already at level 1 ({rows[5].Gear.Growth.TotalSize:0.00})");
                // A star makes a plain boar bigger.
                Check(rows.Take(3).Select(r => r.Gear.Growth.TotalSize)
                          .Zip(rows.Skip(1).Take(2).Select(r => r.Gear.Growth.TotalSize), (a, b) => b > a).All(v => v),
                    $"growth {value}: every star makes a plain boar bigger");
                // A one-star boar has to carry early, a two-star boar at once.
                Check(rows[1].Gear.Growth.RideLevel == (value >= 2f ? 1 : 3) && rows[2].Gear.Growth.CanCarry,
                    $"growth {value}: a one-star boar rides from level {(value >= 2f ? 1 : 3)} ({rows[1].Gear.Growth.RideLevel}), a two-star boar at once");
                // Every boar is set back to the 90° heading it was tamed with before the shot.
                foreach (var row in rows)
                    row.Gear.transform.rotation = Quaternion.Euler(0f, 90f, 0f);

                yield return null;
                Stand(player, _spot + new Vector3(0f, 0f, 14f));
                // The shot's name carries the growth value, for example z_sizes_growth2.
                yield return StartCoroutine(MainShot($"z_sizes_growth{value:0}",
                    Look(_spot + new Vector3(0f, 0.9f, 0f), 180f, 15f, 1.5f)));
                // The grid's boars are removed before the next growth value spawns its own at the
                // same offsets.
                foreach (var row in rows) row.Gear.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }

            var gameCamera = GameCamera.instance;
            if (gameCamera != null) gameCamera.enabled = true;
            var walker = player.GetComponent<PlayerController>();
            // The PlayerController is switched off while the test drives the player with
            // SetControls, and switched back on afterwards.
            if (walker != null) walker.enabled = false;

            // Running on foot before anything is mounted: the yardstick the
            // saddle jitter is measured against.
            Stand(player, _spot + new Vector3(0f, 0f, -20f));
            yield return new WaitForSecondsRealtime(1f);
            var jitter = new List<RideFrame>();
            var cam = Utils.GetMainCamera();
            // A second pass runs only if the first recording fell under 45 fps.
            for (int pass = 0; pass < 2 && (pass == 0 || Fps(jitter) < 45f); pass++)
            {
                jitter.Clear();
                Stand(player, _spot + new Vector3(0f, 0f, -20f));
                yield return new WaitForSecondsRealtime(0.5f);
                float started = Time.time;
                while (Time.time - started < 4f)
                {
                    player.SetLookDir(Vector3.forward, 0f);
                    player.SetControls(Vector3.forward, false, false, false,
                        false, false, false, false, false, true, false, false);
                    yield return new WaitForEndOfFrame();
                    // The first second of each pass is not recorded, leaving about three seconds
                    // of running.
                    if (Time.time - started >= 1f)
                        jitter.Add(new RideFrame { T = Time.time - started, Dt = Time.deltaTime,
                            Cam = cam.transform.position, CamRot = cam.transform.rotation,
                            Boar = player.transform.position, Rider = player.transform.position,
                            Up = player.transform.up, Fwd = player.transform.forward });
                }
            }
            player.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            if (walker != null) walker.enabled = true;
            // The on-foot result is kept in _footJolt.
            _footJolt = RideJitter("player running on foot (yardstick)", jitter, false);

            // Growth 2 is fixed for the rides. Under it, the grid checks showed a one-star boar
            // rides from level 1, which the small plain one-star level-1 entry needs.
            starGrowth.Value = 2f;
            HookDamage();

            // Here the tuple order is (name, born, level, stars), unlike the grid's (born, stars,
            // level).
            var sizes = new[] {
                ("small (plain 1* L1)", false, 1, 1),
                ("1.5 (Boarborn 1* L1)", true, 1, 1),
                ("middle (Boarborn 1* L5)", true, 5, 1),
                ("big (Boarborn 2* L10)", true, 10, 2),
            };
            foreach (var (name, born, level, stars) in sizes)
            {
                var boar = TameBoar(_spot, 0f, born, level, stars, Coat.Gold);
                yield return new WaitForSecondsRealtime(1.5f);

                boar.TryEquip(player, GiveTack(player, TackKind.Saddle, 4));
                yield return new WaitForSecondsRealtime(1f);
                float size = boar.Growth.TotalSize;
                _report.Add($"RIDE {name}: size {size:0.000}");

                var runFrom = boar.transform.position; float t0 = Time.time;
                // The unridden speed is the XZ distance covered in two seconds of AI movement,
                // divided by 2.
                while (Time.time - t0 < 2f) { boar.AI.MoveTowards(boar.transform.forward, true); yield return new WaitForFixedUpdate(); }
                _report.Add($"RIDE {name}: unridden run {Utils.DistanceXZ(runFrom, boar.transform.position) / 2f:0.0} m/s, " + Motion(boar));
                boar.AI.StopMoving();
                yield return new WaitForSecondsRealtime(0.5f);

                if (walker != null) walker.enabled = false;
                yield return StartCoroutine(Mount(player, boar));
                Check(player.IsRiding(), $"{name}: mounted (saddle reach {boar.Saddle.m_maxUseRange:0.0} m)");
                _report.Add($"RIDE {name}: boar body interpolation of its own {boar.OwnInterpolation}, now {boar.Character.m_body.interpolation}");
                // If mounting failed, this size is skipped entirely after its boar is removed and
                // the player's controller is restored.
                if (!player.IsRiding())
                {
                    if (walker != null) walker.enabled = true;
                    boar.NView.Destroy(); continue;
                }

                // Back to the player's own camera — it follows the seat
                // on its own.
                gameCamera = GameCamera.instance;
                if (gameCamera != null) gameCamera.enabled = true;
                player.SetLookDir(boar.transform.forward, 0f);
                player.UpdateEyeRotation();

                jitter = new List<RideFrame>();
                yield return new WaitForSecondsRealtime(1f);
                // Seated frames are recorded for 3 s and retried once if under 45 fps.
                yield return StartCoroutine(RecordRide(jitter, boar, 3f, Vector3.zero, false));
                if (Fps(jitter) < 45f)
                {
                    jitter.Clear();
                    yield return StartCoroutine(RecordRide(jitter, boar, 3f, Vector3.zero, false));
                }
                RideJitter($"{name}, seated", jitter, true);
                var seatPos = boar.transform.position;
                jitter.Clear();
                yield return StartCoroutine(RecordRide(jitter, boar, 4f, Vector3.forward, true));
                // The pace is taken over the first 4 s run only, even if that run is re-recorded
                // for jitter below.
                float pace = Utils.DistanceXZ(seatPos, boar.transform.position) / 4f;
                if (Fps(jitter) < 45f)
                {
                    var again = new List<RideFrame>();
                    yield return StartCoroutine(RecordRide(again, boar, 4f, Vector3.forward, true));
                    _report.Add($"jitter {name}: measured again ({Fps(jitter):0} fps the first time)");
                    jitter = again;
                }

                _report.Add("RIDE " + name + ": ridden " + Motion(boar));
                _report.Add(string.Format(
                    "RIDE {0}: ran {1:0.0} m/s; move {2} vel {3} ground {4} attack {5} stagger {6} speed {7} control {8} user {9} ai {10}",
                    name, pace,
                    boar.Character.m_moveDir.ToString("F2"), boar.Character.GetVelocity().ToString("F1"),
                    boar.Character.IsOnGround(), boar.Character.InAttack(), boar.Character.IsStaggering(),
                    boar.Saddle.m_speed, boar.Saddle.m_controlDir.ToString("F2"),
                    boar.Saddle.HaveValidUser(), boar.AI.enabled));
                // For example, 24 m or more in 4 s is needed to pass.
                Check(pace > 6f, $"{name}: runs at a sensible pace ({pace:0.0} m/s)");
                // The first quarter of the frames, the speed-up, is left out of the running
                // jitter.
                RideJitter($"{name}, running", jitter.Skip(jitter.Count / 4).ToList(), true);

                // Brought to a stop before the leap.
                float brakeStart = Time.time;
                // Backward input for 1.5 s brings the boar to a stop, so the leap starts from rest
                // and restY is a standing height.
                while (Time.time - brakeStart < 1.5f) { Ride(player, Vector3.back, false, false, false, false); yield return new WaitForFixedUpdate(); }

                // LEAPING. The leap's height has to fit the size, and the boar
                // must still be carrying the player at the end.
                boar.Saddle.SetStamina(boar.Saddle.GetMaxStamina());
                float restY = boar.transform.position.y;
                float apex = restY;
                Ride(player, Vector3.zero, false, false, false, true);
                var leap = new List<RideFrame>();
                yield return StartCoroutine(RecordRide(leap, boar, 1.6f, Vector3.zero, false));
                foreach (var f in leap) apex = Mathf.Max(apex, f.Boar.y);
                RideJitter($"{name}, leaping", leap, true);
                var rise = apex - restY;
                // Worked example: at size 4 the wanted rise is 2 m, and any apex between 0.9 and
                // 3.6 m above restY passes.
                var want = Mathf.Sqrt(size);
                Check(rise > 0.45f * want && rise < 1.8f * want, $"{name}: the leap fits the size ({rise:0.00} m, about {want:0.00} m wanted)");
                Check(player.IsRiding(), $"{name}: still riding after the leap");

                // RUNNING UP A SLOPE. Put the boar on a steep slope near the
                // scene, turned uphill, and keep the forward key down for three
                // seconds. It has to climb.
                var up = Uphill(_spot, out var upDir, out var steepness);
                // Slopes of 8° or less are not used; the steepest angle found is only reported.
                if (steepness > 8f)
                {
                    player.StopDoodadControl();
                    yield return new WaitForSecondsRealtime(0.5f);
                    // The boar is placed 0.3 m above the terrain. Both the transform and the
                    // rigidbody are moved, so physics starts from the new spot.
                    up.y = ZoneSystem.instance.GetGroundHeight(up) + 0.3f;
                    boar.transform.position = up;
                    boar.Character.m_body.position = up;
                    boar.transform.rotation = Quaternion.LookRotation(upDir);
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return StartCoroutine(Mount(player, boar));
                    player.SetLookDir(upDir, 0f);
                    player.UpdateEyeRotation();
                    boar.Saddle.SetStamina(boar.Saddle.GetMaxStamina());
                    var startY = boar.transform.position.y;
                    var start = boar.transform.position;
                    var t2 = Time.time;
                    // The look direction is set again on every physics step to keep the boar
                    // heading uphill.
                    while (Time.time - t2 < 3f) { player.SetLookDir(upDir, 0f); Ride(player, Vector3.forward, true, false, false, false); yield return new WaitForFixedUpdate(); }
                    var climb = boar.transform.position.y - startY;
                    var ground = Utils.DistanceXZ(start, boar.transform.position);
                    // Worked example: 10 m covered on a 20° slope must climb more than 10 × tan
                    // 20° × 0.5, about 1.8 m.
                    Check(ground > 9.0f && climb > ground * Mathf.Tan(steepness * Mathf.Deg2Rad) * 0.5f,
                        $"{name}: runs up a {steepness:0}° slope ({ground:0.0} m, {climb:0.0} m up)");
                }
                else _report.Add($"no slope found near the scene (steepest {steepness:0}°)");

                // Off, then the player's own controls again.
                player.StopDoodadControl();
                if (walker != null) walker.enabled = true;
                yield return new WaitForSecondsRealtime(0.5f);
                boar.NView.Destroy();
                yield return new WaitForSecondsRealtime(0.5f);
            }
            // StarGrowth goes back to the value saved before the grid.
            starGrowth.Value = starGrowthWas;
            Flush();
        }
    }
}
