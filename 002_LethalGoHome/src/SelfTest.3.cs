/*
 * Helpers and coroutine steps for the in-game self test, covering camera aiming, one-shot probe
 * cameras, spawning loose props, frame-time sampling and a sequence of cart-driving checks. The
 * coroutines advance game state between steps by yielding waits or single frames. They set private
 * state through Traverse and reflection, and steer input through the static
 * CartControlPatches.TestMove override, which every step clears once its measurement is taken.
 * Results go out through Check, Log and Fail. PerfSamples and HandlingTest hide or override game
 * state for a while and put it back before they finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalGoHome;

internal static partial class SelfTest
{
    /// <summary>
    /// Turns the body to face the target horizontally and pitches the camera separately. Pitch is
    /// negated because a positive X euler angle tilts a Unity camera down. For a target 1 m above
    /// and 1 m ahead, atan2(1, 1) gives 45 degrees, so up becomes -45 and the view tilts upward.
    /// </summary>
    private static void LookAt(PlayerControllerB p, Vector3 target)
    {
        Transform cam = p.gameplayCamera.transform;
        Vector3 d = target - cam.position;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        // A target almost straight above or below leaves no horizontal direction to face, since
        // LookRotation of a zero vector is undefined, so the player is left as is.
        if (flat.sqrMagnitude < 0.0001f)
        {
            return;
        }
        p.transform.rotation = Quaternion.LookRotation(flat.normalized);
        float up = -Mathf.Atan2(d.y, flat.magnitude) * Mathf.Rad2Deg;
        // The private cameraUp field and the camera's local pitch are both written, so the two
        // hold the same angle.
        Traverse.Create(p).Field("cameraUp").SetValue(up);
        Vector3 e = cam.localEulerAngles;
        cam.localEulerAngles = new Vector3(up, e.y, e.z);
    }

    /// <summary>
    /// Gives 0 for a null item or one without a SketchOutline, otherwise that outline's
    /// VisibleCards count.
    /// </summary>
    private static int VisibleLoops(GrabbableObject g) =>
        g != null && g.GetComponent<SketchOutline>() is { } o ? o.VisibleCards : 0;

    /// <summary>Renders the scene from an arbitrary point into a throwaway texture, with the player's
    /// own culling mask.</summary>
    private static Camera RenderFrom(Vector3 pos, Vector3 look)
    {
        // The camera is disabled so it draws only on the explicit Render call below, into a 160x90
        // texture with a 16-bit depth buffer. Every caller must hand the result to DropProbe, or
        // the texture and object stay in the scene.
        var go = new GameObject("LGH_FacingProbe");
        Camera cam = go.AddComponent<Camera>();
        cam.enabled = false;
        cam.targetTexture = new RenderTexture(160, 90, 16);
        // Without a local player the probe keeps the default culling mask.
        if (GameNetworkManager.Instance.localPlayerController is { } p)
        {
            cam.cullingMask = p.gameplayCamera.cullingMask;
        }
        go.transform.position = pos;
        go.transform.LookAt(look);
        cam.Render();
        return cam;
    }

    /// <summary>
    /// Releases both resources from RenderFrom and accepts null.
    /// </summary>
    private static void DropProbe(Camera cam)
    {
        if (cam == null)
        {
            return;
        }
        RenderTexture rt = cam.targetTexture;
        // The texture is detached before it is destroyed so the camera holds no reference to it.
        cam.targetTexture = null;
        UnityEngine.Object.Destroy(rt);
        UnityEngine.Object.Destroy(cam.gameObject);
    }

    /// <summary>
    /// Whether the enabled cards stand along their follow axis and face the camera around that axis,
    /// seen from two points in turn.
    /// </summary>
    private static string AxialFacing(IEnumerable<FacingCard> cards, Vector3 a, Vector3 b, Vector3 look,
        out bool ok)
    {
        // ok starts true and is ANDed once per viewpoint, so one failing viewpoint fails the whole
        // call.
        ok = true;
        var report = new List<string>();
        // The card sequence is enumerated once per viewpoint, so it has to yield the same cards
        // each time.
        foreach (Vector3 from in new[] { a, b })
        {
            Camera cam = RenderFrom(from, look);
            float alongDot = 1f, facingDot = 1f;
            int count = 0;
            foreach (FacingCard f in cards)
            {
                // Null and disabled cards are skipped and not counted. A set with no enabled cards
                // therefore fails through count > 0.
                if (f == null || !f.card.enabled)
                {
                    continue;
                }
                count++;
                // The card's axis is given in the follow transform's local space and converted to
                // world space here.
                Vector3 axis = f.follow.TransformDirection(f.axis).normalized;
                Vector3 toCam = cam.transform.position - f.transform.position;
                // Removes the axis component from the direction to the probe camera. What remains
                // is the way a card turning about that axis should face. If the camera lies on the
                // axis, normalized returns a zero vector, facingDot drops to 0 and the check
                // fails.
                Vector3 onto = (toCam - Vector3.Dot(toCam, axis) * axis).normalized;
                alongDot = Mathf.Min(alongDot, Vector3.Dot(f.transform.up, axis));
                // The absolute value accepts a card facing either toward or away from the camera.
                facingDot = Mathf.Min(facingDot, Mathf.Abs(Vector3.Dot(f.transform.forward, onto)));
            }
            DropProbe(cam);
            // A threshold of 0.98 allows about 11.5 degrees of tilt or turn, since acos(0.98) is
            // about 11.5 degrees. The worst card at each viewpoint decides the result.
            ok &= count > 0 && alongDot > 0.98f && facingDot > 0.98f;
            report.Add($"{count} cards, along axis {alongDot:0.000}, facing {facingDot:0.000}");
        }
        return string.Join("; ", report);
    }

    // ------------------------------------------------------------------ tests

    /// <summary>Spawns a copy of an item prefab loose just above the given point and returns its
    /// GrabbableObject.</summary>
    private static GrabbableObject SpawnLoose(GameObject prefab, Vector3 pos, float yaw)
    {
        // The copy appears 0.4 m above the point, turned only about the vertical axis, under the
        // round's props container.
        var go = UnityEngine.Object.Instantiate(prefab, pos + Vector3.up * 0.4f,
            Quaternion.Euler(0f, yaw, 0f), StartOfRound.Instance.propsContainer);
        var g = go.GetComponent<GrabbableObject>();
        g.fallTime = 0f;
        // Spawns the object through Netcode, which only the server may do. The false argument is
        // destroyWithScene.
        go.GetComponent<NetworkObject>().Spawn(false);
        return g;
    }

    private static IEnumerator Stage(PlayerControllerB p, CollectorItem col)
    {
        // Aims 0.6 m above the collector's pivot.
        Aim(p, col.transform.position + Vector3.up * 0.6f);

        // find out, rather than assume, why the crosshair seems to do nothing
        if (Patches.CollectorUnderCrosshair(p) == null)
        {
            Transform cam = p.gameplayCamera.transform;
            Log($"  Collector not under the crosshair from {cam.position} dir {cam.forward} (Collector at {col.transform.position})");
            // Casts through all layers, ignoring triggers, out to 4.5 m. RaycastAll returns hits
            // in no set order, so they are sorted by distance to show what blocks the line first.
            foreach (RaycastHit h in Physics.RaycastAll(cam.position, cam.forward, 4.5f, ~0, QueryTriggerInteraction.Ignore)
                         .OrderBy(h => h.distance))
            {
                Log($"  crosshair hit '{h.collider.name}' layer {h.collider.gameObject.layer} ({LayerMask.LayerToName(h.collider.gameObject.layer)}) d={h.distance:0.00}");
            }
        }

        // Whatever the player holds is dropped, and the wait gives it time to settle before the
        // next step.
        p.DiscardHeldObject();
        yield return new WaitForSeconds(1.2f);
    }

    /// <summary>
    /// Samples frame timing outside and inside the facility, then inside again with everything the mod
    /// draws hidden.
    /// </summary>
    private static IEnumerator PerfSamples(PlayerControllerB p, Vector3 ground)
    {
        // The outline setting is saved here and written back at the end, so the on/off
        // measurements cannot leave it changed.
        bool loopsWere = CartConfig.SketchOutlines.Value;

        // outside first
        yield return MeasureOutlines("moon outside", true);
        yield return MeasureOutlines("moon outside", false);

        // the same numbers inside the facility, by the middle loose item there or else the lowest AI node
        GameObject node = RoundManager.Instance.insideAINodes == null
            ? null
            : RoundManager.Instance.insideAINodes.Where(n => n != null).OrderBy(n => n.transform.position.y).FirstOrDefault();
        // Items below y = -50 are taken to be inside the facility, the same depth the site check
        // uses. Held items are excluded because they move with their holder.
        var scrapInside = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g.transform.position.y < -50f && !g.isHeld).OrderBy(g => g.transform.position.y).ToList();
        // With five loose items sorted by height, index 5 / 2 = 2 picks the middle one. With none,
        // the lowest inside AI node is used, then the ground point.
        Vector3 site = scrapInside.Count > 0 ? scrapInside[scrapInside.Count / 2].transform.position
            : node != null ? node.transform.position : ground;
        // If the fallback lands on the ground, which is above -50, the whole inside sample is
        // skipped.
        if (site.y < -50f)
        {
            p.TeleportPlayer(site + Vector3.up * 0.3f, true, 0f, false, true);
            // The flag is set by hand alongside the teleport and cleared again before the teleport
            // back.
            p.isInsideFactory = true;
            yield return new WaitForSeconds(1f);
            Log($"Facility sample: {scrapInside.Count} loose items inside");
            yield return MeasureOutlines("facility", true);
            yield return MeasureOutlines("facility", false);

            // then with everything the mod draws hidden: what stays slow is not the mod's
            var hidden = new List<Behaviour>();
            // Only components that were enabled are recorded, so restoring later cannot switch on
            // anything that was already off. Lights are kept as Behaviour.
            var hiddenR = new List<Renderer>();

            // the mod's own props by type too, not only by the word that happens to be in their name
            bool ours(GrabbableObject g) =>
                g.GetType().Assembly == typeof(Plugin).Assembly ||
                g.name.StartsWith("LethalGoHome");

            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                         .Where(g => ours(g)).Select(g => g.gameObject)
                         .Concat(UnityEngine.Object.FindObjectsOfType<CollectorItem>().Select(c => c.gameObject))
                         .Concat(UnityEngine.Object.FindObjectsOfType<FacingCard>().Select(c => c.gameObject)))
            {
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                {
                    if (r.enabled)
                    {
                        r.enabled = false;
                        hiddenR.Add(r);
                    }
                }
                foreach (Light l in go.GetComponentsInChildren<Light>())
                {
                    if (l.enabled)
                    {
                        l.enabled = false;
                        hidden.Add(l);
                    }
                }
            }
            Log($"Hid {hiddenR.Count} renderers and {hidden.Count} lights the mod added");
            // The 1.5 s pause comes before PerfProbe.Reset so the hiding settles outside the 6 s
            // measured window.
            yield return new WaitForSeconds(1.5f);
            PerfProbe.Reset();
            yield return new WaitForSeconds(6f);
            PerfProbe.Report("facility, everything the mod draws hidden");
            foreach (Renderer r in hiddenR)
            {
                // Each entry is null-checked because objects can be destroyed during the measured
                // window.
                if (r != null)
                {
                    r.enabled = true;
                }
            }
            foreach (Behaviour l in hidden)
            {
                if (l != null)
                {
                    l.enabled = true;
                }
            }
            p.isInsideFactory = false;
            p.TeleportPlayer(ground, true, 0f, false, true);
            yield return new WaitForSeconds(1.5f);
        }

        // Runs whether or not the facility sample happened.
        CartConfig.SketchOutlines.Value = loopsWere;
    }

    /// <summary>
    /// Driving behaviours with the cart already in hand: turn rate, reverse, a boost bumping into
    /// things, boost tiers, ram damage and the jump catch, then the view and upgrade test.
    /// </summary>
    private static IEnumerator HandlingTest(PlayerControllerB p, ShoppingCartItem cart, Vector3 floor, Vector3 dir, float half, float yaw)
    {
        // Every step below drives a cart the player is pushing, so the test stops with a failure
        // if that is not the case.
        if (!cart.isHeld || cart.playerHeldBy != p)
        {
            Fail("handling tests", "not pushing the cart");
            yield break;
        }
        var tr = Traverse.Create(cart);

        // The settings page check uses only reflection on the LethalSettings assembly. A missing
        // field or an empty collection makes registered return false.
        if (Chainloader.PluginInfos.TryGetValue("com.willis.lc.lethalsettings", out var lsInfo))
        {
            var menuType = lsInfo.Instance.GetType().Assembly.GetType("LethalSettings.UI.ModMenu");
            bool registered(string field) =>
                AccessTools.Field(menuType, field)?.GetValue(null) is ICollection mods && mods.Count > 0;
            Check("mod settings page is in the in-game menu and the main menu",
                registered("registeredQuickMenuMods") && registered("registeredMainMenuMods"),
                $"in-game {registered("registeredQuickMenuMods")}, main menu {registered("registeredMainMenuMods")}");
        }
        else
        {
            Log("SKIP settings page check: LethalSettings not installed");
        }

        // Starts half - 3 m behind floor along dir, which leaves room to move forward.
        p.TeleportPlayer(floor - dir * (half - 3f), true, yaw, false, true);
        yield return new WaitForSeconds(1f);

        // turning rate, on its own and nothing else in the run: the cart must take time to come round, not
        // snap the instant the player looks. Set while standing still, so nothing else is measured.
        float target = yaw + 90f;
        // The target yaw is forced again every frame so the player's facing stays fixed while the
        // cart swings round to it.
        p.transform.rotation = Quaternion.Euler(0f, target, 0f);
        float reach = -1f, t = 0f;
        while (t < 2.5f)
        {
            p.transform.rotation = Quaternion.Euler(0f, target, 0f);
            // reach records the first time the cart's yaw comes within 10 degrees of the target.
            // It stays -1 if that never happens within 2.5 s.
            if (reach < 0f && Mathf.Abs(Mathf.DeltaAngle(cart.transform.eulerAngles.y, target)) < 10f)
            {
                reach = t;
                break;
            }
            yield return null;
            t += Time.deltaTime;
        }
        // Passing needs 0.5 s < reach < 2 s. Snapping round, or never lining up, both fail.
        Check("turning takes time: a 90 degree turn is not instant",
            reach > 0.5f && reach < 2f,
            $"cart lined up after {(reach < 0f ? "never" : reach.ToString("0.00") + " s")} (turn rate {CartConfig.TurnSpeed.Value}, max {CartConfig.MaxTurnDegrees.Value} deg/s)");

        p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        yield return new WaitForSeconds(1f);

        // reverse: the cart backs up, slowly
        p.TeleportPlayer(floor, true, yaw, false, true);
        yield return new WaitForSeconds(1f);
        Vector3 r0 = p.transform.position;
        // TestMove stands in for movement input, with y = -1 for backward and y = 1 for forward.
        CartControlPatches.TestMove = new Vector2(0f, -1f);
        for (t = 0f; t < 1.5f; t += Time.deltaTime)
        {
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return null;
        }
        CartControlPatches.TestMove = Vector2.zero;
        // Backward distance is the negative projection of the displacement on dir, so backing up
        // gives a positive value.
        float back = -Vector3.Dot(p.transform.position - r0, dir);
        // The cart must still be more than 0.5 m ahead of the player after reversing.
        bool cartAhead = Vector3.Dot(cart.transform.position - p.transform.position, dir) > 0.5f;
        yield return new WaitForSeconds(0.6f);

        Vector3 f0 = p.transform.position;
        CartControlPatches.TestMove = new Vector2(0f, 1f);
        for (t = 0f; t < 1.5f; t += Time.deltaTime)
        {
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return null;
        }
        CartControlPatches.TestMove = null;
        float fwd = Vector3.Dot(p.transform.position - f0, dir);
        // For example, a 3 m forward run needs a reverse between 0.3 m and 1.5 m.
        Check("S reverses the cart, much slower than pushing",
            back > 0.3f && fwd > 1f && back < fwd * 0.5f && cartAhead,
            $"back {back:0.00} m vs forward {fwd:0.00} m in 1.5 s ({(fwd > 0 ? back / fwd * 100 : 0):0}%), cart still in front {cartAhead}");
        yield return new WaitForSeconds(0.6f);

        // back up from the far end, with the block put straight ahead
        p.TeleportPlayer(floor - dir * (half - 2.4f), true, yaw, false, true);
        yield return new WaitForSeconds(1f);

        // a solid block in the cart's way
        var box = GameObject.CreatePrimitive(PrimitiveType.Cube);
        box.name = "LGH_TestBlock";
        box.GetComponent<Renderer>().sharedMaterial = CartVisuals.MakeMaterial(CartVisuals.FindVanillaLitMaterial(),
            "LGH_TestBlock", new Color(0.5f, 0.45f, 0.4f), 0f, 0.3f);
        // The block is 2.4 m wide, 1.6 m tall and 0.4 m deep, centred 2.8 m ahead and 0.8 m up,
        // with its face toward the player.
        box.transform.SetPositionAndRotation(p.transform.position + dir * 2.8f + Vector3.up * 0.8f,
            Quaternion.LookRotation(dir));
        box.transform.localScale = new Vector3(2.4f, 1.6f, 0.4f);
        yield return new WaitForSeconds(0.3f);

        // These fields simulate a full charge with no drift level before the private ReleaseCharge
        // starts the boost.
        tr.Field("charging").SetValue(true);
        tr.Field("chargeFull").SetValue(true);
        tr.Field("driftLevel").SetValue(0);
        tr.Method("ReleaseCharge").GetValue();

        // hold straight forward into the block for a moment
        CartControlPatches.TestMove = new Vector2(0f, 1f);
        for (t = 0f; t < 0.5f; t += Time.deltaTime)
        {
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return null;
        }

        bool wasBoosting = cart.IsBoosting;
        // Removing the block mid-boost tests that the cart does not release stored speed when the
        // way clears.
        UnityEngine.Object.Destroy(box);
        Vector3 g0 = p.transform.position;
        Vector3 prev = g0;
        float maxSpeed = 0f;
        for (t = 0f; t < 1.2f; t += Time.deltaTime)
        {
            p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            yield return null;
            Vector3 cur = p.transform.position;
            // Per-frame horizontal speed. The 0.001 s floor on deltaTime prevents a divide by
            // zero.
            maxSpeed = Mathf.Max(maxSpeed, Flat(cur - prev).magnitude / Mathf.Max(Time.deltaTime, 0.001f));
            prev = cur;
        }
        CartControlPatches.TestMove = null;
        float moved = Flat(p.transform.position - g0).magnitude;
        // With a BoostSpeed of 10 m/s, the top speed must stay under 14 m/s and the run must cover
        // less than 9 m.
        Check("a boost into an obstacle doesn't fling you when it gives way",
            maxSpeed < CartConfig.BoostSpeed.Value * 1.4f && moved < 9f,
            $"top speed {maxSpeed:0.0} m/s (boost {CartConfig.BoostSpeed.Value} m/s), moved {moved:0.0} m in 1.2 s, boosting while blocked {wasBoosting}");
        yield return new WaitForSeconds(1.5f);

        // a short, a small, a medium and a full charge, compared by peak speed
        var peaks = new float[4]; var boostedAt = new bool[4]; var tiers = new int[4];
        // Charge fractions of ChargeTime for the four runs. Only the last run also sets
        // chargeFull.
        float[] fracs = { 0.20f, 0.45f, 0.80f, 1f };
        for (int k = 0; k < 4; k++)
        {
            p.TeleportPlayer(floor - dir * (half - 2.4f), true, yaw, false, true);
            yield return new WaitForSeconds(1f);
            // Stamina is refilled before each run so the boosts are comparable.
            p.sprintMeter = 1f;
            p.isExhausted = false;
            CartControlPatches.TestMove = new Vector2(0f, 1f);
            // A 0.4 s walk-up means each boost starts from a moving cart.
            for (t = 0f; t < 0.4f; t += Time.deltaTime)
            {
                p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                yield return null;
            }
            // The tier is cleared so a value left from an earlier boost cannot be read. A tier
            // counts only when a boost actually started.
            ShoppingCartItem.LastBoostTier = 0;
            tr.Field("charging").SetValue(true);
            tr.Field("chargeFull").SetValue(k == 3);
            tr.Field("driftLevel").SetValue(0);
            tr.Field("chargeTime").SetValue(CartConfig.ChargeTime.Value * fracs[k]);
            tr.Method("ReleaseCharge").GetValue();
            boostedAt[k] = cart.IsBoosting;
            tiers[k] = boostedAt[k] ? ShoppingCartItem.LastBoostTier : 0;
            Vector3 prevPos = p.transform.position;
            float peakSpeed = 0f;
            for (t = 0f; t < 0.7f; t += Time.deltaTime)
            {
                p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                yield return null;
                peakSpeed = Mathf.Max(peakSpeed, Flat(p.transform.position - prevPos).magnitude / Mathf.Max(Time.deltaTime, 0.001f));
                prevPos = p.transform.position;
            }
            CartControlPatches.TestMove = null;
            peaks[k] = peakSpeed;
            yield return new WaitForSeconds(0.8f);
        }
        // The 20% run is expected to give no boost. Its peak speed is reported as the plain
        // walking speed.
        Check("letting go before the first tank gives no boost", !boostedAt[0], $"boosted {boostedAt[0]}");
        Check("one tank, two tanks and a full charge give a small, medium and full boost",
            tiers[1] == 1 && tiers[2] == 2 && tiers[3] == 3 && peaks[1] < peaks[2] && peaks[2] < peaks[3],
            $"tiers {tiers[1]}/{tiers[2]}/{tiers[3]}, top speeds {peaks[1]:0.0} < {peaks[2]:0.0} < {peaks[3]:0.0} m/s (walking without a boost {peaks[0]:0.0})");

        // ram damage: each tier is set directly
        var dmg = new int[4];
        for (int k = 1; k <= 3; k++)
        {
            // Each tier is written straight into the private field and the damage properties are
            // read back, with no driving involved.
            tr.Field("boostTier").SetValue(k);
            dmg[k] = cart.RamDamage;
        }

        var eDmg = new float[4];
        for (int k = 1; k <= 3; k++)
        {
            tr.Field("boostTier").SetValue(k);
            eDmg[k] = cart.EnemyRamDamage;
        }
        int max = CartConfig.RamForce.Value;
        // For a RamForce of 10, the expected values are RoundToInt(3.33) = 3, RoundToInt(6.67) = 7
        // and 10.
        Check($"player ram damage scales to the configured {max}",
            dmg[1] == Mathf.RoundToInt(max / 3f) && dmg[2] == Mathf.RoundToInt(max * 2f / 3f) && dmg[3] == max,
            $"{dmg[1]} / {dmg[2]} / {dmg[3]}");
        Check("enemy ram damage: half a hit point for a full boost",
            Mathf.Abs(eDmg[3] - 0.5f) < 0.001f && eDmg[1] < eDmg[2] && eDmg[2] < eDmg[3],
            $"{eDmg[1]:0.00} / {eDmg[2]:0.00} / {eDmg[3]:0.00} hit points");

        // a full-boost ram against an enemy spawned for this check, so its health and position are known
        p.TeleportPlayer(floor - dir * (half - 2.4f), true, yaw, false, true);
        yield return new WaitForSeconds(1f);
        // The enemy is placed 4.5 m ahead and turned to face the cart.
        EnemyAI victim = SpawnTestEnemy(p.transform.position + dir * 4.5f, yaw + 180f);
        yield return new WaitForSeconds(0.6f);

        if (victim != null)
        {
            int hp0 = victim.enemyHP;
            ShoppingCartItem.LastEnemyRam = 0f;
            p.sprintMeter = 1f;
            p.isExhausted = false;
            CartControlPatches.TestMove = new Vector2(0f, 1f);
            tr.Field("charging").SetValue(true);
            tr.Field("chargeFull").SetValue(true);
            tr.Field("driftLevel").SetValue(0);
            tr.Field("chargeTime").SetValue(CartConfig.ChargeTime.Value);
            tr.Method("ReleaseCharge").GetValue();
            // The loop ends at the first recorded enemy ram or after 1 s.
            for (t = 0f; t < 1f && ShoppingCartItem.LastEnemyRam == 0f; t += Time.deltaTime)
            {
                p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                yield return null;
            }
            CartControlPatches.TestMove = null;
            yield return new WaitForSeconds(0.5f);

            // Half a point per hit: the first ram must be recorded and deal nothing, the second must take a hit.
            int hp1 = victim != null ? victim.enemyHP : -1;
            float owed = ShoppingCartItem.RamOwed(victim);
            Check("a full-boost ram does half a hit point to an enemy",
                Mathf.Abs(ShoppingCartItem.LastEnemyRam - 0.5f) < 0.001f &&
                victim != null && !victim.isEnemyDead && hp1 == hp0 && Mathf.Abs(owed - 0.5f) < 0.001f,
                $"{(victim != null ? victim.enemyType.enemyName : "enemy")}: rammed for {ShoppingCartItem.LastEnemyRam:0.00}, hp {hp0} -> {hp1}, half point carried {owed:0.00}");

            // Calls the ram directly with a second half point, which together with the carried
            // half should take one hit point and clear what is owed.
            int took = ShoppingCartItem.RamEnemy(victim, 0.5f, p);
            yield return new WaitForSeconds(0.3f);
            Check("two half-point rams take one hit point",
                took == 1 && victim != null && (victim.isEnemyDead || victim.enemyHP == hp0 - 1) && ShoppingCartItem.RamOwed(victim) < 0.001f,
                $"took {took}, hp {hp0} -> {(victim != null ? victim.enemyHP.ToString() : "gone")}");

            // Despawns the test enemy so it does not remain for later tests.
            if (victim != null && !victim.isEnemyDead && victim.NetworkObject != null && victim.NetworkObject.IsSpawned)
            {
                victim.NetworkObject.Despawn();
            }
        }
        else
        {
            Log("SKIP ram damage check: no test enemy");
        }

        // the jump catch: a press answered while exhausted is remembered and retried
        yield return new WaitForSeconds(0.8f);
        p.TeleportPlayer(floor, true, yaw, false, true);
        yield return new WaitForSeconds(1.2f);
        // Opens a 1.5 s jump window and sets the player exhausted, the case the jump retry is
        // meant to cover.
        tr.Field("jumpWindow").SetValue(1.5f);
        p.sprintMeter = 0f;
        p.isExhausted = true;
        int rescued = CartControlPatches.JumpsRescued;
        var jump = AccessTools.Method(typeof(PlayerControllerB), "Jump_performed");
        float y0 = cart.transform.position.y;
        float peak = 0f;
        // Invokes the game's private jump input handler with an empty callback context, as if jump
        // had been pressed.
        jump.Invoke(p, new object[] { default(UnityEngine.InputSystem.InputAction.CallbackContext) });
        for (t = 0f; t < 0.8f; t += Time.deltaTime)
        {
            peak = Mathf.Max(peak, cart.transform.position.y - y0);
            yield return null;
        }
        // Passing needs at least one more retried jump than before the press, and the cart rising
        // more than 0.2 m within 0.8 s.
        Check("jumping after a drift boost works even when exhausted",
            CartControlPatches.JumpsRescued > rescued && peak > 0.2f,
            $"retried jumps {CartControlPatches.JumpsRescued - rescued}, cart rose {peak:0.00} m");
        p.sprintMeter = 1f;
        p.isExhausted = false;
        // Stamina and the jump window are reset so the next tests start from normal state.
        tr.Field("jumpWindow").SetValue(0f);
        yield return new WaitForSeconds(1f);

        // Yielding the nested coroutine runs the view and upgrade tests to completion before this
        // one ends.
        yield return ViewAndUpgradeTests(p, cart, floor, yaw, dir, half);
    }

    private static string TypeMagnet(Terminal terminal, string command)
    {
        // The screen text ends with the command, and textAdded is set to the command's length,
        // marking the trailing characters as typed input.
        terminal.screenText.text = "\n\n" + command;
        terminal.textAdded = command.Length;
        object[] args = { terminal, null };
        // CartMagnet.Command is private and takes its node as an out parameter, which reflection
        // writes back into args[1].
        bool handled = (bool)AccessTools.Method(typeof(CartMagnet), "Command").Invoke(null, args);
        var node = args[1] as TerminalNode;
        // Returns "(left to the game)" when Command returns true or gives no node. Otherwise it
        // returns that node's display text.
        return handled || node == null ? "(left to the game)" : node.displayText;
    }

}
