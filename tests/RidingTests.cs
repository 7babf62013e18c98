/*
 * Drives a booted world through text commands to check riding a saddled boar from start to finish.
 * Each test boots a world, builds a tamed, tacked boar with Saddled and seats the player with
 * Mount. It then sends control commands and advances frames or seconds before checking the player,
 * the saddle's stamina and user, and how the mount moves. The helpers keep one order: spawn, tame,
 * give, look, use, and only then aim at the seat. Settings are changed mid-test with the set
 * command, so several tests flip a value, act, and flip it back.
 */
using System;
using System.Linq;
using PigRiding.Example;
using PigRiding.Gameplay;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PigRiding.Tests
{
    /// <summary>
    /// Riding a boar from the start: mounting, the rider's controls, charge and rampage, how the
    /// mount moves. Most boot headless: riding needs no tack model, and building them takes seconds.
    /// </summary>
    public class RidingTests
    {
        /// <summary>
        /// Shortcut to the local player of the booted world; every riding assertion reads it, so a
        /// world must be booted before it is used.
        /// </summary>
        private static Player Me => Player.m_localPlayer;

        /// <summary>A tame boar wearing the piece, put on by the player.</summary>
        private static BoarGear Saddled(Commands cmd, string boar = "Boar 2", string piece = "PigRiding_Saddle", int quality = 1)
        {
            // Spawns the boar, tames it, hands the player the tack at the given quality, aims at
            // the boar, and only then uses the tack so it goes onto the boar under the crosshair.
            var go = Boot.Spawn(cmd, boar);
            cmd.Run("tame");
            cmd.Run($"give {piece} 1 {quality}");
            cmd.Run("look " + cmd.Id(go));
            cmd.Run("use " + piece);
            // Tests reach the saddle, bags, growth and character of the mount through this
            // component.
            return go.GetComponent<BoarGear>();
        }

        /// <summary>Aims at the seat and presses E.</summary>
        private static string Mount(Commands cmd, BoarGear gear)
        {
            // The seat's world position is turned into the boar's local space because look takes
            // an offset from the object; for an unturned boar at (5, 0, 5) with its seat at (5,
            // 0.8, 5) this gives (0, 0.8, 0).
            var seat = gear.transform.InverseTransformPoint(gear.Saddle.m_attachPoint.position);
            // Invariant formatting always writes decimals with a dot, so the command reads the
            // same numbers under a comma culture.
            cmd.Run(FormattableString.Invariant($"look {cmd.Id(gear.gameObject)} {seat.x} {seat.y} {seat.z}"));
            // Returns what E printed, which tests search for refusals and for the riding hint.
            return cmd.Run("e");
        }

        /// <summary>
        /// Sets the Boarborn chance to 1 so the next boar comes out a Jofurr, then back to 0 so
        /// later spawns in the same test come out plain.
        /// </summary>
        private static BoarGear Jofurr(Commands cmd)
        {
            cmd.Run("set 3_-_Boarborn BoarbornChance 1");
            var gear = Saddled(cmd, "Boar");
            cmd.Run("set 3_-_Boarborn BoarbornChance 0");
            Assert.True(gear.Growth.IsBorn);
            return gear;
        }

        /// <summary>
        /// Places a creature straight from its prefab, then runs one frame so its components have
        /// started before the test reads them.
        /// </summary>
        private static Character Put(StandInWorld world, string prefab, Vector3 at)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
            world.Frames(1);
            return go.GetComponent<Character>();
        }

        /// <summary>
        /// Horizontal speed only, with y dropped so a jump or slope does not count; (3, 4, 4) gives
        /// 5.
        /// </summary>
        private static float Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).magnitude;

        [Fact]
        public void EOnTheSaddleMountsAndEAgainGetsOff()
        {
            // The one full boot: the crosshair finds the seat through the tack's model.
            var cmd = Boot.World(out _);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            Assert.True(Me.IsRiding());
            Assert.Same(gear.Saddle, Me.GetDoodadController());
            Assert.Same(gear.Saddle.m_attachPoint, Me.GetAttachPoint());
            Assert.Equal(Me.GetPlayerID(), gear.Saddle.GetUser());
            Assert.True(gear.IsRidden);
            // The rider is snapped onto the attach point, within 1 cm.
            Assert.True(Vector3.Distance(Me.transform.position, gear.Saddle.m_attachPoint.position) < 0.01f);

            cmd.Run("e");
            Assert.False(Me.IsRiding() || Me.IsAttached() || gear.IsRidden);
            Assert.Equal(0L, gear.Saddle.GetUser());
            // After getting off, the player is back near ground level, below 1 unit.
            Assert.True(Me.transform.position.y < 1f);
        }

        [Fact]
        public void MountIsRefusedTooSmallBagsOpenAsleepOrNotRideable()
        {
            // One world serves every case; each case moves 20 units on with goto so the earlier
            // boars stay out of reach.
            var cmd = Boot.World(out var world, headless: true);
            // Too small: a plain boar saddled while any boar could carry.
            cmd.Run("set 1_-_General RideMinSize 0");
            // RideMinSize is 0 only while this boar is saddled, then raised to 1.15 so the same
            // boar is below it when mounted; the refusal names the level at which it will be big
            // enough.
            var small = Saddled(cmd, "Boar");
            cmd.Run("set 1_-_General RideMinSize 1.15");
            Assert.Contains("too small to carry you. It grows big enough at level 6", Mount(cmd, small));
            Assert.False(Me.IsRiding());

            // Bags open: refused until they are shut.
            cmd.Run("goto 20 0");
            var packed = Saddled(cmd, "Boar 2", "PigRiding_LightWarHarness", 5);
            Assert.Equal(Core.TackKind.LightWarHarness, packed.Kind);
            // Opening the bags directly keeps the inventory on screen; mounting is answered In use
            // while it shows and works after close.
            packed.Bags.Interact(Me, false, false);
            Assert.True(InventoryGui.IsVisible());
            Assert.Contains("In use", Mount(cmd, packed));
            Assert.False(Me.IsRiding());
            cmd.Run("close");
            Mount(cmd, packed);
            Assert.True(Me.IsRiding());
            // Gets off so the next case starts on foot.
            cmd.Run("e");

            // Not rideable: bags alone carry no saddle to sit on, and a request for the seat is refused.
            cmd.Run("goto 40 0");
            var bags = Saddled(cmd, "Boar 2", "PigRiding_Saddlebags");
            Assert.Equal(Core.TackKind.Saddlebags, bags.Kind);
            // Where a seat would be, the pack sits: E opens it.
            Mount(cmd, bags);
            Assert.False(Me.IsRiding());
            Assert.Same(bags.Bags, InventoryGui.instance.m_currentContainer);
            cmd.Run("close");
            // Asking for control over the network skips the interaction; one frame lets the call
            // run, and a seat user still at 0 shows a bags-only boar refuses a rider either way.
            bags.NView.InvokeRPC("RequestControl", Me.GetPlayerID());
            world.Frames(1);
            Assert.False(Me.IsRiding());
            Assert.Equal(0L, bags.Saddle.GetUser());

            // Asleep: a Jofurr felled by no player sleeps and carries nobody.
            cmd.Run("goto 60 0");
            var born = Jofurr(cmd);
            // 1000 damage from the command brings the Jofurr down; while asleep it answers E with
            // In use.
            cmd.Run($"hit {cmd.Id(born.gameObject)} 1000");
            Assert.True(born.Asleep);
            Assert.Contains("In use", Mount(cmd, born));
            Assert.False(Me.IsRiding());
        }

        [Fact]
        public void JumpLeapsAndCostsStaminaOnlyWhenItRose()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            var full = gear.Saddle.GetStamina();
            cmd.Run("jump");
            Assert.True(gear.Character.GetVelocity().y > 5f);
            // The first jump rises faster than 5 up and takes exactly LeapStamina, compared to 2
            // decimals.
            Assert.Equal(full - Cfg.LeapStamina.Value, gear.Saddle.GetStamina(), 2);
            // In the air there is nothing to leap from.
            cmd.Run("jump");
            Assert.Equal(full - Cfg.LeapStamina.Value, gear.Saddle.GetStamina(), 1);
            // 0.2 s later the boar is still above 0.5, so it really left the ground, and the rider
            // stayed on.
            world.Wait(0.2f);
            Assert.True(gear.transform.position.y > 0.5f);
            Assert.True(Me.IsRiding());

            // Two seconds is long enough to land before the no-rise case.
            world.Wait(2f);
            Assert.True(gear.Character.IsOnGround());
            // With LeapUp at 0 the jump does not lift the boar, so no stamina is taken.
            cmd.Run("set 4_-_Riding LeapUp 0");
            var before = gear.Saddle.GetStamina();
            cmd.Run("jump");
            Assert.Equal(before, gear.Saddle.GetStamina(), 1);
            Assert.True(Me.IsRiding());
        }

        [Fact]
        public void AttackGoresAndSecondaryChargesIntoAHarderGore()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            var boar = gear.transform.position;

            // Attack: the boar turns to the rider's look and gores the lox ahead.
            Me.SetLookDir(Vector3.forward);
            // The lox is placed 1.6 units along the look so the gore lands on it.
            var lox = Put(world, "Lox", boar + Vector3.forward * 1.6f);
            var full = gear.Saddle.GetStamina();
            cmd.Run("attack");
            Assert.True(gear.Character.InAttack());
            // The boar attacks, not the rider: the player stays out of attack and seated.
            Assert.False(Me.InAttack());
            Assert.True(Me.IsRiding());
            Assert.Equal(full - Cfg.GoreStamina.Value, gear.Saddle.GetStamina(), 1);
            // 0.9 s lets the gore's hit land before the lox's last hit is read.
            world.Wait(0.9f);
            Assert.Same(gear.Character, lox.m_lastHit.GetAttacker());
            // The plain gore's hit is kept as the baseline for the charge's multipliers.
            var plain = lox.m_lastHit;
            Assert.True(plain.GetTotalDamage() > 0f);

            // Secondary: a run at 1.6 times along the look, then a gore 1.75 times as hard, pushing twice as far.
            Me.SetLookDir(Vector3.left);
            var target = Put(world, "Lox", gear.transform.position + Vector3.left * 9f);
            // Stamina is refilled so the charge's cost is measured from full.
            gear.Saddle.SetStamina(full);
            var from = gear.transform.position;
            cmd.Run("secondary");
            Assert.True(gear.ChargeRunning);
            Assert.Equal(full - Cfg.ChargeStamina.Value, gear.Saddle.GetStamina(), 1);
            var top = 0f;
            // Samples horizontal speed each frame until the charge turns into its attack, at most
            // 40 frames, keeping the peak in top.
            for (var i = 0; i < 40 && !gear.Character.InAttack(); i++)
            {
                world.Frames(1);
                top = Mathf.Max(top, Flat(gear.Character.GetVelocity()));
            }
            // Expected peak is run speed × 1.6 × (1 + flat bonus); run 7 with a bonus of 0.2 gives
            // 7 × 1.6 × 1.2 = 13.44, within 0.3.
            Assert.Equal(gear.Character.m_runSpeed * 1.6f * (1f + Cfg.FlatRunBonus.Value), top, 0.3f);
            // Charging left lowers x, so the boar covered more than 4 units.
            Assert.True(from.x - gear.transform.position.x > 4f);
            world.Wait(0.9f);
            var heavy = target.m_lastHit;
            Assert.Same(gear.Character, heavy.GetAttacker());
            Assert.Equal(plain.GetTotalDamage() * 1.75f, heavy.GetTotalDamage(), 2);
            Assert.Equal(plain.m_pushForce * 2f, heavy.m_pushForce, 2);
            Assert.True(Me.IsRiding());
        }

        [Fact]
        public void TooLittleStaminaLeavesTheBoarOutOfBreath()
        {
            var cmd = Boot.World(out var world, headless: true);
            // A Jofurr is used so that F has a rampage to refuse as well; each press starts at 5
            // stamina, must be answered out of breath and must spend nothing.
            var gear = Jofurr(cmd);
            Mount(cmd, gear);
            foreach (var press in new[] { "jump", "attack", "secondary", "key F" })
            {
                gear.Saddle.SetStamina(5f);
                Assert.Contains("out of breath", cmd.Run(press));
                Assert.True(gear.Saddle.GetStamina() >= 5f);
            }
            // None of the four presses started an action.
            Assert.False(gear.Character.InAttack() || gear.ChargeRunning || gear.RampageRunning);
            Assert.True(Me.IsRiding());
        }

        [Fact]
        public void FOnARiddenJofurrRampagesAlongTheLookAndRamsEachEnemyOnce()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Jofurr(cmd);
            Mount(cmd, gear);
            Me.SetLookDir(Vector3.right);
            var from = gear.transform.position;
            // The lox at 8 and the neck at 20 both lie on the path along +x.
            var lox = Put(world, "Lox", from + Vector3.right * 8f);
            var neck = Put(world, "Neck", from + Vector3.right * 20f);
            var full = gear.Saddle.GetStamina();
            cmd.Run("key F");
            Assert.True(gear.RampageRunning);
            Assert.Equal(full - Cfg.RampageStamina.Value, gear.Saddle.GetStamina(), 1);
            var top = 0f;
            // 150 frames give the rampage time to start, run and end on its own.
            for (var i = 0; i < 150; i++)
            {
                world.Frames(1);
                top = Mathf.Max(top, Flat(gear.Character.GetVelocity()));
            }
            Assert.False(gear.RampageRunning);
            Assert.True(Me.IsRiding());
            // Peak speed follows the same rule as the charge.
            Assert.Equal(gear.Character.m_runSpeed * 1.6f * (1f + Cfg.FlatRunBonus.Value), top, 0.3f);
            var moved = gear.transform.position - from;
            // Over 30 units along x with under 0.5 of sideways drift: the run holds the look
            // direction.
            Assert.True(moved.x > 30f && Mathf.Abs(moved.z) < 0.5f);
            // One ram each: the lox lost one ram's damage, the neck died of it.
            Assert.Same(gear.Character, lox.m_lastHit.GetAttacker());
            // Health is max minus a single hit, so the lox was rammed only once.
            Assert.Equal(lox.GetMaxHealth() - lox.m_lastHit.GetTotalDamage(), lox.GetHealth(), 2);
            // Unity's equality makes a destroyed object equal null, so this shows the neck was
            // killed and removed.
            Assert.True(neck == null);

            // A plain boar has no rampage.
            cmd.Run("e");
            // A fresh spot keeps the plain boar away from the Jofurr.
            cmd.Run("goto 0 60");
            var plain = Saddled(cmd);
            Mount(cmd, plain);
            full = plain.Saddle.GetStamina();
            cmd.Run("key F");
            // Rampage() itself also returns false for a plain boar, and stamina stays untouched.
            Assert.False(plain.RampageRunning || plain.Rampage());
            Assert.Equal(full, plain.Saddle.GetStamina());
        }

        [Fact]
        public void WithNoInputARiddenBoarStaysPutUnlessItFightsOnItsOwn()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            var at = gear.transform.position;
            // A raspberry 4 units to the side is food the hungry boar would go for.
            var berry = Object.Instantiate(ObjectDB.instance.GetItemPrefab("Raspberry"), at + Vector3.left * 4f, Quaternion.identity);
            Assert.True(gear.Tameable.IsHungry());
            // Over 12 s with no input the boar moves less than 5 cm and the berry remains.
            world.Wait(12f);
            Assert.True(Vector3.Distance(at, gear.transform.position) < 0.05f);
            Assert.True(berry != null);

            // Left to its own mind, the boar goes on with what its AI wants: the berry.
            cmd.Run("set 1_-_General MountFightsOnItsOwn true");
            world.Wait(12f);
            Assert.True(berry == null);
            Assert.True(Me.IsRiding());
        }

        [Fact]
        public void ARiddenBoarRunsFasterOnLevelGroundAndKeepsItsPaceUpASteepClimb()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            Me.SetLookDir(Vector3.right);
            cmd.Run("move forward run");
            world.Wait(1.5f);
            var run = gear.Character.m_runSpeed;
            // On flat ground the speed is run speed plus the flat bonus, within 0.1.
            Assert.Equal(run * (1f + Cfg.FlatRunBonus.Value), Flat(gear.Character.GetVelocity()), 0.1f);

            // Up a 32 degree slope: the run along it, without the bonus, keeps its climb.
            var x0 = gear.transform.position.x + 1f;
            var tan = Mathf.Tan(32f * Mathf.Deg2Rad);
            // Ground is 0 up to x0, one unit ahead, then rises by tan 32° ≈ 0.625 per unit, so 4
            // units past x0 it is 2.5 high.
            Physics.Ground = p => Mathf.Max(0f, (p.x - x0) * tan);
            world.Wait(1.5f);
            var y = gear.transform.position.y;
            // Above 2 and still on the ground after 1.5 s, so the boar walked up the slope rather
            // than leaping.
            Assert.True(y > 2f && gear.Character.IsOnGround());
            // Expected vertical speed is run × sin 32° × cos 32°; run 7 gives 7 × 0.530 × 0.848 ≈
            // 3.15.
            var climb = run * Mathf.Sin(32f * Mathf.Deg2Rad) * Mathf.Cos(32f * Mathf.Deg2Rad);
            Assert.Equal(climb, gear.Character.GetVelocity().y, 0.1f);
            world.Wait(1f);
            // Over one more second the height gained matches that speed, within 0.2.
            Assert.Equal(climb, gear.transform.position.y - y, 0.2f);
            Assert.True(Me.IsRiding());
        }

        [Fact]
        public void TheHintListsTheKeysAndFForAJofurrWhenItIsOn()
        {
            var cmd = Boot.World(out var world, headless: true);
            var plain = Saddled(cmd);
            var hint = Mount(cmd, plain);
            // The exact hint, each key wrapped in yellow bold tags, must be in what E printed.
            Assert.Contains("Gore [<color=yellow><b>Mouse0</b></color>]  Charge [<color=yellow><b>Mouse2</b></color>]  Leap [<color=yellow><b>Space</b></color>]  Dismount [<color=yellow><b>E</b></color>]", hint);
            Assert.DoesNotContain("Rampage", hint);
            cmd.Run("e");

            cmd.Run("goto 30 0");
            var born = Jofurr(cmd);
            Assert.Contains("Rampage [<color=yellow><b>F</b></color>]", Mount(cmd, born));
            cmd.Run("e");
            // With hints off, mounting still works but prints no key list.
            cmd.Run("set 9_-_Client ShowRidingHints false");
            var quiet = Mount(cmd, born);
            Assert.True(Me.IsRiding());
            Assert.DoesNotContain("Gore", quiet);
        }

        [Fact]
        public void TheCameraEyeFollowsTheSeatNotTheRidersBobbingHead()
        {
            var cmd = Boot.World(out var world, headless: true);
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            var seat = gear.Saddle.m_attachPoint;
            // Captured before any bobbing, so later changes to the eye do not move Expected.
            var head = Me.m_eye.localPosition;
            // Seat position plus the captured head offset turned by the seat's rotation, raised
            // 0.3.
            Vector3 Expected() => seat.position + seat.rotation * head + Vector3.up * 0.3f;
            world.Wait(1.2f);
            var eye = GameCamera.instance.GetOffsetedEyePos();
            Assert.True(Vector3.Distance(Expected(), eye) < 0.05f);
            // The camera sits m_distance behind the eye along the rider's look.
            Assert.True(Vector3.Distance(eye - Me.m_eye.forward * GameCamera.instance.m_distance, GameCamera.instance.transform.position) < 0.05f);
            // The rider's head bobs; the eye stays with the seat.
            Me.m_eye.localPosition = head + Vector3.up * 0.2f;
            world.Wait(0.5f);
            Assert.True(Vector3.Distance(eye, GameCamera.instance.GetOffsetedEyePos()) < 0.01f);
            // Restores the head so the rest of the test measures from the offset without the bob.
            Me.m_eye.localPosition = head;

            Me.SetLookDir(Vector3.right);
            cmd.Run("move forward run");
            world.Wait(1.5f);
            cmd.Run("move none");
            world.Wait(1.5f);
            // After riding off and stopping, the eye has moved more than 5 units yet still follows
            // the seat, with the rider still on it.
            Assert.True(Vector3.Distance(eye, GameCamera.instance.GetOffsetedEyePos()) > 5f);
            Assert.True(Vector3.Distance(Expected(), GameCamera.instance.GetOffsetedEyePos()) < 0.05f);
            Assert.True(Vector3.Distance(Me.transform.position, seat.position) < 0.01f);
        }

        [Fact]
        public void BetterRidingStrikesFromALoxSaddleButABoarGoresWithoutIt()
        {
            // Boots its own world with betterRiding on, so both mounts are tried with Better
            // Riding present.
            var cmd = new Commands(StandInWorld.Start(Boot.NewFolder(), headless: true, betterRiding: true));
            var lox = cmd.Id(Boot.Spawn(cmd, "Lox"));
            cmd.Run("tame");
            cmd.Run("give SaddleLox");
            cmd.Run($"look {lox}");
            cmd.Run("use SaddleLox");
            // The lox's head hides its saddle from the front: it is aimed at from the side.
            cmd.Run("goto 2.5 3");
            // The offset 0 2.1 -0.1 aims at the saddle from the side.
            cmd.Run($"look {lox} 0 2.1 -0.1");
            cmd.Run("e");
            Assert.True(Me.IsRiding());
            Assert.Contains("[message] Better Riding: you strike from the saddle", cmd.Run("attack"));

            cmd.Run("goto 20 0");
            var gear = Saddled(cmd);
            Mount(cmd, gear);
            // On a boar the same attack prints no Better Riding message and the boar gores
            // instead.
            Assert.DoesNotContain("Better Riding", cmd.Run("attack"));
            Assert.True(gear.Character.InAttack());
        }
    }
}
