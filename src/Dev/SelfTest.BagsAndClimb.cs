/*
 * Two coroutine scenes of a dev self-test, each started by awaiting the shared Scene coroutine on
 * the local player and ended with Flush, with real-time waits between world changes so each change
 * can settle before it is checked. BagsScene spawns a tame boar with quality-2 saddlebags and
 * checks their slot layout, hover targeting of bag against body, opening like a chest, saving of
 * contents to the ZDO, refusal to remove full bags and the loot of a killed boar. It then spawns a
 * second boar with a quality-5 harness and checks its bags, the mount and unequip blocks while
 * they are open, and removal. ClimbScene rides every entry of ClimbBoars up natural slopes and up
 * built slab steps, measuring speed or height reached; results go to Check and _report.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PigRiding.Core;
using PigRiding.Gameplay;
using UnityEngine;

namespace PigRiding.Dev
{
    public partial class SelfTest
    {
        // How long a shot stays on camera before the world changes again.
        private const float HoldReal = 3.0f;

        /// <summary>
        /// The bags scene. It changes the world (tacks, bags, a harness, then a dead boar and its bags),
        /// takes the player along, and prints what it checks.
        /// </summary>
        private IEnumerator BagsScene()
        {
            Player player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));

            // ---- the bags: open by hand, fill, and a dead boar gives its bags and their contents
            BoarGear b = TameBoar(_spot, 0f, true, 3, 0, Coat.Gold);
            yield return new WaitForSecondsRealtime(1f);
            // Quality 2 is what the next check ties to a 3×2 bag inventory.
            b.TryEquip(player, GiveTack(player, TackKind.Saddlebags, 2));
            yield return new WaitForSecondsRealtime(1f);
            Inventory bags = b.Bags.GetInventory();
            Check(bags.GetWidth() == 3 && bags.GetHeight() == 2,
                string.Format("bags q2 have 3×2 slots = {0}×{1}", bags.GetWidth(), bags.GetHeight()));

            // Look at the loins: the bags hover, and what the crosshair points at becomes the active one.
            Stand(player, RearPart() + b.transform.right * -2.4f);
            // Yaw is taken before aiming so the check can report how far the boar turned while the
            // player aimed.
            float facingAtBags = b.transform.eulerAngles.y;
            // RearPart is passed as a method rather than a point, and it reads the boar's current
            // transform each time it is called.
            yield return StartCoroutine(AimAt(player, RearPart));
            GameObject bagHover = player.GetHoverObject();
            Check(bagHover != null && bagHover.GetComponent<TackPart>() != null, string.Format("pointing at the bag hovers the bags (hover = {0}, boar turned {1:0}°)",
                bagHover != null ? bagHover.name : "none", Mathf.DeltaAngle(facingAtBags, b.transform.eulerAngles.y)));
            // The hover text comes from the nearest Hoverable up the hierarchy; if there is none,
            // Flat receives null.
            if (bagHover != null) _report.Add("bag hover: " + Flat(bagHover.GetComponentInParent<Hoverable>()?.GetHoverText()));
            yield return StartCoroutine(Shot("b_hover_bags"));

            // The local offset has negative x, on the boar's left, the same side the player was
            // placed by right * -2.4.
            yield return StartCoroutine(AimAt(player, ShoulderPart));
            GameObject boarHover = player.GetHoverObject();
            // This passes only if the hover object itself carries Tameable, so a hit on a child
            // without it fails.
            Check(boarHover != null && boarHover.GetComponent<Tameable>() != null,
                "pointing at the shoulder hovers the boar (hover = " + (boarHover != null ? boarHover.name : "none") + ")");
            if (boarHover != null) _report.Add("boar hover: " + Flat(boarHover.GetComponent<Tameable>()?.GetHoverText()));

            // Last argument false here; the later call with it true on the same part is what the
            // "cannot be taken off" check judges.
            b.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, false);
            // Polls once per frame for up to 3 real seconds; the check then also requires that the
            // open container is this boar's bags, not just any inventory.
            float openBy = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < openBy) yield return null;
            Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == b.Bags,
                "E on the bags opens them like a chest");
            yield return new WaitForSecondsRealtime(0.5f);

            // Load them up, look at them open, then lift them off a dead boar into the world.
            bags.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            // Items go straight into the inventory while the GUI is open, so the screenshot shows
            // them in the slots.
            bags.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 10);
            yield return StartCoroutine(Shot("b_bags_open"));
            InventoryGui.instance.Hide();
            // Closing first and waiting 1.2 s gives the container time to write its items to the
            // ZDO before the byte array is read.
            yield return new WaitForSecondsRealtime(1.2f);
            Check(b.NView.GetZDO().GetByteArray(ZDOVars.s_items, null) != null,
                "bag contents are saved in the boar's ZDO");

            // The bags now hold 20 Wood and 10 Stone, so Kind must still be Saddlebags afterwards.
            b.GetComponentsInChildren<TackPart>().FirstOrDefault()?.Interact(player, false, true);
            yield return new WaitForSecondsRealtime(0.5f);
            Check(b.Kind == TackKind.Saddlebags, "full bags cannot be taken off");

            b.NView.GetZDO().Set(Keys.Born, -1);       // "it was not put there by hand" — so the death counts
            // One frame passes so the Born change is in place before the kill.
            yield return null;
            Vector3 at = b.transform.position;
            // The player is moved 12 m along -z from the boar before it is killed.
            Stand(player, at + new Vector3(0f, 0f, -12f));
            yield return new WaitForSecondsRealtime(0.3f);
            HitData hit = new HitData { m_point = at };
            // 99999 damage in a single hit is meant to kill outright in one Damage call.
            hit.m_damage.m_damage = 99999f;
            b.Character.Damage(hit);
            yield return new WaitForSecondsRealtime(2f);

            // The loot: the bags with their quality, and their contents.
            List<ItemDrop> drops = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => Vector3.Distance(d.transform.position, at) < 6f).ToList();
            // Drops are only those within 6 m of the death point; the bags are recognised by
            // Items.KindOf, not by name.
            ItemDrop bagsItem = drops.FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.Saddlebags);
            Check(bagsItem != null && bagsItem.m_itemData.m_quality == 2,
                "a dead boar drops its bags with their quality (q = " + bagsItem?.m_itemData.m_quality + ")");
            // Contents match by shared name token; any drop of each kind passes, whatever its
            // stack size.
            Check(drops.Any(d => d.m_itemData.m_shared.m_name == "$item_wood") &&
                  drops.Any(d => d.m_itemData.m_shared.m_name == "$item_stone"), "and what was in them");

            // ---- the harness: its bags are its own, they open with E too, and the harness still comes off
            BoarGear h = TameBoar(_spot + new Vector3(4f, 0f, 0f), 0f, true, 5, 0, Coat.Gold);
            // The harness boar stands 4 m along +x from the first one, at level 5.
            yield return new WaitForSecondsRealtime(1f);
            h.TryEquip(player, GiveTack(player, TackKind.LightWarHarness, 5));
            yield return new WaitForSecondsRealtime(1f);

            // Max health is read with the harness on, to compare once it is off.
            float healthWithHarness = h.Character.GetMaxHealth();
            Stand(player, h.transform.position + h.transform.right * -2.2f);
            // Opened by calling Interact on the bags directly, with no aiming.
            h.Bags.Interact(player, false, false);
            float openHarness = Time.realtimeSinceStartup + 3f;
            while (!InventoryGui.IsVisible() && Time.realtimeSinceStartup < openHarness) yield return null;
            Check(InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == h.Bags,
                "the harness bags are open");
            // Only the product is checked, so any layout with 12 slots passes; the width and
            // height are printed.
            Check(h.Bags.GetInventory().GetWidth() * h.Bags.GetInventory().GetHeight() == 12,
                string.Format("harness q5 bags have 12 slots = {0}×{1}",
                    h.Bags.GetInventory().GetWidth(), h.Bags.GetInventory().GetHeight()));

            // Trying the saddle with the bags still open; the rider state is read 0.8 s later.
            h.Saddle.Interact(player, false, false);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(!player.IsRiding(), "no mounting while the bags are open");

            // Unequip is requested while the GUI still shows the harness bags, so Kind must stay
            // LightWarHarness.
            h.RequestUnequip(player);
            yield return new WaitForSecondsRealtime(0.8f);
            Check(h.Kind == TackKind.LightWarHarness, "no taking off while the bags are open");
            // The GUI is closed and given 1.2 s before the next removal attempt, which is expected
            // to succeed.
            InventoryGui.instance.Hide();
            yield return new WaitForSecondsRealtime(1.2f);

            // The second request is made with the player 12 m off along -z and the bags closed and
            // empty.
            Stand(player, h.transform.position + new Vector3(0f, 0f, -12f));
            yield return new WaitForSecondsRealtime(0.3f);
            h.RequestUnequip(player);
            yield return new WaitForSecondsRealtime(1.5f);

            Check(h.Kind == TackKind.None, "an empty harness comes off with Shift+E");
            // Searched across the whole scene, with no distance limit, for any harness item.
            ItemDrop harnessItem = FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .FirstOrDefault(d => Items.KindOf(d.m_itemData) == TackKind.LightWarHarness);
            Check(harnessItem != null && harnessItem.m_itemData.m_quality == 5,
                "it drops as an item with its quality (q = " + harnessItem?.m_itemData.m_quality + ")");
            // Passes only if the max health recorded with the harness on is now higher than the
            // current value.
            Check(h.Character.GetMaxHealth() < healthWithHarness,
                string.Format("health bonus gone with it ({0:0} → {1:0})", healthWithHarness, h.Character.GetMaxHealth()));
            Check(!h.Saddle.gameObject.activeSelf, "the saddle object is off again");

            // Flush closes the scene after every check.
            Flush();

            // The bag on the boar's left side, where the player stands.
            Vector3 RearPart()
            {
                // Index 0 and 1 pick the two boxes whose target has a TackPart, one per side of
                // the boar.
                Vector3 first = BoxCentre(b, box => box.Target.GetComponent<TackPart>() != null, 0);
                Vector3 second = BoxCentre(b, box => box.Target.GetComponent<TackPart>() != null, 1);
                // A negative dot with the boar's right means the left side: if the first centre
                // gives +0.4, the second is returned.
                return Vector3.Dot(first - b.transform.position, b.transform.right) < 0f ? first : second;
            }

            Vector3 ShoulderPart() => b.transform.TransformPoint(new Vector3(-0.25f, 0.55f, 0.35f));
        }

        private IEnumerator ClimbScene()
        {
            Player player = Player.m_localPlayer;
            yield return StartCoroutine(Scene(player));

            // --- slope and stairs ---
            PlayerController driver = player.GetComponent<PlayerController>();
            // Both sections of this scene measure from _spot, and the player is walked back to it
            // between them.
            Vector3 origin = _spot;
            float[] rampAngles = { 15f, 25f, 32f };
            for (int a = 0; a < rampAngles.Length; a++)
            {
                float slope = rampAngles[a];
                // SlopeNear returns the slope's foot, the uphill direction and the angle it
                // actually found.
                Vector3 slopeFoot = SlopeNear(origin, slope, out Vector3 uphill, out float reachedAngle);
                _report.Add(string.Format("CLIMB slope {0:0.0}° (wanted {1}) at {2}", reachedAngle, slope, slopeFoot));
                // A miss by over 5° skips that angle: wanting 32° and finding 26° adds only the
                // "no slope" line.
                if (Mathf.Abs(reachedAngle - slope) > 5f) { _report.Add($"CLIMB: no slope near {slope}°"); continue; }
                // The player waits 6 m downhill of the foot, and the area around a point 8 m
                // uphill is cleared in a 26 m radius.
                yield return StartCoroutine(GoTo(player, slopeFoot - uphill * 6f));
                ClearArea(slopeFoot + uphill * 8f, 26f);

                foreach (var (climbName, climbBorn, climbLevel, climbStars) in ClimbBoars)
                {
                    // Each boar starts 3 m below the foot with a quality-3 saddle, then Place sets
                    // it at the foot facing uphill.
                    BoarGear climber = TameBoar(slopeFoot - uphill * 3f, 0f, climbBorn, climbLevel, climbStars, Coat.Gold);
                    yield return new WaitForSecondsRealtime(1.2f);      // the new boar says hello
                    climber.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
                    yield return new WaitForSecondsRealtime(0.8f);
                    yield return StartCoroutine(Place(climber, slopeFoot, uphill));
                    // The player's controller is off for the ride and back on after dismounting,
                    // so only the Ride calls steer.
                    if (driver != null) driver.enabled = false;
                    yield return StartCoroutine(Mount(player, climber));
                    // One retry if the first mount did not take.
                    if (!player.IsRiding())
                        yield return StartCoroutine(Mount(player, climber));

                    // Stamina is refilled so every boar starts its run with a full bar.
                    climber.Saddle.SetStamina(climber.Saddle.GetMaxStamina());
                    Vector3 startedAt = climber.transform.position;
                    float since = Time.time;
                    // Time.time, not real time, over HoldReal seconds, with one Ride call per
                    // fixed step.
                    while (Time.time - since < HoldReal)
                    {
                        player.SetLookDir(uphill);
                        Ride(player, Vector3.forward, true, false, false, false);
                        yield return new WaitForFixedUpdate();
                    }
                    Vector3 moved = climber.transform.position - startedAt;
                    Vector3 along = new Vector3(moved.x, 0, moved.z);
                    // Speeds average over the whole hold: 18 m across and 6 m up in 3 s give 6.0
                    // and 2.0 m/s.
                    float runSpeed = along.magnitude / HoldReal;
                    float climbSpeed = moved.y / HoldReal;
                    _report.Add(string.Format("CLIMB {0:0}° {1} (size {2:0.00}): {3:0.0} m/s along, {4:0.0} m/s up",
                        reachedAngle, climbName, climber.Growth.TotalSize, runSpeed, climbSpeed));
                    // The 15° and 25° slopes need 5 m/s; anything above 27°, such as 32°, needs
                    // 3.5 m/s.
                    float required = reachedAngle <= 27f ? 5f : 3.5f;
                    // Besides both speeds, the player must still be riding at the end.
                    Check(player.IsRiding() && runSpeed >= required && climbSpeed > 0.5f,
                        $"{climbName} runs up {reachedAngle:0}° ({runSpeed:0.0} m/s, must be ≥ {required}; {climbSpeed:0.0} m/s up)");
                    player.StopDoodadControl();
                    if (driver != null) driver.enabled = true;
                    yield return new WaitForSecondsRealtime(0.4f);
                    // The boar is removed through its ZNetView before the next one spawns.
                    climber.NView.Destroy();
                    yield return new WaitForSecondsRealtime(0.3f);
                }
            }

            yield return StartCoroutine(GoTo(player, origin));

            // A step: a flat of slabs raised to the asked height, and each boar runs up on to it.
            GameObject step = ZNetScene.instance.GetPrefab("stone_floor_2x2");
            // Every boar in ClimbBoars runs each height, with fresh slabs built per run.
            float[] stepHeights = { 0.3f, 0.6f };
            foreach (float stepHeight in stepHeights)
            {
                foreach (var (climbName, climbBorn, climbLevel, climbStars) in ClimbBoars)
                {
                    // The step starts 8 m along +z from origin.
                    Vector3 spot = origin + new Vector3(0f, 0f, 8f);
                    List<GameObject> slabs = new List<GameObject>();
                    // Without the prefab no slabs are made, and the boar runs on bare ground.
                    if (step != null)
                    {
                        for (int ix = -1; ix <= 1; ix++)
                        {
                            for (int iz = 0; iz <= 2; iz++)
                            {
                                // A 3×3 grid at x -2, 0, 2 and z 1, 3, 5 past spot; 2 m slabs
                                // cover z from 0 to 6, which holds the measuring window of 1.5 to
                                // 6.5.
                                Vector3 at = spot + new Vector3(ix * 2f, 0, 1f + iz * 2f);
                                GameObject made = Instantiate(step, at, Quaternion.identity);
                                // Moved until the flat is exactly as high as asked above the ground.
                                float baseY = made.GetComponentsInChildren<UnityEngine.Collider>()
                                    .Select(x => x.bounds)
                                    .Aggregate((x, y) => { x.Encapsulate(y); return x; })
                                    .max.y;
                                float ground = ZoneSystem.instance.GetGroundHeight(at);
                                // Lifts the slab so its collider top sits at the requested height:
                                // ground 30, height 0.3, top 30.1 gives +0.2, so the top ends at
                                // 30.3.
                                made.transform.position += Vector3.up * (ground + stepHeight - baseY);
                                slabs.Add(made);
                            }
                        }
                    }

                    // The boar spawns 7 m back, then Place moves it to the start point.
                    BoarGear climber = TameBoar(spot - Vector3.forward * 7f, 0f, climbBorn, climbLevel, climbStars, Coat.Gold);
                    yield return new WaitForSecondsRealtime(1.2f);
                    climber.TryEquip(player, GiveTack(player, TackKind.Saddle, 3));
                    yield return new WaitForSecondsRealtime(0.8f);
                    // Bigger boars start further back: scale 1 gives 7.5 m before the step, scale
                    // 2 gives 9 m.
                    float flat = 6f + 1.5f * climber.transform.localScale.x;
                    Vector3 src = spot - Vector3.forward * flat;
                    yield return StartCoroutine(Place(climber, src, Vector3.forward));
                    if (driver != null) driver.enabled = false;
                    yield return StartCoroutine(Mount(player, climber));
                    if (!player.IsRiding())
                        yield return StartCoroutine(Mount(player, climber));
                    Check(player.IsRiding(), climbName + ": mounted for the step");
                    float since = Time.time;
                    // -9 lies below any real height, so a run that never reaches the flat stays
                    // far under the threshold.
                    float onTopBy = -9f;
                    while (Time.time - since < HoldReal)
                    {
                        player.SetLookDir(Vector3.forward);
                        Ride(player, Vector3.forward, true, false, false, false);
                        yield return new WaitForFixedUpdate();
                        // Height is measured against terrain at the boar's own position, not
                        // against the slabs.
                        Vector3 has = climber.transform.position;
                        if (has.z > spot.z + 1.5f && has.z < spot.z + 6.5f)    // on the flat: past the lip, not on the ramp up to it
                            onTopBy = Mathf.Max(onTopBy, has.y - ZoneSystem.instance.GetGroundHeight(has));
                    }
                    // Measured over the step, not where the run stopped: at least most of the height counts.
                    bool stepped = onTopBy > stepHeight * 0.8f;
                    _report.Add(string.Format("STEP {0:0.0} m {1} (size {2:0.00}): highest over the meadow on the slabs {3:0.00} m, end {4}",
                        stepHeight, climbName, climber.Growth.TotalSize, onTopBy, climber.transform.position - spot));
                    // A 0.6 m step needs more than 0.48 m, a 0.3 m step more than 0.24 m.
                    Check(stepped, $"{climbName} gets up a {stepHeight:0.0} m step at a run");
                    player.StopDoodadControl();
                    if (driver != null) driver.enabled = true;
                    yield return new WaitForSecondsRealtime(0.4f);
                    climber.NView.Destroy();
                    // Slabs are destroyed through their ZNetView; any already gone are skipped.
                    foreach (GameObject slab in slabs) if (slab != null) slab.GetComponent<ZNetView>().Destroy();
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }

            // Flush closes the scene after every run.
            Flush();
        }
    }
}
