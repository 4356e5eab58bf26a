/*
 * Plays the jet reactor and gas tank features in the orbiting ship through a player driven by
 * simulated keys, mouse and camera aim. xUnit builds a fresh ReactorTests for each test: the
 * constructor starts the game and places the player at Start, facing down the ship. Dispose
 * releases inputs, drops what is held, despawns everything Spawn or Crewmate recorded in spawned,
 * and runs the undo actions in restore, each list from last to first. Cart, Fit and Grab set up a
 * cart with a turbine through the same interactions a player uses. The tests then check scrap
 * spawning, the fallback shapes, fitting with G, thrust and gas on a click, pouring from the tank,
 * and the model's animation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>The jet reactor and the gas tank, played in the ship in orbit.</summary>
    public class ReactorTests : IDisposable
    {
        static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        static readonly Vector3 Start = new Vector3(6f, 0.1f, 0f);   // in the ship, facing its length (-x)
        /// <summary>
        /// Network objects the test created. Dispose despawns them, skipping any that are already
        /// destroyed or despawned.
        /// </summary>
        readonly List<NetworkObject> spawned = new List<NetworkObject>();
        /// <summary>
        /// Undo actions, run newest first. If the same entry is changed twice, its original value
        /// is the one restored last.
        /// </summary>
        readonly List<Action> restore = new List<Action>();

        public ReactorTests()
        {
            Game.Start();
            P.TeleportPlayer(Start, true, -90f);
        }

        public void Dispose()
        {
            // Keys and the mouse button are released first, so no held input carries into the next
            // test's ticks.
            foreach (Key k in new[] { Key.W, Key.G, Key.E }) Keyboard.current.Release(k);
            Mouse.current.Release(0);
            GameHost.Tick(2);
            P.DropAllHeldItems(false);
            // The null and IsSpawned checks skip objects a test already used up, such as a poured
            // tank, or despawned itself, such as a cart.
            for (int i = spawned.Count - 1; i >= 0; i--) if (spawned[i] != null && spawned[i].IsSpawned) spawned[i].Despawn();
            for (int i = restore.Count - 1; i >= 0; i--) restore[i]();
            P.inSpecialInteractAnimation = false;
            P.cameraUp = 0f;
            // The player, camera pitch and HUD are put back at the ship's first spawn point for
            // the next test.
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            P.gameplayCamera.transform.localEulerAngles = Vector3.zero;
            HUDManager.Instance.UpdateHealthUI(P.health, false);
            GameHost.Tick(2);
        }

        // ---------------------------------------------------------------- helpers

        void Set<T>(ConfigEntry<T> entry, T value)
        {
            // The old value is captured before the write, and the restore action sets it back in
            // Dispose.
            T was = entry.Value;
            restore.Add(() => entry.Value = was);
            entry.Value = value;
        }

        T Spawn<T>(GameObject prefab, Vector3 at, float yaw = 0f) where T : Component
        {
            // As the self-test's Spawn: in the ship, 0.4 m up, then it falls to the floor.
            GameObject go = Object.Instantiate(prefab, at + Vector3.up * 0.4f, Quaternion.Euler(0f, yaw, 0f), StartOfRound.Instance.elevatorTransform);
            var g = go.GetComponent<GrabbableObject>();
            // The grab flags are set before Spawn(false), so the object enters the network already
            // marked as inside the ship.
            g.fallTime = 0f;
            g.isInElevator = g.isInShipRoom = true;
            go.GetComponent<NetworkObject>().Spawn(false);
            spawned.Add(go.GetComponent<NetworkObject>());
            return go.GetComponent<T>();
        }

        /// <summary>A cart 1.4 m ahead of the player, its handle toward him.</summary>
        ShoppingCartItem Cart(float ahead = 1.4f) => Spawn<ShoppingCartItem>(CartPrefab.Prefab, Start + Vector3.left * ahead, -90f);

        static void LookAt(Vector3 point)
        {
            // Yaw comes from atan2(x, z) of the direction from the camera. Pitch is negated
            // because a positive x angle tilts a Unity camera downward. For example, a point 1 m
            // below and 1 m ahead gives atan2(-1, 1) = -45°, so cameraUp is 45 and the view looks
            // down.
            Vector3 d = point - P.gameplayCamera.transform.position;
            P.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            P.cameraUp = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            P.gameplayCamera.transform.localEulerAngles = new Vector3(P.cameraUp, 0f, 0f);
        }

        /// <summary>
        /// The handle sits 0.73 m behind the cart's centre, at 0.85 of the configured cart height.
        /// A height of 1 puts it 0.85 m up.
        /// </summary>
        static Vector3 Handle(ShoppingCartItem cart) => cart.transform.TransformPoint(new Vector3(0f, 0.85f * CartConfig.CartHeight.Value, -0.73f));

        /// <summary>
        /// Tap and Click each hold their input for exactly one tick, then give one more tick for
        /// the release.
        /// </summary>
        static void Tap(Key k) { Keyboard.current.Press(k); GameHost.Tick(1); Keyboard.current.Release(k); GameHost.Tick(1); }

        static void Click() { Mouse.current.Press(0); GameHost.Tick(1); Mouse.current.Release(0); GameHost.Tick(1); }

        static void Grab(GrabbableObject g, Vector3 at)
        {
            // The target point is evaluated by the caller before this 0.6 s wait, then the player
            // aims at it and presses E.
            GameHost.Run(0.6f);
            LookAt(at);
            Tap(Key.E);
            GameHost.Tick(2);
            Assert.Same(g, P.currentlyHeldObjectServer);
        }

        /// <summary>Bolts a reactor onto the cart the way the fitting ends, then lets it settle.</summary>
        JetReactorItem Fit(ShoppingCartItem cart, int gas)
        {
            var reactor = Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, Start + new Vector3(-1f, 0f, 1.5f));
            Grab(reactor, reactor.transform.position);
            // Placing the reactor onto the cart at MountLocal gives the same end state as fitting
            // with G, without the charge animation. After the 1 s wait the cart must report this
            // reactor.
            P.DiscardHeldObject(true, cart.NetworkObject, JetReactorItem.MountLocal, false);
            GameHost.Run(1f);
            Assert.Same(reactor, cart.Reactor);
            // Gas is set directly after fitting, so each test starts from a known count.
            reactor.Gas = gas;
            return reactor;
        }

        /// <summary>
        /// OneShots lists the clips played on the reactor's audio source, so a test can check that
        /// a clip was played at some point.
        /// </summary>
        static bool Played(JetReactorItem r, AudioClip clip) => r.GetComponent<AudioSource>().OneShots.Contains(clip);

        // ---------------------------------------------------------------- the reactor as scrap

        [Fact]
        public void ReactorIsScrapThatSpawnsOnTheMoonBuiltFromItsModels()
        {
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            // The reactor only appears in the moon's pool with a positive rarity, which is why
            // that is checked first.
            Assert.True(CartConfig.ReactorRarity.Value > 0);
            Assert.Contains(ReactorPrefab.ReactorItem, StartOfRound.Instance.allItemsList.itemsList);
            SpawnableItemWithRarity entry = level.spawnableScrap.Single(e => e.spawnableItem == ReactorPrefab.ReactorItem);
            Assert.Equal(CartConfig.ReactorRarity.Value, entry.rarity);

            // Only the reactor's own entry is left in the pool, so every scrap of the landing is one.
            var pool = level.spawnableScrap.ToList();
            // The pool is copied beforehand, so the finally block can refill it in its original
            // order.
            level.spawnableScrap.RemoveAll(e => e != entry);
            try
            {
                StartOfRound.Instance.StartGame();
                GameHost.Tick(2);
                var found = Object.FindObjectsOfType<JetReactorItem>().Where(r => r.isInFactory).ToList();
                // Only reactors inside the factory are counted, so a reactor left in the ship by
                // an earlier test is not included.
                Assert.InRange(found.Count, 10, 16);
                foreach (JetReactorItem r in found)
                {
                    // Scrap values are expected at 0.4 of the configured range, with one extra
                    // below to allow for rounding down. For example, a minimum of 100 gives a
                    // lower bound of 39.
                    Assert.InRange(r.scrapValue, (int)(CartConfig.ReactorMinValue.Value * 0.4f) - 1, (int)(CartConfig.ReactorMaxValue.Value * 0.4f));
                    Assert.NotNull(r.transform.Find("Visuals/GameModel/OriginalReactor"));
                    Assert.NotNull(r.GetComponent<ReactorGameAnimation>());
                }
            }
            finally
            {
                level.spawnableScrap.Clear();
                level.spawnableScrap.AddRange(pool);
                // After restoring the pool, the test ends the round and ticks until the ship is
                // back in orbit and no longer leaving, so later tests start in the ship phase.
                GameHost.Run(2.2f);
                StartOfRound.Instance.EndGameServerRpc(0);
                while (!StartOfRound.Instance.inShipPhase || StartOfRound.Instance.shipIsLeaving) GameHost.Tick(10);
            }
        }

        [Fact]
        public void WithoutItsModelsTheReactorIsBuiltFromShapes()
        {
            // The private static model cache loses the reactor's four parts. PluginDir then points
            // at an empty temp folder, so the parts cannot be reloaded from disk.
            var models = (IDictionary)typeof(GameVisuals).GetField("models", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            foreach (string part in new[] { "reactor_body", "reactor_fan", "reactor_fin_left", "reactor_fin_right" }) models.Remove(part);
            string dir = Directory.CreateTempSubdirectory("lgh-noassets").FullName;
            string pluginDir = Plugin.PluginDir;
            restore.Add(() => Plugin.PluginDir = pluginDir);
            Plugin.PluginDir = dir;
            var warnings = new List<string>();
            Action<LogLevel, string, string> log = (level, _, text) => { if (level == LogLevel.Warning) warnings.Add(text); };
            ManualLogSource.LogWritten += log;
            try
            {
                var reactor = Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, Start + Vector3.left);
                GameHost.Tick(2);
                // Without the models there is no GameModel and no game animation component. Named
                // shape children stand in for the body and fan.
                Assert.Null(reactor.transform.Find("Visuals/GameModel"));
                Assert.NotNull(reactor.transform.Find("Visuals/Body"));
                Assert.Equal("Fan", reactor.fan.name);
                Assert.NotNull(reactor.flame);
                Assert.Null(reactor.GetComponent<ReactorGameAnimation>());
                Assert.Contains(warnings, w => w.StartsWith("Original reactor assets unavailable; using fallback"));
            }
            finally { ManualLogSource.LogWritten -= log; }
        }

        // ---------------------------------------------------------------- fitting

        [Fact]
        public void HoldingTheReactorAndPressingGAtABareCartBoltsItOn()
        {
            var cart = Cart();
            var reactor = Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, Start + new Vector3(-1f, 0f, 1.5f));
            Grab(reactor, reactor.transform.position);
            // The animator trigger, the tip header and the cart's one-shot count are reset or
            // noted first, so the checks after G see only this fitting.
            P.playerBodyAnimator.ResetTrigger("SA_ChargeItem");
            HUDManager.Instance.tipsPanelHeader.text = "";
            var cartAudio = cart.GetComponent<AudioSource>();
            int shots = cartAudio.OneShots.Count;

            LookAt(Handle(cart));
            Tap(Key.G);
            // The charge plays: the player is held in the charge animation, the cart ratchets.
            Assert.True(ReactorInstaller.Installing);
            Assert.True(P.inSpecialInteractAnimation);
            Assert.True(P.playerBodyAnimator.GetBool("SA_ChargeItem"));
            // The ratchet must be the first clip the cart plays after G.
            Assert.Same(CartAudio.Ratchet, cartAudio.OneShots.Skip(shots).FirstOrDefault());
            // During the charge the reactor stays in the player's hand. It is only bolted on after
            // the 1.6 s run.
            Assert.Same(reactor, P.currentlyHeldObjectServer);

            GameHost.Run(1.6f);
            Assert.False(ReactorInstaller.Installing);
            Assert.False(P.inSpecialInteractAnimation);
            Assert.False(P.isHoldingObject);
            Assert.Same(cart.transform, reactor.transform.parent);
            // Once fitted, the reactor is a child of the cart at exactly MountLocal.
            Assert.Equal(JetReactorItem.MountLocal, reactor.transform.localPosition);
            Assert.Same(reactor, cart.Reactor);
            Assert.Equal("Jet reactor fitted", HUDManager.Instance.tipsPanelHeader.text);
            Assert.True(Played(reactor, CartAudio.Clank));
        }

        [Fact]
        public void FittingIsRefusedOnACartWithOneAndCancelledByWalkingAway()
        {
            var cart = Cart();
            var first = Fit(cart, 0);

            // A second reactor at a cart that has one drops to the floor like any item.
            var second = Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, Start + new Vector3(-1f, 0f, 1.5f));
            Grab(second, second.transform.position);
            LookAt(Handle(cart));
            Tap(Key.G);
            // G at a cart that already has a reactor starts no fitting. The reactor is dropped
            // instead, lands under the ship's transform and reaches its floor target, while the
            // cart keeps the first reactor.
            Assert.False(ReactorInstaller.Installing);
            Assert.False(P.isHoldingObject);
            GameHost.Run(1f);
            Assert.Same(StartOfRound.Instance.elevatorTransform, second.transform.parent);
            Assert.True(second.reachedFloorTarget);
            Assert.Same(first, cart.Reactor);

            // On a bare cart, walking away during the charge cancels it: the reactor stays in hand.
            var bare = Spawn<ShoppingCartItem>(CartPrefab.Prefab, Start + new Vector3(-1.4f, 0f, -2.5f), -90f);
            Grab(second, second.transform.position);
            LookAt(Handle(bare));
            Tap(Key.G);
            Assert.True(ReactorInstaller.Installing);
            // A 3 m step away during the charge ends it. The player is released from the animation
            // and still holds the reactor.
            P.TeleportPlayer(Start + Vector3.forward * 3f);
            GameHost.Run(1.2f);
            Assert.False(ReactorInstaller.Installing);
            Assert.False(P.inSpecialInteractAnimation);
            Assert.Same(second, P.currentlyHeldObjectServer);
            Assert.Null(bare.Reactor);

            // So does the cart going away during the charge.
            P.TeleportPlayer(Start);
            LookAt(Handle(bare));
            Tap(Key.G);
            Assert.True(ReactorInstaller.Installing);
            // Despawning the target cart in the middle of the charge also cancels it within 0.3 s.
            bare.NetworkObject.Despawn();
            GameHost.Run(0.3f);
            Assert.False(ReactorInstaller.Installing || P.inSpecialInteractAnimation);
            Assert.Same(second, P.currentlyHeldObjectServer);
        }

        // ---------------------------------------------------------------- thrust

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LeftClickSpendsOneGasAndThrustsKillingWhatIsInFront(bool killsPlayers)
        {
            // A 0.6 s burn time gives the burn-length check below a known target.
            Set(CartConfig.GasBurnTime, 0.6f);
            Set(CartConfig.ReactorKillsPlayers, killsPlayers);
            var cart = Cart();
            var reactor = Fit(cart, 2);
            Grab(cart, Handle(cart));
            LookAt(Start + Vector3.left * 10f + Vector3.up * 1.5f);
            GameHost.Run(1.2f);
            // Pushed, the turbine cart hovers at its ride height.
            Assert.InRange(cart.transform.position.y, JetReactorItem.RideHeight - 0.1f, JetReactorItem.RideHeight + 0.1f);

            // The enemy type is taken from the first enemy listed for the level at index 1. It is
            // placed 4.5 m ahead of the player, 0.6 m to one side, with the crewmate 0.6 m to the
            // other side.
            EnemyType crawlerType = StartOfRound.Instance.levels[1].Enemies[0].enemyType;
            Vector3 ahead = P.transform.position + Vector3.left * 4.5f;
            var crawler = RoundManager.Instance.SpawnEnemyGameObject(ahead + Vector3.forward * 0.6f, 90f, -1, crawlerType);
            crawler.TryGet(out NetworkObject crawlerObject);
            spawned.Add(crawlerObject);
            var mate = Crewmate(ahead + Vector3.back * 0.6f);

            float x = P.transform.position.x;
            Click();
            Assert.True(cart.IsThrusting);
            // One click spends exactly one gas, taking the count from 2 to 1.
            Assert.Equal(1, reactor.Gas);
            // Timing starts at 2/60 to count the two ticks Click already ran as 1/60 s each. The
            // loop stops when the thrust ends, or after 3 s, so a thrust that never ends cannot
            // hang the test.
            float burn = 2f / 60f;
            while (cart.IsThrusting && burn < 3f) { GameHost.Tick(1); burn += Time.deltaTime; }
            Assert.InRange(burn, 0.55f, 0.7f);
            Assert.True(Played(reactor, CartAudio.JetStart) && Played(reactor, CartAudio.Overheat));
            // The player is measured as having moved along -x, the direction the cart faces. More
            // than 3 m shows that the thrust pulled the player along with the cart.
            Assert.True(x - P.transform.position.x > 3f, $"moved {x - P.transform.position.x} m");
            Assert.True(crawlerObject.GetComponent<EnemyAI>().isEnemyDead);
            // The enemy always dies, but the crewmate dies only when ReactorKillsPlayers is on.
            Assert.Equal(killsPlayers, mate.isPlayerDead);

            // The count is what the save keeps for the reactor, and what a loaded reactor gets back.
            int saved = reactor.GetItemDataToSave();
            // The saved item data is the gas count. Loading 9 comes back as MaxGas, so loading
            // caps the count.
            Assert.Equal(1, saved);
            var loaded = Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, Start + Vector3.forward * 2f);
            loaded.LoadItemSaveData(saved);
            Assert.Equal(1, loaded.Gas);
            loaded.LoadItemSaveData(9);
            Assert.Equal(JetReactorItem.MaxGas, loaded.Gas);
        }

        PlayerControllerB Crewmate(Vector3 at)
        {
            // A bare player object is built with a character controller and marked as controlled,
            // so the thrust has a player target to hit. It is recorded in spawned so Dispose
            // removes it.
            var go = new GameObject("Crewmate") { layer = 3 };
            go.transform.position = at;
            var body = go.AddComponent<CharacterController>();
            body.height = 2.5f; body.radius = 0.4f; body.center = new Vector3(0f, 1.28f, 0f);
            var no = go.AddComponent<NetworkObject>();
            var mate = go.AddComponent<PlayerControllerB>();
            mate.isPlayerControlled = true;
            no.Spawn();
            spawned.Add(no);
            return mate;
        }

        [Fact]
        public void WithoutGasTheClickOnlyTipsButTheCruiseBonusStillPushes()
        {
            var cart = Cart();
            var reactor = Fit(cart, 0);
            Grab(cart, Handle(cart));
            LookAt(Start + Vector3.left * 10f + Vector3.up * 1.5f);
            GameHost.Run(0.5f);
            Click();
            // With no gas, the click starts no thrust and only shows the "No gas" tip.
            Assert.False(cart.IsThrusting);
            Assert.Equal(0, reactor.Gas);
            Assert.Equal("No gas", HUDManager.Instance.tipsPanelHeader.text);

            float Walk(float bonus)
            {
                // Walk sets the bonus entry directly, so its value is captured and its restore is
                // registered beforehand.
                CartConfig.TurbineCruiseBonus.Value = bonus;
                P.TeleportPlayer(Start, true, -90f);
                Keyboard.current.Press(Key.W);
                // W is held 0.3 s before measuring, giving time to get up to speed. The distance
                // is then taken across 0.5 s of pushing plus 0.3 s of coasting.
                GameHost.Run(0.3f);
                float from = P.transform.position.x;
                GameHost.Run(0.5f);
                Keyboard.current.Release(Key.W);
                GameHost.Run(0.3f);
                return from - P.transform.position.x;
            }
            float was = CartConfig.TurbineCruiseBonus.Value;
            restore.Add(() => CartConfig.TurbineCruiseBonus.Value = was);
            // Loose items other tests left on the ship's floor must not give either walk a burst.
            Set(CartConfig.AutoScoop, false);
            float plain = Walk(0f), cruising = Walk(2f);
            // A bonus of 2 against 0 must add between 0.8 and 1.2 m to the same walk.
            Assert.InRange(cruising - plain, 0.8f, 1.2f);
        }

        // ---------------------------------------------------------------- gas tank

        [Fact]
        public void ClickingAGasTankAtATurbineCartPoursIt()
        {
            var cart = Cart();
            var reactor = Fit(cart, 1);
            var tank = Spawn<GasTankItem>(GasTankPrefab.GasItem.spawnPrefab, Start + new Vector3(-0.5f, 0f, 1.5f));
            Grab(tank, tank.transform.position);
            var sounds = reactor.GetComponent<AudioSource>().OneShots;
            int before = sounds.Count;
            LookAt(Handle(cart));
            Click();
            GameHost.Tick(2);
            // Pouring takes the gas from 1 to 2 and uses up the tank, which reads as null once
            // destroyed. Among the reactor's new sounds, only the clank plays.
            Assert.Equal(2, reactor.Gas);
            Assert.True(tank == null);
            Assert.False(P.isHoldingObject);
            Assert.Equal(new[] { CartAudio.Clank }, sounds.Skip(before));
        }

        [Theory]
        [InlineData("near", true, 1, 2, null)]                  // not looking, a turbine cart within 3 m
        [InlineData("far", true, 1, 1, "Look at a shopping cart")]  // not looking, the cart 3 m or more away
        [InlineData("full", true, 3, 3, "The turbine is full")]
        [InlineData("bare", false, 0, 0, "Look at a shopping cart")]  // looking at a cart without a turbine
        public void GasTankPoursOnlyIntoANearOrLookedAtTurbineWithRoom(string where, bool turbine, int gas, int gasAfter, string tip)
        {
            // Cart(3.6f) places the cart 3.6 m ahead, so its handle falls outside the 3 m reach.
            var cart = where == "far" ? Cart(3.6f) : Cart();
            var reactor = turbine ? Fit(cart, gas) : null;
            var tank = Spawn<GasTankItem>(GasTankPrefab.GasItem.spawnPrefab, Start + new Vector3(-0.5f, 0f, 1.5f));
            Grab(tank, tank.transform.position);
            // The tip body is cleared first, so the last check can tell whether this click wrote a
            // tip.
            HUDManager.Instance.tipsPanelBody.text = "";
            // In the near and far cases the player looks 5 m the other way, so only distance can
            // select the cart.
            LookAt(where == "near" || where == "far" ? Start + Vector3.right * 5f : Handle(cart));
            Click();
            GameHost.Tick(2);
            if (reactor != null) Assert.Equal(gasAfter, reactor.Gas);
            // The tank is used up exactly when no tip is expected. Otherwise it stays in hand and
            // the body starts with the expected tip.
            Assert.Equal(tip == null, tank == null);
            Assert.StartsWith(tip ?? "", HUDManager.Instance.tipsPanelBody.text);
            if (tip == null) Assert.Equal("", HUDManager.Instance.tipsPanelBody.text);
        }

        // ---------------------------------------------------------------- animation

        /// <summary>Pushes the fitted cart ahead for a second; the model's largest move off its rest pose.</summary>
        float PushAndWatchModel(ShoppingCartItem cart, JetReactorItem reactor)
        {
            Transform model = reactor.transform.Find("Visuals/GameModel");
            // The model's rest pose is (0, 0, ModelZ) with no rotation.
            Vector3 rest = new Vector3(0f, 0f, JetReactorItem.ModelZ);
            Grab(cart, Handle(cart));
            LookAt(Start + Vector3.left * 10f + Vector3.up * 1.5f);
            Keyboard.current.Press(Key.W);
            float most = 0f;
            for (int i = 0; i < 60; i++)
            {
                GameHost.Tick(1);
                // Position drift in metres and rotation in degrees divided by 100 are combined
                // into one maximum. For example, a 2° turn counts as 0.02.
                most = Mathf.Max(most, Mathf.Max((model.localPosition - rest).magnitude, Quaternion.Angle(model.localRotation, Quaternion.identity) / 100f));
            }
            Keyboard.current.Release(Key.W);
            // A speed above 2 shows that the cart really rolled, so "no motion" cannot simply mean
            // the cart never moved.
            Assert.True(cart.Speed > 2f);
            return most;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void TheReactorModelMovesWithItsAnimationWhileTheCartRolls(bool original)
        {
            Set(CartConfig.OriginalJetAnimation, original);
            var cart = Cart();
            var reactor = Fit(cart, 0);
            float most = PushAndWatchModel(cart, reactor);
            if (original) Assert.True(most > 0.005f, $"moved {most}");
            else Assert.Equal(0f, most, 4);
        }

        [Theory]
        [InlineData(null)]                             // no file
        [InlineData("0,0.001,-0.994\n")]               // a short row
        [InlineData("0,0.001,-0.944,1.108,0,1,0,0\n")] // a single frame
        public void WithoutUsableAnimationFilesOneWarningAndNoMotion(string idle)
        {
            string dir = Directory.CreateTempSubdirectory("lgh-anim").FullName;
            // A temp plug-in folder gets an empty Animations directory, and for the file cases
            // also an idle.csv with the given contents.
            Directory.CreateDirectory(Path.Combine(dir, "GameAssets", "Animations"));
            if (idle != null) File.WriteAllText(Path.Combine(dir, "GameAssets", "Animations", "idle.csv"), idle);
            // The private static clip cache is cleared after the folder changes, so clips are
            // loaded again from the temp folder.
            var cache = (IDictionary)typeof(ReactorGameAnimation).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var cart = Cart();
            var reactor = Fit(cart, 0);     // its models are loaded and kept before the folder changes
            string pluginDir = Plugin.PluginDir;
            // The restore puts the real folder back and clears the cache again, so later tests
            // reload their clips from it.
            restore.Add(() => { Plugin.PluginDir = pluginDir; cache.Clear(); });
            Plugin.PluginDir = dir;
            cache.Clear();
            var warnings = new List<string>();
            Action<LogLevel, string, string> log = (level, _, text) => { if (level == LogLevel.Warning && text.StartsWith("Could not load reactor animation")) warnings.Add(text); };
            ManualLogSource.LogWritten += log;
            try
            {
                float most = PushAndWatchModel(cart, reactor);
                Assert.Equal(0f, most, 4);
                // One warning per clip the cart asked for (idle, and a turn one while it swung round).
                Assert.Contains(warnings, w => w.StartsWith("Could not load reactor animation idle:"));
                // Comparing the count of distinct clip names before ':' with the count of warnings
                // shows that no clip was warned about twice.
                Assert.Equal(warnings.Count, warnings.Select(w => w.Split(':')[0]).Distinct().Count());
            }
            finally { ManualLogSource.LogWritten -= log; }
        }
    }
}
