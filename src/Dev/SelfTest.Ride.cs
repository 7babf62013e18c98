/*
 * Runs a scripted ride test in the live game. It spawns a tamed level-1 Boarborn, saddles it and
 * mounts the local player. It then feeds simulated input through Ride once per physics step to
 * measure trotting, running, leaping, goring, charging, standing still, a flat run and a rampage,
 * and afterwards checks a plain two-star boar and a Harmony prefix. Each phase refills the
 * saddle's stamina and clears Hits before it acts, so the stamina difference and the filtered hits
 * belong to that phase alone. Results go to Check and _report, and Flush is called once at the
 * very end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PigRiding.Core;
using PigRiding.Gameplay;
using PigRiding.Visual;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator RideScene()
        {
            // Every mount, input and riding assertion below goes through the local player.
            var rider = Player.m_localPlayer;
            yield return StartCoroutine(Scene(rider));

            // Hooking damage comes before any dummy is spawned, so the gore, charge and rampage
            // phases can all read their hits from Hits.
            HookDamage();
            var boarborn = TameBoar(_spot, 0f, true, 1, 0, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            // The scale must land within 0.01 of 1.25, so any value from 1.24 to 1.26 passes.
            Check(Mathf.Abs(boarborn.transform.localScale.x - 1.25f) < 0.01f,
                $"a Boarborn of level 1 is 1.25 times a boar's size = {boarborn.transform.localScale.x:0.00}");
            // The quality-2 saddle must give 120 maximum stamina, and that pool is what every
            // later stamina-cost check is measured against.
            boarborn.TryEquip(rider, GiveTack(rider, TackKind.Saddle, 2));
            yield return new WaitForSecondsRealtime(1f);
            Check(Mathf.Approximately(boarborn.Saddle.GetMaxStamina(), 120f),
                $"saddle q2 mount stamina (must be 120) = {boarborn.Saddle.GetMaxStamina()}");

            // The player controller is switched off so that real keys and mouse cannot mix with
            // the simulated input from Ride. It is switched back on only while the boar is placed
            // and after the last ride.
            var pc = rider.GetComponent<PlayerController>();
            if (pc != null) pc.enabled = false;
            yield return StartCoroutine(Mount(rider, boarborn));
            // Being mounted means both that the player is riding and that its doodad controller is
            // a Sadle.
            Check(rider.IsRiding() && rider.GetDoodadController() is Sadle, "mounted the boar with E on the saddle");
            Check(boarborn.NView.IsOwner(), "the rider owns the boar while riding");
            yield return new WaitForSecondsRealtime(0.6f);

            // The rider's offset from the boar is only logged, not checked.
            var offset = rider.transform.position - boarborn.transform.position;
            _report.Add($"ride: rider at {offset.ToString("F2")} from the boar (size {boarborn.transform.localScale.x:0.00})");
            // Facing the boar's heading makes Vector3.forward input drive along the boar's own
            // forward direction.
            rider.SetLookDir(boarborn.transform.forward);

            // a flat trot, and the top speed the boar keeps
            var from = boarborn.transform.position;
            var t0 = Time.time;
            // The loop lasts three seconds of game time and calls Ride once per physics step,
            // because each pass waits for the next fixed update.
            while (Time.time - t0 < 3f) { Ride(rider, Vector3.forward); yield return new WaitForFixedUpdate(); }
            // DistanceXZ ignores height, so climbing or dropping does not count as distance
            // travelled.
            var trotted = Utils.DistanceXZ(from, boarborn.transform.position);
            // Stamina after the trot is the baseline for measuring what running costs.
            var walkStamina = boarborn.Saddle.GetStamina();

            from = boarborn.transform.position;
            t0 = Time.time;
            while (Time.time - t0 < 3f) { Ride(rider, Vector3.forward, run: true); yield return new WaitForFixedUpdate(); }
            var ran = Utils.DistanceXZ(from, boarborn.transform.position);
            var runStamina = boarborn.Saddle.GetStamina();
            _report.Add($"ride: walked {trotted:0.0} m, ran {ran:0.0} m in 3 s each, stamina {walkStamina:0.0} → {runStamina:0.0}");
            // A trot must cover more than 6 m in 3 s, which is faster than 2 m/s.
            Check(trotted > 6f, $"the boar trots under the rider (must be > 6 m in 3 s) = {trotted:0.0}");
            // Running must beat trotting by 30 %; for example, a 7 m trot needs a run longer than
            // 9.1 m.
            Check(ran > trotted * 1.3f, $"running is faster than trotting ({ran:0.0} vs {trotted:0.0})");
            Check(runStamina < walkStamina - 1.5f, $"running uses mount stamina ({walkStamina:0.0} → {runStamina:0.0})");
            Check(rider.IsRiding(), "still riding after running");

            // backwards
            t0 = Time.time;
            // Backing up for 1.5 s has no check of its own and only exercises reverse input.
            while (Time.time - t0 < 1.5f) { Ride(rider, Vector3.back); yield return new WaitForFixedUpdate(); }

            // jump: the boar leaps and keeps the rider on
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            var stamina = boarborn.Saddle.GetStamina();
            var y = boarborn.transform.position.y;
            // Jump is pressed for a single step, and then zero input is sent while the peak height
            // is sampled for 1.2 s.
            Ride(rider, Vector3.zero, jump: true);
            var top = y;
            t0 = Time.time;
            while (Time.time - t0 < 1.2f)
            {
                top = Mathf.Max(top, boarborn.transform.position.y);
                Ride(rider, Vector3.zero);
                yield return new WaitForFixedUpdate();
            }
            Check(top - y > 0.4f && top - y < 1.8f, $"leap lifts the boar about a metre (must be 0.4–1.8 m) = {top - y:0.00}");
            // The drop only has to come within 3 of LeapStamina; if the start were 120 and the
            // cost 20, any end value between 97 and 103 would pass.
            Check(Mathf.Abs(stamina - boarborn.Saddle.GetStamina() - Cfg.LeapStamina.Value) < 3f,
                $"leap costs {Cfg.LeapStamina.Value} stamina ({stamina:0.0} → {boarborn.Saddle.GetStamina():0.0})");
            Check(rider.IsRiding(), "jump leaps instead of throwing the rider off");
            yield return new WaitForSecondsRealtime(1f);

            // attack: the Boarborn gores — costs stamina and does not throw the rider off
            var dummies = new List<Character>();
            foreach (var side in new[] { -0.3f, 0.3f })
                dummies.Add(Dummy(boarborn.transform.position + boarborn.transform.forward * 1.9f + boarborn.transform.right * side));
            yield return new WaitForSecondsRealtime(0.4f);
            // Hits is cleared only after the 0.4 s wait, so it holds nothing but what follows the
            // attack press.
            Hits.Clear();
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            stamina = boarborn.Saddle.GetStamina();
            Ride(rider, Vector3.zero, attack: true);
            // After a single physics step the attack must already be running and its cost already
            // taken, which is why the tolerance here is only 0.5.
            yield return new WaitForFixedUpdate();
            Check(boarborn.Character.InAttack(), "attack button makes the boar gore");
            Check(rider.IsRiding(), "attacking does not throw the rider off");
            Check(Mathf.Abs(stamina - boarborn.Saddle.GetStamina() - Cfg.GoreStamina.Value) < 0.5f,
                $"a gore costs {Cfg.GoreStamina.Value} stamina ({stamina:0.0} → {boarborn.Saddle.GetStamina():0.0})");
            t0 = Time.time;
            // The loop waits for the gore to finish, but gives up after 3 s.
            while (boarborn.Character.InAttack() && Time.time - t0 < 3f) { Ride(rider, Vector3.zero); yield return new WaitForFixedUpdate(); }
            yield return new WaitForSecondsRealtime(0.5f);
            // Here the hits are filtered by attacker; the charge's below are filtered by target.
            var goreHits = Hits.Where(h => h.Attacker == boarborn.Character).ToList();
            _report.Add("gore: hits [" + string.Join(", ", goreHits.Select(h => $"{h.Damage:0.0}/push {h.Push:0}")) + "]");
            Check(goreHits.Count > 0, "the gore hits a Neck");
            foreach (var w in dummies)
                if (w != null) w.m_nview.Destroy();

            // charge: the secondary attack runs the boar forward, keys or no keys, into the Neck in its way
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            stamina = boarborn.Saddle.GetStamina();
            var start = boarborn.transform.position;
            // The charge target stands 7 m straight ahead of the boar.
            var target = Dummy(start + boarborn.transform.forward * 7f);
            yield return new WaitForSecondsRealtime(0.4f);
            var giveUp = Time.realtimeSinceStartup + 3f;
            // Before the charge, the loop waits until the boar is no longer staggering or
            // attacking and can move, giving up after 3 real seconds.
            while ((boarborn.Character.IsStaggering() || boarborn.Character.InAttack() || !boarborn.Character.CanMove()) && Time.realtimeSinceStartup < giveUp)
                yield return null;
            // Stamina is refilled again after the wait, so the charge cost is read from a full
            // pool.
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            stamina = boarborn.Saddle.GetStamina();
            Hits.Clear();
            // Only the secondary attack is pressed, with zero movement, so any distance covered in
            // the next 3 s comes from the charge itself.
            Ride(rider, Vector3.zero, secondary: true);
            yield return new WaitForFixedUpdate();
            Check(boarborn.ChargeRunning, "secondary attack starts a charge");
            Check(Mathf.Abs(stamina - boarborn.Saddle.GetStamina() - Cfg.ChargeStamina.Value) < 0.5f,
                $"a charge costs {Cfg.ChargeStamina.Value} stamina ({stamina:0.0} → {boarborn.Saddle.GetStamina():0.0})");
            var attacked = false;
            var topSpeed = 0f;
            t0 = Time.time;
            while (Time.time - t0 < 3f)
            {
                Ride(rider, Vector3.zero);
                yield return new WaitForFixedUpdate();
                topSpeed = Mathf.Max(topSpeed, boarborn.Character.GetVelocity().magnitude);
                // `attacked` uses OR to stay true once any step of the loop has found the boar
                // attacking.
                attacked |= boarborn.Character.InAttack();
            }
            var charged = Utils.DistanceXZ(start, boarborn.transform.position);
            var chargeHits = Hits.Where(h => h.Target == target).ToList();
            _report.Add($"charge: ran {charged:0.0} m, top speed {topSpeed:0.0} m/s, hits [{string.Join(", ", chargeHits.Select(h => $"{h.Damage:0.0}/push {h.Push:0}"))}]");
            Check(charged > 3f, $"the charge carries the boar forward without keys (must be > 3 m) = {charged:0.0}");
            // The peak speed must beat the run speed by 20 %; for example, with m_runSpeed 8 the
            // charge must pass 9.6 m/s.
            Check(topSpeed > boarborn.Character.m_runSpeed * 1.2f, $"the charge is faster than a run ({topSpeed:0.0} vs run {boarborn.Character.m_runSpeed})");
            Check(attacked && chargeHits.Count > 0, "the charge ends in a gore on the Neck in its way");
            Check(rider.IsRiding(), "still riding after the charge");

            // the charge's gore is a charge attack: 75 % harder, pushing twice as hard
            float GoreDamage() => MaxHit(h => h.Target == target);
            // The plain gore is the one before the charge (goreHits). Hits, cleared before the
            // charge, holds the charge's heavy gore on the target.
            boarborn.m_heavyUntil = 0f;
            // DefaultIfEmpty(0) makes Max return 0 instead of throwing when no gore hit was
            // recorded; the plainDamage > 0 test below then fails the check before the ratio is
            // used.
            var plainDamage = goreHits.Select(h => h.Damage).DefaultIfEmpty(0f).Max();
            var plainPush = goreHits.Select(h => h.Push).DefaultIfEmpty(0f).Max();
            // m_heavyUntil is set one second ahead only while the charge-gore values are read, and
            // is reset to 0 straight afterwards.
            boarborn.m_heavyUntil = Time.time + 1f;
            var heavyDamage = GoreDamage();
            var heavyPush = Hits.Where(h => h.Target == target).Select(h => h.Push).DefaultIfEmpty(0f).Max();
            boarborn.m_heavyUntil = 0f;
            // The heavy-to-plain ratio must be within 0.01 of 1.75; for example, a plain gore of
            // 20 needs a charge gore of 35.
            Check(plainDamage > 0f && Mathf.Abs(heavyDamage / plainDamage - 1.75f) < 0.01f,
                $"the charge gore hits 75 % harder ({plainDamage:0.0} → {heavyDamage:0.0})");
            // Push must exactly double within 0.01 of the ratio; for example, a plain push of 50
            // needs 100.
            Check(plainPush > 0f && Mathf.Abs(heavyPush / plainPush - 2f) < 0.01f,
                $"and pushes twice as hard ({plainPush:0} → {heavyPush:0})");
            // Hits was last cleared before the charge, so this covers the charge.
            Check(!Hits.Any(h => h.Target == rider), "the boar never gores its rider");

            // a ridden boar stands still next to an enemy — no self-defence steering, drift or follow-up
            var before = boarborn.transform.position;
            Hits.Clear();
            var ownMove = 0f;
            t0 = Time.time;
            while (Time.time - t0 < 3f)
            {
                Ride(rider, Vector3.zero);
                yield return new WaitForFixedUpdate();
                // m_moveDir is the boar's own steering. Its largest value over 3 s of zero input
                // must stay under 0.05.
                ownMove = Mathf.Max(ownMove, boarborn.Character.m_moveDir.magnitude);
            }
            var drift = Utils.DistanceXZ(before, boarborn.transform.position);
            var taken = Hits.Count(h => h.Target == boarborn.Character);
            // The boar may drift 1 m or more only if it took a hit in this window, since being
            // struck can move it without any steering.
            Check(ownMove < 0.05f && (drift < 1f || taken > 0),
                $"a ridden boar stays put next to an enemy (own move {ownMove:0.00}, drift {drift:0.00} m, hits taken {taken})");
            if (target != null) target.m_nview.Destroy();
            // Stopping doodad control dismounts the rider, which the check after the wait
            // confirms.
            rider.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.5f);

            Check(!rider.IsRiding() && !rider.IsAttached(), "dismounted");
            if (pc != null) pc.enabled = true;
            // The controller is on while the boar is placed 22 m behind the spot, facing forward.
            // It is turned off again before remounting.
            yield return StartCoroutine(Place(boarborn, _spot - Vector3.forward * 22f, Vector3.forward));
            if (pc != null) pc.enabled = false;
            yield return StartCoroutine(Mount(rider, boarborn));

            // level ground at a run: count the speed once the boar is up to it
            var direction = boarborn.transform.forward;
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            var ground = 0f;
            t0 = Time.time;
            while (Time.time - t0 < 3f)
            {
                rider.SetLookDir(direction);
                Ride(rider, Vector3.forward, run: true);
                yield return new WaitForFixedUpdate();
                // Speed is sampled only after 1.5 s, once the boar is up to pace, and only in its
                // horizontal part.
                if (Time.time - t0 > 1.5f)
                    ground = Mathf.Max(ground, new Vector3(boarborn.Character.GetVelocity().x, 0f, boarborn.Character.GetVelocity().z).magnitude);
            }
            _report.Add($"flat run: riding {rider.IsRiding()}, " + Motion(boarborn));
            Check(ground > 9f, $"on level ground a ridden boar runs faster than a lox or an asksvin (must be > 9 m/s) = {ground:0.0}");

            t0 = Time.time;
            while (Time.time - t0 < 1.5f) { Ride(rider, Vector3.back); yield return new WaitForFixedUpdate(); }
            // After backing up for 1.5 s the rider dismounts, so the rampage phase starts from a
            // fresh placement and mount.
            rider.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.4f);

            // rampage: a ridden Jofurr runs flat out into the Neck in its way and rams it once
            yield return StartCoroutine(Place(boarborn, _spot - Vector3.forward * 22f, Vector3.forward));
            yield return StartCoroutine(Mount(rider, boarborn));
            // The rampage victim stands 9 m ahead of the boar.
            var victim = Dummy(boarborn.transform.position + boarborn.transform.forward * 9f);
            yield return new WaitForSecondsRealtime(0.4f);
            boarborn.Saddle.SetStamina(boarborn.Saddle.GetMaxStamina());
            stamina = boarborn.Saddle.GetStamina();
            Hits.Clear();
            rider.SetLookDir(boarborn.transform.forward);
            // Rampage is called directly rather than through input, and its boolean result is what
            // is checked.
            Check(boarborn.Rampage(), "a ridden Jofurr starts a rampage");
            Check(Mathf.Abs(stamina - boarborn.Saddle.GetStamina() - Cfg.RampageStamina.Value) < 0.5f,
                $"a rampage costs {Cfg.RampageStamina.Value} stamina ({stamina:0.0} → {boarborn.Saddle.GetStamina():0.0})");
            var rampSpeed = 0f;
            t0 = Time.time;
            // The direction to the victim is flattened after it is normalised. The rider looks
            // along it on every step, so the boar aims at the victim.
            var toVictim = (victim.transform.position - boarborn.transform.position).normalized;
            toVictim.y = 0f;
            // 99 stands as a distance larger than any reached in this phase, so the first measured
            // distance replaces it.
            var closest = 99f;
            _report.Add($"rampage start: boar {boarborn.transform.position} facing {boarborn.transform.forward.ToString("F2")}, Neck {victim.transform.position} alive {!victim.IsDead()} enemy {BaseAI.IsEnemy(boarborn.Character, victim)}");
            while (Time.time - t0 < 3.4f)
            {
                rider.SetLookDir(toVictim);
                Ride(rider, Vector3.zero);
                yield return new WaitForFixedUpdate();
                // The victim may be destroyed mid-run, so the distance is only sampled while it
                // still exists.
                if (victim != null)
                    closest = Mathf.Min(closest, Utils.DistanceXZ(victim.transform.position, boarborn.transform.position));
                rampSpeed = Mathf.Max(rampSpeed, new Vector3(boarborn.Character.GetVelocity().x, 0f, boarborn.Character.GetVelocity().z).magnitude);
            }
            var rammed = Hits.Where(h => h.Target == victim).ToList();
            // Reach is only logged. With a scale of 1.25 and a victim radius of 0.5 it comes to
            // 1.125 + 0.5 + 0.5 = 2.125 m.
            var reach = 0.9f * boarborn.transform.localScale.x + 0.5f + (victim != null ? victim.GetRadius() : 0f);
            _report.Add($"rampage: closest to the Neck {closest:0.00} m (reach {reach:0.00}), Neck now {(victim != null ? victim.transform.position.ToString() : "gone")}");
            _report.Add($"rampage: top speed {rampSpeed:0.0} m/s, hits on the Neck [{string.Join(", ", rammed.Select(h => $"{h.Damage:0.0}/push {h.Push:0}"))}]");
            Check(rampSpeed > 11.2f, $"the rampage runs flat out ({rampSpeed:0.0} m/s)");
            // At least one hit must land on the victim, and the first one must push with at least
            // 100.
            Check(rammed.Count >= 1 && rammed[0].Push >= 100f, $"it runs down the Neck in its way, hard (hits {rammed.Count})");
            // Exactly one hit on the victim may push with 100 or more, which is how a single ram
            // is told apart from repeated ones.
            Check(rammed.Count(h => h.Push >= 100f) == 1, "and rams each one only once");
            // After 3.4 s the rampage must have stopped on its own, with the player still riding.
            Check(!boarborn.RampageRunning && rider.IsRiding(), "the rampage ends by itself, the rider still in the saddle");
            if (victim != null) victim.m_nview.Destroy();
            rider.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.5f);

            // a plain two-star boar carries a rider but has no rampage
            var plain = TameBoar(_spot + new Vector3(-6f, 0f, 0f), 0f, false, 1, 2, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            plain.TryEquip(rider, GiveTack(rider, TackKind.Saddle, 1));
            yield return new WaitForSecondsRealtime(0.8f);
            yield return StartCoroutine(Mount(rider, plain));
            Check(rider.IsRiding(),
                $"mounted a two-star plain boar (size {plain.Growth?.TotalSize:0.00}, carries {plain.CanCarry}, wears {plain.Kind}, reach {plain.Saddle?.m_maxUseRange:0.0})");
            Check(!plain.Rampage(), "a plain boar has no rampage");
            rider.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.5f);
            // The controller is restored because this is the last ride of the scene.
            if (pc != null) pc.enabled = true;

            // Better Riding's mount attack must be skipped on boars
            var mountAttack = AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController");
            if (mountAttack != null)
            {
                var patches = Harmony.GetPatchInfo(AccessTools.Method(mountAttack, "Update"));
                // The check passes when Update of that controller has a Harmony prefix owned by
                // PigRidingPlugin.PluginGuid.
                Check(patches != null && patches.Prefixes.Any(x => x.owner == PigRidingPlugin.PluginGuid),
                    "Better Riding's mount attack is skipped on boars");
            }
            else
            {
                _report.Add("Better Riding not loaded");
            }
            // Flush is called once, after every phase has added its checks and report lines.
            Flush();
        }
    }
}
