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
        private static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        private static Item Named(string name) => StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == name);
        private static string Log => File.ReadAllText(Game.File("BepInEx", "LogOutput.log"));

        // Spawns the item's prefab in the ship, in front of the player at the spawn point; it falls to the floor.
        private static T Spawn<T>(Item item, float ahead = 1.3f) where T : GrabbableObject
        {
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            var go = Object.Instantiate(item.spawnPrefab, P.transform.position + new Vector3(0f, 0.6f, ahead), Quaternion.identity,
                StartOfRound.Instance.elevatorTransform);
            T g = go.GetComponent<T>();
            g.fallTime = 0f;
            go.GetComponent<NetworkObject>().Spawn();
            GameHost.Run(0.7f);
            return g;
        }

        private static void Key(Key key)
        {
            Keyboard.current.Press(key);
            GameHost.Tick();
            Keyboard.current.Release(key);
            GameHost.Tick();
        }

        private static void Click()
        {
            Mouse.current.Press(0);
            GameHost.Tick();
            Mouse.current.Release(0);
            GameHost.Tick();
        }

        // The player turns to look at the point.
        private static void LookAt(Vector3 point)
        {
            Vector3 d = point - P.gameplayCamera.transform.position;
            P.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            P.cameraUp = -(float)Math.Asin(d.normalized.y) * Mathf.Rad2Deg;
            GameHost.Tick();
        }

        // The player looks at the item and presses E.
        private static void GrabWithE(GrabbableObject g)
        {
            LookAt(g.transform.position);
            Key(UnityEngine.InputSystem.Key.E);
            GameHost.Run(0.3f);
        }

        // Leaves the player in the ship with empty hands and despawns what was spawned.
        private static void CleanUp(params GrabbableObject[] spawned)
        {
            P.DropAllHeldItems();
            foreach (GrabbableObject g in spawned)
                if (g != null && g.NetworkObject.IsSpawned) g.NetworkObject.Despawn();
            P.cameraUp = 0f;
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            GameHost.Tick();
        }

        private static (Vector3 position, float range, float loudness, int id) LastNoise
        {
            get => ((Vector3, float, float, int))typeof(RoundManager).GetField("LastNoise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(RoundManager.Instance);
            set => typeof(RoundManager).GetField("LastNoise", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(RoundManager.Instance, value);
        }

        private static double Now => NetworkManager.Singleton.ServerTime.Time;

        // ------------------------------------------------------------------ old radio

        [Fact]
        public void OldRadioIsScrapThatPlaysChangesTracksInStepAndMakesNoise()
        {
            Game.Start();
            Item item = RadioPrefab.RadioItem;
            Assert.Same(item, Named("Old radio"));
            Assert.Equal(2, RadioNetwork.Tracks.Count);
            foreach (SelectableLevel level in StartOfRound.Instance.levels.Where(l => l.spawnEnemiesAndScrap))
                Assert.Equal(CartConfig.RadioRarity.Value, level.spawnableScrap.Single(e => e.spawnableItem == item).rarity);

            RabbidRadio radio = Spawn<RabbidRadio>(item);
            AudioSource speaker = radio.GetComponent<AudioSource>();
            try
            {
                GrabWithE(radio);
                Assert.Same(radio, P.currentlyHeldObjectServer);
                Assert.True(P.equippedUsableItemQE);

                Click();
                Assert.True(radio.playing && speaker.isPlaying);
                Assert.Equal("Quiet_tone_A", speaker.clip.name);
                var noise = LastNoise;
                Assert.Equal(radio.transform.position, noise.position);
                Assert.Equal((12f, 0.6f, 5), (noise.range, noise.loudness, noise.id));

                Key(UnityEngine.InputSystem.Key.E);
                Assert.Equal((1, "Quiet_tone_B"), (radio.track, speaker.clip.name));
                Key(UnityEngine.InputSystem.Key.Q);
                Assert.Equal((0, "Quiet_tone_A"), (radio.track, speaker.clip.name));
                Key(UnityEngine.InputSystem.Key.RightBracket);
                Assert.Equal(1, radio.track);
                Key(UnityEngine.InputSystem.Key.LeftBracket);
                Assert.Equal(0, radio.track);

                // When the track ends the host moves on; the speaker plays where the shared clock says.
                GameHost.Run(3.05f);
                Assert.Equal((1, "Quiet_tone_B"), (radio.track, speaker.clip.name));
                GameHost.Run(1f);
                Assert.Equal(Now - radio.startTime, speaker.time, 2);

                Key(UnityEngine.InputSystem.Key.Backslash);
                Assert.False(radio.playing || speaker.isPlaying);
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
                var go = Object.Instantiate(RadioPrefab.RadioItem.spawnPrefab, StartOfRound.Instance.elevatorTransform);
                radio = go.GetComponent<RabbidRadio>();
                go.GetComponent<NetworkObject>().Spawn();
                // What the host knows: track 2 has been playing since the radio appeared.
                radio.playing = true; radio.track = 1; radio.startTime = Now;
                AudioSource speaker = go.GetComponent<AudioSource>();
                GameHost.Run(1.9f);
                Assert.False(speaker.isPlaying);
                GameHost.Run(0.2f);
                Assert.True(speaker.isPlaying);
                Assert.Equal("Quiet_tone_B", speaker.clip.name);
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
                P.inTerminalMenu = true;
                Key(UnityEngine.InputSystem.Key.Backslash);
                Key(UnityEngine.InputSystem.Key.RightBracket);
                P.inTerminalMenu = false;
                Assert.False(radio.playing);
                Assert.Equal(0, radio.track);

                // A state naming a track that is not in the list is dropped.
                using (var w = new FastBufferWriter(64, Unity.Collections.Allocator.Temp))
                {
                    w.WriteValueSafe(radio.NetworkObjectId); w.WriteValueSafe(true); w.WriteValueSafe(2); w.WriteValueSafe(Now);
                    NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage("LGH_Radio_State_v1", NetworkManager.ServerClientId, w);
                }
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
            string dir = Plugin.PluginDir, temp = Path.Combine(Path.GetTempPath(), "lgh-radio-" + Guid.NewGuid().ToString("N"));
            Item radioWas = RadioPrefab.RadioItem;
            try
            {
                Directory.CreateDirectory(Path.Combine(temp, "GameAssets", "Radio"));
                foreach (string n in new[] { "a", "b", "c", "d", "e" })
                    File.Copy(Path.Combine(dir, "GameAssets", "Radio", "Quiet_tone_A.ogg"), Path.Combine(temp, "GameAssets", "Radio", n + ".ogg"));
                File.WriteAllText(Path.Combine(temp, "GameAssets", "Radio", "tracks.tsv"),
                    "a\t2.5\nb\t0\nc\tlong\nd\ngone\t3\ne\t1e1\n");
                Plugin.PluginDir = temp;
                RadioNetwork.LoadTracks();
                Assert.Equal(new[] { ("a.ogg", 2.5), ("e.ogg", 10.0) },
                    RadioNetwork.Tracks.Select(t => (Path.GetFileName(t.path), t.duration)));

                File.WriteAllText(Path.Combine(temp, "GameAssets", "Radio", "tracks.tsv"), "gone\t3\n");
                RadioPrefab.Create();
                Assert.Empty(RadioNetwork.Tracks);
                Assert.Same(radioWas, RadioPrefab.RadioItem);
                Assert.Contains("No radio tracks found; radio registration skipped.", Log);
            }
            finally
            {
                Plugin.PluginDir = dir;
                RadioNetwork.LoadTracks();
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
                    Assert.Equal((id, true, 45, 115), (item.itemId, item.isScrap, item.minValue, item.maxValue));
                    int rarity = model == "juice_pouch" ? CartConfig.JuicePouchRarity.Value : CartConfig.BrassRarity.Value;
                    foreach (SelectableLevel level in StartOfRound.Instance.levels.Where(l => l.spawnEnemiesAndScrap))
                        Assert.Equal(rarity, level.spawnableScrap.Single(e => e.spawnableItem == item).rarity);

                    // Spawned as the level spawns scrap: a network object, then its value for everyone.
                    var go = Object.Instantiate(item.spawnPrefab, new Vector3(3f, 1f, -2f), Quaternion.identity, StartOfRound.Instance.elevatorTransform);
                    var brass = go.GetComponent<BrassItem>();
                    spawned.Add(brass);
                    go.GetComponent<NetworkObject>().Spawn();
                    RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { go.GetComponent<NetworkObject>() }, new[] { 80 });
                    GameHost.Tick();
                    Assert.Equal(model, brass.ModelName);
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
            BrassPrefab.Create("brass_missing", "Missing horn", 47190);
            Assert.Equal(items, StartOfRound.Instance.allItemsList.itemsList.Count);
            Assert.Equal(prefabs, NetworkManager.Singleton.NetworkConfig.Prefabs.Count);
            Assert.Contains("Brass assets not found; skipping scrap registration.", Log);
        }

        // ------------------------------------------------------------------ enemy drops

        private static void Land()
        {
            StartOfRound.Instance.StartGame();
            GameHost.Run(2.2f);
            Assert.True(StartOfRound.Instance.shipHasLanded);
        }

        private static void Leave()
        {
            StartOfRound round = StartOfRound.Instance;
            round.EndGameServerRpc(0);
            for (int i = 0; i < 2000 && !round.inShipPhase; i++) GameHost.Tick();
        }

        private static EnemyAI SpawnEnemy(string name, Vector3 at)
        {
            SelectableLevel level = StartOfRound.Instance.levels[1];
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
                Assert.Equal(crawler.transform.position + Vector3.up * 0.8f, drop.transform.position);

                crawler.KillEnemy();
                Assert.Equal(drops + 1, EnemyDrops.Drops);
            }
            finally
            {
                CartConfig.EnemyDropChance.Value = chance;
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
                LightbulbPrefab.BulbItem = null;
                Kill(SpawnEnemy("Crawler", new Vector3(-30f, 0f, 10f)));
                Assert.Equal(drops + 1, EnemyDrops.Drops);
                Assert.Same(GasTankPrefab.GasItem, EnemyDrops.LastDrop.itemProperties);
            }
            finally
            {
                LightbulbPrefab.BulbItem = bulbs;
                CartConfig.EnemyDropChance.Value = chance;
                if (reactor != null && reactor.NetworkObject.IsSpawned) reactor.NetworkObject.Despawn();
                Leave();
            }
        }
    }
}
