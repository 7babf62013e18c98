/*
 * Runs in-world checks of a tamed boar and reports each result through Check, ending with Flush.
 * Multiplayer must run on a client that is not the server. It hands the boar to the server and
 * follows experience, tack, riding, charging, bags, unequipping and a lethal hit across the
 * network. StatsScene measures a level 10 boar's health, damage taken, speed, fire resistance and
 * tooltips under barding of several qualities. Both coroutines wait for state changes with loops
 * bounded by a real-time deadline. A Harmony postfix on Character.RPC_Damage appends every hit
 * received to Hits, and Ride feeds input to the mounted player.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using PigRiding.Core;
using PigRiding.Gameplay;
using UnityEngine;

namespace PigRiding.Dev;

/// <summary>In-game checks of growth, tack, riding and boar stats, run in a live world.</summary>
public partial class SelfTest : MonoBehaviour
{
    /// <summary>Records every RPC_Damage on this client.</summary>
    private static void HookDamage()
    {
        // The patch is applied only once, because a non-null _testHarmony doubles as the
        // already-patched flag.
        if (_testHarmony != null) return;
        _testHarmony = new Harmony("zap.pigriding.selftest");
        // The postfix runs after RPC_Damage itself, and Priority.Last places it after other
        // postfixes on the same method.
        _testHarmony.Patch(AccessTools.Method(typeof(Character), "RPC_Damage"),
            postfix: new HarmonyMethod(typeof(SelfTest), nameof(RecordHit)) { priority = Priority.Last });
    }

    /// <summary>
    /// Harmony binds __instance and hit by parameter name, so renaming either parameter would stop
    /// them being filled.
    /// </summary>
    private static void RecordHit(Character __instance, HitData hit)
    {
        if (hit != null)
        {
            // Each entry stores the damaged character, the attacker, the total damage and the push
            // force, all read after RPC_Damage has run.
            Hits.Add((__instance, hit.GetAttacker(), hit.GetTotalDamage(), hit.m_pushForce));
        }
    }

    private static void Ride(Player p, Vector3 move, bool run = false, bool attack = false, bool secondary = false, bool jump = false)
    {
        // attack and secondary each fill two adjacent arguments, and jump and run their own slots,
        // while the remaining flags stay false. The input lasts only one step, which is why
        // callers repeat it every fixed update.
        p.SetControls(move, attack, attack, secondary, secondary, false, false, jump, false, run, false, false);
    }

    // ---------------------------------------------------------- two-player test

    private IEnumerator Multiplayer()
    {
        Player p = Player.m_localPlayer;
        // God mode keeps the tester alive through charges and hits while the checks run.
        p.SetGodMode(true);
        Check(!ZNet.instance.IsServer(), "this client is not the server");

        // CostOf joins each resource as name:amount with commas, so one resource of Wood with
        // amount 3 gives "Wood:3". A missing recipe gives "-".
        Recipe RecipeNamed(string name) => ObjectDB.instance.m_recipes
            .FirstOrDefault(x => x != null && x.name == name);
        string CostOf(string name) => RecipeNamed(name) == null ? "-"
            : string.Join(",", RecipeNamed(name).m_resources.Select(q => q.m_resItem.name + ":" + q.m_amount));
        Check(CostOf("Recipe_PigRiding_Saddle_Q1") == ServerSaddleRecipe,
            "the server's saddle recipe reached the client (must be Wood:3) = " + CostOf("Recipe_PigRiding_Saddle_Q1"));

        Vector3 spot = FlatSpot(p.transform.position);
        yield return StartCoroutine(GoTo(p, spot));

        Vector3 site = p.transform.position + p.transform.forward * 4f;
        BoarGear g = TameBoar(site, 0f, true, 2, 0, Coat.Ash);
        yield return new WaitForSecondsRealtime(1f);
        yield return StartCoroutine(GiveToServer(g));

        // Recorded only to word the message; the experience check runs against whichever peer owns
        // the boar.
        bool serverOwns = !g.NView.IsOwner();
        Check(g.Growth.IsBorn && g.Growth.Level == 2,
            $"the client sees the Boarborn at level 2 (born {g.Growth.BornState}, level {g.Growth.Level})");

        // experience from the player reaches wherever the master is.
        float xp0 = g.Growth.Xp;
        // The wait below stops once at least 29 has arrived or 6 seconds pass. The check then
        // demands exactly 30, so a gain of 60 from a doubled delivery would fail.
        g.NView.InvokeRPC(Keys.RpcXp, 30f);
        float until = Time.realtimeSinceStartup + 6f;
        while (g.Growth.Xp < xp0 + 29f && Time.realtimeSinceStartup < until) yield return null;
        Check(Mathf.Abs(g.Growth.Xp - xp0 - 30f) < 0.01f,
            $"experience sent to the {(serverOwns ? "server" : "owner")} arrives ({xp0:0} → {g.Growth.Xp:0})");
        yield return new WaitForSecondsRealtime(0.5f);
        // The client-side scale must follow the level it received, compared against GrowRules.Size
        // for a born boar.
        Check(Mathf.Abs(g.transform.localScale.x - GrowRules.Size(g.Growth.Level, true, Cfg.Grow)) < 0.01f,
            $"the client shows the size of its level ({g.transform.localScale.x:0.000})");

        // tack put on by the owning client.
        g.TryEquip(p, GiveTack(p, TackKind.HeavyWarHarness, 6));
        until = Time.realtimeSinceStartup + 10f;
        while (g.Kind != TackKind.HeavyWarHarness && Time.realtimeSinceStartup < until) yield return null;
        Check(g.Kind == TackKind.HeavyWarHarness && g.Quality == 6,
            $"the owner put the harness on (kind {g.Kind}, q {g.Quality})");
        Check(!p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.HeavyWarHarness),
            "the harness left the client's inventory");

        _holdOwners = false;
        yield return new WaitForSecondsRealtime(1f);
        Check(g.ShownKind == TackKind.HeavyWarHarness && g.Saddle.gameObject.activeSelf,
            "the client shows it and the saddle is on");
        // Expected health is 10 × growth factor × 1.5 for the harness; a factor of 2 would give
        // 30.
        float grownHealth = 10f * GrowRules.HealthFactor(g.Growth.Level, true, Cfg.Grow) * 1.5f;
        Check(Mathf.Abs(g.Character.GetMaxHealth() - grownHealth) < 1f,
            $"the client sees grown health plus the harness bonus (must be {grownHealth:0}) = {g.Character.GetMaxHealth():0}");

        // piece 2 on a piece 1 is refused and kept.
        g.TryEquip(p, GiveTack(p, TackKind.Saddlebags, 1));
        yield return new WaitForSecondsRealtime(1f);
        // The refused piece must still be in the inventory, since a refusal that consumed it would
        // lose the item.
        Check(p.GetInventory().GetAllItems().Any(i => Items.KindOf(i) == TackKind.Saddlebags),
            "a second piece is refused on the client and kept");

        // riding and charging are owner RPCs.
        var pc = p.GetComponent<PlayerController>();
        // The controller is disabled so live input does not overwrite the controls Ride sets each
        // physics step.
        if (pc != null) pc.enabled = false;
        yield return StartCoroutine(Mount(p, g));
        until = Time.realtimeSinceStartup + 5f;
        while (!g.NView.IsOwner() && Time.realtimeSinceStartup < until) yield return null;
        Check(p.IsRiding() && g.NView.IsOwner(), "riding makes the client the boar's owner");

        Vector3 start = g.transform.position;
        // Looking along the boar's forward axis makes forward input carry it straight ahead from
        // start.
        p.SetLookDir(g.transform.forward);
        float t0 = Time.time;
        // Covering more than 8 m in 2.5 s needs an average above 3.2 m/s, so a boar that ignores
        // input fails.
        while (Time.time - t0 < 2.5f) { Ride(p, Vector3.forward, true); yield return new WaitForFixedUpdate(); }
        Check(Utils.DistanceXZ(start, g.transform.position) > 8f,
            $"the client rides it ({Utils.DistanceXZ(start, g.transform.position):0.0} m)");

        // Secondary alone, with no movement, starts the charge, which must be running one fixed
        // step later.
        Ride(p, Vector3.zero, false, false, true, false);
        yield return new WaitForFixedUpdate();
        Check(g.ChargeRunning, "the client's boar charges");
        t0 = Time.time;
        while (Time.time - t0 < 2.5f) { Ride(p, Vector3.back); yield return new WaitForFixedUpdate(); }
        // Dismounting comes before the controller is restored, so normal input never drives the
        // mount.
        p.StopDoodadControl();
        if (pc != null) pc.enabled = true;

        yield return new WaitForSecondsRealtime(1f);

        // the bags stay reachable.
        g.Bags.Interact(p, false, false);
        until = Time.realtimeSinceStartup + 5f;
        while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < until) yield return null;
        Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == g.Bags,
            "the client opens the bags");
        InventoryGui.instance.Hide();
        yield return new WaitForSecondsRealtime(1f);

        // the tack comes off, taken from beside the boar.
        Stand(p, g.transform.position + g.transform.right * -4f * g.transform.localScale.x);
        yield return new WaitForSecondsRealtime(0.5f);
        g.RequestUnequip(p);
        until = Time.realtimeSinceStartup + 6f;
        while (g.Kind != TackKind.None && Time.realtimeSinceStartup < until) yield return null;
        Check(g.Kind == TackKind.None, "the harness comes off");
        yield return new WaitForSecondsRealtime(1.5f);
        // After 1.5 s the harness may lie on the ground or already be auto-picked up, so both
        // places are searched.
        ItemDrop dropped = UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
            .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.HeavyWarHarness);
        ItemDrop.ItemData held = p.GetInventory().GetAllItems()
            .FirstOrDefault(i => Items.KindOf(i) == TackKind.HeavyWarHarness);
        // A quality of 0 means the harness was found nowhere.
        int q = dropped != null ? dropped.m_itemData.m_quality : (held?.m_quality ?? 0);
        Check(q == 6, $"and comes back as an item with its quality (q {q}, {(dropped != null ? "on the ground" : held != null ? "picked up" : "missing")})");

        // a fallen Boarborn is put to sleep by its owner, not killed.
        yield return StartCoroutine(GiveToServer(g));
        var killed = new HitData { m_point = g.Character.GetCenterPoint() };
        // 99999 blunt is far beyond any health in these tests, so the hit is lethal unless the
        // owner intervenes.
        killed.m_damage.m_blunt = 99999f;
        g.Character.Damage(killed);
        until = Time.realtimeSinceStartup + 6f;
        while (!g.Growth.Sleeping && Time.realtimeSinceStartup < until) yield return null;
        Check(g.Growth.Sleeping && !g.Character.IsDead(),
            "the owner puts the fallen Boarborn to sleep, the client sees it");
        _holdOwners = false;

        Flush();
    }

    /// <summary>Stands beside the boar, takes the saddle and waits until riding.</summary>
    private IEnumerator Mount(Player p, BoarGear g)
    {
        // 1.6 m to the left, scaled by size, puts the saddle within reach. The loop below gives up
        // after 5 s without failing, so callers check IsRiding themselves.
        Stand(p, g.transform.position + g.transform.right * -1.6f * g.transform.localScale.x);
        yield return new WaitForSecondsRealtime(0.3f);
        g.Saddle.Interact(p, false, false);
        float until = Time.realtimeSinceStartup + 5f;
        while (!p.IsRiding() && Time.realtimeSinceStartup < until) yield return null;
    }

    // ------------------------------------------------------------ boar stats

    private Character Dummy(Vector3 at)
    {
        // Placing the spawn 0.1 above the ground height keeps it from starting inside the terrain.
        at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
        var d = Instantiate(ZNetScene.instance.GetPrefab("Neck"), at, Quaternion.identity).GetComponent<Character>();
        // 50000 health lets it absorb repeated hits without dying mid-test.
        d.SetMaxHealth(50000f);
        d.SetHealth(50000f);
        BaseAI ai = d.GetBaseAI();
        if (ai != null) ai.SetAlerted(true);
        return d;
    }

    /// <summary>The centre of a box as Valheim hits it, whatever its frame and scale.</summary>
    private static Vector3 BoxCentre(BoarGear g, Func<HoverBox, bool> which, int index = 0)
    {
        // Takes the index-th box that matches, falling back to the boar's own position when none
        // does.
        HoverBox box = g.Boxes.Where(which).Skip(index).FirstOrDefault();
        // Box.center is local to Frame, so TransformPoint applies that frame's position, rotation
        // and scale.
        return box == null ? g.transform.position : box.Frame.TransformPoint(box.Box.center);
    }

    /// <summary>Turns the look onto a target until the camera holds it for ten frames.</summary>
    private IEnumerator AimAt(Player p, Func<Vector3> target)
    {
        if (GameCamera.instance != null) GameCamera.instance.m_distance = 2f;
        float until = Time.realtimeSinceStartup + 4f;
        int onTarget = 0;
        while (Time.realtimeSinceStartup < until && onTarget < 10)
        {
            Camera cam = Utils.GetMainCamera();
            // The cross product of the unit view direction and the offset to the target is the
            // target's distance from the view ray. It must stay under 0.02 for ten frames in a
            // row; any miss resets the count, and the loop ends after 4 s either way.
            onTarget = cam != null && Vector3.Cross(cam.transform.forward, target() - cam.transform.position).magnitude < 0.02f
                ? onTarget + 1 : 0;
            Vector3 eye = cam != null ? cam.transform.position : p.m_eye.position;
            Vector3 want = (target() - eye).normalized;
            p.SetLookDir(want);
            // Pitch comes from the vertical part of the direction: want.y = 0.5 gives asin 30°, so
            // pitch −30, looking up.
            p.m_lookPitch = -Mathf.Asin(want.y) * Mathf.Rad2Deg;
            p.UpdateEyeRotation();
            yield return null;
        }
    }

    private IEnumerator StatsScene()
    {
        Player p = Player.m_localPlayer;
        yield return StartCoroutine(Scene(p));

        BoarGear g = TameBoar(_spot, 0f, true, 10, 0, Coat.Gold);
        yield return new WaitForSecondsRealtime(1f);

        // heavy barding, quality 1: 8 armour, 10 % more health, 18 % slower.
        float h0 = g.Character.GetMaxHealth();
        // A level 10 born boar is expected at 500, the base for every ratio below.
        Check(Mathf.Abs(h0 - 500f) < 0.5f, $"a level 10 Boarborn has 500 health = {h0:0}");
        g.TryEquip(p, GiveTack(p, TackKind.HeavyBarding, 1));
        yield return new WaitForSecondsRealtime(1f);
        float h1 = g.Character.GetMaxHealth();
        // 500 × 1.10 = 550.
        Check(Mathf.Abs(h1 - h0 * 1.1f) < 0.5f, $"heavy barding q1: max health ×1.10 ({h0:0} → {h1:0})");
        // Raising max health must also raise current health on an unhurt boar.
        Check(Mathf.Abs(g.Character.GetHealth() - h1) < 0.5f,
            $"a healthy boar stays at full health ({g.Character.GetHealth():0}/{h1:0})");

        float hp0 = g.Character.GetHealth();
        var hit = new HitData { m_point = g.transform.position + Vector3.up };
        hit.m_damage.m_slash = 100f;
        g.Character.Damage(hit);
        yield return new WaitForSecondsRealtime(0.5f);
        float took = hp0 - g.Character.GetHealth();
        // 100 slash against armour 8 should leave 92 taken, within 1.
        Check(Mathf.Abs(took - 92f) < 1f, $"100 slash against heavy q1 armour 8 takes 92 = {took:0.0}");

        float spd = 10f;
        g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref spd, Vector3.forward);
        // An 18 % slow turns a speed of 10 into 8.2.
        Check(Mathf.Abs(spd - 8.2f) < 0.01f, $"heavy q1 slows by 18 % (10 → {spd:0.00})");
        Check(g.Character.GetDamageModifiers().m_fire == HitData.DamageModifier.Normal,
            "no fire resistance below quality 7");

        // heavy barding, quality 4: 26 armour.
        g.RequestUnequip(p);
        yield return new WaitForSecondsRealtime(1f);
        g.TryEquip(p, GiveTack(p, TackKind.HeavyBarding, 4));
        yield return new WaitForSecondsRealtime(1f);
        hp0 = g.Character.GetHealth();
        hit = new HitData { m_point = g.transform.position + Vector3.up };
        hit.m_damage.m_slash = 40f;
        g.Character.Damage(hit);
        yield return new WaitForSecondsRealtime(0.5f);
        took = hp0 - g.Character.GetHealth();
        // The expected loss is 400/26 ≈ 15.4, with 0.6 tolerance.
        Check(Mathf.Abs(took - 10f * 40f / 26f) < 0.6f,
            $"40 slash against heavy q4 armour 26 takes {(10f * 40f / 26f):0.0} = {took:0.0}");

        // light barding, quality 7: flametal plates, asksvin hide, fire resistance.
        g.RequestUnequip(p);
        yield return new WaitForSecondsRealtime(1f);
        g.TryEquip(p, GiveTack(p, TackKind.LightBarding, 7));
        yield return new WaitForSecondsRealtime(1f);
        spd = 10f;
        g.Character.GetSEMan().ApplyStatusEffectSpeedMods(ref spd, Vector3.forward);
        Check(Mathf.Abs(spd - 10f) < 0.01f, $"light barding keeps full speed = {spd:0.00}");
        Check(g.Character.GetDamageModifiers().m_fire == HitData.DamageModifier.Resistant,
            "light q7 (flametal, asksvin hide) resists fire");
        // 500 × 1.30 = 650.
        Check(Mathf.Abs(g.Character.GetMaxHealth() - h0 * 1.3f) < 0.5f,
            $"light q7: max health ×1.30 = {g.Character.GetMaxHealth():0}");

        g.RequestUnequip(p);
        yield return new WaitForSecondsRealtime(1f);
        // Unequipping must restore the bare 500 exactly.
        Check(Mathf.Abs(g.Character.GetMaxHealth() - h0) < 0.5f,
            $"without tack the health is the boar's own = {g.Character.GetMaxHealth():0}");

        // the harness, for reference: slots and armour.
        string tip = ItemDrop.ItemData.GetTooltip(GiveTack(p, TackKind.HeavyWarHarness, 6), 6, false, Game.m_worldLevel, -1, false);
        _report.Add("tooltip heavy harness q6: " + Flat(Localization.instance.Localize(tip)));
        // Lang.T fills in 16 bag slots and 44 armour, and both resulting strings must appear in
        // the tooltip.
        Check(tip.Contains(Lang.T("pr_tt_bags", 16)) && tip.Contains(Lang.T("pr_tt_armor", 44)),
            "tooltip lists slots and armour");

        // the saddle: the tooltip names the biome of its next quality.
        tip = ItemDrop.ItemData.GetTooltip(GiveTack(p, TackKind.Saddle, 1), 1, false, Game.m_worldLevel, -1, false);
        _report.Add("tooltip saddle q1: " + Flat(Localization.instance.Localize(tip)));
        // Lang.L resolves the biome token to the same text the tooltip uses.
        Check(tip.Contains(Lang.L("$biome_blackforest")), "the saddle's tooltip names the Black Forest for its next quality");

        Flush();
    }
}
