using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>
    /// The debug panel (Debug/MultiplayerDebug, read every frame): switched on in the running game,
    /// opened with F8 and driven with the arrow keys in the ship in orbit.
    /// </summary>
    public class DebugPanelTests : IDisposable
    {
        static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        static Terminal Terminal => Object.FindObjectOfType<Terminal>();
        static readonly FieldInfo Logging = typeof(DebugMode).GetField("logging", BindingFlags.NonPublic | BindingFlags.Static);
        static bool MagnetOwned => (bool)typeof(CartMagnet).GetField("owned", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        readonly bool debugWas;
        readonly int creditsWere;
        readonly NetworkObject[] before;
        readonly bool steeringWas, driftWas, magnetWas;

        public DebugPanelTests()
        {
            Game.Start();
            Home();
            debugWas = CartConfig.MultiplayerDebug.Value;
            creditsWere = Terminal.groupCredits;
            before = Object.FindObjectsOfType<NetworkObject>();
            (steeringWas, driftWas, magnetWas) = (CartUpgrades.Steering.Owned, CartUpgrades.Drift.Owned, MagnetOwned);
            CartConfig.MultiplayerDebug.Value = true;
        }

        public void Dispose()
        {
            foreach (Key k in new[] { Key.F8, Key.UpArrow, Key.DownArrow, Key.RightArrow, Key.E }) Keyboard.current.Release(k);
            P.inTerminalMenu = false;
            P.DropAllHeldItems(false);
            foreach (NetworkObject o in Object.FindObjectsOfType<NetworkObject>().Except(before)) if (o != null && o.IsSpawned) o.Despawn();
            Logging.SetValue(null, false);
            if (CartUpgrades.Steering.Owned != steeringWas) CartUpgrades.DebugToggle(CartUpgrades.Steering);
            if (CartUpgrades.Drift.Owned != driftWas) CartUpgrades.DebugToggle(CartUpgrades.Drift);
            if (MagnetOwned != magnetWas) CartMagnet.DebugToggle();
            P.sprintMeter = 1f;
            P.isExhausted = false;
            CartConfig.MultiplayerDebug.Value = debugWas;   // the next frame closes the panel
            Terminal.SyncGroupCreditsClientRpc(creditsWere, Terminal.numberOfItemsInDropship);
            BulbHealth.Register();   // the unlock lived only on the host, the save still holds the old state
            Home();
            GameHost.Tick(3);
        }

        static void Home()
        {
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position, true, 0f);
            P.cameraUp = 0f;
            P.health = 100;
        }

        static void Tap(Key k) { Keyboard.current.Press(k); GameHost.Tick(1); Keyboard.current.Release(k); GameHost.Tick(1); }

        /// <summary>What the panel shows, or null when nothing drew it since the last look.</summary>
        static string Look()
        {
            GUI.LastLabel = null;
            GameHost.Tick(1);
            return GUI.LastLabel;
        }

        static string Selected() => Regex.Match(Look(), "^> (.*)$", RegexOptions.Multiline).Groups[1].Value;

        /// <summary>Moves down to the entry and runs it with the right arrow; returns the status line the panel shows.</summary>
        static string Choose(string entry)
        {
            for (int i = 0; i < 20 && Selected() != entry; i++) Tap(Key.DownArrow);
            Tap(Key.RightArrow);
            GameHost.Tick(2);
            return Look().Split('\n').Last();
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void F8OpensThePanelWhoseHostAndLocalActionsDoWhatTheySay()
        {
            Tap(Key.F8);
            string panel = Look();
            Assert.StartsWith("LETHAL GO HOME DEBUG", panel);
            Assert.Contains("HOST mod 1.21.43, ping 0 ms", panel);
            Assert.Contains($"{P.playerUsername} (client {P.actualClientId}): mod 1.21.43 [host]", panel);

            // The player turns between spawns, so each lands in its own spot 2 m ahead.
            foreach (var (entry, yaw) in new[] { ("Spawn shopping cart", 0f), ("Spawn jet reactor", 30f), ("Spawn gas tank", 60f),
                         ("Spawn lightbulb", 90f), ("Spawn health upgrade item", -30f), ("Spawn old radio", -60f), ("Spawn scrap (pouch + horns)", -90f) })
            {
                P.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
                Vector3 ahead = P.transform.position + P.thisPlayerBody.forward * 2f + P.thisPlayerBody.right * 0.5f;
                var had = Object.FindObjectsOfType<GrabbableObject>();
                string said = Choose(entry);
                var got = Object.FindObjectsOfType<GrabbableObject>().Except(had).ToList();
                Assert.StartsWith("Spawned ", said);
                Assert.Equal(said.Substring(8).Split(", ").OrderBy(n => n), got.Select(g => g.itemProperties.itemName).OrderBy(n => n));
                Assert.All(got, g => Assert.True(g.isInShipRoom && g.transform.parent == StartOfRound.Instance.elevatorTransform
                    && Vector3.Distance(Flat(g.transform.position), Flat(ahead)) < 0.8f, g.itemProperties.itemName));
                Assert.All(got.Where(g => g.itemProperties.isScrap), g => Assert.InRange(g.scrapValue, 30, 89));
            }

            Assert.Equal("Collector spawned.", Choose("Spawn Collector"));
            CollectorItem collector = Object.FindObjectsOfType<CollectorItem>().Single(c => !before.Contains(c.GetComponent<NetworkObject>()));
            Assert.InRange(Vector3.Distance(collector.transform.position, P.transform.position), 2.3f, 2.7f);

            string spawned = Choose("Spawn test enemy (6 m ahead)");
            EnemyAI enemy = Object.FindObjectsOfType<EnemyAI>().Single(e => !before.Contains(e.GetComponent<NetworkObject>()));
            Assert.Equal("Spawned " + enemy.enemyType.enemyName, spawned);
            Assert.InRange(Vector3.Distance(Flat(enemy.transform.position), Flat(P.transform.position)), 5.5f, 6.5f);
            enemy.GetComponent<NetworkObject>().Despawn();

            int credits = Terminal.groupCredits;
            Assert.Equal("Credits: " + (credits + 1000), Choose("Add 1000 credits"));
            Assert.Equal(credits + 1000, Terminal.groupCredits);

            // Each toggle twice: on then off (or the other way), back where it was.
            foreach (var (entry, name, owned) in new (string, string, Func<bool>)[]
                     {
                         ("Toggle CART STEERING", "CART STEERING", () => CartUpgrades.Steering.Owned),
                         ("Toggle CART DRIFT", "CART DRIFT", () => CartUpgrades.Drift.Owned),
                         ("Toggle cart magnet", "Cart magnet", () => MagnetOwned),
                     })
            {
                bool was = owned();
                Assert.Equal(name + (was ? " off" : " on"), Choose(entry));
                Assert.Equal(!was, owned());
                Tap(Key.RightArrow);
                Assert.Equal(was, owned());
            }

            Assert.Equal("Bulb health upgrade unlocked: buy it at the terminal or use the item.", Choose("Unlock bulb health upgrade"));
            Assert.True(BulbHealth.IsServerAvailable && BulbHealth.IsAvailable);

            // Local actions.
            P.health = 40; P.sprintMeter = 0.1f; P.isExhausted = true;
            Assert.Equal("Health and stamina refilled (health on your screen only).", Choose("Refill my health and stamina"));
            Assert.True(P.health == 100 && P.sprintMeter > 0.99f && !P.isExhausted);

            P.TeleportPlayer(StartOfRound.Instance.outsideShipSpawnPosition.position);
            GameHost.Tick(2);
            Assert.False(P.isInHangarShipRoom);
            Assert.Equal("Teleported to the ship.", Choose("Teleport me to the ship"));
            Assert.True(P.isInHangarShipRoom && Vector3.Distance(P.transform.position, StartOfRound.Instance.playerSpawnPositions[0].position) < 0.3f);

            // The spawned reactor bolted onto the spawned cart, which the player then pushes.
            ShoppingCartItem cart = Object.FindObjectsOfType<ShoppingCartItem>().Single(c => !before.Contains(c.NetworkObject));
            JetReactorItem reactor = Object.FindObjectsOfType<JetReactorItem>().Single(r => !before.Contains(r.NetworkObject));
            Hold(reactor, reactor.transform.position);
            P.DiscardHeldObject(true, cart.NetworkObject, JetReactorItem.MountLocal, false);
            GameHost.Run(1f);
            Assert.Same(reactor, cart.Reactor);
            reactor.Gas = 0;
            Hold(cart, cart.transform.TransformPoint(new Vector3(0f, 0.85f * CartConfig.CartHeight.Value, -0.73f)));
            Assert.Equal("Gas filled.", Choose("Fill my cart's gas"));
            Assert.Equal(3, reactor.Gas);

            Assert.Equal("State logging on", Choose("Toggle state logging (every 2 s)"));
            GameHost.Run(2.1f);
            Tap(Key.RightArrow);
            Assert.Matches(@"\[DEBUG\] HOST mod 1\.21\.43, ping 0 ms, players 1, carts \d+ \| Upgrades: .* \| Pushing: speed",
                File.ReadAllText(Game.File("BepInEx", "LogOutput.log")));
            Assert.Equal("State logging off", Look().Split('\n').Last());
        }

        /// <summary>The player looks at the point and presses E, and then holds the item.</summary>
        static void Hold(GrabbableObject g, Vector3 at)
        {
            Vector3 d = at - P.gameplayCamera.transform.position;
            P.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg, 0f);
            P.cameraUp = -Mathf.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * Mathf.Rad2Deg;
            P.gameplayCamera.transform.localEulerAngles = new Vector3(P.cameraUp, 0f, 0f);
            GameHost.Run(0.6f);
            Tap(Key.E);
            GameHost.Tick(2);
            Assert.Same(g, P.currentlyHeldObjectServer);
        }

        [Fact]
        public void ThePanelIgnoresKeysAtTheTerminalWrapsAroundAndShutsWithTheOption()
        {
            P.inTerminalMenu = true;
            Tap(Key.F8);
            Assert.Null(Look());
            P.inTerminalMenu = false;

            Tap(Key.F8);
            for (int i = 0; i < 20 && !Look().Contains("> Spawn shopping cart"); i++) Tap(Key.DownArrow);
            Tap(Key.UpArrow);
            Assert.EndsWith("> Toggle state logging (every 2 s)", Look());
            // Not pushing a cart with a reactor: the gas is not filled.
            Assert.Equal("Push a cart with a jet reactor first.", Choose("Fill my cart's gas"));

            CartConfig.MultiplayerDebug.Value = false;
            Assert.Null(Look());
            Tap(Key.F8);
            Assert.Null(Look());
            // Switched on again, it stays shut until F8.
            CartConfig.MultiplayerDebug.Value = true;
            Assert.Null(Look());
        }
    }

    /// <summary>
    /// The debug options read at start: each set runs in a child start of the example program whose
    /// game folder holds BepInEx/cache/LethalGoHome.nodebug before the plug-ins load. The three
    /// children start together and run side by side.
    /// </summary>
    public class DebugStartTests
    {
        sealed class Child
        {
            public string Dir, Plugins, Output, Log;
            public int Read;   // lines the program read before it ended
            public string File(params string[] parts) => Path.Combine(Dir, Path.Combine(parts));
        }

        // Each empty line typed at the terminal runs 5 frames (1/12 s of play).
        static readonly Lazy<Task<Child>> Spawns = Start("RadioSpawnInShip = true\nCollectorSpawnInShip = true\nPerfProbe = true\nForceWindowed = true\n", 400);
        static readonly Lazy<Task<Child>> SelfTestRun = Start("SelfTest = true\nSelfTestQuit = true\nRadioSpawnInShip = true\n", 4200);
        static readonly Lazy<Task<Child>> BenchRun = Start("SelfTest = true\nItemBench = true\nForceWindowed = true\n", 2600);

        public DebugStartTests()
        {
            _ = Spawns.Value;
            _ = SelfTestRun.Value;
            _ = BenchRun.Value;
        }

        static Lazy<Task<Child>> Start(string debug, int lines) => new Lazy<Task<Child>>(() => Task.Run(() =>
        {
            var run = new Child { Dir = Path.Combine(Path.GetTempPath(), "lgh-i20-" + Guid.NewGuid().ToString("N")) };
            // The plug-ins get their own folder: the self-test writes its shots beside them.
            run.Plugins = run.File("plugins");
            Game.CopyPlugins(run.Plugins);
            Directory.CreateDirectory(run.File("game", "BepInEx", "cache"));
            System.IO.File.WriteAllText(run.File("game", "BepInEx", "cache", "LethalGoHome.nodebug"), "[Debug]\n" + debug);

            run.Output = Game.RunExample(run.Plugins, run.File("game"), new string('\n', lines), 150000,
                typeof(DebugStartTests).Assembly.Location).Output;   // StartupHook below
            run.Read = Regex.Matches(run.Output, "^> $", RegexOptions.Multiline).Count;
            run.Log = System.IO.File.ReadAllText(run.File("game", "BepInEx", "LogOutput.log"));
            return run;
        }));

        static void Finish(Lazy<Task<Child>> run, Action<Child> check)
        {
            Child c = run.Value.Result;
            try { check(c); }
            finally { if (Directory.Exists(c.Dir)) Directory.Delete(c.Dir, true); }
        }

        static string Seen(Child c)
        {
            Match seen = Regex.Match(c.Output, @"^\[SEEN\].*$", RegexOptions.Multiline);
            Assert.True(seen.Success, "the child game showed nothing");
            return seen.Value;
        }

        [Fact]
        public void DebugSpawnsPutARadioAndACollectorInTheShipWhenHosting() => Finish(Spawns, c =>
        {
            Assert.Contains("Collector: spawned debug NPC in ship.", c.Log);
            Assert.Matches(@"in the ship: .*Old radio \(\$140\)", Seen(c));
            Assert.Matches(@"in the ship: .*Collector", Seen(c));
        });

        [Fact]
        public void PerfProbeTimesTheModsMethodsAndReportsEvery15Seconds() => Finish(Spawns, c =>
        {
            Assert.Matches(@"PerfProbe: timing [1-9]\d* methods", c.Log);
            // About 40 s of play: two reports of 15 s each, with the mod's timed methods in the table.
            var reports = Regex.Matches(c.Log, @"\[PERF\] last 15 s: [\d.]+ fps \([\d.]+ ms/frame\) over (\d+\.\d) s");
            Assert.Equal(2, reports.Count);
            Assert.All(reports, r => Assert.Equal("15.0", r.Groups[1].Value));
            var rows = Regex.Matches(c.Log, @"\[PERF\]\s+[\d.]+ ms/frame\s+[\d.]+ calls/frame  \w+\.(\w+)").ToList();
            Assert.InRange(rows.Count, 10, 24);
            Assert.All(rows, r => Assert.Contains(r.Groups[1].Value, new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI", "Face", "TickJumpBuffer", "FilterMove" }));
            // The shared game starts without the option: nothing is timed there.
            Assert.DoesNotContain("PerfProbe: timing", System.IO.File.ReadAllText(Game.File("BepInEx", "LogOutput.log")));
        });

        [Fact]
        public void ForceWindowedRunsTheGameIn1280x720Window() => Finish(Spawns, c =>
        {
            Assert.StartsWith("[SEEN] screen 1280x720 Windowed;", Seen(c));
            Game.Start();
            Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
        });

        // The checks that fail only because the stand-in lacks the game's content (the radio's 34
        // songs of over 10 s, the bulb glyph, the ring texture, the Dine moon).
        static readonly string[] KnownFails =
        {
            "radio has its 34 tracks", "radio switches on with [LMB] and plays a track", "[E] changes to the next track",
            "[Q] goes back a track", "HUD bulbs stand upright (round glass on top)", "sketch loop cards are see-through around the loop",
            "Dine tests",
        };

        [Fact]
        public void SelfTestBootsItsOwnLobbyRunsItsChecksSavesShotsAndQuits() => Finish(SelfTestRun, c =>
        {
            // The boot went through the mod's own launch choice and hosting, on its own save file.
            Assert.Contains("[SELFTEST] Choosing LAN launch mode", c.Log);
            Assert.Contains("[SELFTEST] Hosting a LAN lobby on save file LGH_SelfTest", c.Log);
            Assert.Equal(new[] { "LGH_SelfTest" }, Directory.GetFiles(c.File("game", "Saves")).Select(Path.GetFileName));
            // The self-test comes before the radio debug spawn.
            Assert.DoesNotContain("Old radio", Seen(c));

            int passed = Regex.Matches(c.Log, @"\[SELFTEST\] PASS ").Count;
            var failed = Regex.Matches(c.Log, @"\[SELFTEST\] FAIL (.*?)(: |\r?$)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
            Assert.True(passed >= 100, passed + " passed");
            Assert.All(failed, f => Assert.Contains(f, KnownFails));
            Assert.Contains($"[SELFTEST] SUMMARY: {passed} passed, {failed.Count} failed", c.Log);
            Assert.Contains("[SELFTEST] PASS no errors from the mod during the test", c.Log);

            Match shots = Regex.Match(c.Log, @"\[SELFTEST\] Screenshots \((\d+)\) in (.*): (.*)\r?$", RegexOptions.Multiline);
            Assert.Equal(Path.Combine(c.Plugins, "selftest"), shots.Groups[2].Value);
            Assert.InRange(int.Parse(shots.Groups[1].Value), 20, 40);
            Assert.Equal(shots.Groups[3].Value.Split(", ").Order(), Directory.GetFiles(shots.Groups[2].Value).Select(Path.GetFileName).Order());
            Assert.All(Directory.GetFiles(shots.Groups[2].Value), f => Assert.Equal(0x89, System.IO.File.ReadAllBytes(f)[0]));   // PNG

            Assert.Contains("[SELFTEST] Quitting the game (Debug/SelfTestQuit)", c.Log);
            Assert.True(c.Read < 4200, "the game ran on after the self-test");
        });

        [Fact]
        public void ItemBenchRunsInsteadAndRecordsFramesAndSound() => Finish(BenchRun, c =>
        {
            Assert.Contains("[SELFTEST] Item bench row: Lightbulb, Juice pouch, Small fanfare horn, Gas tank", c.Log);
            Assert.DoesNotContain("[SELFTEST] PASS mod settings page", c.Log);   // the first check of the full run
            var recorded = Regex.Matches(c.Log, @"\[SELFTEST\] Recorded (\S+): (\d+) frames in").ToList();
            Assert.Equal(new[] { "1_close_1.5m", "2_medium_3.5m", "3_far_7.0m", "4_cart_collection", "5_collector" }, recorded.Select(m => m.Groups[1].Value));
            foreach (Match m in recorded)
            {
                string folder = Path.Combine(c.Plugins, "selftest", "bench", m.Groups[1].Value);
                string[] frames = Directory.GetFiles(folder, "frame_*.jpg");
                Assert.Equal(int.Parse(m.Groups[2].Value), frames.Length);
                Assert.InRange(frames.Length, 100, 310);
                byte[] jpg = System.IO.File.ReadAllBytes(frames[^1]);
                Assert.Equal((0xFF, 0xD8), (jpg[0], jpg[1]));
                Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(System.IO.File.ReadAllBytes(Path.Combine(folder, "audio.wav")), 0, 4));
            }
            // The cart scoops the line in the ship (the self-test lets it) and every bench check passes.
            Assert.Contains("[SELFTEST] PASS cart scoops every small item it rolls over: 5/5", c.Log);
            Assert.Contains("[SELFTEST] SUMMARY: 10 passed, 0 failed", c.Log);
            Assert.True(c.Read < 2600 && c.Log.Contains("[SELFTEST] Quitting the game"), "the game ran on after the bench");
        });
    }
}

/// <summary>
/// Loaded into child games (the ones above, and BulbHealthTests') through DOTNET_STARTUP_HOOKS: 6 s after the round scene is up
/// it prints what a look around shows: the screen, and the networked things lying in the ship
/// (with the data of the items that keep some in the save).
/// </summary>
internal static class StartupHook
{
    public static void Initialize()
    {
        float at = -1f;
        Engine.AfterFrame += () =>
        {
            if (at < 0f && StartOfRound.Instance != null) at = Time.time + 6f;
            if (at < 0f || Time.time < at || at == float.MaxValue) return;
            at = float.MaxValue;
            Bounds ship = StartOfRound.Instance.shipInnerRoomBounds.bounds;
            var things = Object.FindObjectsOfType<NetworkObject>().Where(o => ship.Contains(o.transform.position))
                .Select(o => o.GetComponent<GrabbableObject>() is GrabbableObject g
                    ? $"{g.itemProperties.itemName} (${g.scrapValue}{(g.itemProperties.saveItemVariable ? ", saves " + g.GetItemDataToSave() : "")})" : o.name);
            Console.WriteLine($"[SEEN] screen {Screen.width}x{Screen.height} {Screen.fullScreenMode}; in the ship: {string.Join(", ", things)}");
        };
    }
}
