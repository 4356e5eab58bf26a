/*
 * Tests the lightbulb scrap, the bulb health upgrade, its HUD, the bulb failure sequence and what
 * survives a restart, driving the game through simulated input and ticks. The constructor
 * snapshots the save keys and credits, and Dispose writes them back and resets the player, so
 * tests leave no progression behind. Progress writes a full progression to the save and
 * re-registers BulbHealth so it is read back like a round start. Spawn, Grab, LookAt, Press and
 * Use act as a player would, each followed by ticks so the game sees the input. The theories at
 * the end call BulbRules directly, with no game state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using LethalGoHome;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>
    /// Lightbulbs, bulb health and the bulb failure. Each test starts from the progression it needs
    /// (written to the save and read back as the round's start does) and puts back the save's keys,
    /// the credits and the player as they were.
    /// </summary>
    public class BulbHealthTests : IDisposable
    {
        /// <summary>
        /// Keys shared by the whole save; Keys adds the two per-player keys, suffixed with Id.
        /// </summary>
        private static readonly string[] SharedKeys = { "LGH_BulbFound", "LGH_BulbDays" };
        /// <summary>
        /// Each key paired with its JSON text before the test, or null when the save lacked it, so
        /// Dispose can tell "delete" from "restore".
        /// </summary>
        private readonly (string key, string json)[] keysWere;
        private readonly int creditsWere;

        /// <summary>
        /// xUnit builds a new instance for every test, so each test runs between this constructor
        /// and Dispose.
        /// </summary>
        public BulbHealthTests()
        {
            Game.Start();
            // Keys depends on Id, so the snapshot covers the per-player keys of the local player
            // at this moment.
            keysWere = Keys.Select(k => (k, ES3.KeyExists(k, Save) ? ES3.Load<System.Text.Json.Nodes.JsonNode>(k, Save, null)?.ToJsonString() : null)).ToArray();
            creditsWere = Terminal.groupCredits;
            Home();
        }

        /// <summary>
        /// Restores the save first, then re-registers so the restored progression is read back
        /// before the player is revived and reset.
        /// </summary>
        public void Dispose()
        {
            foreach (var (key, json) in keysWere)
            {
                // Null means the key did not exist before the test, so it is removed rather than
                // saved as null.
                if (json == null) ES3.DeleteKey(key, Save);
                else ES3.Save(key, System.Text.Json.Nodes.JsonNode.Parse(json), Save);
            }
            BulbHealth.Register();
            // Passes the dropship count through unchanged so only the credits return to their old
            // value.
            Terminal.SyncGroupCreditsClientRpc(creditsWere, Terminal.numberOfItemsInDropship);
            // Releases every button and key the helpers press, in case a failed assertion
            // interrupted Press or Use between press and release.
            Mouse.current.Release(0);
            foreach (Key k in new[] { Key.E, Key.G, Key.Digit1, Key.Digit2, Key.Digit3 }) Keyboard.current.Release(k);
            if (P.isPlayerDead) StartOfRound.Instance.ReviveDeadPlayers();
            // ToArray takes a copy, because despawning empties the slot being enumerated; each
            // item is selected before it can be despawned as the held object.
            foreach (GrabbableObject g in P.ItemSlots.Where(g => g != null).ToArray()) { P.SwitchToItemSlot(Array.IndexOf(P.ItemSlots, g)); P.DespawnHeldObject(); }
            Home();
            GameHost.Tick(3);
        }

        private static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        private static Terminal Terminal => Object.FindObjectOfType<Terminal>();
        private static string Save => GameNetworkManager.Instance.currentSaveFileName;
        /// <summary>
        /// A player with steam id 0 and username "Player" gets "name_Player", so per-player keys
        /// still differ between players without ids.
        /// </summary>
        private static string Id => P.playerSteamId != 0 ? P.playerSteamId.ToString() : "name_" + P.playerUsername;
        /// <summary>
        /// Always four keys: the two shared ones and the two for this player.
        /// </summary>
        private static string[] Keys => SharedKeys.Concat(new[] { "LGH_BulbInstalled_" + Id, "LGH_BulbExtra_" + Id }).ToArray();
        /// <summary>
        /// Null when the HUD object or its text component is missing, so a test sees null rather
        /// than an exception.
        /// </summary>
        private static string HudText => GameObject.Find("BulbHealthHud")?.GetComponentInChildren<TextMeshProUGUI>()?.text;

        /// <summary>The local player at the first spawn point in the ship, facing +z, looking ahead.</summary>
        private static void Home()
        {
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            // Zero pitch looks level, which Grab and LookAt expect as their starting view.
            P.cameraUp = 0f;
            P.health = 100;
        }

        /// <summary>The save holds this progression, read back as the round's start does.</summary>
        private static void Progress(bool found, int days, bool installed = false, int extra = 0)
        {
            ES3.Save("LGH_BulbFound", found, Save);
            ES3.Save("LGH_BulbDays", days, Save);
            ES3.Save("LGH_BulbInstalled_" + Id, installed, Save);
            ES3.Save("LGH_BulbExtra_" + Id, extra, Save);
            // Reads the save back as the round's start does; the three ticks let the HUD and state
            // catch up before the test checks them.
            BulbHealth.Register();
            GameHost.Tick(3);
        }

        private static T Spawn<T>(string itemName) where T : GrabbableObject
        {
            // First throws when no item has that name, failing the test at once.
            Item item = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == itemName);
            // 1.5 units ahead of the player and one unit up, so the item drops in front of them.
            Vector3 at = P.transform.position + P.transform.forward * 1.5f + Vector3.up;
            // Parented to the ship so it counts as inside it; the 40 ticks after spawning give it
            // time to come to rest before it is used.
            GameObject go = Object.Instantiate(item.spawnPrefab, at, Quaternion.identity, StartOfRound.Instance.elevatorTransform);
            go.GetComponent<NetworkObject>().Spawn();
            GameHost.Tick(40);
            return go.GetComponent<T>();
        }

        /// <summary>Spawns the item on the floor in front of the player, who looks down at it and presses E.</summary>
        private static T Grab<T>(string itemName) where T : GrabbableObject
        {
            T item = Spawn<T>(itemName);
            LookAt(item.transform.position);
            Press(Key.E);
            // Grab fails here instead of letting later steps act on an item that is not in hand.
            Assert.True(item.isHeld, itemName + " is held");
            P.cameraUp = 0f;
            return item;
        }

        /// <summary>The player looks up or down at a point straight ahead.</summary>
        private static void LookAt(Vector3 point)
        {
            Vector3 to = point - P.gameplayCamera.transform.position;
            // Pitch is positive when looking down: a point one unit below the camera and one unit
            // ahead gives atan2(1, 1), 45 degrees.
            P.cameraUp = Mathf.Atan2(-to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            GameHost.Tick(1);
        }

        private static void Press(Key key)
        {
            // Two ticks held and two released, so the press and the release land in separate
            // frames.
            Keyboard.current.Press(key); GameHost.Tick(2);
            Keyboard.current.Release(key); GameHost.Tick(2);
        }

        private static void Use()
        {
            // Same pattern as Press, for mouse button 0, which uses the held item.
            Mouse.current.Press(0); GameHost.Tick(2);
            Mouse.current.Release(0); GameHost.Tick(2);
        }

        [Fact]
        public void LightbulbScrapSpawnsWithItsModelAndALightShownOnlyWhenNotPocketed()
        {
            Item bulb = LightbulbPrefab.BulbItem;
            // Skip(1) leaves the first level out; every other level must list the bulb at the
            // configured rarity.
            Assert.All(StartOfRound.Instance.levels.Skip(1), l => Assert.Contains(l.spawnableScrap,
                e => e.spawnableItem == bulb && e.rarity == CartConfig.LightbulbRarity.Value));
            LightbulbItem item = Grab<LightbulbItem>("Lightbulb");
            Assert.Equal("OriginalLightbulb", item.mainObjectRenderer.name);
            Assert.NotEmpty(item.mainObjectRenderer.GetComponent<MeshFilter>().sharedMesh.vertices);
            Light light = item.GetComponent<BulbGlow>().Light;
            GameHost.Tick(2);
            Assert.True(light.enabled);
            Grab<GrabbableObject>("Toy robot");   // the bulb goes into the pocket
            Assert.True(item.isPocketed);
            Assert.False(light.enabled);
            // Digit1 plus the slot index selects that slot: slot 0 is key 1, slot 2 is key 3.
            Press(Key.Digit1 + System.Array.IndexOf(P.ItemSlots, item));
            Assert.True(light.enabled);
        }

        /// <summary>
        /// The extra 0.1 seconds makes waiting Grace carry the game past the hit grace window.
        /// </summary>
        private static float Grace => CartConfig.BulbHitGrace.Value + 0.1f;
        /// <summary>
        /// A fall uses the gravity cause and the fall flag, which the no-fall-damage setting looks
        /// at.
        /// </summary>
        private static void Hit(int damage, bool fall = false) =>
            P.DamagePlayer(damage, true, true, fall ? CauseOfDeath.Gravity : CauseOfDeath.Bludgeoning, 0, fall);

        private static void Land()
        {
            StartOfRound.Instance.StartGame();
            // 2.5 seconds of game time are expected to be enough for the landing.
            GameHost.Run(2.5f);
            Assert.True(StartOfRound.Instance.shipHasLanded);
        }

        /// <summary>Back to orbit; the leaving's day and revives are taken off the stats again.</summary>
        private static void Leave(int daysWere, int deathsWere)
        {
            StartOfRound.Instance.EndGameServerRpc(0);
            // At most 600 ticks, so a leaving that never ends cannot hang the test.
            for (int i = 0; i < 600 && !StartOfRound.Instance.inShipPhase; i++) GameHost.Tick();
            StartOfRound.Instance.gameStats.daysSpent = daysWere;
            StartOfRound.Instance.gameStats.deaths = deathsWere;
        }

        [Fact]
        public void PickingUpABulbStartsFiveDaysAfterWhichTheUpgradeIsNoLongerKeptOutOfTheScrap()
        {
            Progress(false, 0);
            var stats = StartOfRound.Instance.gameStats;
            int daysWere = stats.daysSpent, deathsWere = stats.deaths;
            SelectableLevel level = StartOfRound.Instance.currentLevel;
            var scrap = level.spawnableScrap;
            SpawnableItemWithRarity upgrade = scrap.Single(e => e.spawnableItem == HealthUpgradePrefab.UpgradeItem);
            int rarityWas = upgrade.rarity;
            // With this weight nearly every scrap roll would pick the upgrade, so its absence
            // after landing shows it is held back, not unlucky.
            upgrade.rarity = 100000;   // nearly every scrap item would be the upgrade
            try
            {
                Land();
                Assert.Empty(Object.FindObjectsOfType<HealthUpgradeItem>());
                // The same list, still containing the upgrade, shows it is kept out of the scrap
                // without being removed from the level.
                Assert.Same(scrap, level.spawnableScrap);
                Assert.Contains(upgrade, scrap);
                Grab<LightbulbItem>("Lightbulb");
                // Locked on each of days 0 to 4 after the find; only the fifth day unlocks it.
                for (int day = 0; day < 5; day++)
                {
                    Assert.False(BulbHealth.IsAvailable, day + " days");
                    StartOfRound.Instance.PassTimeToNextDay();
                    GameHost.Tick(2);
                }
                Assert.True(BulbHealth.IsAvailable);
                Assert.Contains("LIGHTBULB HEALTH  //  Price: $" + CartConfig.LightbulbUpgradePrice.Value, GameHost.Type("store"));
                RoundManager.Instance.SpawnScrapInLevel();
                Assert.NotEmpty(Object.FindObjectsOfType<HealthUpgradeItem>());
            }
            finally
            {
                // The rarity is a shared level asset, so it is put back even when an assertion
                // fails.
                upgrade.rarity = rarityWas;
                Leave(daysWere, deathsWere);
            }
        }

        [Fact]
        public void TheWaitCountsOnlyDaysAfterTheFirstFind()
        {
            int daysWere = StartOfRound.Instance.gameStats.daysSpent;
            try
            {
                Progress(false, 0);
                for (int day = 0; day < 5; day++) StartOfRound.Instance.PassTimeToNextDay();
                // Days passed before any bulb was found leave the count at 0.
                Assert.Equal(0, ES3.Load("LGH_BulbDays", Save, 0));
                // Three days already counted, so two more reach five.
                Progress(true, 3);
                Grab<LightbulbItem>("Lightbulb");   // a later find does not start the wait again
                StartOfRound.Instance.PassTimeToNextDay();
                StartOfRound.Instance.PassTimeToNextDay();
                GameHost.Tick(2);
                Assert.True(BulbHealth.IsAvailable);
            }
            finally { StartOfRound.Instance.gameStats.daysSpent = daysWere; }
        }

        [Fact]
        public void TerminalSellsTheUpgradeOnlyOnceUnlockedAndAffordable()
        {
            int price = CartConfig.LightbulbUpgradePrice.Value;
            Progress(true, 4);
            Terminal.groupCredits = price;
            // At four days the upgrade cannot be bought and the credits stay untouched.
            Assert.DoesNotContain("LIGHTBULB HEALTH", GameHost.Type("buy bulb upgrade"));
            Assert.Equal(price, Terminal.groupCredits);
            Progress(true, 5);
            Assert.Contains("Install for one player: $" + price, GameHost.Type("bulb upgrade"));
            Terminal.groupCredits = price - 1;
            // One credit short: the terminal still answers with its purchase message, but the tip
            // panel refuses and nothing is charged.
            Assert.Contains("Purchase requested", GameHost.Type("buy bulb upgrade"));
            Assert.False(BulbHealth.IsInstalled);
            Assert.Equal(price - 1, Terminal.groupCredits);
            Assert.Equal("The crew does not have enough credits.", HUDManager.Instance.tipsPanelBody.text);
            Terminal.groupCredits = price;
            GameHost.Type("buy bulb upgrade");
            Assert.True(BulbHealth.IsInstalled);
            // With exactly the price the purchase empties the credits to 0.
            Assert.Equal(0, Terminal.groupCredits);
            Assert.True(ES3.Load("LGH_BulbInstalled_" + Id, Save, false));
            Terminal.groupCredits = price;
            Assert.Contains("already have this upgrade", GameHost.Type("buy bulb upgrade"));
            // A second purchase is refused and charges nothing.
            Assert.Equal(price, Terminal.groupCredits);
        }

        [Fact]
        public void UsingTheUpgradeItemInstallsItForItsHolder()
        {
            Progress(true, 5);
            HealthUpgradeItem item = Grab<HealthUpgradeItem>("Lightbulb health upgrade");
            Use();
            Assert.True(BulbHealth.IsInstalled);
            Assert.True(item.healthUsed);
            Assert.True(ES3.Load("LGH_BulbInstalled_" + Id, Save, false));
            // Full health counts three bulbs and there are no spares.
            Assert.Equal("BULBS  3 / 3", HudText);
        }

        [Fact]
        public void TheUpgradeItemIsRefusedWhileLockedOnceInstalledAndWhenUsed()
        {
            Progress(true, 4);
            HealthUpgradeItem item = Grab<HealthUpgradeItem>("Lightbulb health upgrade");
            Use();
            Assert.Equal("The upgrade is not available yet.", HUDManager.Instance.tipsPanelBody.text);
            Progress(true, 5, installed: true);
            Use();
            Assert.Equal("You already have this upgrade.", HUDManager.Instance.tipsPanelBody.text);
            Assert.False(item.healthUsed);
            Progress(true, 5);
            // Save data 1 marks the item as used, as a loaded save would.
            item.LoadItemSaveData(1);   // used before, as read from the save
            Use();
            Assert.StartsWith("Could not install", HUDManager.Instance.tipsPanelBody.text);
            Assert.False(BulbHealth.IsInstalled);
        }

        [Fact]
        public void ALightbulbAddsABulbUpToSixAndStaysUsedThroughSaveAndLoad()
        {
            Progress(true, 5, installed: true, extra: 4);
            // Three bulbs for health plus four extra.
            Assert.Equal("BULBS  7 / 7", HudText);
            LightbulbItem first = Grab<LightbulbItem>("Lightbulb");
            Use();
            Assert.True(first.healthUsed);
            Assert.Equal("BULBS  8 / 8", HudText);
            // Five extra bulbs after this one, 34 reserve points each: 170.
            Assert.Equal(5 * 34, BulbHealth.Reserve);
            Use();   // a used bulb adds nothing
            // The extra count in the save stays at five, so a used bulb is not counted twice.
            Assert.Equal(5, ES3.Load("LGH_BulbExtra_" + Id, Save, 0));
            Grab<LightbulbItem>("Lightbulb");
            Use();
            Assert.Equal("BULBS  9 / 9", HudText);
            LightbulbItem third = Grab<LightbulbItem>("Lightbulb");
            // Extra is already at six, so this bulb is refused and stays unused.
            Use();   // six is the limit
            Assert.False(third.healthUsed);
            Assert.Equal(6, ES3.Load("LGH_BulbExtra_" + Id, Save, 0));

            // Save and load: the item keeps its saved data, the player the capacity.
            int data = first.GetItemDataToSave();
            // A fresh bulb given the first one's save data stands in for the same bulb after a
            // load.
            LightbulbItem loaded = Spawn<LightbulbItem>("Lightbulb");
            loaded.LoadItemSaveData(data);
            Assert.True(loaded.healthUsed);
            loaded.NetworkObject.Despawn();
            // Reading the save again keeps nine bulbs, so capacity comes from the save, not from
            // the items present.
            BulbHealth.Register();
            GameHost.Tick(3);
            Assert.Equal("BULBS  9 / 9", HudText);
        }

        [Fact]
        public void WithTheUpgradeFallsAreIgnoredAndEveryHitCostsOneBulb()
        {
            // One extra bulb gives a reserve of 34.
            Progress(true, 5, installed: true, extra: 1);
            GameHost.Run(Grace);
            int falls = BulbHealth.FallsIgnored;
            // A 25 unit drop; with the upgrade the landing is counted as ignored and costs
            // nothing.
            P.TeleportPlayer(P.transform.position + Vector3.up * 25f);
            GameHost.Run(3f);
            Assert.Equal(falls + 1, BulbHealth.FallsIgnored);
            Assert.Equal((100, 34), (P.health, BulbHealth.Reserve));
            Hit(80);   // the spare bulb takes the whole hit
            Assert.Equal((100, 0), (P.health, BulbHealth.Reserve));
            Hit(80);   // within the grace time
            Assert.Equal(100, P.health);
            GameHost.Run(Grace);
            Hit(5);
            // With no spare left, a 5 point hit still costs a third of health: 100 to 66.
            Assert.Equal(66, P.health);
            GameHost.Run(Grace);
            Hit(90);
            // A 90 point hit also costs only one third: 66 to 33.
            Assert.Equal(33, P.health);
            StartOfRound.Instance.ReviveDeadPlayers();
            // Reviving refills health and the spare reserve.
            Assert.Equal((100, 34), (P.health, BulbHealth.Reserve));
        }

        [Fact]
        public void WithoutTheUpgradeDamageIsTheGamesAndAFallCountsWhenNotIgnored()
        {
            Progress(true, 5);
            Hit(40);
            // Without the upgrade the game's own damage applies: 100 minus 40.
            Assert.Equal(60, P.health);
            Hit(60);
            Assert.True(P.isPlayerDead);
            // An ordinary death shows no bulb failure screen.
            Assert.Null(BulbDeathScreen.Current);
            StartOfRound.Instance.ReviveDeadPlayers();
            // Takes the revive's death off the stats so later tests see the same count.
            StartOfRound.Instance.gameStats.deaths--;

            Progress(true, 5, installed: true, extra: 1);
            GameHost.Run(Grace);
            // With falls no longer ignored, a fall is a hit like any other and uses up the spare
            // bulb.
            CartConfig.BulbNoFallDamage.Value = false;
            try { Hit(40, fall: true); }
            finally { CartConfig.BulbNoFallDamage.Value = true; }
            Assert.Equal((100, 0), (P.health, BulbHealth.Reserve));
        }

        [Fact]
        public void HudShowsTheLitBulbsInTheLeastClutteredSlotWithASoundOnChange()
        {
            // Three health bulbs plus two extra gives five icons.
            Progress(true, 5, installed: true, extra: 2);
            GameHost.Run(Grace);
            RectTransform hud = BulbHealth.HudRect;
            Image[] icons = hud.GetComponentsInChildren<Image>().Where(i => i.name.StartsWith("Bulb")).ToArray();
            Assert.Equal("BULBS  5 / 5", HudText);
            Assert.Equal(5, icons.Length);
            AudioSource audio = hud.GetComponent<AudioSource>();
            int shots = audio.OneShots.Count;
            Hit(10);
            GameHost.Tick(2);
            Assert.Equal("BULBS  4 / 5", HudText);
            // Only the last icon dims, to alpha 0.16; lit icons stay fully opaque.
            Assert.Equal(new[] { 1f, 1f, 1f, 1f, 0.16f }, icons.Select(i => i.color.a));
            Assert.Equal(shots + 1, audio.OneShots.Count);
            Assert.Equal("cart_bulb_life_change", audio.LastOneShot.name);

            // The HUD starts in the right half of the screen.
            Assert.True(Corner(hud).x > Screen.width / 2f);
            var clutter = new GameObject("Clutter", typeof(RectTransform));
            try
            {
                clutter.transform.SetParent(HUDManager.Instance.HUDContainer.transform, false);
                var rect = (RectTransform)clutter.transform;
                // A 500 by 200 image anchored to the bottom-right corner, on the HUD container.
                rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(1f, 0f);
                rect.sizeDelta = new Vector2(500f, 200f);
                clutter.AddComponent<Image>();
                // Seven seconds give the HUD time to move to a less cluttered slot, now in the
                // left half.
                GameHost.Run(7f);
                Assert.True(Corner(hud).x < Screen.width / 2f);
            }
            finally { Object.Destroy(clutter); }
        }

        private static Vector3 Corner(RectTransform rect)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            // Index 0 is the bottom-left corner, as GetWorldCorners fills it.
            return corners[0];
        }

        [Fact]
        public void LosingTheLastBulbPlaysTheFailureThenAnAngryMaskedTakesThePlayersPlace()
        {
            Progress(true, 5, installed: true);
            var stats = StartOfRound.Instance.gameStats;
            int daysWere = stats.daysSpent, deathsWere = stats.deaths;
            MaskedPlayerEnemy masked = null;
            Land();
            try
            {
                P.TeleportPlayer(StartOfRound.Instance.outsideShipSpawnPosition.position);
                Vector3 at = P.transform.position;
                // Health 33 with no spare: the next hit takes the last bulb.
                P.health = 33;
                GameHost.Run(Grace);
                Hit(10);
                GameHost.Tick(2);
                // The failure sequence plays first; the player is not dead yet.
                Assert.False(P.isPlayerDead);
                Assert.NotNull(GameObject.Find("OriginalBulbFailure"));
                BulbDeathScreen screen = BulbDeathScreen.Current;
                Assert.True(screen.Cam.isActiveAndEnabled);
                // The death screen's camera renders into the texture its view shows.
                Assert.Same(screen.Cam.targetTexture, screen.View.texture);
                Assert.Contains(Object.FindObjectsOfType<AudioSource>(), s => s.isPlaying && s.clip.name == "cart_gameover");
                // A further hit during the sequence does not cut it short.
                Hit(100);   // nothing ends it early
                GameHost.Run(4.3f);
                Assert.True(P.isPlayerDead);
                Assert.Null(GameObject.Find("OriginalBulbFailure"));
                Assert.Null(BulbDeathScreen.Current);
                GameHost.Tick(3);
                // Single also asserts that exactly one masked enemy carries the angry mimic
                // component.
                masked = Object.FindObjectsOfType<MaskedPlayerEnemy>().Single(m => m.GetComponent<AngryBulbMimic>() != null);
                Assert.Same(P, masked.mimickingPlayer);
                // The mimic appears within one unit of where the player stood.
                Assert.True(Vector3.Distance(at, masked.transform.position) < 1f);
                Assert.Equal(1, masked.currentBehaviourStateIndex);
                Assert.True(masked.isOutside);
            }
            finally
            {
                if (masked != null) masked.NetworkObject.Despawn();
                // Runs a sequence still in progress to its end so the revive below is not undone
                // by it.
                if (!P.isPlayerDead) GameHost.Run(5f);   // a sequence cut short by a failed check ends first
                StartOfRound.Instance.ReviveDeadPlayers();
                Leave(daysWere, deathsWere);
            }
        }

        [Fact]
        public void TheFailureSlumpsTheBodyForwardOverTheSpine()
        {
            Progress(true, 5, installed: true);
            int deathsWere = StartOfRound.Instance.gameStats.deaths;
            Transform spine = P.thisPlayerModel.bones.Single(b => b.name == "spine.001");
            // Angle between the body's up and the spine's up, signed positive when the spine leans
            // forward.
            float Bend() => Vector3.Angle(P.transform.up, spine.up) * Mathf.Sign(Vector3.Dot(spine.up, P.transform.forward));   // forward is positive
            try
            {
                P.health = 33;
                GameHost.Run(Grace);
                Assert.Equal(0f, Bend(), 1);
                Hit(10);
                GameHost.Run(0.6f);
                // 0.6 seconds into the failure the spine is bent 50 degrees forward, within one
                // decimal.
                Assert.Equal(50f, Bend(), 1);
            }
            finally
            {
                if (!P.isPlayerDead) GameHost.Run(5f);
                foreach (var mimic in Object.FindObjectsOfType<AngryBulbMimic>()) mimic.GetComponent<MaskedPlayerEnemy>().NetworkObject.Despawn();
                StartOfRound.Instance.ReviveDeadPlayers();
                StartOfRound.Instance.gameStats.deaths = deathsWere;
            }
        }

        [Fact]
        public void AFittedCartsGasAndAUsedBulbInTheShipAreThereAgainAfterARestart()
        {
            Progress(true, 5, installed: true);
            var stats = StartOfRound.Instance.gameStats;
            int daysWere = stats.daysSpent, deathsWere = stats.deaths;
            // A unique temporary folder, so runs in parallel or left over do not collide.
            string plugins = Path.Combine(Path.GetTempPath(), "lgh-restart-" + Guid.NewGuid().ToString("N"));
            LightbulbItem bulb = Grab<LightbulbItem>("Lightbulb");
            Use();
            Press(Key.G);   // put down in the ship, used
            JetReactorItem reactor = Grab<JetReactorItem>("Jet reactor");
            ShoppingCartItem cart = Spawn<ShoppingCartItem>("Shopping cart");
            // The cart counts as in the ship only with this flag set.
            cart.isInShipRoom = true;   // set by hand, as the terminal's delivery does
            try
            {
                LookAt(cart.transform.position);
                Press(Key.G);   // bolts the reactor on
                GameHost.Run(1.6f);
                Assert.Same(reactor, cart.Reactor);
                reactor.Gas = 2;
                Land();
                // Landing and leaving brings the game back to orbit, where it saves.
                Leave(daysWere, deathsWere);   // back in orbit, the game saves

                // The next start of the game on this game folder: the reactor's saved data is its gas, a bulb's 1 once used.
                Game.CopyPlugins(plugins);
                // Runs a separate start of the game from the copied plugins, with 100 newlines as
                // its input, and reads what it printed.
                string output = Game.RunExample(plugins, Game.Root, new string('\n', 100), 120000, typeof(BulbHealthTests).Assembly.Location).Output;
                // Multiline makes ^ and $ match at each line, picking out the one line that starts
                // with [SEEN].
                string seen = Regex.Match(output, @"^\[SEEN\].*$", RegexOptions.Multiline).Value;
                Assert.Contains("Shopping cart ($", seen);
                // The reactor's saved data is its gas, 2 as set above.
                Assert.Matches(@"Jet reactor \(\$\d+, saves 2\)", seen);
                // A used bulb saves 1.
                Assert.Matches(@"Lightbulb \(\$\d+, saves 1\)", seen);
            }
            finally
            {
                // The items may already be gone after the restart test, hence the null check.
                foreach (GrabbableObject g in new GrabbableObject[] { bulb, reactor, cart }) if (g != null) g.NetworkObject.Despawn();
                if (Directory.Exists(plugins)) Directory.Delete(plugins, true);
            }
        }

        /// <summary>
        /// Each row gives reserve, health and damage, then the damage dealt and the reserve left.
        /// </summary>
        [Theory]
        [InlineData(34, 100, 80, 0, 0)]     // a spare bulb takes the whole hit
        [InlineData(68, 100, 1, 0, 34)]
        [InlineData(0, 100, 5, 34, 0)]      // then health steps down a third
        [InlineData(0, 33, 10, 50, 0)]      // the last bulb is fatal
        [InlineData(0, 80, 0, 0, 0)]
        public void EveryHitCostsOneBulb(int reserve, int hp, int damage, int dealt, int reserveAfter)
        {
            Assert.Equal(dealt, BulbRules.Hit(ref reserve, hp, damage));
            Assert.Equal(reserveAfter, reserve);
        }

        /// <summary>
        /// A partly filled third or spare counts as lit: 1 health gives 1, and 66 health with 35
        /// reserve gives 4.
        /// </summary>
        [Theory]
        [InlineData(100, 0, 3)]
        [InlineData(66, 35, 4)]
        [InlineData(1, 0, 1)]
        [InlineData(0, 34, 1)]
        public void LitBulbsCountThirdsOfHealthAndStartedSpares(int hp, int reserve, int lit) =>
            Assert.Equal(lit, BulbRules.Lit(hp, reserve));

        /// <summary>
        /// The count stays 0 until a bulb is found and stops at 5; the upgrade is unlocked only
        /// when found and at 5.
        /// </summary>
        [Theory]
        [InlineData(false, 0, 0)]
        [InlineData(true, 4, 5)]
        [InlineData(true, 5, 5)]
        public void TheDayCountRunsFromTheFindToFive(bool found, int days, int next)
        {
            Assert.Equal(next, BulbRules.Advance(found, days));
            Assert.Equal(found && next == 5, BulbRules.Unlocked(found, next));
        }
    }
}
