/*
 * Runs a scripted in-game test of the Collector and reports the results. CollectorTest puts the
 * player near a freshly spawned Collector and checks its model, horn, face animation, music and
 * the sketch outlines on test scrap. It then loads that scrap into a spawned cart, pushes the cart
 * up, presses the Collector's trigger, and checks that the load arrives in the ship and counts as
 * collected. Every result goes through Check, which updates the shared pass and fail counters and
 * logs the result. Finish unhooks OnLog, which counts error logs that mention the mod, then logs
 * the summary and can quit the game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Unity.Netcode;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace LethalGoHome
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// The cart argument is replaced by a newly spawned cart partway through. The outline
        /// setting is forced on for the run and restored on each of the three ways out: no test
        /// scrap, no cart, or the normal end.
        /// </summary>
        static IEnumerator CollectorTest(PlayerControllerB p, Vector3 ground, ShoppingCartItem cart)
        {
            var sor = StartOfRound.Instance;
            var items = sor.allItemsList.itemsList;

            // Empties the player's hands before the test starts, and waits 0.8 s so the drop can
            // complete.
            if (p.isHoldingObject)
            {
                p.DiscardHeldObject(false);
                yield return new WaitForSeconds(0.8f);
            }
            // Saves the player's outline setting so it can be put back wherever the test ends.
            bool loopsWere = CartConfig.SketchOutlines.Value;
            CartConfig.SketchOutlines.Value = true;

            // "away" is the unit direction from the ship's elevator toward ground, passed through
            // Flat. "across" is Cross(up, away), which is horizontal and perpendicular to it; for
            // away = +z, across = +x. "yaw" turns the player to face away from the ship.
            var away = Flat(ground - sor.elevatorTransform.position).normalized;
            var across = Vector3.Cross(Vector3.up, away).normalized;
            var yaw = Quaternion.LookRotation(away).eulerAngles.y;
            p.TeleportPlayer(ground, realignCamera: true, horizontalRotation: yaw);
            yield return new WaitForSeconds(1.0f);

            // The Collector stands 2.4 m ahead of the player. It snaps to the NavMesh if a point
            // lies within 2 m; otherwise it uses the raw spot. It is turned by -away so it faces
            // back toward the player.
            var cpos = ground + away * 2.4f;
            if (NavMesh.SamplePosition(cpos, out var hit, 2f, NavMesh.AllAreas)) cpos = hit.position;
            var box = UnityEngine.Object.Instantiate(CollectorPrefab.Prefab, cpos, Quaternion.LookRotation(-away));
            box.GetComponent<NetworkObject>().Spawn(destroyWithScene: true);
            var col = box.GetComponent<CollectorItem>();
            yield return new WaitForSeconds(2.5f);

            // Inactive children are included (true), so hidden meshes or a hidden horn still
            // count. The reported size comes from a box that starts at the Collector's position
            // with zero size, so it always includes that origin.
            var skins = col.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            var horn  = col.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == "CollectorHorn");
            Check("Collector spawns with its model, horn and animation",
                col.visual != null && skins.Length > 0 && horn != null,
                $"{skins.Length} skinned meshes, horn: {horn != null}, animated: {col.visual != null}, " +
                $"size {col.GetComponentsInChildren<Renderer>().Aggregate(new Bounds(col.transform.position, Vector3.zero), (bb, rr) => { bb.Encapsulate(rr.bounds); return bb; }).size.ToString("0.00")} m");

            // The horn's MeshFilter mesh serves as the measure of the horn's shape: a change in
            // its bounds size means the morph is deforming it.
            var morph = horn != null ? horn.GetComponent<CollectorHornMorph>() : null;
            var horMesh = horn != null ? horn.GetComponent<MeshFilter>()?.sharedMesh : null;
            var faces = col.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(x => x.sharedMesh != null && x.sharedMesh.blendShapeCount > 0).ToArray();
            var targets = faces.Sum(x => x.sharedMesh.blendShapeCount);
            var hornSizes = new HashSet<string>();
            var faceWeights = new HashSet<string>();
            // Takes about 30 samples 0.1 s apart. Each horn sample is its bounds size to three
            // decimals. Each face sample is every blend-shape weight rounded to an integer and
            // joined into one string, so each set's size counts the distinct states seen.
            for (float w = 0; w < 3f; w += 0.1f)
            {
                if (horMesh != null) hornSizes.Add(horMesh.bounds.size.ToString("0.000"));
                faceWeights.Add(string.Join(",", faces.SelectMany(x => Enumerable.Range(0, x.sharedMesh.blendShapeCount)
                    .Select(k => Mathf.RoundToInt(x.GetBlendShapeWeight(k))))));
                yield return new WaitForSeconds(0.1f);
            }
            // Passing needs exactly one horn size. An empty set, which happens when the horn has
            // no mesh, fails just as a changing shape does.
            Check("Collector horn rests while it waits",
                morph != null && morph.enabled && hornSizes.Count == 1,
                $"morph {(morph != null ? (morph.enabled ? "on" : "disabled") : "missing")}, {hornSizes.Count} horn shape(s) in 3 s of waiting");
            // The 11 or more morph targets are summed across all meshes that have any. At least
            // two distinct weight strings show that the face changed during the 3 s.
            Check("Collector face and eye expressions are loaded and animate",
                targets >= 11 && faceWeights.Count >= 2,
                $"{targets} morph targets on {faces.Length} meshes, {faceWeights.Count} different expression states in 3 s");

            var music = col.GetComponent<AudioSource>();
            // The volume must equal the configured CollectorVolume within 0.01 and also be under
            // 0.5, so a configured volume of 0.5 or more fails this check.
            Check("Collector music is quieter and fades with distance",
                music != null && Mathf.Abs(music.volume - CartConfig.CollectorVolume.Value) < 0.01f && music.volume < 0.5f &&
                    music.rolloffMode == AudioRolloffMode.Linear,
                music != null ? $"volume {music.volume:0.00}, rolloff {music.rolloffMode}, max {music.maxDistance} m" : "no audio source");
            Check("Collector waiting music plays as a crossfaded loop",
                music != null && music.isPlaying && music.loop && music.clip != null && music.clip.name.EndsWith("_seamless"),
                music != null && music.clip != null ? $"{music.clip.name}, {music.clip.length:0.0} s, loop {music.loop}, playing {music.isPlaying}" : "no music");

            yield return Shot("16_collector",
                () => cpos - away * 2.6f + across * 1.4f + Vector3.up * 1.4f,
                () => cpos + Vector3.up * 0.6f, p);

            // Three bits of test scrap beside the box.
            var testNames = new[] { "Juice pouch", "Lightbulb", "Small fanfare horn" };
            // Items are looked up by itemName in the game's item list, and names that aren't found
            // are skipped. The spawn check then fails, and later steps run with fewer items.
            var loot = new List<GrabbableObject>();
            for (int i = 0; i < testNames.Length; i++)
            {
                var it = items.FirstOrDefault(x => x != null && x.itemName == testNames[i]);
                if (it == null) continue;
                // With i - 1, the three items sit at -0.6, 0 and +0.6 m across, all 0.6 m ahead.
                // Their scrap values are 30, 40 and 50, giving 120 in total.
                var g = SpawnLoose(it.spawnPrefab, ground + across * ((i - 1) * 0.6f) + away * 0.6f, yaw);
                g.SetScrapValue(30 + i * 10);
                loot.Add(g);
            }
            yield return new WaitForSeconds(1.5f);
            Check("test scrap for the Collector spawned", loot.Count == testNames.Length, $"{loot.Count}/{testNames.Length}");
            Check("sketch loops show on loose items",
                loot.Count > 0 && loot.All(g => VisibleLoops(g) > 0),
                string.Join(", ", loot.Select(g => $"{g.itemProperties.itemName}: {VisibleLoops(g)}")));
            // Only the first item's first card is sampled, and the angle and material checks rely
            // on it. Without it, the facing check is skipped and the see-through check fails.
            var cardSample = loot.Count > 0 && loot[0].GetComponent<SketchOutline>() != null ? loot[0].GetComponent<SketchOutline>().FirstCard : null;
            var cardMat = cardSample != null ? cardSample.sharedMaterial : null;

            // A loop faces the camera it is drawn from.
            if (cardSample != null)
            {
                var angles = new List<string>();
                bool facing = true;
                // There are two viewpoints: one to the side and above, and one behind and low.
                // Each probe camera looks at the item. dot > 0.99 (within about 8°) means the card
                // lies parallel to the view. back > 0.99 means the card sits on the line from the
                // camera to the item. DropProbe receives the camera after it is measured.
                foreach (var offset in new[] { across * 2f + Vector3.up * 1.2f, -across * 1.5f - away * 1.5f + Vector3.up * 0.4f })
                {
                    var cam = RenderFrom(loot[0].transform.position + offset, loot[0].transform.position);
                    var dot = Vector3.Dot(cardSample.transform.forward, cam.transform.forward);
                    var back = Vector3.Dot((cam.transform.position - cardSample.transform.position).normalized,
                                           (cam.transform.position - loot[0].transform.position).normalized);
                    facing &= dot > 0.99f && back > 0.99f;
                    angles.Add($"facing {dot:0.000}");
                    DropProbe(cam);
                }
                Check("sketch loops face whichever camera looks at them", facing, string.Join(", ", angles));
            }
            Check("sketch loop cards are see-through around the loop",
                cardMat != null && GameVisuals.SeeThrough(cardMat),
                cardMat != null ? $"{cardMat.name}: shader {cardMat.shader.name}, queue {cardMat.renderQueue}, alpha test {cardMat.IsKeywordEnabled("_ALPHATEST_ON")}" : "no loop card");

            // Hide while held, and the Collector leaves items in your hands. With no test scrap (the
            // spawn check has failed) the test ends here, after restoring the outline setting.
            if (loot.Count == 0) { CartConfig.SketchOutlines.Value = loopsWere; yield break; }
            // The hidden-while-held and hands-off checks run only if the grab actually put this
            // item in the player's hands.
            var first = loot[0];
            yield return GrabAt(p, first, first.transform.position);
            yield return new WaitForSeconds(0.5f);
            if (p.currentlyHeldObjectServer == first)
            {
                Check("sketch loop hides while the item is held", VisibleLoops(first) == 0, $"{VisibleLoops(first)} visible");
                // Stage runs with the item still in hand. The check then needs the item not to be
                // parented under the Collector, and the Collector's Contents to be empty.
                yield return Stage(p, col);
                Check("the Collector doesn't take items from your hands",
                    first.transform.parent != col.transform && col.Contents().Count == 0,
                    $"parent {(first.transform.parent != null ? first.transform.parent.name : "none")}, still holding {p.currentlyHeldObjectServer == first}");
                // The item is dropped again so the cart-loading grabs later start with empty
                // hands.
                if (p.isHoldingObject) { p.DiscardHeldObject(false); yield return new WaitForSeconds(0.8f); }
            }
            else Fail("the Collector doesn't take items from your hands", "couldn't pick the item up");

            // Without a cart it refuses to run and asks for one.
            yield return new WaitForSeconds(0.4f);
            // With no cart present, the trigger must be non-interactable and its disabled tip must
            // mention "cart".
            Check("without a cart the Collector asks for one",
                !col.trigger.interactable && col.trigger.disabledHoverTip.Contains("cart"),
                $"interactable {col.trigger.interactable}, tip \"{col.trigger.disabledHoverTip}\"");

            // A cart in reach: push it and the hover tip offers to take the load.
            p.TeleportPlayer(ground, true, yaw);
            yield return new WaitForSeconds(0.6f);
            // The cart spawns 1.4 m to the side of the player. If the spawned object isn't a
            // ShoppingCartItem, the cast yields null and the test ends after restoring the outline
            // setting.
            cart = SpawnLoose(CartPrefab.Prefab, ground - across * 1.4f + away * 0.3f, yaw) as ShoppingCartItem;
            yield return new WaitForSeconds(1.5f);
            if (cart == null) { Fail("Collector takes your cart's load", "no cart"); CartConfig.SketchOutlines.Value = loopsWere; yield break; }

            // The test scrap goes into the cart.
            foreach (var g in loot)
            {
                // Each loose item is grabbed and then dropped with the crosshair on the cart's
                // floor top, a local height of FloorTop turned into a world point. If the
                // crosshair doesn't resolve to the cart, the ray hits are logged to help diagnose
                // the miss.
                if (g == null || g.isHeld) continue;
                yield return GrabAt(p, g, g.transform.position);
                yield return new WaitForSeconds(0.5f);
                if (p.currentlyHeldObjectServer != g) continue;
                Aim(p, cart.transform.TransformPoint(new Vector3(0, CartPrefab.FloorTop, 0)));
                if (Patches.CartUnderCrosshair(p) != cart) LogCrosshair(p);
                p.DiscardHeldObject(false);
                yield return new WaitForSeconds(0.9f);
            }
            if (p.isHoldingObject) { p.DiscardHeldObject(false); yield return new WaitForSeconds(0.8f); }
            // Items that the drop didn't land under the cart are scooped in through the network
            // request at the cart's next pile position. Held or destroyed items are left out.
            foreach (var g in loot.Where(g => g != null && g.GetComponentInParent<ShoppingCartItem>() != cart && !g.isHeld))
            {
                CartNetwork.RequestScoop(cart, g, cart.NextPileLocalPosition(g));
                yield return new WaitForSeconds(0.5f);
            }
            yield return new WaitForSeconds(0.8f);
            // ContentCount also includes anything that was already in the cart, so it is logged
            // only as detail.
            int inCart = loot.Count(g => g != null && g.GetComponentInParent<ShoppingCartItem>() == cart);
            Check("loot loaded into the cart", inCart == loot.Count, $"{inCart}/{loot.Count} in the cart, {cart.ContentCount} items in it altogether");

            // Push it up to the Collector.
            yield return GrabFromBehind(p, cart);
            // The player moves so the cart ends about 1.6 m from the Collector, facing it. For
            // example, at 4.0 m the player moves 2.4 m. A gap that is already shorter clamps to 0,
            // so the player is not moved.
            var toCart = Flat(col.transform.position - cart.transform.position);
            float gap = Mathf.Max(0f, toCart.magnitude - 1.6f);
            p.TeleportPlayer(p.transform.position + toCart.normalized * gap, realignCamera: true,
                horizontalRotation: Quaternion.LookRotation(toCart.normalized).eulerAngles.y);
            yield return new WaitForSeconds(1.0f);
            Aim(p, col.transform.position + Vector3.up * 0.6f);
            yield return new WaitForSeconds(0.5f);

            // The load the prompt promises to send, at most 15 items.
            var cartLoad = cart.RefreshContents().ToList();
            int expected = Mathf.Min(cartLoad.Count, 15);
            Check("pushing a loaded cart, the Collector offers to take its load",
                cart.isHeld && cart.playerHeldBy == p && col.trigger.interactable &&
                    col.trigger.hoverTip.Contains($"Send {expected} item"),
                $"pushing {cart.isHeld}, cart {Vector3.Distance(cart.transform.position, col.transform.position):0.0} m from the Collector, " +
                $"tip \"{col.trigger.hoverTip}\", interactable {col.trigger.interactable}");
            yield return ScreenShot("16c_screen_collector_tip");

            yield return Shot("16b_collector_loaded",
                () => col.transform.position - col.transform.forward * 2.6f + across * 2.2f + Vector3.up * 1.8f,
                () => (col.transform.position + cart.transform.position) * 0.5f + Vector3.up * 0.5f, p);

            // [E]: the load goes to the ship.
            int shipBefore = sor.currentShipItemCount;
            int collectedBefore = RoundManager.Instance.scrapCollectedInLevel;
            // Invoking onInteract directly stands in for the player pressing [E].
            col.trigger.onInteract.Invoke(p);
            // The horn plays its morph across the take-away.
            var colMorph = col.GetComponentsInChildren<CollectorHornMorph>(true).FirstOrDefault();
            var hMesh = colMorph != null ? colMorph.GetComponent<MeshFilter>()?.sharedMesh : null;
            var hornFaces = new HashSet<string>();
            for (float t = 0; t < 1f; t += 0.05f) { if (hMesh != null) hornFaces.Add(hMesh.bounds.size.ToString("0.000")); yield return new WaitForSeconds(0.05f); }
            Check("Collector horn plays its morph while taking the load", hornFaces.Count >= 2, $"{hornFaces.Count} different horn shapes in 1 s");
            yield return new WaitForSeconds(2.0f);
            var bounds = sor.shipInnerRoomBounds.bounds;
            // An item counts as delivered only if it is now parented to the elevator, flagged as
            // in both the ship room and the elevator, and inside the inner room's bounds. The
            // point is lifted 0.1 m so items resting on the floor still test as inside.
            var delivered = cartLoad.Where(g => g != null && g.transform.parent == sor.elevatorTransform && g.isInShipRoom && g.isInElevator &&
                                                bounds.Contains(g.transform.position + Vector3.up * 0.1f)).ToList();
            int testsDelivered = loot.Count(g => delivered.Contains(g));
            // The counts must match exactly. For example, with the three test items and nothing
            // else, expected is 3, all 3 arrive, and 0 stay in the cart.
            Check("[E] sends the cart's load to the ship",
                delivered.Count == expected && testsDelivered == loot.Count && cart.ContentCount == cartLoad.Count - expected,
                $"{delivered.Count}/{expected} in the ship room ({testsDelivered}/{loot.Count} of the test loot), {cart.ContentCount} left in the cart, ship items {shipBefore} -> {sor.currentShipItemCount}");
            // Only scrap that didn't carry over from earlier rounds is compared with the rise in
            // scrapCollectedInLevel. With all three test items, the rise must be 120.
            int testValue = delivered.Where(g => g.itemProperties.isScrap && !g.scrapPersistedThroughRounds).Sum(g => g.scrapValue);
            int collected = RoundManager.Instance.scrapCollectedInLevel - collectedBefore;
            Check("delivered scrap counts as collected", collected == testValue, $"collected value +${collected} for a ${testValue} load");
            // After one delivery, the trigger must be disabled with an "already used" tip.
            Check("Collector is used up after one delivery",
                col.used && !col.trigger.interactable && col.trigger.disabledHoverTip.Contains("already used"),
                $"used {col.used}, interactable {col.trigger.interactable}, tip \"{col.trigger.disabledHoverTip}\"");
            yield return Shot("16d_collector_delivered",
                () => col.transform.position - col.transform.forward * 2.2f + across * 1.2f + Vector3.up * 1.5f,
                () => col.transform.position + Vector3.up * 0.6f, p);
            // The ship shot looks from eye height (1.7 m) above the first player spawn, toward the
            // centre of the room's bounds, 0.25 m above their bottom.
            var shipFloor = new Vector3(bounds.center.x, bounds.min.y + 0.25f, bounds.center.z);
            yield return Shot("16e_delivered_in_ship", () => sor.playerSpawnPositions[0].position + Vector3.up * 1.7f, () => shipFloor, p);
            if (p.isHoldingObject) { p.DiscardHeldObject(false); yield return new WaitForSeconds(0.8f); }
            CartConfig.SketchOutlines.Value = loopsWere;
        }

        static IEnumerator Finish()
        {
            // Unsubscribes before reporting, so the error count is final when it is checked.
            Application.logMessageReceived -= OnLog;
            Check("no errors from the mod during the test", modErrors == 0,
                modErrors == 0 ? "" : $"{modErrors} error(s), e.g. {string.Join(" | ", errorSamples)}");
            // Lists only the PNG file names, or nothing if the screenshot folder doesn't exist.
            var shots = Directory.Exists(ShotDir) ? Directory.GetFiles(ShotDir, "*.png").Select(Path.GetFileName).ToArray() : new string[0];
            Log($"Screenshots ({shots.Length}) in {ShotDir}: {string.Join(", ", shots)}");
            Plugin.Log.LogMessage($"[SELFTEST] SUMMARY: {passed} passed, {failed} failed");

            // When SelfTestQuit is on, the game waits 2 s after the summary and then quits.
            if (CartConfig.SelfTestQuit.Value)
            {
                yield return new WaitForSeconds(2.0f);
                Log("Quitting the game (Debug/SelfTestQuit)");
                Application.Quit();
            }
        }

        static void OnLog(string message, string stack, LogType type)
        {
            // Only errors and exceptions are considered. The message and stack are searched
            // together, so an error raised in another place still counts if the mod's types appear
            // in its stack.
            if (type != LogType.Error && type != LogType.Exception) return;
            var s = message + "\n" + stack;
            if (!(s.Contains("LethalGoHome") || s.Contains("ShoppingCart") || s.Contains("JetReactor") || s.Contains("CartPoses") ||
                  s.Contains("CartHud") || s.Contains("SketchOutline") || s.Contains("DriftSparks") || s.Contains("CartControlPatches") ||
                  s.Contains("Collector") || s.Contains("LadderPads"))) return;
            modErrors++;
            // Up to three samples are kept, each cut to 160 characters, to keep the summary line
            // short.
            if (errorSamples.Count < 3) errorSamples.Add(message.Length > 160 ? message.Substring(0, 160) : message);
        }

        static void Log(string s) => Plugin.Log.LogInfo("[SELFTEST] " + s);

        static void LogGroundUnder(Vector3 at)
        {
            // The ray starts 1.2 m above the point and travels 3.5 m, so it reaches 2.3 m below
            // it. It tests all layers and ignores triggers. Hits are sorted nearest first because
            // RaycastAll returns them in no set order.
            foreach (var h in Physics.RaycastAll(at + Vector3.up * 1.2f, Vector3.down, 3.5f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                Log($"  ground ray hit '{h.collider.name}' layer {h.collider.gameObject.layer} ({LayerMask.LayerToName(h.collider.gameObject.layer)}) y={h.point.y:0.00} parent={(h.collider.transform.parent != null ? h.collider.transform.parent.name : "-")}");
        }

        static void LogCrosshair(PlayerControllerB p)
        {
            var tr = p.gameplayCamera.transform;
            Log($"  crosshair from {tr.position} dir {tr.forward}; CartUnderCrosshair -> {(Patches.CartUnderCrosshair(p) != null ? "cart" : "null")}; grabbing anim={p.isGrabbingObjectAnimation}");
            // Every hit within 4.5 m along the gameplay camera's view is listed, showing what
            // stands in front of the cart, if anything.
            foreach (var h in Physics.RaycastAll(tr.position, tr.forward, 4.5f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                Log($"  crosshair hit '{h.collider.name}' layer {h.collider.gameObject.layer} ({LayerMask.LayerToName(h.collider.gameObject.layer)}) d={h.distance:0.00} cart={(h.collider.GetComponentInParent<ShoppingCartItem>() != null)}");
        }

        static void Check(string name, bool ok, string detail)
        {
            // An empty detail drops the ": " suffix. Failures are logged as warnings so they stand
            // out from passes.
            if (ok) { passed++; Plugin.Log.LogInfo($"[SELFTEST] PASS {name}{(detail.Length > 0 ? ": " + detail : "")}"); }
            else { failed++; Plugin.Log.LogWarning($"[SELFTEST] FAIL {name}{(detail.Length > 0 ? ": " + detail : "")}"); }
        }

        static void Fail(string name, string detail) => Check(name, false, detail);

        /// <summary>
        /// Reads the player's jump state through isJumpingRef.
        /// </summary>
        static bool IsJumping(PlayerControllerB p) => isJumpingRef(p);
    }
}
