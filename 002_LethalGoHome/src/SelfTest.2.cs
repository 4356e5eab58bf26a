/*
 * Runs the moon part of an in-game self test as one coroutine, landing the ship and then checking
 * feature after feature on a single local player and one shopping cart. The steps run strictly in
 * order, and each one yields waits so game state settles before Check records a pass or fail.
 * Results carry over between steps: the ground spot near the ship is reused by every sub-test, and
 * the damage checks expect the bulb reserve and health left by the earlier steps. Config values
 * forced for a test, such as the Collector and enemy drop chances, are put back afterwards. The
 * run ends with the player dead and replaced by an angry masked. HoldLook and HoldView aim the
 * player's view for screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LethalGoHome;

internal static partial class SelfTest
{
    private static IEnumerator MoonTest(PlayerControllerB p, ShoppingCartItem cart)
    {
        var sor = StartOfRound.Instance;
        // Empties the player's hands so the cart can be grabbed later; the 0.8 s wait lets the
        // drop finish first.
        if (p.isHoldingObject)
        {
            p.DiscardHeldObject();
            yield return new WaitForSeconds(0.8f);
        }

        // Resets the probe and then idles 5 s, so the first report covers only the ship standing
        // still.
        PerfProbe.Reset();
        yield return new WaitForSeconds(5f);
        PerfProbe.Report("ship, before landing");
        Log($"Landing on {sor.currentLevel.PlanetName} for the moon tests...");
        // Saves the real chance and forces it to 1, so the number of Collectors must equal the
        // rule's limit exactly; the saved value is restored both on the early exit and after the
        // count check.
        float collectorChanceWas = CartConfig.CollectorSpawnChance.Value;
        CartConfig.CollectorSpawnChance.Value = 1f;
        // Make sure weather allows a Collector, whatever the vanilla roll was that day.
        if (CollectorRules.SpawnLimit(sor.currentLevel.riskLevel,
            sor.currentLevel.currentWeather != LevelWeatherType.None) == 0)
        {
            // Any weather other than None counts as allowing a Collector in SpawnLimit, so Foggy
            // turns a limit of 0 into a nonzero one.
            sor.currentLevel.currentWeather = LevelWeatherType.Foggy;
            Log($"Weather on {sor.currentLevel.PlanetName} set to Foggy so a Collector is allowed to spawn");
        }
        // A second reset right before StartGame makes the next report cover only landing and level
        // generation.
        PerfProbe.Reset();
        sor.StartGame(); // lands on the destination and regenerates the level
        float t = 0f;
        // Polls every frame for up to 120 s of game time; both the landed flag and the door flag
        // must be true before the tests go on.
        while (t < 120f && (!sor.shipHasLanded || !sor.shipDoorsEnabled)) { t += Time.deltaTime; yield return null; }
        Check("ship lands on a moon", sor.shipHasLanded && sor.shipDoorsEnabled,
            $"{sor.currentLevel.PlanetName} after {t:0} s");
        PerfProbe.Report("landing and level load (includes the Collector spawn search)");
        // Restores the spawn chance before bailing out, since the restore further down is never
        // reached on this path.
        if (!sor.shipHasLanded) { CartConfig.CollectorSpawnChance.Value = collectorChanceWas; yield break; }
        yield return new WaitForSeconds(4f); // let spawns settle

        SelectableLevel level = sor.currentLevel;
        bool weatherAllows = level.currentWeather != LevelWeatherType.None;
        // The limit is recomputed from the level as it is now, after any forced weather change, to
        // get the expected count.
        int risk = CollectorRules.SpawnLimit(level.riskLevel, weatherAllows);
        // FindObjectsOfTypeAll also returns objects that are not in a loaded scene; the
        // scene.IsValid filter keeps only the placed Collectors.
        var collectors = Resources.FindObjectsOfTypeAll<CollectorItem>()
            .Where(c => c != null && c.gameObject.scene.IsValid()).ToArray();
        // A height below -50 is counted as inside the facility; this count only goes into the
        // message and does not affect pass or fail.
        int inside = collectors.Count(c => c.transform.position.y < -50f);
        Check("Collectors spawn on the moon by the risk rules",
            collectors.Length == risk,
            $"{level.PlanetName}: risk {level.riskLevel}, weather {level.currentWeather}, allowed {risk}, "
            + $"spawned {collectors.Length} ({inside} inside the facility) with SpawnChance 1; "
            + string.Join("; ", collectors.Select(c => $"at {c.transform.position.ToString("0")}, active {c.gameObject.activeInHierarchy}, spawned {c.Net != null && c.Net.IsSpawned}, parent {(c.transform.parent != null ? c.transform.parent.name : "none")}")));
        CartConfig.CollectorSpawnChance.Value = collectorChanceWas;

        // Natural spawns: count the new scrap the landing spawned.
        var scrap = Object.FindObjectsOfType<GrabbableObject>()
            .Where(g => g is LightbulbItem or HealthUpgradeItem or BrassItem).ToList();
        // Only logged and never checked, so a moon with no new scrap does not fail the run.
        Log($"New scrap that spawned naturally on {sor.currentLevel.PlanetName}: {scrap.Count}"
            + (scrap.Count > 0
                ? " (" + string.Join(", ", scrap.GroupBy(g => g.itemProperties.itemName)
                    .Select(g => $"{g.Key} x{g.Count()}")) + ")"
                : ""));

        // A patch of ground about 14 m from the ship, at an outside AI node.
        Vector3 ship = sor.elevatorTransform.position;
        // Picks the node whose distance from the ship is closest to 14 m. For example, nodes at 10
        // m and 20 m score 4 and 6, so the 10 m node wins.
        GameObject node = RoundManager.Instance.outsideAINodes
            .Where(n => n != null)
            .OrderBy(n => Mathf.Abs(Vector3.Distance(n.transform.position, ship) - 14f))
            .FirstOrDefault();
        if (node == null) { Fail("moon test", "no outside AI nodes on this moon"); yield break; }
        Vector3 ground = node.transform.position;
        // Faces the player toward the ship, using the flattened direction so the yaw ignores any
        // height difference.
        p.TeleportPlayer(ground, true, Quaternion.LookRotation(Flat(ship - ground).normalized).eulerAngles.y, false, true);
        yield return new WaitForSeconds(1.5f);
        // Expects the state left by the earlier setup: bulbs installed, 34 spare and full health.
        Check("bulb health still installed after landing",
            BulbHealth.IsInstalled && BulbHealth.Reserve == 34 && p.health == 100,
            $"installed={BulbHealth.IsInstalled}, spare reserve {BulbHealth.Reserve}, health {p.health}");
        yield return ScreenShot("10_moon_bulbs_full");

        // Physics and movement cost with the cart on the ground.
        yield return PerfSamples(p, ground);

        // The cart on the ground: grab it from behind, roll it, fire its jet, then leave it in the field.
        Vector3 outward = Flat(ground - ship).normalized;
        yield return GrabFromBehind(p, cart);
        // Everything in this block needs the cart in hand; if the grab failed, the cart, jet,
        // ladder and turbine checks are all skipped.
        if (cart.isHeld)
        {
            p.TeleportPlayer(ground, true, Quaternion.LookRotation(outward).eulerAngles.y, false, true);
            yield return new WaitForSeconds(1f);
            Vector3 c0 = cart.transform.position;
            yield return Push(p, outward, 4.5f, 2.2f);
            // Distance is measured on the flat, so slopes don't count. The cart must move over 2 m
            // and stay within 0.9 m of the pusher's height.
            float rolled = Vector3.Distance(Flat(c0), Flat(cart.transform.position));
            float heightDiff = cart.transform.position.y - p.transform.position.y;
            Check("cart rolls on the moon's ground", rolled > 2f && Mathf.Abs(heightDiff) < 0.9f,
                $"rolled {rolled:0.0} m, height vs pusher {heightDiff:0.00} m");

            // Passing true starts the jet and false stops it further down; the screenshots are
            // taken while it runs.
            cart.UseItemOnClient(true);
            yield return new WaitForSeconds(0.6f);
            bool flameOn0 = cart.Reactor != null && cart.Reactor.flame != null
                            && cart.Reactor.flame.gameObject.activeInHierarchy;
            Check("jet flame shows on the moon", cart.IsThrusting && flameOn0, $"thrusting={cart.IsThrusting}");
            // The jet flame from behind.
            yield return Shot("13b_moon_jet_flame", () => FlameCam(cart, 2.4f),
                () => FlameTarget(cart), p);
            // The jet from the side.
            yield return Shot("13c_moon_jet_side",
                () => cart.transform.TransformPoint(new Vector3(5.5f, 1.8f, -1.2f)),
                () => cart.transform.TransformPoint(new Vector3(0f, -0.4f, -1.2f)), p);
            cart.UseItemOnClient(false);
            yield return new WaitForSeconds(1.2f);
            yield return Shot("13_moon_cart",
                () => cart.transform.TransformPoint(new Vector3(2.6f, 1.6f, 2.2f)),
                () => cart.transform.TransformPoint(new Vector3(0f, 0.6f, 0f)), p);
            CheckTurbineHeight(p, cart);

            // The ladder pad on the moon.
            yield return LadderPadTest(outward, p, cart);

            // The Collector's turbines.
            yield return TurbineCollectorTest(p, cart);

            // Leave the cart in the field.
            p.DiscardHeldObject();
            yield return new WaitForSeconds(1f);
        }
        else Fail("cart rolls on the moon's ground", "couldn't grab the cart in the ship");

        // The Cruiser, Collector and magnet tests, from the same spot.
        p.TeleportPlayer(ground, true, Quaternion.LookRotation(Flat(ship - ground).normalized).eulerAngles.y, false, true);
        yield return new WaitForSeconds(1f);
        yield return CruiserTest(p, cart, ground);
        yield return CollectorTest(p, ground, cart);
        yield return MagnetTest(p);
        // Back to a spot just outside the ship, for the fall and damage checks.
        p.TeleportPlayer(ground, true, Quaternion.LookRotation(Flat(ship - ground).normalized).eulerAngles.y, false, true);
        yield return new WaitForSeconds(1f);

        // Fall damage: a drop is ignored entirely, with no health and no bulb lost.
        int lost = BulbHealth.BulbsLost;
        int falls = BulbHealth.FallsIgnored;
        int hp = p.health;
        // Drops the player from 45 m above the ground spot.
        p.TeleportPlayer(ground + Vector3.up * 45f, false, 0f, false, true);
        t = 0f;
        // The first loop waits up to 3 s for the player to leave the ground. The second waits up
        // to 10 s for landing with no fall damage pending, and its t is logged as airborne time.
        while (t < 3f && p.thisController.isGrounded) { yield return null; t += Time.deltaTime; }
        t = 0f;
        while (t < 10f && (!p.thisController.isGrounded || p.takingFallDamage)) { yield return null; t += Time.deltaTime; }
        Log($"Fall: airborne for {t:0.0} s");
        yield return new WaitForSeconds(1.5f);
        // FallsIgnored must rise, which proves the fall actually registered and was ignored rather
        // than never happening.
        Check("no fall damage with bulb health", !p.isPlayerDead && p.health == hp
              && BulbHealth.BulbsLost == lost && BulbHealth.FallsIgnored > falls,
            $"fell 45 m: health {hp} -> {p.health}, fall hits ignored {BulbHealth.FallsIgnored - falls}, dead={p.isPlayerDead}");
        // A dead player can't run the later steps, so the coroutine stops here.
        if (p.isPlayerDead) yield break;

        // A Thumper in the field: its bite uses one bulb and no health, and killing it must drop
        // a lightbulb or a gas tank.
        EnemyType thumperType = StartOfRound.Instance.levels.Where(l => l != null)
            .SelectMany(l => l.Enemies ?? new List<SpawnableEnemyWithRarity>())
            .Select(e => e?.enemyType)
            .FirstOrDefault(e => e != null && e.enemyPrefab != null && e.enemyPrefab.GetComponent<CrawlerAI>() != null);
        // Uses the outside node nearest to 9 m from the player as the spawn point.
        GameObject thumperNode = RoundManager.Instance.outsideAINodes.Where(n => n != null)
            .OrderBy(n => Mathf.Abs(Vector3.Distance(n.transform.position, p.transform.position) - 9f)).FirstOrDefault();
        if (thumperType != null && thumperNode != null)
        {
            int lost0 = BulbHealth.BulbsLost, res0 = BulbHealth.Reserve, hp0 = p.health;
            NetworkObject thumperNet = null;
            RoundManager.Instance.SpawnEnemyGameObject(thumperNode.transform.position, 0f, -1, thumperType)
                .TryGet(out thumperNet);
            var thumper = thumperNet != null ? thumperNet.GetComponent<EnemyAI>() : null;
            if (thumper != null) thumper.SetEnemyOutside(true);
            // Keep it hunting the player for up to 30 s, moving it next to the player when it
            // doesn't get close on its own.
            float nudge = 0f;
            // The loop ends on the first lost bulb, after 30 s, or if the enemy is missing or the
            // player is dead. t outlives the loop and is used in the result messages.
            for (t = 0f; t < 30f && BulbHealth.BulbsLost == lost0 && thumper != null && !p.isPlayerDead; t += Time.deltaTime)
            {
                // Logs once each time t crosses a 5 s boundary. For example, t = 5.01 with a frame
                // of 0.02 gives floor 1 against floor 0.
                if (Mathf.FloorToInt(t / 5f) != Mathf.FloorToInt((t - Time.deltaTime) / 5f))
                    Log($"Thumper at {t:0} s: dist {Vector3.Distance(thumper.transform.position, p.transform.position):0.0} m, "
                        + $"spawned {thumper.IsSpawned}, dead {thumper.isEnemyDead}, state {thumper.currentBehaviourStateIndex}, "
                        + $"navmesh {thumper.agent != null && thumper.agent.isOnNavMesh}, outside {thumper.isOutside}, "
                        + $"player inside {p.isInsideFactory}, stunned {thumper.stunNormalizedTimer:0.0}, "
                        + $"enabled {thumper.enabled}, owner {thumper.IsOwner}");
                // Countdown timer that re-issues the chase orders every 0.5 s instead of every
                // frame.
                nudge -= Time.deltaTime;
                if (nudge <= 0f && thumper.IsSpawned && !thumper.isEnemyDead)
                {
                    nudge = 0.5f;
                    if (!thumper.isOutside) thumper.SetEnemyOutside(true);
                    thumper.SetMovingTowardsTargetPlayer(p);
                    if (thumper.currentBehaviourStateIndex != 1) thumper.SwitchToBehaviourState(1);
                    float d = Vector3.Distance(thumper.transform.position, p.transform.position);
                    // After the first 5 s, an enemy still more than 2.5 m away is warped 1.6 m in
                    // front of the player.
                    if (t > 5f && d > 2.5f && thumper.agent != null)
                    {
                        Log($"Thumper still {d:0.0} m away after {t:0} s (on navmesh: " +
                            $"{thumper.agent.isOnNavMesh}, outside: {thumper.isOutside}); moving it next to the player");
                        thumper.agent.Warp(p.transform.position + p.transform.forward * 1.6f);
                    }
                }
                yield return null;
            }
            bool bitten = BulbHealth.BulbsLost > lost0;
            if (bitten && thumper != null)
                yield return Shot("14_moon_thumper_bite",
                    () => p.transform.position + (thumper.transform.position - p.transform.position).normalized * -1.5f
                          + Vector3.up * 2.2f + Vector3.Cross(Vector3.up, thumper.transform.position - p.transform.position).normalized * 2f,
                    () => (p.transform.position + thumper.transform.position) * 0.5f + Vector3.up * 1f, p);
            // Only a Thumper that is still alive is killed; the drop check depends on this kill
            // being the only one.
            if (thumper != null && thumper.IsSpawned && !thumper.isEnemyDead)
            {
                // Kill it with the drop chance at 100% for this one kill, restored afterwards.
                float chance = CartConfig.EnemyDropChance.Value;
                CartConfig.EnemyDropChance.Value = 1f;
                int drops0 = EnemyDrops.Drops;
                Vector3 at = thumper.transform.position;
                thumper.KillEnemyOnOwnerClient();
                yield return new WaitForSeconds(1.5f);
                // The drop chance is restored after the 1.5 s wait, so the drop has had time to be
                // counted under the forced value.
                CartConfig.EnemyDropChance.Value = chance;
                var drop = EnemyDrops.LastDrop;
                // Exactly one new drop must appear, it must be a lightbulb or gas tank, and it
                // must lie within 2.5 m of where the enemy died, measured on the flat.
                Check("killing a powerful enemy drops a lightbulb or gas tank",
                    EnemyDrops.Drops == drops0 + 1
                    && drop != null && (drop is LightbulbItem || drop is GasTankItem)
                    && Vector3.Distance(Flat(drop.transform.position), Flat(at)) < 2.5f,
                    drop != null ? $"{thumper.enemyType.enemyName} (power {thumper.enemyType.PowerLevel}) dropped a {drop.itemProperties.itemName} worth ${drop.scrapValue}, {Vector3.Distance(Flat(drop.transform.position), Flat(at)):0.0} m away"
                    : $"no drop (power {thumper.enemyType.PowerLevel})");
                if (drop != null)
                    yield return Shot("14b_moon_enemy_drop",
                        () => drop.transform.position + new Vector3(1f, 2.4f, 1f),
                        () => drop.transform.position);
            }
            if (thumperNet != null && thumperNet.IsSpawned) thumperNet.Despawn(true);
            yield return new WaitForSeconds(0.3f);
            // A bite must cost exactly one bulb, leave health unchanged and take up to 34 spare.
            // For example, 34 spare goes to 0, and 0 spare stays at 0.
            Check("a real Thumper bite costs exactly one bulb", bitten
                  && BulbHealth.BulbsLost == lost0 + 1
                  && BulbHealth.Reserve == Mathf.Max(0, res0 - 34) && p.health == hp0,
                bitten ? $"bitten after {t:0.0} s: spare {res0} -> {BulbHealth.Reserve}, health {hp0} -> {p.health}, bulbs lost {BulbHealth.BulbsLost - lost0}"
                : $"no bite within {t:0} s");
            thumperNet = null;
        } else Fail("a real Thumper bite costs exactly one bulb", "no Thumper type or outside node found");

        // Damage: a hit uses the spare bulb first; a small hit costs a whole bulb, and a hit
        // right after is ignored.
        if (BulbHealth.Reserve > 0)
        {
            // This wait and the other waits of over a second keep each counted hit apart from the
            // last one, so the grace window does not swallow it.
            yield return new WaitForSeconds(1.1f);
            // With a spare bulb, 80 damage should be fully absorbed: health stays 100 and the
            // spare drops to 0.
            p.DamagePlayer(80, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning);
            yield return new WaitForSeconds(0.2f);
            Check("a hit uses the spare bulb and does no damage", p.health == 100 && BulbHealth.Reserve == 0,
                $"80 damage: health {p.health}, spare {BulbHealth.Reserve}");
        }
        yield return new WaitForSeconds(1.2f);
        // Expected result: 5 damage takes health from 100 to 66, one whole bulb.
        p.DamagePlayer(5, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning); // a small hit removes a whole bulb
        yield return new WaitForSeconds(0.2f);
        Check("a small hit costs a whole bulb", p.health == 66,
            $"5 damage: health 100 -> {p.health}");
        p.DamagePlayer(40, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning); // inside the grace window
        yield return new WaitForSeconds(0.2f);
        Check("a hit right after is ignored (grace)", p.health == 66,
            $"health {p.health}");
        yield return new WaitForSeconds(1.1f);
        // Expected result: 90 damage takes health from 66 to 33, one bulb, with no death.
        p.DamagePlayer(90, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning); // one more bulb, still no death
        yield return new WaitForSeconds(0.2f);
        Check("a big hit costs only one bulb", p.health == 33 && !p.isPlayerDead,
            $"90 damage: health 66 -> {p.health}");
        yield return ScreenShot("10b_moon_one_bulb_left");
        yield return new WaitForSeconds(1.1f);

        // The last bulb: the failure sequence starts, a death screen shows the character, then the
        // player dies and an angry masked takes their place.
        Vector3 deathPos = p.transform.position;
        // 10 damage at 33 health takes the last bulb. This starts the failure sequence instead of
        // killing the player at once.
        p.DamagePlayer(10, hasDamageSFX: true, callRPC: true, CauseOfDeath.Bludgeoning);
        yield return new WaitForSeconds(0.6f);
        // Reads the private static pendingLocal field through reflection to see whether the
        // sequence is pending.
        bool pending = (bool)AccessTools.Field(typeof(BulbFailure), "pendingLocal").GetValue(null);
        Check("the last bulb starts the failure sequence", pending && !p.isPlayerDead
              && GameObject.Find("OriginalBulbFailure") != null,
            $"pending={pending}, dead={p.isPlayerDead}");
        // The death screen renders the character offscreen.
        var death = BulbDeathScreen.Current;
        Check("the death screen shows your character on a dark background",
            death != null && death.View != null && death.View.texture != null
            && death.Cam != null && death.Cam.isActiveAndEnabled,
            death != null ? $"character view {(death.View.texture != null ? $"{death.View.texture.width}x{death.View.texture.height}" : "none")}, "
                            + $"camera {death.Cam != null}" : "no death screen");
        yield return new WaitForSeconds(0.8f);
        yield return ScreenShot("11_moon_bulb_failure");
        // The pose from in front of the character.
        yield return Shot("11b_moon_failure_pose", () => p.transform.position + p.transform.forward * 2.4f + Vector3.up * 1.5f,
            () => p.transform.position + Vector3.up * 1.2f, p);
        // Waits up to 7 s for the death; the message adds the 0.6 s already waited after the hit.
        for (t = 0f; t < 7f && !p.isPlayerDead; t += Time.deltaTime) yield return null;
        Check("the player dies when the sequence ends", p.isPlayerDead, $"after {t + 0.6f:0.0} s");
        MaskedPlayerEnemy masked = null;
        // Polls every 0.25 s for up to 10 s. The masked is told apart from ordinary ones by its
        // AngryBulbMimic component.
        for (t = 0f; t < 10f && masked == null; t += 0.25f)
        {
            masked = Object.FindObjectsOfType<MaskedPlayerEnemy>()
                .FirstOrDefault(m => m.GetComponent<AngryBulbMimic>() != null);
            yield return new WaitForSeconds(0.25f);
        }
        Check("an angry masked takes the player's place", masked != null && masked.mimickingPlayer == p,
            masked != null ? $"{Vector3.Distance(masked.transform.position, deathPos):0.0} m from where the player fell, mimicking {(masked.mimickingPlayer != null ? masked.mimickingPlayer.playerUsername : "nobody")}" : "no masked spawned");
        if (masked != null)
        {
            yield return new WaitForSeconds(1.5f);
            yield return Shot("12_moon_angry_masked", () => masked.transform.position + masked.transform.forward * 3f + Vector3.up * 1.6f,
                () => masked.transform.position + Vector3.up * 1.2f);
        }
    }

    /// <summary>
    /// Benchmark output goes in a bench folder under the screenshot directory.
    /// </summary>
    private static string BenchDir => Path.Combine(ShotDir, "bench");

    /// <summary>
    /// Calls target each frame, so a moving point stays in view for the whole duration.
    /// </summary>
    private static IEnumerator HoldLook(PlayerControllerB p, Func<Vector3> target, float seconds)
    {
        float t = 0f;
        while (t < seconds)
        {
            LookAt(p, target());
            yield return null;
            t += Time.deltaTime;
        }
    }

    /// <summary>
    /// Sets the body's yaw, the private cameraUp field and the camera's local pitch together, so
    /// all three agree on the pitch.
    /// </summary>
    private static void HoldView(PlayerControllerB p, float yaw, float pitch)
    {
        p.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        Traverse.Create(p).Field("cameraUp").SetValue(pitch);
        var camTransform = p.gameplayCamera.transform;
        Vector3 e = camTransform.localEulerAngles;
        camTransform.localEulerAngles = new Vector3(pitch, e.y, e.z);
    }
}
