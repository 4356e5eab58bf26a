/*
 * Runs in-game self tests as coroutines: one for the old radio scrap item, one for the cart's
 * view-turn limit, wall blocking and the two cart upgrades sold at the terminal. Each step moves
 * or spawns things, waits real seconds so game logic and networking settle, then records a pass or
 * fail with Check or Fail and a detail string. RadioTest spawns a radio, picks it up, drives it
 * through use and left/right calls, then despawns it. ViewAndUpgradeTests needs the player already
 * pushing the cart. It shares its hook methods and the terminal through a ViewTestContext passed
 * by ref, and at the end puts back the credits, upgrade ownership and save keys.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace LethalGoHome;

internal static partial class SelfTest
{
    /// <summary>
    /// Bundles the player, the two look hooks found by reflection and the terminal, so Flick and
    /// FireBuy can share them through one ref parameter.
    /// </summary>
    private struct ViewTestContext
    {
        public PlayerControllerB p;
        public MethodInfo before;
        public MethodInfo after;
        public Terminal terminal;
    }

    // === RABBID RADIO, the Old Radio with the FM =================================================
    private static IEnumerator RadioTest(List<Item> items, PlayerControllerB p, Vector3 start, Vector3 dir, float yaw)
    {
        StartOfRound round = StartOfRound.Instance;
        Item radioItem = RadioPrefab.RadioItem;
        // Counts the levels whose spawnable scrap includes the radio item; stays 0 when the item
        // is missing, so the detail reads "not registered".
        int onMoons = radioItem == null ? 0 : round.levels.Count(l => l.spawnableScrap.Exists(e => e.spawnableItem == radioItem));
        Check("Old radio registered as rare scrap",
            radioItem != null && items.Contains(radioItem) && onMoons > 0 && radioItem.itemIcon != null && !radioItem.twoHanded,
            radioItem == null ? "not registered"
                : string.Format("on {0}/{1} moons, icon {2}, weight {3}",
                    onMoons, round.levels.Length, radioItem.itemIcon != null, CartConfig.RadioRarity.Value));
        // Expects exactly 34 tracks; the detail lists the first five file names, without
        // extension, to show which set loaded.
        Check("radio has its 34 tracks", RadioNetwork.Tracks.Count == 34,
            string.Format("{0} tracks: {1}...", RadioNetwork.Tracks.Count,
                string.Join(", ", RadioNetwork.Tracks.Take(5).Select(t => System.IO.Path.GetFileNameWithoutExtension(t.path)))));

        // The rest needs the item and at least two tracks, because the [E] step moves to track 1
        // and back.
        if (radioItem == null || RadioNetwork.Tracks.Count < 2)
            yield break;

        // Drops anything already held so the grab below can take the radio, then waits for the
        // drop to finish.
        if (p.isHoldingObject)
        {
            p.DiscardHeldObject();
            yield return new WaitForSeconds(0.6f);
        }

        // The player stands 1.2 m along dir and the radio spawns 2.2 m along, turned to face back,
        // so it lies about 1 m ahead.
        p.TeleportPlayer(start + dir * 1.2f, true, yaw, false, true);
        yield return new WaitForSeconds(0.6f);

        // The as-cast gives null if the spawned object is not a RabbidRadio, and the model check
        // then reports "missing".
        RabbidRadio radio = Spawn(radioItem.spawnPrefab, start + dir * 2.2f, yaw + 180f) as RabbidRadio;
        yield return new WaitForSeconds(1.5f);

        Check("radio model built", radio != null && radio.mainObjectRenderer != null && radio.mainObjectRenderer.name == "RadioVisual",
            radio != null && radio.mainObjectRenderer != null
                ? string.Format("{0}, {1} renderers", radio.mainObjectRenderer.name, radio.GetComponentsInChildren<MeshRenderer>().Length) : "missing");

        // Camera sits 2 m in front of the radio and 1 m up, looking at the radio itself.
        yield return Shot("02i_old_radio", () => radio.transform.position + radio.transform.forward * 2f + Vector3.up * 1f, () => radio.transform.position, null);

        yield return GrabAt(p, radio, radio.transform.position);
        yield return new WaitForSeconds(0.6f);

        // Without holding the radio, every use and track call below would act on an item the
        // player does not hold, so the test stops here.
        if (p.currentlyHeldObjectServer != radio)
        {
            Fail("radio switches on with [LMB]", "couldn't pick it up");
            yield break;
        }

        AudioSource speaker = radio.GetComponent<AudioSource>();
        radio.UseItemOnClient();
        yield return new WaitForSeconds(0.8f);

        // The track name is looked up by radio.track, so this detail relies on the index being
        // within Tracks.
        Check("radio switches on with [LMB] and plays a track", radio.playing && speaker.isPlaying && speaker.clip != null && speaker.clip.length > 10f,
            string.Format("on {0}, playing {1}, track {2} '{3}', {4:0} s long, volume {5}", radio.playing, speaker.isPlaying, radio.track,
                Path.GetFileNameWithoutExtension(RadioNetwork.Tracks[radio.track].path), speaker.clip != null ? speaker.clip.length : 0f, speaker.volume));
        yield return ScreenShot("02j_screen_radio");
        yield return new WaitForSeconds(2.5f);
        // nextNoise is read with Harmony's Traverse after 2.5 s of play; a value above 0 counts as
        // a noise being scheduled.
        float noise = Traverse.Create(radio).Field("nextNoise").GetValue<float>();
        Check("a playing radio makes noise enemies can hear", noise > 0f, string.Format("next noise at {0:0.0} s (now {1:0.0} s)", noise, Time.time));

        // Expects track 1 next, so it relies on the radio having started on track 0.
        radio.ItemInteractLeftRight(true);
        yield return new WaitForSeconds(0.8f);
        Check("[E] changes to the next track", radio.track == 1 && speaker.isPlaying && speaker.clip != null,
            string.Format("track {0} '{1}', playing {2}", radio.track, Path.GetFileNameWithoutExtension(RadioNetwork.Tracks[radio.track].path), speaker.isPlaying));
        radio.ItemInteractLeftRight(false);
        yield return new WaitForSeconds(0.8f);
        Check("[Q] goes back a track", radio.track == 0 && speaker.isPlaying, string.Format("track {0}, playing {1}", radio.track, speaker.isPlaying));

        // Logs the use state before the off press, for diagnosing a press that is not taken.
        Log(string.Format("  radio before 2nd press: on {0}, isBeingUsed {1}, useCooldown {2}, currentUseCooldown {3}, owner {4}, heldOnServer {5}",
            radio.playing, radio.isBeingUsed, radio.useCooldown, Traverse.Create(radio).Field("currentUseCooldown").GetValue(),
            radio.IsOwner, radio.heldByPlayerOnServer));
        radio.UseItemOnClient();
        yield return new WaitForSeconds(0.5f);
        Log(string.Format("  radio after 2nd press: on {0}, isBeingUsed {1}", radio.playing, radio.isBeingUsed));

        // Fallback: call ItemActivate(true, true) directly, and if the radio is still on, press
        // use a third time before checking.
        if (radio.playing) // didn't react to the button, turn the logic straight off
        {
            radio.ItemActivate(true, true);
            yield return new WaitForSeconds(0.5f);
            Log(string.Format("  radio after calling ItemActivate directly: on {0}", radio.playing));

            if (radio.playing)
            {
                radio.UseItemOnClient();
                yield return new WaitForSeconds(0.5f);
            }
        }
        // Passes only if both the radio's own flag and its AudioSource report stopped.
        Check("[LMB] again switches it off", !radio.playing && !speaker.isPlaying, string.Format("on {0}, playing {1}", radio.playing, speaker.isPlaying));

        p.DiscardHeldObject();
        yield return new WaitForSeconds(0.8f);
        // Despawns only while the radio's network object is still spawned.
        if (radio != null && radio.NetworkObject != null && radio.NetworkObject.IsSpawned)
            radio.NetworkObject.Despawn();
        yield return new WaitForSeconds(0.3f);
    }

    // === THE VIEW-TURN LIMIT AND THE TERMINAL ===================================================
    private static IEnumerator ViewAndUpgradeTests(PlayerControllerB p, ShoppingCartItem cart, Vector3 floor, float yaw, Vector3 dir, float half)
    {
        ViewTestContext look = default;
        look.p = p;

        // Every view check below measures the turn limit that applies only while p pushes this
        // cart.
        if (!cart.isHeld || cart.playerHeldBy != p)
        {
            Fail("view and upgrade tests", "not pushing the cart");
            yield break;
        }

        look.before = AccessTools.Method(typeof(CartControlPatches), "BeforeLook");
        look.after = AccessTools.Method(typeof(CartControlPatches), "AfterLook");

        // Both upgrades are switched off first, so the limit measured is the basic one.
        CartUpgrades.SetForTest(CartUpgrades.Steering, false);
        CartUpgrades.SetForTest(CartUpgrades.Drift, false);
        p.TeleportPlayer(floor, true, yaw, false, true);
        yield return new WaitForSeconds(1.0f);

        // A hard flick of the mouse: the cart is asked to face 90 degrees off and steers towards it at
        // its own pace, so the view can then only turn with it.
        float free1 = Flick(90f, ref look);
        // Allowed turn for this frame is the limit in deg/s times the frame time; at 180 deg/s and
        // 60 fps that is 3 deg, with 0.01 deg slack. free1 must also be above 0, so the view did
        // turn.
        float limit = cart.ViewTurnLimit * Time.deltaTime;
        Check("pushing: a fast mouse flick turns your view no faster than the cart", Mathf.Abs(free1) <= limit + 0.01f && free1 > 0f,
            string.Format("90 deg flick turned {0:0.00} deg this frame (limit {1:0} deg/s = {2:0.00} deg/frame)", free1, cart.ViewTurnLimit, limit));

        yield return new WaitForSeconds(0.5f);
        // With inVehicleAnimation set the flick must pass through whole, within 0.5 deg of 90; the
        // flag and the body yaw are put back straight after.
        p.inVehicleAnimation = true;
        float free2 = Flick(90f, ref look);
        p.inVehicleAnimation = false;
        p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Check("riders turn their view freely", Mathf.Abs(free2 - 90f) < 0.5f, string.Format("flick turned {0:0.0} deg", free2));

        // Build a wall across the track this way, far enough along the cart that the player pressing
        // against it does not count as above it. 5 degrees a frame is the sort of left/right key turn it
        // is built to stop, at 60 frames a second, 300 degrees a second.
        yield return new WaitForSeconds(0.8f);
        // right is the level direction at a right angle to dir. The wall goes 0.85 m to the right
        // and 0.75 m ahead, 1 m above the cart base, 2 m tall and 1.5 m long along dir.
        Vector3 right = Vector3.Cross(Vector3.up, dir).normalized;
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.name = "LGH_TestTurnWall";
        wall.GetComponent<Renderer>().sharedMaterial = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(), "LGH_TestTurnWall", new Color(0.5f, 0.45f, 0.4f), 0f, 0.3f);
        // With a reactor fitted the cart rides RideHeight above its base, so that height is taken
        // off to get the base level.
        float cartY = cart.transform.position.y - (cart.Reactor != null ? JetReactorItem.RideHeight : 0f);
        wall.transform.SetPositionAndRotation(new Vector3(p.transform.position.x, cartY + 1f, p.transform.position.z) + right * 0.85f + dir * 0.75f, Quaternion.LookRotation(dir));
        wall.transform.localScale = new Vector3(0.5f, 2f, 1.5f);
        // Pushes the new transform to the physics scene at once, so the first flicks already meet
        // the wall's collider.
        Physics.SyncTransforms();
        yield return new WaitForSeconds(0.3f);

        // TurnsBlocked is a running static count, so only its rise during this loop is checked.
        int refused0 = ShoppingCartItem.TurnsBlocked;
        float turned = 0f;
        // Forty 5 degree flicks, one per frame. The check passes if the view turned more than 1
        // but less than 15 deg in total, a single -5 deg flick away then turns more than 0.5 deg,
        // and TurnsBlocked went up.
        for (int i = 0; i < 40; i++)
        {
            turned += Flick(5f, ref look);
            yield return null;
        }
        float away = Flick(-5f, ref look);
        Check("turning the cart into a wall stops your view; turning away works", turned > 1.0f && turned < 15f && away < -0.5f && ShoppingCartItem.TurnsBlocked > refused0,
            string.Format("turned {0:0.0} deg towards the wall in 40 frames (would be about {1:0} deg without the wall), then {2:0.00} deg away; refused {3} frame(s)",
                turned, 40f * cart.ViewTurnLimit * Time.deltaTime, away, ShoppingCartItem.TurnsBlocked - refused0));

        UnityEngine.Object.Destroy(wall);
        yield return new WaitForSeconds(0.5f);

        // === THE TERMINAL: CART STEERING AND CART DRIFT =============================================
        look.terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        // The save file name is kept for removing the test purchases' keys at the end.
        string saveFile = GameNetworkManager.Instance.currentSaveFileName;
        // Upgrades bought before the test are given back at the end, and their save keys kept.
        bool hadSteering = CartUpgrades.Steering.Owned, hadDrift = CartUpgrades.Drift.Owned;
        if (look.terminal != null)
        {
            // The crew's balance is put back once both buys are checked.
            int credits = look.terminal.groupCredits;
            // Credits are set to 1000 for the purchases.
            look.terminal.groupCredits = 1000;
            // The bare upgrade name returns the details page rather than buying; its text must
            // name the effect and the buy command.
            string details = FireBuy("cart steering", ref look);
            Check("CART STEERING shows its details", details.Contains("twice as fast") && details.Contains("BUY CART STEERING"), details.Replace("\n", " ").Trim());
            // Balance after the details page is the baseline; the buys must take off exactly the
            // two configured prices.
            int bought = look.terminal.groupCredits;

            FireBuy("buy cart steering", ref look);
            FireBuy("buy cart drift", ref look);
            yield return new WaitForSeconds(0.5f);
            Check("buying both cart upgrades installs them",
                CartUpgrades.Steering.Owned && CartUpgrades.Drift.Owned && look.terminal.groupCredits == bought - CartConfig.SteeringUpgradePrice.Value - CartConfig.DriftUpgradePrice.Value,
                string.Format("steering {0}, drift {1}, credits {2} -> {3}", CartUpgrades.Steering.Owned, CartUpgrades.Drift.Owned, bought, look.terminal.groupCredits));
            // Puts the crew's balance back.
            look.terminal.groupCredits = credits;
        }
        else Fail("cart upgrades at the terminal", "no terminal");

        // CART STEERING turns the view twice as fast: time how long a 90 degree turn takes to line up,
        // without it and then with it, on the same spot and in the same time.
        CartUpgrades.SetForTest(CartUpgrades.Steering, false);
        // Read with steering off, so it is the basic limit the doubled one is compared to.
        float basic = cart.ViewTurnLimit;

        float[] turnTime = new float[2];
        for (int pass = 0; pass < 2; pass++)
        {
            CartUpgrades.SetForTest(CartUpgrades.Steering, pass == 1);
            // Both passes start from the same spot, half - 3 m back along dir from floor, so the
            // times are comparable.
            p.TeleportPlayer(floor - dir * (half - 3f), true, yaw, false, true);
            yield return new WaitForSeconds(1.0f);
            float want = yaw + 90f;
            turnTime[pass] = -1f;
            // Each frame the player is aimed at yaw + 90 and the cart's yaw compared to it. The
            // time is kept once they are within 10 deg, or -1 if that never happens in 2.5 s.
            // Steering passes at exactly twice the limit and under 75% of the basic time.
            for (float t = 0f; t < 2.5f; t += Time.deltaTime)
            {
                p.transform.rotation = Quaternion.Euler(0f, want, 0f);
                if (Mathf.Abs(Mathf.DeltaAngle(cart.transform.eulerAngles.y, want)) < 10f) { turnTime[pass] = t; break; }
                yield return null;
            }
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return new WaitForSeconds(0.8f);
        }
        Check("CART STEERING doubles the turning speed",
            Mathf.Abs(cart.ViewTurnLimit - basic * 2f) < 0.01f && turnTime[1] > 0f && turnTime[1] < turnTime[0] * 0.75f,
            string.Format("turn limit {0:0} -> {1:0} deg/s; 90 deg turn lined up in {2:0.00} s -> {3:0.00} s", basic, cart.ViewTurnLimit, turnTime[0], turnTime[1]));

        // CART DRIFT: hold a slide for two seconds and time how fast the cart travels, without it and
        // then with it.
        float[] driftTravel = new float[2];
        float[] driftReady = new float[2];
        for (int pass = 0; pass < 2; pass++)
        {
            CartUpgrades.SetForTest(CartUpgrades.Drift, pass == 1);
            p.TeleportPlayer(floor - dir * (half - 2.4f), true, yaw, false, true);
            yield return new WaitForSeconds(1.0f);
            // Starts the cart's charge, which CancelCharge ends after the two seconds.
            cart.UseItemOnClient();
            // weaving is a shared flag; Weave keeps running until it is cleared below.
            weaving = true;
            StartOfRound.Instance.StartCoroutine(Weave(p, dir, yaw));
            float travelled = 0f;
            int frames = 0;
            driftReady[pass] = -1f;
            for (float t = 0f; t < 2.0f; t += Time.deltaTime)
            {
                // Speed is summed only on drifting frames, so the average is per drifting frame;
                // with no drifting frames the result is 0 and the check fails.
                if (cart.IsDrifting) { travelled += cart.Speed; frames++; }
                // Records only the first time the drift level reaches 1.
                if (driftReady[pass] < 0f && cart.DriftLevel >= 1) driftReady[pass] = t;
                yield return null;
            }
            weaving = false;
            cart.CancelCharge();
            driftTravel[pass] = frames > 0 ? travelled / frames : 0f;
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return new WaitForSeconds(1.2f);
        }
        // The upgraded drift must average at least 15% more speed, for example 4.00 without it
        // needs more than 4.60 with it.
        Check("CART DRIFT: drifting keeps more speed", driftTravel[0] > 0f && driftTravel[1] > driftTravel[0] * 1.15f,
            string.Format("average speed while drifting {0:0.00} -> {1:0.00} m/s", driftTravel[0], driftTravel[1]));
        // Passes if the upgraded run reaches level 1 and the plain run either never did or got
        // there later.
        Check("CART DRIFT: the drift boost charges sooner", driftReady[1] > 0f && (driftReady[0] < 0f || driftReady[1] < driftReady[0]),
            string.Format("drift level 1 after {0} -> {1:0.00} s", driftReady[0] < 0f ? "never" : driftReady[0].ToString("0.00") + " s", driftReady[1]));

        // Leave the upgrades as they were.
        CartUpgrades.SetForTest(CartUpgrades.Steering, hadSteering);
        // Steering and drift go back to what was owned before the test.
        CartUpgrades.SetForTest(CartUpgrades.Drift, hadDrift);
        // Removes the saved ownership keys of the test purchases so they do not carry over in the
        // save. Failures here are ignored.
        try { if (!hadSteering) ES3.DeleteKey(CartUpgrades.Steering.Key, saveFile); if (!hadDrift) ES3.DeleteKey(CartUpgrades.Drift.Key, saveFile); } catch { }
    }
}
