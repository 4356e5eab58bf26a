/*
 * Runs a live game host through the plugin's scrap features: the old radio's playback, track
 * changes and network state, registration and models of the brass horns and juice pouch, lightbulb
 * or gas-tank drops from killed enemies, sketch circles on loose items, and the rebuilding of
 * items whose grab the host refuses. Each test calls Game.Start and advances time with
 * GameHost.Tick or Run. Input goes through the virtual keyboard and mouse, and results are read
 * from component state and the BepInEx log file. Every test restores the config values it changes
 * and calls CleanUp in a finally block, so the next test starts with the player in the ship and
 * empty hands.
 */
using System;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    // The old radio, the brass horns and juice pouch, enemy drops, sketch circles and grab repair.
    public class ScrapItemsTests
    {
        /// <summary>
        /// Read anew on each use, so it follows whichever player controller the network manager
        /// currently reports as local.
        /// </summary>
        private static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        /// <summary>
        /// List.Find yields null when no item has exactly this name, which is why callers assert on
        /// null before using the result.
        /// </summary>
        private static Item Named(string name) => StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == name);
        /// <summary>
        /// Rereads the whole log file on each access, so it holds every line written up to that
        /// moment, including lines from earlier tests in the same session.
        /// </summary>
        private static string Log => File.ReadAllText(Game.File("BepInEx", "LogOutput.log"));

        // Spawns the item's prefab in the ship, in front of the player at the spawn point; it falls to the floor.
        private static T Spawn<T>(Item item, float ahead = 1.3f) where T : GrabbableObject
        {
            // The player is moved to the first spawn point first, so the item's offset is measured
            // from a known place inside the ship.
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            // Parenting to the elevator transform puts the item in the ship. It starts 0.6 units
            // up and `ahead` units along world +z, so it drops onto the floor.
            var go = Object.Instantiate(item.spawnPrefab, P.transform.position + new Vector3(0f, 0.6f, ahead), Quaternion.identity,
                StartOfRound.Instance.elevatorTransform);
            T g = go.GetComponent<T>();
            // A zero fall time makes the item start its fall from where it was placed.
            g.fallTime = 0f;
            go.GetComponent<NetworkObject>().Spawn();
            // 0.7 s lets the item land and its network spawn settle before the caller uses it.
            GameHost.Run(0.7f);
            return g;
        }

        private static void Tap(Key key)
        {
            // Each press and release gets its own frame, so the game sees a fresh key-down edge
            // and the next tap of the same key counts again.
            Keyboard.current.Press(key);
            GameHost.Tick();
            Keyboard.current.Release(key);
            GameHost.Tick();
        }

        private static void Click()
        {
            // Button 0 follows the same press, tick, release, tick pattern as a key tap.
            Mouse.current.Press(0);
            GameHost.Tick();
            Mouse.current.Release(0);
            GameHost.Tick();
        }

        // The scrap rarity the item has on every moon.
        private static int Rarity(Item item) => StartOfRound.Instance.levels.Where(l => l.spawnEnemiesAndScrap)
            .Select(l => l.spawnableScrap.Single(e => e.spawnableItem == item).rarity).Distinct().Single();

        // The player turns to look at the point.
        private static void LookAt(Vector3 point)
        {
            // The direction is measured from the camera, not from the body, so the aim is right at
            // eye height.
            Vector3 d = point - P.gameplayCamera.transform.position;
            // Yaw comes from Atan2(x, z) because Unity's forward is +z. For example, d = (1, 0, 1)
            // gives 45°.
            P.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            // Looking down has a negative d.y, so the negation makes cameraUp positive for a
            // downward look. For example, normalized y = −0.5 gives Asin −30°, so cameraUp is 30.
            P.cameraUp = -(float)Math.Asin(d.normalized.y) * Mathf.Rad2Deg;
            // One frame lets the new rotation reach the camera before any interaction ray is cast.
            GameHost.Tick();
        }

        // The player looks at the item and presses E.
        private static void GrabWithE(GrabbableObject g)
        {
            LookAt(g.transform.position);
            Tap(Key.E);
            // 0.3 s leaves time for the grab request to reach the host and for the host to answer.
            GameHost.Run(0.3f);
        }

        // Leaves the player in the ship with empty hands and despawns what was spawned.
        private static void CleanUp(params GrabbableObject[] spawned)
        {
            // Items are dropped before despawning, so nothing held is removed from under the
            // player's hand.
            P.DropAllHeldItems();
            foreach (GrabbableObject g in spawned)
                if (g != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn();
            P.cameraUp = 0f;
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            GameHost.Tick();
        }

        // The last noise enemies could hear.
        private static readonly System.Reflection.FieldInfo Noise = typeof(RoundManager).GetField("LastNoise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// The private field holds a tuple of position, range, loudness and id. Setting it to
        /// default zeroes the id, so a later check can tell whether any new noise was made.
        /// </summary>
        private static (Vector3 position, float range, float loudness, int id) LastNoise
        {
            get => ((Vector3, float, float, int))Noise.GetValue(RoundManager.Instance);
            set => Noise.SetValue(RoundManager.Instance, value);
        }

        /// <summary>
        /// This is the host's network clock in seconds, the same clock as radio.startTime, so Now −
        /// startTime is where playback should be.
        /// </summary>
        private static double Now => NetworkManager.Singleton.ServerTime.Time;

        // ------------------------------------------------------------------ old radio

        [Fact]
        public void OldRadioIsScrapThatPlaysChangesTracksInStepTellsTheHolderAndMakesNoise()
        {
            Game.Start();
            Item item = RadioPrefab.RadioItem;
            // The radio item must be the very instance registered in the game's item list, not a
            // copy with the same name.
            Assert.Same(item, Named("Old radio"));
            Assert.Equal(2, RadioNetwork.Tracks.Count);
            // Rarity throws unless the radio appears once in every scrap-spawning moon's table,
            // all with the same weight.
            Assert.Equal(CartConfig.RadioRarity.Value, Rarity(item));

            RabbidRadio radio = Spawn<RabbidRadio>(item);
            AudioSource speaker = radio.GetComponent<AudioSource>();
            try
            {
                GrabWithE(radio);
                Assert.Same(radio, P.currentlyHeldObjectServer);
                // With this flag set, Q and E go to the held radio instead of the usual item
                // controls.
                Assert.True(P.equippedUsableItemQE);

                // The first click switches the radio on.
                Click();
                Assert.True(radio.playing && speaker.isPlaying);
                Assert.Equal("Quiet_tone_A", speaker.clip.name);
                // Playing makes a noise at the radio's position with these exact range, loudness
                // and id values.
                Assert.Equal((radio.transform.position, 12f, 0.6f, 5), LastNoise);
                // The host holding it is told the track, as a client would be.
                Assert.Equal(("Old radio", "Quiet tone A"), (HUDManager.Instance.tipsPanelHeader.text, HUDManager.Instance.tipsPanelBody.text));

                // E steps to the next track, and Q back to the previous one. The bracket keys do
                // the same, as the next taps show.
                Tap(Key.E);
                Assert.Equal((1, "Quiet_tone_B"), (radio.track, speaker.clip.name));
                Assert.Equal("Quiet tone B", HUDManager.Instance.tipsPanelBody.text);
                Tap(Key.Q);
                Assert.Equal((0, "Quiet_tone_A"), (radio.track, speaker.clip.name));
                Tap(Key.RightBracket);
                Assert.Equal(1, radio.track);
                Tap(Key.LeftBracket);
                Assert.Equal(0, radio.track);

                // When the track ends the host moves on; the speaker plays where the shared clock says.
                GameHost.Run(3.05f);
                Assert.Equal((1, "Quiet_tone_B"), (radio.track, speaker.clip.name));
                GameHost.Run(1f);
                // The speaker's playback position must match the host clock's elapsed time to two
                // decimals, so every listener hears the same moment.
                Assert.Equal(Now - radio.startTime, speaker.time, 2);

                // Backslash stops playback outright, in contrast with the click, which toggles.
                Tap(Key.Backslash);
                Assert.False(radio.playing || speaker.isPlaying);
                // After the noise is cleared, 2.5 s of a stopped radio must leave the id at zero,
                // which shows no noise was made.
                LastNoise = default;
                GameHost.Run(2.5f);
                Assert.Equal(0, LastNoise.id);
                Click();
                Assert.True(radio.playing);
                Click();
                Assert.False(radio.playing || speaker.isPlaying);
            }
            finally { CleanUp(radio); }
        }

        [Fact]
        public void RadioThatAppearsAsksTheHostAndJoinsThePlayingTrackWhereItIs()
        {
            Game.Start();
            RabbidRadio radio = null;
            try
            {
                // The radio is spawned straight into the ship with no helper or holder, as a
                // client would see one appear.
                var go = Object.Instantiate(RadioPrefab.RadioItem.spawnPrefab, StartOfRound.Instance.elevatorTransform);
                radio = go.GetComponent<RabbidRadio>();
                go.GetComponent<NetworkObject>().Spawn();
                // What the host knows: track 2 has been playing since the radio appeared.
                radio.playing = true; radio.track = 1; radio.startTime = Now;
                AudioSource speaker = go.GetComponent<AudioSource>();
                // Still silent at 1.9 s but playing by 2.1 s: the new radio asks the host for its
                // state and starts within that window.
                GameHost.Run(1.9f);
                Assert.False(speaker.isPlaying);
                GameHost.Run(0.2f);
                Assert.True(speaker.isPlaying);
                Assert.Equal("Quiet_tone_B", speaker.clip.name);
                // The clip carries the track's decoded sound: 3 s of mono at 22,050 Hz, not silence.
                var sound = new float[speaker.clip.samples];
                Assert.True(speaker.clip.GetData(sound, 0));
                Assert.Equal((66150, 1, 22050), (sound.Length, speaker.clip.channels, speaker.clip.frequency));
                Assert.Contains(sound, v => v != 0f);
                // The speaker joins at the elapsed time on the host clock, more than 1.9 s in, not
                // from the clip's start.
                Assert.Equal(Now - radio.startTime, speaker.time, 2);
                Assert.True(speaker.time > 1.9f);
                // After the last track the host starts the first again.
                GameHost.Run(1f);
                Assert.Equal((0, "Quiet_tone_A"), (radio.track, speaker.clip.name));
            }
            finally { CleanUp(radio); }
        }

        [Fact]
        public void RadioObeysOnlyItsHolderOutsideMenusAndOnlyAValidHostState()
        {
            Game.Start();
            RabbidRadio radio = Spawn<RabbidRadio>(RadioPrefab.RadioItem);
            try
            {
                // Lying on the floor: nobody holds it, so nobody switches it on.
                RadioNetwork.Request(radio, RadioNetwork.Toggle);
                Assert.False(radio.playing);

                GrabWithE(radio);
                // While the terminal menu is open, the radio's keys must change neither its
                // playing state nor its track.
                P.inTerminalMenu = true;
                Tap(Key.Backslash);
                Tap(Key.RightBracket);
                P.inTerminalMenu = false;
                Assert.False(radio.playing);
                Assert.Equal(0, radio.track);

                // A state naming a track that is not in the list is dropped.
                using (var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                {
                    w.WriteValueSafe(radio.NetworkObjectId); w.WriteValueSafe(true); w.WriteValueSafe(2); w.WriteValueSafe(Now);
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("LGH_Radio_State_v1", NetworkManager.ServerClientId, w);
                }
                // One frame lets the named message be received and handled before the check.
                GameHost.Tick();
                Assert.False(radio.playing || radio.GetComponent<AudioSource>().isPlaying);
            }
            finally
            {
                P.inTerminalMenu = false;
                CleanUp(radio);
            }
        }

        [Fact]
        public void TrackListKeepsNamedTracksThatAreThereAndWithoutOneTheRadioIsNotMade()
        {
            Game.Start();
            // A unique temporary folder stands in for the plugin folder, so the real track list is
            // left untouched.
            string dir = Plugin.PluginDir, temp = Path.Combine(Path.GetTempPath(), "lgh-radio-" + Guid.NewGuid().ToString("N"));
            string radioDir = Path.Combine(temp, "GameAssets", "Radio"), tsv = Path.Combine(radioDir, "tracks.tsv");
            Item radioWas = RadioPrefab.RadioItem;
            try
            {
                Directory.CreateDirectory(radioDir);
                foreach (string n in new[] { "a", "b", "c", "d", "e" })
                    File.Copy(RadioNetwork.Tracks[0].path, Path.Combine(radioDir, n + ".ogg"));
                // Only a and e survive. b has a zero length, c's length does not parse, d has no
                // length, and gone has no file. "1e1" parses as 10 s.
                File.WriteAllText(tsv, "a\t2.5\nb\t0\nc\tlong\nd\ngone\t3\ne\t1e1\n");
                Plugin.PluginDir = temp;
                RadioNetwork.LoadTracks();
                Assert.Equal(new[] { ("a.ogg", 2.5), ("e.ogg", 10.0) }, RadioNetwork.Tracks.Select(t => (Path.GetFileName(t.path), t.duration)));

                // A list whose only entry has no file leaves the tracks empty. Create then logs,
                // skips registration, and keeps the radio item made earlier.
                File.WriteAllText(tsv, "gone\t3\n");
                RadioPrefab.Create();
                Assert.Empty(RadioNetwork.Tracks);
                Assert.Same(radioWas, RadioPrefab.RadioItem);
                Assert.Contains("No radio tracks found; radio registration skipped.", Log);
            }
            finally
            {
                // The real folder is restored and the tracks are reloaded, so later tests see the
                // two real tracks again.
                Plugin.PluginDir = dir;
                RadioNetwork.LoadTracks();
                Directory.Delete(temp, true);
            }
        }

        // ------------------------------------------------------------------ brass horns and juice pouch

        [Fact]
        public void BrassHornsAndJuicePouchAreScrapWithTheirModelsAndValuesAndSpawn()
        {
            Game.Start();
            var kinds = new[]
            {
                ("Small fanfare horn", "brass_small", 47193), ("Fanfare tuba horn", "brass_tuba", 47194),
                ("Curled fanfare horn", "brass_curled", 47195), ("Fanfare wind instrument", "wind_straight", 47196),
                ("Juice pouch", "juice_pouch", 47199),
            };
            var spawned = new System.Collections.Generic.List<GrabbableObject>();
            try
            {
                foreach (var (title, model, id) in kinds)
                {
                    Item item = Named(title);
                    Assert.True(item != null, title);
                    // Each kind must keep its item id, count as scrap, and take its value from 45
                    // to 115.
                    Assert.Equal((id, true, 45, 115), (item.itemId, item.isScrap, item.minValue, item.maxValue));
                    // The juice pouch follows its own rarity setting, while the four brass kinds
                    // share one.
                    Assert.Equal(model == "juice_pouch" ? CartConfig.JuicePouchRarity.Value : CartConfig.BrassRarity.Value, Rarity(item));

                    // Spawned as the level spawns scrap: a network object, then its value for everyone.
                    var go = Object.Instantiate(item.spawnPrefab, new Vector3(3f, 1f, -2f), Quaternion.identity, StartOfRound.Instance.elevatorTransform);
                    var brass = go.GetComponent<BrassItem>();
                    spawned.Add(brass);
                    go.GetComponent<NetworkObject>().Spawn();
                    // The level sets scrap values with this RPC, which must set the item's value
                    // and also its scan text.
                    RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { go.GetComponent<NetworkObject>() }, new[] { 80 });
                    GameHost.Tick();
                    Assert.Equal(model, brass.ModelName);
                    // The model is a child named OriginalBrass. A mesh with vertices shows the
                    // model really loaded, and the item must render through that child's renderer.
                    Transform shape = go.transform.Find("OriginalBrass");
                    Assert.True(shape != null, title);
                    Assert.Same(shape.GetComponent<MeshRenderer>(), brass.mainObjectRenderer);
                    Assert.True(shape.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0, title);
                    Assert.Equal((80, "Value: $80"), (brass.scrapValue, go.GetComponentInChildren<ScanNodeProperties>().subText));
                }
            }
            finally { CleanUp(spawned.ToArray()); }
        }

        [Fact]
        public void BrassItemWithoutItsModelIsSkippedAlone()
        {
            Game.Start();
            int items = StartOfRound.Instance.allItemsList.itemsList.Count, prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Count;
            // A model name with no asset must add nothing to the item list or to the network
            // prefab list, and the only trace is the log line.
            BrassPrefab.Create("brass_missing", "Missing horn", 47190);
            Assert.Equal(items, StartOfRound.Instance.allItemsList.itemsList.Count);
            Assert.Equal(prefabs, NetworkManager.Singleton.NetworkConfig.Prefabs.Count);
            Assert.Contains("Brass assets not found; skipping scrap registration.", Log);
        }

        // ------------------------------------------------------------------ enemy drops

        private static void Land()
        {
            // 2.2 s is allowed for the ship to finish landing.
            StartOfRound.Instance.StartGame();
            GameHost.Run(2.2f);
            Assert.True(StartOfRound.Instance.shipHasLanded);
        }

        private static void Leave()
        {
            StartOfRound round = StartOfRound.Instance;
            round.EndGameServerRpc(0);
            // The loop is capped at 2000 frames, so a ship that never returns cannot hang the run.
            for (int i = 0; i < 2000 && !round.inShipPhase; i++) GameHost.Tick();
        }

        private static EnemyAI SpawnEnemy(string name, Vector3 at)
        {
            SelectableLevel level = StartOfRound.Instance.levels[1];
            // Inside and outside enemies of the second level are searched together. First throws
            // if no enemy has this name.
            EnemyType type = level.Enemies.Concat(level.OutsideEnemies).Select(e => e.enemyType).First(t => t.enemyName == name);
            NetworkObject n = RoundManager.Instance.SpawnEnemyGameObject(at, 0f, 0, type);
            GameHost.Tick();
            return n.GetComponent<EnemyAI>();
        }

        // A shovel hit that takes all of the enemy's health.
        private static void Kill(EnemyAI enemy) =>
            enemy.GetComponentInChildren<EnemyAICollisionDetect>().Hit(enemy.enemyHP, Vector3.forward, P, true);

        [Fact]
        public void DyingEnemyOnAMoonDropsALightbulbOnce()
        {
            Game.Start();
            float chance = CartConfig.EnemyDropChance.Value;
            try
            {
                // A chance of 1 makes a drop certain once the other conditions hold.
                CartConfig.EnemyDropChance.Value = 1f;
                Land();
                // No jet reactor is about: the level's own are taken away.
                foreach (JetReactorItem r in RoundManager.Instance.spawnedScrapContainer.GetComponentsInChildren<JetReactorItem>())
                    r.NetworkObject.Despawn();
                GameHost.Tick();
                Assert.Null(Object.FindObjectOfType<JetReactorItem>());
                EnemyAI crawler = SpawnEnemy("Crawler", new Vector3(-30f, 0f, 5f));
                Assert.True(crawler.enemyType.PowerLevel >= CartConfig.EnemyDropMinPower.Value);
                int drops = EnemyDrops.Drops;
                Kill(crawler);
                Assert.True(crawler.isEnemyDead);
                Assert.Equal(drops + 1, EnemyDrops.Drops);
                GrabbableObject drop = EnemyDrops.LastDrop;
                Assert.Same(LightbulbPrefab.BulbItem, drop.itemProperties);
                Assert.True(drop.NetworkObject.IsSpawned);
                Assert.Same(RoundManager.Instance.spawnedScrapContainer, drop.transform.parent);
                Assert.True(drop.scrapValue >= 1);
                Assert.Equal("Value: $" + drop.scrapValue, drop.GetComponentInChildren<ScanNodeProperties>().subText);
                // The drop appears 0.8 units above where the enemy died.
                Assert.Equal(crawler.transform.position + Vector3.up * 0.8f, drop.transform.position);

                // A second death of the same enemy must not add another drop.
                crawler.KillEnemy();
                Assert.Equal(drops + 1, EnemyDrops.Drops);
            }
            finally
            {
                CartConfig.EnemyDropChance.Value = chance;
                // Leaving the moon brings the ship back to orbit for the next test.
                Leave();
            }
        }

        [Fact]
        public void DropsNeedPowerAndChanceAndAReactorBringsGasTanks()
        {
            Game.Start();
            float chance = CartConfig.EnemyDropChance.Value;
            Item bulbs = LightbulbPrefab.BulbItem;
            JetReactorItem reactor = null;
            try
            {
                Land();
                int drops = EnemyDrops.Drops;
                CartConfig.EnemyDropChance.Value = 1f;
                EnemyAI masked = SpawnEnemy("Masked", new Vector3(-30f, 0f, -5f));
                // The masked enemy's power is below the minimum, so even a certain chance yields
                // nothing. A zero chance then blocks the crawler.
                Assert.True(masked.enemyType.PowerLevel < CartConfig.EnemyDropMinPower.Value);
                Kill(masked);
                CartConfig.EnemyDropChance.Value = 0f;
                Kill(SpawnEnemy("Crawler", new Vector3(-30f, 0f, 0f)));
                Assert.Equal(drops, EnemyDrops.Drops);

                // With a jet reactor about and no lightbulbs, the drop is a gas tank.
                CartConfig.EnemyDropChance.Value = 1f;
                var go = Object.Instantiate(Named("Jet reactor").spawnPrefab, new Vector3(-25f, 1f, 0f), Quaternion.identity);
                reactor = go.GetComponent<JetReactorItem>();
                go.GetComponent<NetworkObject>().Spawn();
                // With no lightbulb item and a reactor spawned, the drop must fall back to a gas
                // tank.
                LightbulbPrefab.BulbItem = null;
                Kill(SpawnEnemy("Crawler", new Vector3(-30f, 0f, 10f)));
                Assert.Equal(drops + 1, EnemyDrops.Drops);
                Assert.Same(GasTankPrefab.GasItem, EnemyDrops.LastDrop.itemProperties);
            }
            finally
            {
                // The bulb item and drop chance are restored before leaving, so later tests drop
                // lightbulbs again.
                LightbulbPrefab.BulbItem = bulbs;
                CartConfig.EnemyDropChance.Value = chance;
                if (reactor != null && reactor.NetworkObject.IsSpawned) reactor.NetworkObject.Despawn();
                Leave();
            }
        }

        // ------------------------------------------------------------------ sketch circles

        private static Vector3[] Points(LineRenderer line) => Enumerable.Range(0, line.positionCount).Select(line.GetPosition).ToArray();

        [Fact]
        public void LooseItemsGetSketchCirclesThatFaceTheCameraWobbleAndHideWhenHeldOrInTheCart()
        {
            Game.Start();
            bool wobble = CartConfig.OutlineWobble.Value;
            GrabbableObject robot = Spawn<GrabbableObject>(Named("Toy robot")), cart = null;
            try
            {
                // The player looks slightly to the side of the robot, which still counts as seeing
                // it.
                LookAt(robot.transform.position + Vector3.right * 0.3f);
                SketchOutline outline = robot.GetComponent<SketchOutline>();
                Assert.Equal(2, outline.VisibleCards);
                LineRenderer[] lines = robot.GetComponentsInChildren<LineRenderer>();
                Transform cam = P.gameplayCamera.transform;
                foreach (LineRenderer line in lines)
                {
                    // Each circle lies across the view, around the item, a little in front of it.
                    float depth = Vector3.Dot(line.GetPosition(0), cam.forward);
                    Assert.All(Points(line), p => Assert.Equal(depth, Vector3.Dot(p, cam.forward), 3));
                    Vector3 mid = Points(line).Aggregate(Vector3.zero, (a, b) => a + b) / line.positionCount;
                    // A small cross product means the circle's centre lies on the line from the
                    // camera to the item.
                    Assert.True(Vector3.Cross(mid - cam.position, robot.transform.position - cam.position).magnitude < 0.1f);
                    Assert.True(depth < Vector3.Dot(robot.transform.position, cam.forward));
                }

                // With wobble on, 0.13 s must move the points. With it off, one frame settles
                // them, and then 0.4 s must leave them still.
                CartConfig.OutlineWobble.Value = true;
                Vector3[] before = Points(lines[0]);
                GameHost.Run(0.13f);
                Assert.NotEqual(before, Points(lines[0]));
                CartConfig.OutlineWobble.Value = false;
                GameHost.Tick();
                before = Points(lines[0]);
                GameHost.Run(0.4f);
                Assert.Equal(before, Points(lines[0]));

                GrabWithE(robot);
                Assert.Same(robot, P.currentlyHeldObjectServer);
                Assert.Equal(0, outline.VisibleCards);
                var go = Object.Instantiate(CartPrefab.CartItem.spawnPrefab, P.transform.position + new Vector3(0f, 0.5f, 2.2f), Quaternion.identity,
                    StartOfRound.Instance.elevatorTransform);
                cart = go.GetComponent<GrabbableObject>();
                go.GetComponent<NetworkObject>().Spawn();
                GameHost.Run(0.7f);
                LookAt(cart.transform.position + Vector3.up * 0.5f);
                // Tapping G while looking at the cart puts the held robot into it. The robot is
                // then a child of the cart, and its circles stay hidden.
                Tap(Key.G);
                GameHost.Run(0.3f);
                Assert.Same(cart, robot.GetComponentInParent<ShoppingCartItem>());
                Assert.Equal(0, outline.VisibleCards);

                // Switched off, every circle goes.
                CartConfig.SketchOutlines.Value = false;
                GameHost.Tick();
                Assert.Empty(Object.FindObjectsOfType<SketchOutline>());
                Assert.All(lines, l => Assert.True(l == null));
            }
            finally
            {
                CartConfig.OutlineWobble.Value = wobble;
                CartConfig.SketchOutlines.Value = true;
                CleanUp(robot, cart);
            }
        }

        [Fact]
        public void CirclesSkipTwoHandedAndFarItemsAndComeBackWhenSwitchedOnAgain()
        {
            Game.Start();
            float max = CartConfig.OutlineMaxDistance.Value;
            // The big crate is two-handed and gets no outline. The robot is placed 3 units ahead,
            // close enough to show its circles.
            GrabbableObject crate = Spawn<GrabbableObject>(Named("Big crate")), robot = Spawn<GrabbableObject>(Named("Toy robot"), 3f);
            try
            {
                LookAt(robot.transform.position);
                Assert.Null(crate.GetComponent<SketchOutline>());
                Assert.Equal(2, robot.GetComponent<SketchOutline>().VisibleCards);
                // The player walks away beyond the distance.
                CartConfig.OutlineMaxDistance.Value = 5f;
                // The player stands 6 units left and 1 unit back of the robot, about √37 ≈ 6.08
                // away, past the 5-unit limit.
                P.TeleportPlayer(robot.transform.position + new Vector3(-6f, 0f, -1f));
                GameHost.Tick();
                Assert.Equal(0, robot.GetComponent<SketchOutline>().VisibleCards);
                CartConfig.OutlineMaxDistance.Value = max;

                CartConfig.SketchOutlines.Value = false;
                GameHost.Tick();
                Assert.Null(robot.GetComponent<SketchOutline>());
                CartConfig.SketchOutlines.Value = true;
                // Two frames are allowed for the outlines to be added again after the setting is
                // switched back on.
                GameHost.Tick(2);
                Assert.Equal(2, robot.GetComponent<SketchOutline>().VisibleCards);
            }
            finally
            {
                CartConfig.OutlineMaxDistance.Value = max;
                CartConfig.SketchOutlines.Value = true;
                CleanUp(crate, robot);
            }
        }

        // ------------------------------------------------------------------ grab repair

        [Fact]
        public void RefusedHornThatNobodyHoldsIsLoggedAndRebuiltWithItsValue()
        {
            Game.Start();
            BrassItem horn = Spawn<BrassItem>(Named("Small fanfare horn")), fresh = null;
            try
            {
                // Value 77 is set first, so the rebuilt horn can be checked to carry the same
                // value.
                RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { horn.NetworkObject }, new[] { 77 });
                // The host still believes someone holds it, though nobody does.
                horn.heldByPlayerOnServer = true;
                ulong id = horn.NetworkObjectId;
                Vector3 at = horn.transform.position;
                string name = horn.name;
                // The refused grab leaves the hands empty and logs why, naming the holder as
                // nobody.
                GrabWithE(horn);
                Assert.Null(P.currentlyHeldObjectServer);
                Assert.Contains($"[GRAB] host will refuse {P.playerUsername}'s grab of object {id}: {name} is marked as already held (isHeld False, by enemy False, holder nobody)", Log);
                // Within 0.4 s the horn is replaced by a new network object at the same spot, with
                // its value, model and scan text.
                GameHost.Run(0.4f);
                Assert.True(horn == null);
                Assert.Contains($"[GRAB] replaced {name} ($77), which the host would not let anyone pick up.", Log);
                // 1e-4 in squared distance means the new horn lies within 1 cm of the old one.
                fresh = Object.FindObjectsOfType<BrassItem>().Single(b => (b.transform.position - at).sqrMagnitude < 1e-4f);
                Assert.True(fresh.NetworkObject.IsSpawned && fresh.NetworkObjectId != id);
                Assert.Equal((77, "brass_small", "Value: $77"), (fresh.scrapValue, fresh.ModelName, fresh.GetComponentInChildren<ScanNodeProperties>().subText));

                GrabWithE(fresh);
                Assert.Same(fresh, P.currentlyHeldObjectServer);
            }
            finally { CleanUp(horn, fresh); }
        }

        [Fact]
        public void OnlyRefusedHornsThatNobodyHoldsAreRebuiltAndReportsComeOnceIn30Seconds()
        {
            Game.Start();
            BrassItem horn = Spawn<BrassItem>(Named("Curled fanfare horn"));
            GrabbableObject robot = Spawn<GrabbableObject>(Named("Toy robot"), 2.5f), gone = Spawn<GrabbableObject>(Named("Metal sheet"), 3.5f);
            try
            {
                // Another grab of the horn this player holds: reported, but the horn stays.
                GrabWithE(horn);
                // The player already holds this horn, so a second grab request is reported but
                // does not rebuild it.
                P.GrabObjectServerRpc(horn.NetworkObject);
                GameHost.Run(0.7f);
                Assert.Contains($"grab of object {horn.NetworkObjectId}: {horn.name} is marked as already held (isHeld True, by enemy False, holder {P.playerUsername})", Log);
                Assert.True(horn != null && horn.NetworkObject.IsSpawned && P.currentlyHeldObjectServer == horn);
                P.DropAllHeldItems();

                // Other items are only reported, once in 30 seconds.
                robot.heldByPlayerOnServer = true;
                // The second grab comes well within 30 s, so only one report line for the robot
                // may appear. The robot, not being a horn, is never rebuilt.
                GrabWithE(robot);
                GrabWithE(robot);
                GameHost.Run(0.7f);
                Assert.Single(Log.Split('\n'), l => l.Contains($"grab of object {robot.NetworkObjectId}: "));
                Assert.True(robot != null && robot.NetworkObject.IsSpawned);

                // An object gone from the spawn table.
                NetworkObjectReference reference = gone.NetworkObject;
                gone.NetworkObject.Despawn();
                GameHost.Tick();
                P.GrabObjectServerRpc(reference);
                Assert.Contains($"grab of object {reference.NetworkObjectId}: lookup failed; no item here has that id", Log);
            }
            finally { CleanUp(horn, robot, gone); }
        }
    }
}
