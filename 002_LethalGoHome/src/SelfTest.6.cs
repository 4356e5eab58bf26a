/*
 * Test helpers for a scripted self-test of the cart mod, run as Unity coroutines on the host.
 * Small helpers spawn items and enemies, aim the player's camera, push the player and retry
 * grabbing the cart from behind. Two capture paths write PNGs into ShotDir: a plain screen grab
 * and a render from a temporary camera. SlotsTest, CruiserTest and CheckTurbineHeight each set up
 * a scene, act through the local player and report results through Check, Fail and Log. The test
 * coroutines depend on the shared flag weaving, the beginGrab call and the ShotDir path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalGoHome
{
    internal static partial class SelfTest
    {
        /// <summary>
        /// Drops the height so directions and distances can be compared on the horizontal plane
        /// only.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Creates an item as a child of the ship's elevator transform, 0.4 m above the given point
        /// and turned by yaw about the vertical axis, then spawns it on the network.
        /// </summary>
        private static GrabbableObject Spawn(GameObject prefab, Vector3 pos, float yaw)
        {
            var round = StartOfRound.Instance;
            GameObject spawned = UnityEngine.Object.Instantiate(prefab,
                pos + Vector3.up * 0.4f, Quaternion.Euler(0f, yaw, 0f), round.elevatorTransform);
            var g = spawned.GetComponent<GrabbableObject>();
            // fallTime is reset to zero and the item is flagged as inside the ship and ship room,
            // so the game treats it as a fresh item lying in the ship.
            g.fallTime = 0f;
            g.isInElevator = true;
            g.isInShipRoom = true;
            // The false argument spawns the object without tying its lifetime to the current
            // scene.
            spawned.GetComponent<NetworkObject>().Spawn(false);
            return g;
        }

        // ---------------------------------------------------------------- world

        /// <summary>A spawnable enemy that can die, preferring a Hoarding bug, then a Crawler.</summary>
        private static EnemyAI SpawnTestEnemy(Vector3 pos, float yaw)
        {
            // Candidates are every loaded EnemyType that has a prefab and can die. The name
            // matches pick a preferred type, and the first candidate is the fallback.
            List<EnemyType> enemies = Resources.FindObjectsOfTypeAll<EnemyType>()
                .Where(e => e != null && e.enemyPrefab != null && e.canDie).ToList();
            EnemyType type = enemies.FirstOrDefault(e => e.enemyName.Contains("Hoarding"))
                ?? enemies.FirstOrDefault(e => e.enemyName.Contains("Crawler"))
                ?? enemies.FirstOrDefault();
            // Returns null when no loaded enemy type qualifies.
            if (type == null) return null;

            var spawned = RoundManager.Instance.SpawnEnemyGameObject(pos, yaw, -1, type);
            // The spawn call returns a network reference. When that reference resolves, the
            // EnemyAI is searched for on the object and its children; otherwise the result is
            // null.
            return spawned.TryGet(out NetworkObject no) ? no.GetComponentInChildren<EnemyAI>() : null;
        }

        /// <summary>
        /// Turns only the player's gameplay camera toward the point; the body's facing is left as
        /// it is.
        /// </summary>
        private static void Aim(PlayerControllerB p, Vector3 worldPoint)
        {
            Transform cam = p.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(worldPoint - cam.position);
        }

        /// <summary>
        /// Points the camera at aimPoint, triggers the player's grab through beginGrab with no
        /// arguments, and then waits 1.2 s so the grab can finish before the caller checks the
        /// result.
        /// </summary>
        private static IEnumerator GrabAt(PlayerControllerB p, GrabbableObject g, Vector3 aimPoint)
        {
            Aim(p, aimPoint);
            beginGrab.Invoke(p, null);
            yield return new WaitForSeconds(1.2f);
        }

        /// <summary>
        /// Stands behind the cart at a few distances in turn and grabs its handle, until the
        /// cart is held by the player.
        /// </summary>
        private static IEnumerator GrabFromBehind(PlayerControllerB p, ShoppingCartItem cart)
        {
            // Distances behind the cart, tried in this order until one grab succeeds. If all three
            // fail, the coroutine ends without the player holding the cart.
            foreach (float back in new[] { 1.75f, 1.45f, 2.10f })
            {
                // A grab at an earlier distance may have picked up a different item. That item is
                // dropped first, because a full hand would block the next grab.
                if (p.isHoldingObject && p.currentlyHeldObjectServer != cart)
                {
                    Log("  grab hit " + p.currentlyHeldObjectServer.itemProperties.itemName + " instead of the cart; dropping it");
                    p.DiscardHeldObject();
                    yield return new WaitForSeconds(0.6f);
                }

                // A point on the cart's local back axis, at the current distance behind it.
                Vector3 spot = cart.transform.TransformPoint(new Vector3(0f, 0f, -back));
                // When a turbine is mounted, the cart's body sits RideHeight above the ground.
                // Subtracting it places the player's feet on the ground instead of at the raised
                // cart height; the extra 0.05 m keeps the feet above the surface.
                float kneel = cart.transform.position.y
                              - (cart.Reactor != null ? JetReactorItem.RideHeight : 0f) + 0.05f;
                // Facing the cart's yaw means the player looks the same way the cart points,
                // toward the handle.
                p.TeleportPlayer(new Vector3(spot.x, kneel, spot.z), true, cart.transform.eulerAngles.y);
                yield return new WaitForSeconds(0.6f);

                // The handle is taken at 85% of the configured cart height and 0.73 m behind the
                // cart's origin, so it scales with CartConfig.CartHeight.
                Vector3 handle = cart.transform.TransformPoint(new Vector3(0f, 0.85f * CartConfig.CartHeight.Value,
                                 -0.73f));
                yield return GrabAt(p, cart, handle);

                // Success means the cart is held and it is this player who holds it.
                if (cart.isHeld && cart.playerHeldBy == p)
                    yield break;

                Log($"  couldn't grab the cart from {back:0.00} m behind (holding {(p.currentlyHeldObjectServer != null ? p.currentlyHeldObjectServer.itemProperties.itemName : "nothing")}); cart at {cart.transform.position}");
                LogCrosshair(p);
            }
        }

        /// <summary>
        /// With a turbine, the point lies on the reactor's local z axis, half a scale unit past the
        /// back end of its model (ModelZ minus HalfLength), where the exhaust comes out. Without a
        /// turbine it is simply the cart's position.
        /// </summary>
        private static Vector3 FlameTarget(ShoppingCartItem cart) =>
            cart.Reactor != null
                ? cart.Reactor.transform.TransformPoint(new Vector3(0f,
                    0f, JetReactorItem.ModelZ - JetReactorItem.HalfLength - 0.5f * JetReactorItem.Scale))
                : cart.transform.position;

        /// <summary>
        /// A camera spot on a diagonal to the cart's right and rear, raised by 0.35 of the
        /// distance. For example, distance 4 puts it 4 m out along that diagonal and 1.4 m up from
        /// FlameTarget.
        /// </summary>
        private static Vector3 FlameCam(ShoppingCartItem cart, float distance) =>
            FlameTarget(cart)
            + (cart.transform.right * 0.8f - cart.transform.forward * 0.9f).normalized * distance
            + Vector3.up * distance * 0.35f;

        /// <summary>Pushes the player along a direction and swings its facing while weaving is set, for up to five seconds.</summary>
        private static IEnumerator Weave(PlayerControllerB p, Vector3 dir, float yaw)
        {
            // The facing swings by up to 40 degrees to either side of yaw as a sine wave. Since
            // cycle feeds the sine as a frequency, a full sway takes about 1.1 s.
            const float pushSpeed = 2.6f, faceAmplitude = 40f, cycle = 0.9f;
            float t = 0f;
            // Stops when another coroutine clears the shared weaving flag, or after five seconds
            // of frame time, whichever comes first.
            while (weaving && t < 5f)
            {
                // The push is added every frame, so it keeps acting only while this loop runs.
                p.externalForces += dir * pushSpeed;
                p.transform.rotation = Quaternion.Euler(0f, yaw + faceAmplitude * Mathf.Sin(t * 2f * Mathf.PI * cycle), 0f);
                yield return null;
                t += Time.deltaTime;
            }
        }

        // --------------------------------------------------------------- checks

        private static IEnumerator Push(PlayerControllerB p, Vector3 dir, float speed, float seconds)
        {
            // Adds the same push to the player on every frame until the given number of seconds of
            // frame time has passed.
            float t = 0f;
            while (t < seconds)
            {
                p.externalForces += dir * speed;
                yield return null;
                t += Time.deltaTime;
            }
        }


        // ----------------------------------------------------------- screenshots

        /// <summary>Grabs the picture the game drew this frame.</summary>
        private static IEnumerator ScreenShot(string name)
        {
            // Waits for the end of the frame so the capture contains the fully drawn frame.
            yield return new WaitForEndOfFrame();
            Texture2D capture = null;
            try
            {
                capture = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(ShotDir, name + ".png"), capture.EncodeToPNG());
                Log($"Screen capture {name}.png ({capture.width}x{capture.height})");
            }
            catch (Exception e)
            {
                // A failed capture or write is logged as a warning, and the test carries on.
                Plugin.Log.LogWarning("[SELFTEST] Screen capture " + name + " failed: " + e.Message);
            }
            // The captured texture is destroyed in both the success and the failure case.
            if (capture != null) UnityEngine.Object.Destroy(capture);
        }

        /// <summary>Renders the view of a temporary camera to a PNG.</summary>
        private static IEnumerator Shot(string name,
            Func<Vector3> camPos, Func<Vector3> lookAt, PlayerControllerB showModelOf = null)
        {
            // A throwaway camera that renders only into its own render texture, so it never draws
            // on the screen.
            var go = new GameObject("LGH_SelfTestCamera");
            Camera cam = go.AddComponent<Camera>();
            cam.fieldOfView = 55f;
            cam.nearClipPlane = 0.05f;
            cam.farClipPlane = 300f;

            // The output is 1280 by 720 with a 24-bit depth buffer.
            var rt = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32);
            cam.targetTexture = rt;

            // Only when asked: let the player's body cast shadows and hide its first-person arms.
            var restore = new List<(Renderer, ShadowCastingMode, bool)>();
            // Each changed renderer's shadow mode and enabled state are recorded first, so the
            // loop after saving can put them back exactly.
            if (showModelOf != null)
            {
                foreach (Renderer r in new[] { showModelOf.thisPlayerModel,
                                               showModelOf.thisPlayerModelLOD1,
                                               showModelOf.thisPlayerModelLOD2 })
                {
                    if (r == null) continue;
                    restore.Add((r, r.shadowCastingMode, r.enabled));
                    r.shadowCastingMode = ShadowCastingMode.On;
                }
                if (showModelOf.thisPlayerModelArms != null)
                {
                    restore.Add((showModelOf.thisPlayerModelArms, showModelOf.thisPlayerModelArms.shadowCastingMode,
                                 showModelOf.thisPlayerModelArms.enabled));
                    // The first-person arms are hidden, because from an outside view they would
                    // float next to the body.
                    showModelOf.thisPlayerModelArms.enabled = false;
                }
            }

            // See the same layers as the local player's camera.
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            // Without a local player, the camera keeps Unity's default culling mask.
            if (p != null)
            {
                cam.cullingMask = p.gameplayCamera.cullingMask;
                if (showModelOf != null && showModelOf.thisPlayerModel != null)
                {
                    // let the model's layer through
                    cam.cullingMask |= 1 << showModelOf.thisPlayerModel.gameObject.layer;
                }
            }

            // Follow the target for 30 frames, pulling the camera in front of anything that blocks the view.
            for (int i = 0; i < 30; i++)
            {
                // Both positions are read again on every frame, so the camera follows a target
                // that is moving.
                Vector3 target = lookAt();
                Vector3 cam0 = camPos();
                Vector3 fromCam = cam0 - target;
                float allowed = fromCam.magnitude;
                // The ray runs from the target back toward the camera over a fixed set of layers
                // and ignores triggers. Hits on items and on players are skipped, so those never
                // pull the camera in.
                foreach (RaycastHit h in Physics.RaycastAll(target, fromCam.normalized, fromCam.magnitude,
                                                            1 | 1 << 8 | 1 << 11 | 1 << 26, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider.GetComponentInParent<GrabbableObject>() != null) continue;
                    if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                    if (h.distance < allowed) allowed = h.distance;
                }
                // When something blocks the view, the camera is moved in to 0.3 m in front of the
                // nearest blocker, but never closer than 0.6 m to the target. For example, with
                // the camera 5 m out and a wall at 2 m, it moves to 1.7 m; with the wall at 0.5 m,
                // it moves to 0.6 m.
                if (allowed < fromCam.magnitude)
                    cam0 = target + fromCam.normalized * Mathf.Max(allowed - 0.3f, 0.6f);

                go.transform.position = cam0;
                go.transform.LookAt(target);
                yield return null;
            }

            // ReadPixels copies from the active render texture, so this one is made active for the
            // read and the previous one is put back right after.
            var previous = RenderTexture.active;
            RenderTexture.active = rt;
            var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0);
            tex.Apply();
            RenderTexture.active = previous;

            string path = Path.Combine(ShotDir, name + ".png");
            try
            {
                File.WriteAllBytes(path, tex.EncodeToPNG());
                Log("Screenshot " + name + ".png");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[SELFTEST] Screenshot " + name + " failed: " + e.Message);
            }

            // The player's renderers are restored only after the file is written, so the saved
            // picture still shows them in their changed state.
            foreach (var (r, shadow, enabled) in restore)
            {
                r.shadowCastingMode = shadow;
                r.enabled = enabled;
            }

            // The camera is detached from the render texture before that texture is destroyed, and
            // then all three temporary objects are destroyed.
            cam.targetTexture = null;
            UnityEngine.Object.Destroy(tex);
            UnityEngine.Object.Destroy(rt);
            UnityEngine.Object.Destroy(go);
        }


        /// <summary>Taking the cart drops carried treasure but keeps tools, and dropping it never makes another cart.</summary>
        private static IEnumerator SlotsTest(PlayerControllerB p, ShoppingCartItem cart,
                                             Vector3 floor, Vector3 dir, float yaw)
        {
            // Hands are emptied first, so the pickups below fill inventory slots rather than
            // getting blocked by something already held.
            List<Item> items = StartOfRound.Instance.allItemsList.itemsList;
            if (p.isHoldingObject)
            {
                p.DiscardHeldObject();
                yield return new WaitForSeconds(1f);
            }

            // One scrap item is looked up by its exact name. The tool is a one-handed, non-scrap
            // item whose name contains the given text and whose prefab has a GrabbableObject.
            Item horn = items.FirstOrDefault(i => i != null && i.itemName == "Small fanfare horn");
            Item flashlight = items.FirstOrDefault(i => i != null && !i.isScrap && i.spawnPrefab != null
                && i.spawnPrefab.GetComponent<GrabbableObject>() != null && !i.twoHanded
                && i.itemName.Contains("lashlight"));
            if (horn == null || flashlight == null)
            {
                Fail("cart and what you carry", "no test items");
                yield break;
            }

            // Both items are placed 2.2 m behind the floor point along dir, with the tool 0.6 m to
            // the side, so that each can be grabbed on its own.
            GrabbableObject treasure = Spawn(horn.spawnPrefab, floor - dir * 2.2f, 0f);
            GrabbableObject equipment = Spawn(flashlight.spawnPrefab,
                floor - dir * 2.2f + Vector3.Cross(dir, Vector3.up) * 0.6f, 0f);
            yield return new WaitForSeconds(1.5f);

            foreach (GrabbableObject g in new[] { equipment, treasure })
            {
                // For each item, the player stands 1.3 m short of it along dir and grabs while
                // aiming at its centre. The tool is picked up first and the treasure second.
                p.TeleportPlayer(g.transform.position - dir * 1.3f + Vector3.up * 0.05f, true, yaw);
                yield return new WaitForSeconds(0.6f);
                yield return GrabAt(p, g, g.transform.position);
            }
            Check("test setup: carrying a tool and a piece of treasure",
                p.ItemSlots.Contains(equipment) && p.ItemSlots.Contains(treasure),
                string.Format("tool {0}, treasure {1}", p.ItemSlots.Contains(equipment), p.ItemSlots.Contains(treasure)));

            // Take the cart from behind while carrying both.
            Vector3 standAt = cart.transform.TransformPoint(new Vector3(0f, 0f, -1.75f));
            float kneel = cart.transform.position.y - (cart.Reactor != null ? JetReactorItem.RideHeight : 0f) + 0.05f;
            Vector3 handle = cart.transform.TransformPoint(new Vector3(0f,
                0.85f * CartConfig.CartHeight.Value, -0.73f));
            p.TeleportPlayer(new Vector3(standAt.x, kneel, standAt.z), true, cart.transform.eulerAngles.y);
            yield return new WaitForSeconds(0.8f);
            // Carts are counted before the first grab. The check after the repeated drops compares
            // the count against this number.
            int carts = UnityEngine.Object.FindObjectsOfType<ShoppingCartItem>().Length;
            ((MonoBehaviour)StartOfRound.Instance).StartCoroutine(HoldLook(p, () => handle, 4.5f));
            // HoldLook runs on its own for 4.5 s and keeps the camera on the handle while GrabAt
            // performs the grab.
            yield return GrabAt(p, cart, handle);
            yield return new WaitForSeconds(3f);

            Check("taking the cart drops the treasure you carry",
                cart.isHeld && !treasure.isHeld && !p.ItemSlots.Contains(treasure),
                string.Format("pushing {0}, treasure still on you {1}", cart.isHeld, p.ItemSlots.Contains(treasure)));
            Check("taking the cart keeps your tools", p.ItemSlots.Contains(equipment),
                string.Format("tool still on you {0}", p.ItemSlots.Contains(equipment)));

            // If the first grab missed, GrabFromBehind tries again, so the letting-go check still
            // gets tested with a cart in hand.
            if (!cart.isHeld)
            {
                yield return GrabFromBehind(p, cart);
                yield return new WaitForSeconds(0.5f);
            }
            if (cart.isHeld)
            {
                p.DiscardHeldObject();
                yield return new WaitForSeconds(1.2f);
            }
            Check("letting go leaves the tool with you", !cart.isHeld && p.ItemSlots.Contains(equipment),
                string.Format("tool on you {0}", p.ItemSlots.Contains(equipment)));

            // Take it and let it go a few more times.
            for (int n = 0; n < 3; n++)
            {
                // Three more grab-and-drop rounds, each one skipping the drop when the grab fails.
                yield return GrabFromBehind(p, cart);
                yield return new WaitForSeconds(0.4f);
                if (cart.isHeld) p.DiscardHeldObject();
                yield return new WaitForSeconds(0.8f);
            }
            Check("dropping the cart never makes another one",
                UnityEngine.Object.FindObjectsOfType<ShoppingCartItem>().Length == carts,
                string.Format("{0} cart(s) before, {1} after four drops", carts,
                    UnityEngine.Object.FindObjectsOfType<ShoppingCartItem>().Length));

            // Items still on the player are dropped, then the test items are despawned if they
            // still exist on the network.
            p.DropAllHeldItems();
            yield return new WaitForSeconds(0.8f);

            foreach (GrabbableObject g in new[] { treasure, equipment })
            {
                if (g != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn(true);
            }
            yield return new WaitForSeconds(0.5f);
        }

        private static IEnumerator CruiserTest(PlayerControllerB p, ShoppingCartItem cart, Vector3 ground)
        {
            // The first buyable vehicle at the terminal is used as the Cruiser. Without a terminal
            // or a vehicle, the test fails and stops.
            var terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
            GameObject prefab = terminal != null && terminal.buyableVehicles != null && terminal.buyableVehicles.Length > 0
                ? terminal.buyableVehicles[0].vehiclePrefab : null;
            if (prefab == null)
            {
                Fail("cart rides the Cruiser", "no vehicle prefab");
                yield break;
            }

            if (p.isHoldingObject)
            {
                p.DiscardHeldObject();
                yield return new WaitForSeconds(0.8f);
            }

            // The Cruiser is spawned 6 m to the side of the ground point and 1.5 m up, then given
            // 2 s to settle before being frozen.
            GameObject go = UnityEngine.Object.Instantiate(prefab,
                ground + Vector3.right * 6f + Vector3.up * 1.5f, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn(false);
            yield return new WaitForSeconds(2f);

            var vehicle = go.GetComponent<VehicleController>();
            var body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                body.isKinematic = true;          // no physics pushing it around the scene
                body.interpolation = RigidbodyInterpolation.None;
            }
            // The vehicle is made kinematic and its controller disabled, so it only moves when the
            // test sets its position.
            if (vehicle != null) vehicle.enabled = false;   // no engine or steering

            // Remember where the cart rests and find the top of the vehicle.
            yield return new WaitForSeconds(0.5f);
            Vector3 restingAt = cart.transform.position;
            // The height starts at negative infinity, so any real hit is higher. If it stays
            // there, no surface on this vehicle was found.
            Vector3 deckTop = new Vector3(0f, float.NegativeInfinity, 0f);
            // A 16 m ray from 8 m above the vehicle hits everything below it, and the highest hit
            // that belongs to this vehicle becomes the top of the deck.
            foreach (RaycastHit h in Physics.RaycastAll(go.transform.position + Vector3.up * 8f,
                                                        Vector3.down, 16f, -1, QueryTriggerInteraction.Ignore))
            {
                if (h.collider.GetComponentInParent<VehicleController>() == vehicle && h.point.y > deckTop.y)
                    deckTop = h.point;
            }
            if (float.IsNegativeInfinity(deckTop.y))
            {
                Fail("cart rides the Cruiser", "found no surface on the vehicle");
                // The vehicle is despawned before the test stops early, so it doesn't stay in the
                // scene.
                go.GetComponent<NetworkObject>().Despawn(true);
                yield break;
            }

            // The landing point is asked for 1 m above the deck. Within 0.3 m of the deck counts
            // as landing on it.
            Vector3 onDeck = cart.GetItemFloorPosition(deckTop + Vector3.up * 1f);
            Check("a cart dropped over the Cruiser lands on it, not through it",
                Mathf.Abs(onDeck.y - deckTop.y) < 0.3f,
                $"surface {deckTop.y:0.00}, lands at {onDeck.y:0.00}");

            // Put it on the deck, then move the Cruiser away.
            Transform oldParent = cart.transform.parent;
            // The floor positions are given in the local space of the cart's parent, so the world
            // point is converted first whenever the cart has a parent.
            Vector3 local = oldParent != null ? oldParent.InverseTransformPoint(onDeck) : onDeck;
            cart.targetFloorPosition = local;
            cart.startFallingPosition = local;
            // Setting fallTime to 1 together with matching floor and start positions places the
            // cart at its target as already landed, with no fall to play.
            cart.fallTime = 1f;
            cart.transform.position = onDeck;
            yield return new WaitForSeconds(1.5f);

            Vector3 cart0 = cart.transform.position;
            Vector3 car0 = go.transform.position;
            float t = 0f;
            // The vehicle is moved forward at 2 m/s for about 2 s, which is roughly 4 m. The
            // rigidbody is moved as well, so that physics sees the same position.
            while (t < 2f)
            {
                go.transform.position += Vector3.forward * (2f * Time.deltaTime);
                if (body != null) body.position = go.transform.position;
                yield return null;
                t += Time.deltaTime;
            }
            yield return new WaitForSeconds(0.3f);

            Vector3 carMoved = go.transform.position - car0;
            Vector3 cartMoved = cart.transform.position - cart0;
            // The check passes when the vehicle moved more than 2 m and the cart's movement
            // differs from the vehicle's by less than 0.3 m, meaning the cart moved with it.
            Check("the cart travels with the Cruiser",
                carMoved.magnitude > 2f && (cartMoved - carMoved).magnitude < 0.3f,
                $"cruiser moved {carMoved.magnitude:0.00} m, cart {cartMoved.magnitude:0.00} m, apart by {(cartMoved - carMoved).magnitude:0.00} m");

            yield return Shot("20_cart_on_cruiser",
                () => cart.transform.position + new Vector3(4f, 2f, 3f),
                () => cart.transform.position);
            go.GetComponent<NetworkObject>().Despawn(true);
            yield return new WaitForSeconds(0.5f);

            // Put it back where it rested and grab it from behind.
            Vector3 beside = restingAt;
            // The cart returns to the spot where it rested before the Cruiser test, with the
            // parent-local conversion done the same way as before.
            local = oldParent != null ? oldParent.InverseTransformPoint(beside) : beside;
            cart.targetFloorPosition = local;
            cart.startFallingPosition = local;
            cart.transform.position = beside;
            yield return new WaitForSeconds(0.8f);
            yield return GrabFromBehind(p, cart);
            yield return new WaitForSeconds(1.2f);

            // Now take the seat of a second Cruiser.
            go = UnityEngine.Object.Instantiate(prefab,
                ground + Vector3.right * 12f + Vector3.up * 1.5f, Quaternion.identity);
            go.GetComponent<NetworkObject>().Spawn(false);
            yield return new WaitForSeconds(1.5f);
            vehicle = go.GetComponent<VehicleController>();
            body = go.GetComponent<Rigidbody>();
            if (body != null) body.isKinematic = true;
            if (vehicle != null) vehicle.enabled = false;

            if (cart.isHeld && vehicle != null)
            {
                // The lift value is read while the cart is pushed, so the log message can show it
                // dropping to zero once the player takes the seat.
                float raiseBefore = CartLift.Current;
                // The seat is taken by setting the control flag directly; the vehicle's own input
                // stays off.
                vehicle.localPlayerInControl = true;
                yield return new WaitForSeconds(2f);
                Check("taking a Cruiser seat lets go of the cart and removes the turbine raise",
                    !cart.isHeld && CartLift.Current == 0f,
                    string.Format("raise before {0:0.00} m, after {1:0.00} m, still pushing {2}",
                        raiseBefore, CartLift.Current, cart.isHeld));

                // A view angle forced narrow must be back in the normal range by the end of the frame.
                p.gameplayCamera.fieldOfView = 15f;
                yield return new WaitForEndOfFrame();
                float seated = p.gameplayCamera.fieldOfView;
                Check("the seated view angle stays in the normal range", seated >= 46f && seated <= 68f,
                    string.Format("forced to 15 degrees, ended the frame at {0:0.0}", seated));
                vehicle.localPlayerInControl = false;
                yield return new WaitForSeconds(1f);
            }
            else
            {
                // Without a held cart or a vehicle controller the seat check can't run, so it is
                // reported as failed.
                Fail("taking a Cruiser seat lets go of the cart and removes the turbine raise",
                    "couldn't grab the cart for the check");
            }

            go.GetComponent<NetworkObject>().Despawn(true);
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>The pushed cart rides at the turbine's ride height above the ground.</summary>
        private static void CheckTurbineHeight(PlayerControllerB p, ShoppingCartItem cart)
        {
            float ground = float.NaN;
            // Rays start 0.3 m above the cart's origin and reach 6 m down, over a fixed set of
            // layers, sorted from nearest to farthest.
            foreach (RaycastHit h in Physics.RaycastAll(cart.transform.position + Vector3.up * 0.3f,
                                                        Vector3.down, 6f, 1 | 1 << 8 | 1 << 11 | 1 << 25 | 1 << 28,
                                                        QueryTriggerInteraction.Ignore)
                                                  .OrderBy(h => h.distance))
            {
                // Hits on the cart's own colliders are skipped, and the first remaining hit is
                // taken as the ground.
                if (h.collider.transform.IsChildOf(cart.transform)) continue;
                ground = h.point.y;
                break;
            }

            // If nothing was hit, ground stays NaN and so does carried. Any comparison with NaN is
            // false, so the check then fails.
            float carried = cart.transform.position.y - ground;
            // Passes when a turbine is mounted and the cart sits within 0.3 m of RideHeight above
            // the ground.
            Check("the pushed turbine cart stays on the ground",
                cart.Reactor != null && Mathf.Abs(carried - JetReactorItem.RideHeight) < 0.3f,
                $"cart {carried:0.00} m above the ground (turbine height {JetReactorItem.RideHeight:0.00})");
        }
    }
}
