/*
 * Two self-test coroutines that drive a live player and cart through the jump-pad and loading
 * features and report each outcome through Check. LadderPadTest builds a temporary floor, a ledge
 * and a collider-free ladder model, registers the ladder's end points with LadderPads, and pushes
 * the player forward until a launch is counted. It then measures where player and cart end up
 * relative to the ledge top, compares health and lost bulbs, and destroys everything it built.
 * LoadingRulesTest checks the item cap, the CanScoop rules, dropping items into the cart by hand,
 * and a refused horn reappearing as a new BrassItem. Both yield frames and timed waits, so they
 * must run as coroutines, and both act on the caller's player and cart.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome;

internal static partial class SelfTest
{
    // A ledge with a ladder on a flat floor in front of the player. Pushing the cart at the
    // ladder should raise a jump pad that throws player and cart up onto the ledge, unharmed.
    private static IEnumerator LadderPadTest(Vector3 dir, PlayerControllerB p, ShoppingCartItem cart)
    {
        // Only logged; the test builds and registers its own ladder whatever this count is.
        int ladders = UnityEngine.Object.FindObjectsOfType<InteractTrigger>().Count(t => t.isLadder);
        Log($"Ladders in this level: {ladders}");

        // Let a running jet burn out before building anything.
        for (float t = 0f; t < 6f && (cart.IsThrusting || cart.BurnLeft > 0f); t += Time.deltaTime) yield return null;
        // The wait loop above gives up after 6 s even if the jet is still burning; this extra
        // second follows either way.
        yield return new WaitForSeconds(1f);

        Material ledgeMat = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "LGH_TestLedge", new Color(0.45f, 0.42f, 0.4f), 0f, 0.3f);
        Material ladderMat = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "LGH_TestLadder", new Color(0.75f, 0.7f, 0.2f), 0.6f, 0.5f);
        Vector3 origin = Flat(p.transform.position);
        // Removes the current lift from the player's height, e.g. a player at y 10.3 with a lift
        // of 0.3 gives feet at 10.0.
        float feet = p.transform.position.y - CartLift.Current;
        // Starting at the feet means that with no ray hit within 6 m, the floor sits at foot
        // level; Mathf.Max below can only raise it.
        float floorY = feet;

        // The floor sits on the highest ground nearby, so nothing pokes through it.
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        // Twenty steps along (-2 to 7.5 in 0.5 m steps, exact in floating point) times three lanes
        // gives 60 rays.
        for (float along = -2f; along <= 7.5f; along += 0.5f)
        {
            for (int side = -1; side <= 1; side++)
            {
                // Rays cast down from 2 m above the feet over a grid from 2 m behind to 7.5 m
                // ahead, in three lanes 1 m apart. Starting below a ceiling, they never hit it, and
                // a hit counts only within 6 m of the feet, so a deep drop does not move the floor.
                if (Physics.Raycast(origin + dir * along + Vector3.Cross(Vector3.up, dir) * side + Vector3.up * (feet + 2f), Vector3.down, out RaycastHit hit, 120f, mask, QueryTriggerInteraction.Ignore)
                    && Mathf.Abs(hit.point.y - feet) < 6f)
                    floorY = Mathf.Max(floorY, hit.point.y);
            }
        }

        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.name = "LGH_TestFloor";
        // The cube is 11.5 m long and centred 2.75 m ahead, so it spans 3 m behind to 8.5 m ahead,
        // covering the sampled grid; centre at floorY - 0.2 with half height 0.25 puts its top at
        // floorY + 0.05.
        floor.transform.SetPositionAndRotation(origin + dir * 2.75f + Vector3.up * (floorY + 0.05f - 0.25f), Quaternion.LookRotation(dir));
        floor.transform.localScale = new Vector3(5f, 0.5f, 11.5f);
        floor.GetComponent<Renderer>().sharedMaterial = ledgeMat;
        // From here floorY is the top of the test floor, and every later height is measured from
        // it.
        floorY += 0.05f;
        p.TeleportPlayer(origin + Vector3.up * (floorY + 0.1f), true, Quaternion.LookRotation(dir).eulerAngles.y, false, true);

        // Waits up to 3 s for the lift to reach the reactor's ride height less 0.02; with no
        // reactor the target is 0, so the loop normally ends at once.
        for (float t = 0f; t < 3f && CartLift.Current < (cart.Reactor != null ? JetReactorItem.RideHeight - 0.02f : 0f); t += Time.deltaTime) yield return null;
        yield return new WaitForSeconds(0.8f);

        // The ladder plane sits 6.5 m ahead, inside the floor, which reaches 8.5 m ahead.
        Vector3 face = origin + dir * 6.5f;
        Log($"Test ledge on a flat floor at {floorY:0.00} (player feet {p.transform.position.y - CartLift.Current:0.00})");
        face.y = floorY;
        Quaternion facing = Quaternion.LookRotation(dir);
        Vector3 across = Vector3.Cross(Vector3.up, dir).normalized;

        GameObject ledge = GameObject.CreatePrimitive(PrimitiveType.Cube);
        ledge.name = "LGH_TestLedge";
        // An 8 m deep, 5 m tall cube centred 4 m past the face and 1.5 m up spans from the face
        // back to 8 m behind it and from floorY - 1 to floorY + 4, so its top is floorY + 4.
        ledge.transform.SetPositionAndRotation(face + dir * 4f + Vector3.up * 1.5f, facing);
        ledge.transform.localScale = new Vector3(6f, 5f, 8f);
        ledge.GetComponent<Renderer>().sharedMaterial = ledgeMat;

        // The ladder's look only: rails and rungs without colliders.
        GameObject ladderLook = new GameObject("LGH_TestLadderLook");
        // Two rails at side -1 and +1, each 0.25 m off centre and 0.06 m in front of the ledge
        // face; 4.8 m tall centred at 2.4 m, they rise 0.8 m above the ledge top.
        for (int side = -1; side <= 1; side += 2)
        {
            GameObject rail = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(rail.GetComponent<Collider>());
            rail.transform.SetParent(ladderLook.transform, false);
            rail.transform.SetPositionAndRotation(face - dir * 0.06f + across * 0.25f * side + Vector3.up * 2.4f, facing);
            rail.transform.localScale = new Vector3(0.05f, 4.8f, 0.05f);
            rail.GetComponent<Renderer>().sharedMaterial = ladderMat;
        }
        // Rungs at 0.3, 0.65 and so on up to 4.5 m give 13 rungs.
        for (float height = 0.3f; height < 4.6f; height += 0.35f)
        {
            GameObject rung = GameObject.CreatePrimitive(PrimitiveType.Cube);
            UnityEngine.Object.Destroy(rung.GetComponent<Collider>());
            rung.transform.SetParent(ladderLook.transform, false);
            rung.transform.SetPositionAndRotation(face - dir * 0.06f + Vector3.up * height, facing);
            rung.transform.localScale = new Vector3(0.5f, 0.035f, 0.035f);
            rung.GetComponent<Renderer>().sharedMaterial = ladderMat;
        }

        // Only these two transforms reach LadderPads, so the pad logic sees no model: bottom 0.35
        // m out from the face at floor height, top 0.8 m onto the ledge at its top, floorY + 4.
        Transform bottom = new GameObject("LGH_TestLadderBottom").transform;
        bottom.position = face - dir * 0.35f;
        Transform top = new GameObject("LGH_TestLadderTop").transform;
        top.position = face + dir * 0.8f + Vector3.up * 4f;
        LadderPads.Ladder ladder = LadderPads.Register(bottom, top);
        // Gives the pad time to appear before the check reads ladder.pad.
        yield return new WaitForSeconds(0.4f);

        Check("jump pad appears at the ladder while pushing the cart", ladder.pad != null && ladder.pad.activeInHierarchy,
            ladder.pad != null ? $"pad {Vector3.Distance(Flat(ladder.pad.transform.position), Flat(bottom.position)):0.00} m out from the ladder" : "no pad");
        // Without a pad, the shot aims at the ladder's bottom point so the screenshot is still
        // taken.
        Vector3 padPos = ladder.pad != null ? ladder.pad.transform.position : bottom.position;
        yield return Shot("15_ladder_jump_pad", () => padPos + across * 3f - dir * 2f + Vector3.up * 2f, () => padPos, p);

        Log($"  ladder after the setup shot: player {p.transform.position} vel {p.thisController.velocity}, cart speed {cart.Speed:0.00}, launches {LadderPads.Launches}, flying {LadderPads.Flying}");
        int launchesBefore = LadderPads.Launches;
        int healthBefore = p.health;
        int bulbsBefore = BulbHealth.BulbsLost;

        // Each frame adds 4.5 m/s along dir to the player's external forces, for at most 5 s, and
        // stops as soon as LadderPads counts a new launch.
        for (float t = 0f; t < 5f && LadderPads.Launches == launchesBefore; t += Time.deltaTime)
        {
            p.externalForces += dir * 4.5f;
            yield return null;
        }
        bool launched = LadderPads.Launches > launchesBefore;
        if (launched)
            yield return Shot("15b_ladder_pad_flight", () => face - dir * 4f + across * 5f + Vector3.up * 3f, () => p.transform.position, p);

        // Waits up to 4 s for the flight to end, then lets the landing settle.
        for (float t = 0f; t < 4f && LadderPads.Flying; t += Time.deltaTime) yield return null;
        yield return new WaitForSeconds(0.8f);

        // Feet height minus the ledge top; e.g. feet at floorY + 4.2 give +0.2, inside the 0.35 m
        // tolerance.
        float playerOff = p.transform.position.y - CartLift.Current - (floorY + 4f);
        // The cart is expected at the ledge top plus the ride height when a reactor is fitted.
        float cartOff = cart.transform.position.y - (floorY + 4f) - (cart.Reactor != null ? JetReactorItem.RideHeight : 0f);
        Check("jump pad throws you up the ladder", launched, $"launches {LadderPads.Launches - launchesBefore}");
        // The top transform sits at the ledge top, so the peak must clear it by between 0.4 and
        // 1.6 m.
        Check("jump pad goes slightly higher than the ladder", launched && LadderPads.LastPeakAboveTop > 0.4f && LadderPads.LastPeakAboveTop < 1.6f,
            $"peak {LadderPads.LastPeakAboveTop:0.00} m above the ladder's top, flight {LadderPads.LastFlightSeconds:0.00} s");
        // Landing counts only if the same player is still pushing the cart.
        Check("you and the cart land on top", Mathf.Abs(playerOff) < 0.35f && cart.isHeld && cart.playerHeldBy == p && Mathf.Abs(cartOff) < 0.5f,
            $"player {playerOff:+0.00;-0.00} m, cart {cartOff:+0.00;-0.00} m from the ledge top, still pushing={cart.isHeld}");
        Check("no damage from the jump pad", p.health == healthBefore && BulbHealth.BulbsLost == bulbsBefore,
            $"health {healthBefore} -> {p.health}, bulbs lost {BulbHealth.BulbsLost - bulbsBefore}");
        yield return Shot("15c_ladder_pad_landed", () => face + dir * 1f + across * 4f + Vector3.up * 6f, () => cart.transform.position, p);
        yield return ScreenShot("15d_screen_on_ledge");

        // Waits up to 3 s more for any flight to finish before the geometry under it is removed.
        for (float t = 0f; t < 3f && LadderPads.Flying; t += Time.deltaTime) yield return null;
        UnityEngine.Object.Destroy(ledge);
        UnityEngine.Object.Destroy(ladderLook);
        UnityEngine.Object.Destroy(bottom.gameObject);
        UnityEngine.Object.Destroy(top.gameObject);
        UnityEngine.Object.Destroy(floor);
        // Destroy takes effect after the current frame, so one frame passes before the player is
        // moved.
        yield return null;
        // Lands 0.5 m ahead of the starting point at the removed floor's old top height plus 0.1.
        p.TeleportPlayer(face - dir * 6f + Vector3.up * 0.1f, true, facing.eulerAngles.y, false, true);
        yield return new WaitForSeconds(0.8f);
    }

    // What the cart takes and what it refuses: its item cap, items already on the ship,
    // two-handed items, loading by hand, and a refused instrument coming back as a fresh copy.
    private static IEnumerator LoadingRulesTest(PlayerControllerB p, ShoppingCartItem cart, Vector3 floor, Vector3 dir, float yaw)
    {
        List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
        // Frees the player's hands so the later pickups can succeed.
        if (p.isHoldingObject)
        {
            p.DiscardHeldObject(false, null, default, true);
            yield return new WaitForSeconds(1f);
        }

        int maxItems = CartConfig.MaxItems.Value;
        // Asking for 30 and reading back 15 shows the setting is clamped; the value read at the
        // start is written back afterwards.
        CartConfig.MaxItems.Value = 30;
        Check("the cart holds 15 items at most", CartConfig.MaxItems.Value == 15, $"asked for 30, got {CartConfig.MaxItems.Value}");
        CartConfig.MaxItems.Value = maxItems;
        Check("the cart's ride zone no longer accepts the game's own drops", cart.rideRegion != null && !cart.rideRegion.allowDroppingItems, "");

        Item horn = items.FirstOrDefault(i => i != null && i.itemName == "Small fanfare horn");
        // Takes the first two-handed scrap item whose prefab carries a GrabbableObject that is
        // neither a cart nor a reactor.
        Item bulky = items.FirstOrDefault(x => x != null && x.isScrap && x.twoHanded && x.spawnPrefab != null
            && x.spawnPrefab.GetComponent<GrabbableObject>() != null
            && !(x.spawnPrefab.GetComponent<GrabbableObject>() is ShoppingCartItem)
            && !(x.spawnPrefab.GetComponent<GrabbableObject>() is JetReactorItem));
        // Without either test item nothing below can run, so the test fails and stops here.
        if (horn == null || bulky == null)
        {
            Fail("loading rules", "test items missing");
            yield break;
        }

        Vector3 spot = floor - dir * 2.2f;
        GrabbableObject oneHanded = Spawn(horn.spawnPrefab, spot, 0f);
        // The bulky item is placed 1.2 m to the side so the two spawns do not overlap.
        GrabbableObject twoHanded = Spawn(bulky.spawnPrefab, spot + Vector3.Cross(dir, Vector3.up) * 1.2f, 0f);
        oneHanded.SetScrapValue(33);
        yield return new WaitForSeconds(1.5f);

        // Turning this switch off makes CanScoop apply its ship rule; it is set back to true once
        // both items are tested.
        ShoppingCartItem.ScoopShipItemsForTest = false;
        bool onShip = cart.CanScoop(oneHanded);
        oneHanded.isInShipRoom = false;
        oneHanded.isInElevator = false;
        // The same horn is tested on the ship and after clearing both ship flags, so only those
        // flags differ between the two answers.
        bool offShip = cart.CanScoop(oneHanded);
        twoHanded.isInShipRoom = false;
        twoHanded.isInElevator = false;
        // With its ship flags cleared, only its being two-handed can make CanScoop refuse it.
        bool bulkyScooped = cart.CanScoop(twoHanded);
        oneHanded.isInShipRoom = true;
        oneHanded.isInElevator = true;
        twoHanded.isInShipRoom = true;
        twoHanded.isInElevator = true;
        ShoppingCartItem.ScoopShipItemsForTest = true;
        Check("items already on the ship are not scooped", !onShip & offShip, $"on the ship: {onShip}, off it: {offShip}");
        Check("two-handed items are never scooped", !bulkyScooped, bulky.itemName);

        // The two-handed item goes first and must stay out; the one-handed horn must end up in the
        // cart.
        foreach (var test in new (GrabbableObject item, bool loads)[] { (twoHanded, false), (oneHanded, true) })
        {
            GrabbableObject item = test.item;
            p.TeleportPlayer(item.transform.position - dir * 1.3f + Vector3.up * 0.05f, true, yaw, false, true);
            yield return new WaitForSeconds(0.6f);
            yield return GrabAt(p, item, item.transform.position);
            // A failed pickup is recorded and the loop moves to the next item.
            if (p.currentlyHeldObjectServer != item)
            {
                Fail("hand loading", "couldn't pick up " + item.itemProperties.itemName);
                continue;
            }

            // A point 1.9 m behind the cart in its own space; standY removes the ride height so
            // the player stands at the cart's ground level.
            Vector3 behind = cart.transform.TransformPoint(new Vector3(0f, 0f, -1.9f));
            float standY = cart.transform.position.y - (cart.Reactor != null ? JetReactorItem.RideHeight : 0f) + 0.05f;
            p.TeleportPlayer(new Vector3(behind.x, standY, behind.z), true, cart.transform.eulerAngles.y, false, true);
            yield return new WaitForSeconds(0.8f);

            Aim(p, cart.transform.TransformPoint(new Vector3(0f, 0.6f, 0.1f)));
            // The drop only counts if the crosshair test finds this cart; otherwise the crosshair
            // state is logged.
            bool lookingAtCart = Patches.CartUnderCrosshair(p) == cart;
            if (!lookingAtCart) LogCrosshair(p);
            p.DiscardHeldObject(false, null, default, true);
            yield return new WaitForSeconds(1.5f);

            // Being parented to the cart's transform is taken as being loaded.
            bool inCart = item.transform.parent == cart.transform;
            Check(test.loads ? "a one-handed item can still be loaded by hand" : "a two-handed item dropped at the cart does not go in",
                lookingAtCart && inCart == test.loads,
                $"{item.itemProperties.itemName}: looking at cart {lookingAtCart}, in cart {inCart}");
        }

        // Only still-spawned objects are despawned, so items already gone are skipped.
        if (oneHanded != null && oneHanded.NetworkObject.IsSpawned) oneHanded.NetworkObject.Despawn(true);
        if (twoHanded != null && twoHanded.NetworkObject.IsSpawned) twoHanded.NetworkObject.Despawn(true);
        yield return new WaitForSeconds(0.5f);

        GrabbableObject refused = Spawn(horn.spawnPrefab, spot, 0f);
        yield return new WaitForSeconds(0.2f);
        // The value is set after a short wait and must match the replacement's value later.
        refused.SetScrapValue(47);
        yield return new WaitForSeconds(1.5f);
        refused.heldByPlayerOnServer = true;
        // The old id lets the search below skip the original and find a different horn within 3 m.
        ulong oldId = refused.NetworkObjectId;
        Vector3 where = refused.transform.position;
        p.TeleportPlayer(where - dir * 1.3f, true, yaw, false, true);
        yield return new WaitForSeconds(0.6f);
        yield return GrabAt(p, refused, where);
        yield return new WaitForSeconds(1.5f);

        BrassItem copy = UnityEngine.Object.FindObjectsOfType<BrassItem>()
            .FirstOrDefault(b => b != null && b.NetworkObjectId != oldId && Vector3.Distance(b.transform.position, where) < 3f);
        // A destroyed Unity object compares equal to null, so refused == null means the original
        // is gone.
        Check("a refused instrument is replaced by a fresh copy with the same value", refused == null && copy != null && copy.scrapValue == 47,
            $"old gone: {refused == null}, copy: {(copy != null ? "$" + copy.scrapValue.ToString() : "none")}");
        // With no copy there is nothing left to pick up or clean up.
        if (copy == null) yield break;

        yield return GrabAt(p, copy, copy.transform.position);
        Check("the replacement can be picked up", p.currentlyHeldObjectServer == copy, "");
        if (p.isHoldingObject)
        {
            p.DiscardHeldObject(false, null, default, true);
            yield return new WaitForSeconds(0.8f);
        }
        // The replacement is despawned only if it is still spawned.
        if (copy.NetworkObject.IsSpawned) copy.NetworkObject.Despawn(true);
    }
}
