/*
 * Runs a scripted in-game check of boar growth: experience and levels, size and health scaling,
 * the rule that only a boar big enough may take a saddle, the stronger Boarborn with its sleep in
 * place of death, and Boarborn blood passing to piglets. Each step spawns or changes objects,
 * waits in real time so components and network state can catch up, then records a pass or fail
 * through Check and adds hover text to _report. Spawn points are offsets from the shared _spot, so
 * the boars stand apart. Config values changed for a step are reset afterwards, and Flush ends the
 * run.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PigRiding.Core;
using PigRiding.Gameplay;
using PigRiding.Visual;
using UnityEngine;

namespace PigRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private System.Collections.IEnumerator GrowScene()
        {
            var player = Player.m_localPlayer;
            // The scene setup coroutine must finish before any boar is spawned, so it is awaited
            // rather than started alongside.
            yield return StartCoroutine(Scene(player));
            HookDamage();

            var saved = Cfg.Grow;
            // The boolean chooses the Boarborn variant, as the Boarborn checks further down show;
            // this one is a plain boar.
            var boar = TameBoar(_spot, 90f, false, 1, 0, Coat.Gold);
            // Realtime waits keep the timing independent of the game's time scale.
            yield return new WaitForSecondsRealtime(1f);

            // ordinary growth
            var growth = boar.Growth;
            Check(growth != null && growth.Grows && growth.Level == 1,
                $"a plain tame boar grows (level {growth?.Level})");
            Check(boar.Tameable.m_commandable, "tame boars can be told to follow and stay");
            Check(Mathf.Abs(boar.transform.localScale.x - 1f) < 0.01f,
                $"level 1 is the boar's own size = {boar.transform.localScale.x:0.00}");
            // At level 1 the boar is under the ride level of 6, which the saddle check below
            // relies on.
            Check(!growth.CanCarry && growth.RideLevel == 6,
                "too small to carry a rider, big enough from level 6 (ride level " +
                $"{growth.RideLevel})");

            // a saddle is refused while the boar is too small
            var saddle = GiveTack(player, TackKind.Saddle, 1);
            boar.TryEquip(player, saddle);
            yield return new WaitForSecondsRealtime(0.5f);
            // A refused saddle must leave the item in the player's inventory and the boar bare
            // (Kind None), not consume it.
            Check(boar.Kind == TackKind.None && player.GetInventory().ContainsItem(saddle),
                "the saddle does not go on a boar too small for a rider");
            boar.TryEquip(player, GiveTack(player, TackKind.Saddlebags, 1));
            yield return new WaitForSecondsRealtime(0.8f);
            Check(boar.Kind == TackKind.Saddlebags, "a small boar carries saddlebags");
            var hover = boar.Tameable.GetHoverText();
            _report.Add("hover plain level 1: " + Flat(hover));
            // The expected lines are built through Lang.T with the same arguments (level 1,
            // experience 0 of 50), so the check follows the current language.
            Check(hover.Contains(Lang.T("pr_level_line", 1, Lang.T("pr_level_xp", 0, 50))) &&
                  hover.Contains(Lang.T("pr_too_small_line")),
                "the hover shows level, experience and 'too small'");

            // experience: 60 m at the master's side = 4 xp
            boar.AI.SetFollowTarget(player.gameObject);
            // Walking the boar in six 10 m steps covers 60 m; at 4 experience expected, that is 15
            // m per point.
            var at = boar.transform.position;
            for (var i = 1; i <= 6; i++)
            {
                boar.transform.position = at + Vector3.forward * 10f * i;
                // Two frames per step give per-frame updates a chance to register each 10 m move
                // before the next one.
                yield return null;
                yield return null;
            }
            yield return new WaitForSecondsRealtime(0.3f);
            Check(Mathf.Abs(growth.Xp - 4f) < 0.01f,
                $"60 m beside its owner give 4 experience = {growth.Xp:0.0}");
            boar.AI.SetFollowTarget(null);
            // The boar goes back to its start point so later spawns and the camera shot find it
            // where expected.
            boar.transform.position = at;

            // the last blow feeds the hunter
            var hunter = Dummy(_spot + new Vector3(3f, 0f, 3f));
            // A 10-health dummy makes the 500 blunt hit certainly lethal, so the kill reward is
            // what gets tested.
            hunter.SetMaxHealth(10f);
            hunter.SetHealth(10f);
            yield return new WaitForSecondsRealtime(0.3f);
            var blow = new HitData { m_point = hunter.GetCenterPoint() };
            blow.m_damage.m_blunt = 500f;
            // Naming the boar as attacker is what credits it with the kill.
            blow.SetAttacker(boar.Character);
            hunter.Damage(blow);
            yield return new WaitForSecondsRealtime(1f);
            // 4 experience from walking plus 15 for the kill gives 19.
            Check(Mathf.Abs(growth.Xp - 19f) < 0.01f,
                $"a killing blow gives 15 experience (4 → {growth.Xp:0.0})");

            // level 6: only then can it carry a rider; the saddle goes on
            var full = boar.Character.GetMaxHealth();
            // Adding the difference lands exactly on the level 6 threshold (750), so the check
            // sees the lowest amount that reaches it.
            growth.AddXp(GrowRules.XpFor(6) - growth.Xp);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(growth.Level == 6, $"750 experience is level 6 = {growth.Level}");
            Check(Mathf.Abs(boar.transform.localScale.x - GrowRules.Size(6, false, saved)) < 0.01f,
                $"a level 6 boar is {GrowRules.Size(6, false, saved):0.000} times its size = " +
                $"{boar.transform.localScale.x:0.000}");
            // Health is compared as a ratio to the level 1 maximum read before levelling, so level
            // 6 must triple it.
            Check(Mathf.Abs(boar.Character.GetMaxHealth() / full - 3f) < 0.02f,
                $"and has 3 times the health ({full:0.0} → {boar.Character.GetMaxHealth():0.0})");
            Check(growth.CanCarry, "a plain boar of level 6 carries a rider");

            // The saddlebags come off first; the saddle is then tried on the now-large boar.
            boar.RequestUnequip(player);
            yield return new WaitForSecondsRealtime(1f);
            boar.TryEquip(player, GiveTack(player, TackKind.Saddle, 1));
            yield return new WaitForSecondsRealtime(0.8f);
            Check(boar.Kind == TackKind.Saddle, "now the saddle goes on");

            // level 10, and a three-star boar
            growth.AddXp(GrowRules.XpFor(10) - growth.Xp);
            yield return new WaitForSecondsRealtime(0.5f);
            // Level 10 scales a plain boar to 1.3.
            Check(growth.Level == 10 && Mathf.Abs(boar.transform.localScale.x - 1.3f) < 0.01f,
                $"level 10: 1.3 times its size = {boar.transform.localScale.x:0.00}");
            var stars = TameBoar(_spot + new Vector3(-4f, 0f, 0f), 90f, false, 1, 3, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            var visual = stars.Character.GetComponentInChildren<LevelEffects>()?.transform;
            // The shown size multiplies the root scale by the LevelEffects visual's scale, since a
            // starred boar's visual carries its own scale; with no visual the factor is 1.
            var shown = stars.transform.localScale.x *
                        (visual != null ? visual.localScale.x : 1f);
            Check(Mathf.Abs(shown - 1.3f) < 0.01f,
                $"a three-star boar is 1.3 times a boar's size (root {stars.transform.localScale.x:0.000} " +
                $"× visual {visual?.localScale.x:0.00}) = {shown:0.000}");
            Check(stars.Growth.CanCarry, "a three-star boar carries a rider from level 1");

            // the Boarborn: black, stronger, its own tusks
            var born = TameBoar(_spot + new Vector3(4f, 0f, 0f), 90f, true, 1, 0, Coat.Night);
            yield return new WaitForSecondsRealtime(1f);
            // The m_name compared is the localisation key, not the translated text.
            Check(born.Growth.IsBorn && born.Character.m_name == "$pr_boarborn",
                "the Boarborn has its own name");
            Check(Mathf.Abs(born.Character.GetMaxHealth() - 50f) < 0.5f,
                $"a Boarborn of level 1 has 50 health = {born.Character.GetMaxHealth():0.0}");
            var colour = RestBody.BodyRenderer(born.transform)?.sharedMaterial;
            Check(colour != null && colour.name.Contains("_boarborn2"),
                "its bristles are tinted night black (material " + colour?.name + ")");

            var target = Dummy(_spot + new Vector3(4f, 0f, 4f));

            // Each call resets the target to 1000 health, so the returned loss is the damage of
            // that one hit alone.
            float Blow(Character attacker)
            {
                target.SetMaxHealth(1000f);
                target.SetHealth(1000f);
                var hit = new HitData { m_point = target.GetCenterPoint() };
                hit.m_damage.m_blunt = 10f;
                hit.SetAttacker(attacker);
                target.Damage(hit);
                return 1000f - target.GetHealth();
            }

            yield return new WaitForSecondsRealtime(0.3f);
            var h1 = Blow(born.Character);
            // AddXp is given the full level 10 amount on top of the Boarborn's current experience.
            born.Growth.AddXp(GrowRules.XpFor(10));
            yield return new WaitForSecondsRealtime(0.3f);
            var h10 = Blow(born.Character);
            // With 10 blunt in, level 1 deals 15 (1.5 times) and level 10 deals 60 (6 times).
            Check(Mathf.Abs(h1 - 15f) < 0.1f && Mathf.Abs(h10 - 60f) < 0.1f,
                $"the Boarborn's tusks: 10 blunt hits 15 at level 1 and 60 at level 10 " +
                $"({h1:0.0}, {h10:0.0})");
            // A Boarborn goes from 50 health at level 1 to 500 at level 10, and its 1.625 size is
            // 1.25 times a plain boar's 1.3.
            Check(Mathf.Abs(born.Character.GetMaxHealth() - 500f) < 0.5f &&
                  Mathf.Abs(born.transform.localScale.x - 1.625f) < 0.01f,
                $"level 10: 500 health and 1.625 times a boar's size " +
                $"({born.Character.GetMaxHealth():0}, {born.transform.localScale.x:0.00})");
            hover = born.Tameable.GetHoverText();
            _report.Add("hover Boarborn level 10: " + Flat(hover));
            Check(hover.Contains(Lang.T("pr_boarborn")) && hover.Contains(Lang.T("pr_level_max")),
                "the hover names the Boarborn and 'fully grown'");
            // Captures a shot named g_sizes from the view that Look builds, with the boars set out
            // side by side.
            yield return StartCoroutine(MainShot("g_sizes",
                Look(_spot + new Vector3(0f, 0.8f, 0f), 180f, 9f, 1.4f)));

            // a fallen Boarborn sleeps instead of dying
            Cfg.HibernationSeconds.Value = 4f;
            // The sleep time was just cut to 4 seconds so the wake-up can be awaited below; a
            // 99999 blunt hit would kill any ordinary creature.
            var killer = new HitData { m_point = born.Character.GetCenterPoint() };
            killer.m_damage.m_blunt = 99999f;
            killer.SetAttacker(target);
            born.Character.Damage(killer);
            yield return new WaitForSecondsRealtime(1f);
            // The born != null term uses Unity's null check, failing if the object was destroyed.
            Check(born.Growth.Sleeping && !born.Character.IsDead() && born != null,
                "the fallen Boarborn sleeps instead of dying");
            var health = born.Character.GetHealth();
            born.Character.Damage(killer);                     // asleep: untouchable
            yield return new WaitForSecondsRealtime(0.3f);
            Check(born.Character.GetHealth() >= health - 0.01f,
                "a sleeping Boarborn cannot be hurt");
            // Leap and Charge return false while asleep.
            Check(!born.Leap() && !born.Charge(born.transform.forward),
                "a sleeping Boarborn neither leaps nor charges");
            // The wait is capped at 10 seconds so a boar that never wakes cannot stall the
            // coroutine.
            var wake = Time.realtimeSinceStartup + 10f;
            while (born.Growth.Sleeping && Time.realtimeSinceStartup < wake)
                yield return null;
            // On waking its health is 30 % of maximum, within 2 %.
            Check(!born.Growth.Sleeping &&
                  Mathf.Abs(born.Character.GetHealth() / born.Character.GetMaxHealth() - 0.3f) < 0.02f,
                $"it wakes with 30 % health ({born.Character.GetHealth():0}/" +
                $"{born.Character.GetMaxHealth():0})");
            // The sleep time goes back to its configured default before the plain boar's death
            // check.
            Cfg.HibernationSeconds.Value = (float)Cfg.HibernationSeconds.DefaultValue;
            if (target != null) target.m_nview.Destroy();
            var death = boar.transform.position;
            var kill = new HitData { m_point = death };
            // Generic damage with no attacker set kills the plain boar, which has no sleep.
            kill.m_damage.m_damage = 99999f;
            boar.Character.Damage(kill);
            yield return new WaitForSecondsRealtime(1f);
            // A boar that is destroyed, lost its Character, or is dead all count as a pass.
            Check(boar == null || boar.Character == null || boar.Character.IsDead(),
                "a plain boar dies as ever");

            // a Boarborn sow's piglet carries the blood
            var sow = TameBoar(_spot + new Vector3(0f, 0f, 6f), 0f, true, 3, 1, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            // Instance IDs of every existing Growup are taken first, so the piglet born next is
            // the one not in this list.
            var piglets = FindObjectsByType<Growup>(FindObjectsSortMode.None).Select(x => x.GetInstanceID())
                .ToList();
            // Setting the pregnant value in the ZDO and invoking the private Procreate by
            // reflection forces a birth at once instead of waiting.
            sow.NView.GetZDO().Set(ZDOVars.s_pregnant, 1L);
            var breed = sow.GetComponent<Procreation>();
            AccessTools.Method(typeof(Procreation), "Procreate")
                .Invoke(breed, null);
            yield return new WaitForSecondsRealtime(0.5f);
            var piglet = FindObjectsByType<Growup>(FindObjectsSortMode.None)
                .FirstOrDefault(x => !piglets.Contains(x.GetInstanceID()));
            Check(piglet != null, "the Boarborn sow gives birth");
            // A Blood value of 1 in the piglet's ZDO marks inherited Boarborn blood; 0 is the
            // default read when it is absent.
            Check(piglet != null && piglet.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Blood, 0) == 1,
                "the piglet carries Boarborn blood");
            if (piglet != null)
            {
                var saveChance = Cfg.BoarbornInheritChance.Value;
                // A chance of 1 makes the result certain; the old value is put back at the end of
                // this block.
                Cfg.BoarbornInheritChance.Value = 1f;          // this piglet will change
                // A grow time of zero lets the reflected GrowUpdate call mature the piglet
                // straight away.
                piglet.m_growTime = 0f;
                yield return new WaitForSecondsRealtime(0.2f);
                var pigletAt = piglet.transform.position;
                var before = FindObjectsByType<BoarGrowth>(FindObjectsSortMode.None)
                    .Select(x => x.GetInstanceID()).ToList();
                AccessTools.Method(typeof(Growup), "GrowUpdate")  // the piglet grows up
                    .Invoke(piglet, null);
                yield return new WaitForSecondsRealtime(0.5f);
                // The grown boar is found as a BoarGrowth that did not exist before and stands
                // within 2 m of where the piglet was.
                var grown = FindObjectsByType<BoarGrowth>(FindObjectsSortMode.None)
                    .Where(x => !before.Contains(x.GetInstanceID()) &&
                                Vector3.Distance(x.transform.position, pigletAt) < 2f)
                    .FirstOrDefault();
                Check(grown != null && grown.IsBorn && grown.Character.IsTamed(),
                    $"with the blood it grows into a tame Boarborn (born {grown?.BornState})");
                // Level counts one more than stars, so a level of at least 2 means at least one
                // star.
                Check(grown != null && grown.Character.GetLevel() >= 2 &&
                      Mathf.Abs(grown.Character.GetHealth() - grown.Character.GetMaxHealth()) < 0.5f,
                    $"the one-star Boarborn grows up at full health " +
                    $"({grown?.Character.GetHealth():0}/{grown?.Character.GetMaxHealth():0}, stars " +
                    $"{grown?.Character.GetLevel() - 1})");
                Cfg.BoarbornInheritChance.Value = saveChance;
            }

            // a plain sow's piglet carries none
            var plain = TameBoar(_spot + new Vector3(-5f, 0f, 6f), 0f, false, 1, 0, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            piglets = FindObjectsByType<Growup>(FindObjectsSortMode.None)
                .Select(x => x.GetInstanceID()).ToList();
            plain.NView.GetZDO().Set(ZDOVars.s_pregnant, 1L);
            AccessTools.Method(typeof(Procreation), "Procreate")
                .Invoke(plain.GetComponent<Procreation>(), null);
            yield return new WaitForSecondsRealtime(0.5f);
            var babe = FindObjectsByType<Growup>(FindObjectsSortMode.None)
                .FirstOrDefault(x => !piglets.Contains(x.GetInstanceID()));
            // Blood 0 here, against 1 above, shows only a Boarborn sow passes it on.
            Check(babe != null && babe.GetComponent<ZNetView>().GetZDO().GetInt(Keys.Blood, 0) == 0,
                "a plain sow's piglet carries no blood");
            // Flush closes the run once all checks are recorded.
            Flush();
        }
    }
}
