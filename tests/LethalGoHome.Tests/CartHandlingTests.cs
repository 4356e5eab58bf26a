using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using StandIn;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    // Issue 13: the cart's handling and HUD, played with keys, mouse and frames; the cart is spawned
    // in the ship heading +x (its long way).
    public class CartHandlingTests : IDisposable
    {
        private static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
        private static Keyboard K => Keyboard.current;
        private static Mouse M => Mouse.current;
        private static void Tick(int frames = 1) => GameHost.Tick(frames);
        private readonly List<Action> undo = new();
        private readonly List<NetworkObject> spawned = new();
        private readonly Vector3 homePos;
        private readonly float homeYaw;
        private ShoppingCartItem cart;

        public CartHandlingTests()
        {
            Game.Start();
            homePos = P.transform.position;
            homeYaw = Yaw(P);
        }

        public void Dispose()
        {
            foreach (Key k in new[] { Key.W, Key.S, Key.D, Key.B, Key.Space }) K.Release(k);
            M.Release(0);
            Tick(2);
            if (P.isHoldingObject) Tap(Key.G);
            for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
            foreach (NetworkObject no in spawned)
                if (no != null && no.IsSpawned) no.Despawn();
            Look(0f, -P.cameraUp);
            P.TeleportPlayer(homePos, true, homeYaw);
            P.sprintMeter = 1f;
            P.isExhausted = false;
            Tick(5);
        }


        private void Set<T>(ConfigEntry<T> entry, T value)
        {
            T was = entry.Value;
            undo.Add(() => entry.Value = was);
            entry.Value = value;
        }

        private static void Tap(Key key)
        {
            K.Press(key);
            Tick();
            K.Release(key);
            Tick(3);
        }

        // One frame with the mouse moved right by yaw and down by pitch degrees (0.1 degree a count).
        private static void Look(float yaw, float pitchDown)
        {
            M.Move(new Vector2(yaw * 10f, -pitchDown * 10f));
            Tick();
        }

        // How far the view actually turned on a flick of the given degrees.
        private static float Flick(float degrees)
        {
            float before = Yaw(P);
            Look(degrees, 0f);
            return Mathf.DeltaAngle(before, Yaw(P));
        }

        private static float Along(Vector3 v) => v.x;
        private static float Yaw(Component c) => c.transform.eulerAngles.y;
        private static float PusherSpeed => Vector3.ProjectOnPlane(P.thisController.velocity, Vector3.up).magnitude;
        private static string Hud(string part) =>
            HUDManager.Instance.HUDContainer.transform.Find("LethalGoHomeCartHud/" + part).GetComponent<TMP_Text>().text;

        private T Spawn<T>(GameObject prefab, Vector3 at, bool inShip = true) where T : Component
        {
            GameObject go = Object.Instantiate(prefab, at + Vector3.up * 0.4f, Quaternion.Euler(0f, 90f, 0f),
                StartOfRound.Instance.elevatorTransform);
            var g = go.GetComponent<GrabbableObject>();
            g.fallTime = 0f;
            g.isInElevator = g.isInShipRoom = inShip;
            NetworkObject no = go.GetComponent<NetworkObject>();
            no.Spawn(false);
            spawned.Add(no);
            return go.GetComponent<T>();
        }

        // A cart standing at x heading +x, and the player behind it pushing it (E on the handle).
        private void Push(float x = -4.5f, float z = 0f)
        {
            cart = Spawn<ShoppingCartItem>(CartPrefab.Prefab, new Vector3(x, 0f, z));
            Tick(40);
            P.TeleportPlayer(new Vector3(x - 1.75f, 0f, z), true, 90f);
            Tick(2);
            Look(0f, 50f);
            Tap(Key.E);
            Look(0f, -50f);
            Assert.Same(cart, P.currentlyHeldObjectServer);
        }

        // Loose scrap on the cart's path (not the ship's own, so the cart scoops it).
        private GrabbableObject Scrap(float x, float z, int value)
        {
            var g = Spawn<GrabbableObject>(StartOfRound.Instance.allItemsList.itemsList[0].spawnPrefab, new Vector3(x, 0f, z), false);
            g.SetScrapValue(value);
            return g;
        }

        // Another player standing there (server-owned, not driven by the keys).
        private PlayerControllerB Bystander(Vector3 at)
        {
            var go = new GameObject("Bystander") { layer = 3 };
            go.transform.position = at;
            var cc = go.AddComponent<CharacterController>();
            cc.radius = 0.4f; cc.height = 2.5f; cc.center = new Vector3(0f, 1.28f, 0f);
            go.AddComponent<NetworkObject>();
            var b = go.AddComponent<PlayerControllerB>();
            (b.thisController, b.thisPlayerBody, b.playerClientId) = (cc, go.transform, 1);
            undo.Add(() => { Object.Destroy(go); HUDManager.Instance.UpdateHealthUI(P.health, false); });
            return b;
        }

        private EnemyAI Enemy(Vector3 at)
        {
            EnemyType crawler = StartOfRound.Instance.levels[1].Enemies[0].enemyType;
            RoundManager.Instance.SpawnEnemyGameObject(at, 270f, -1, crawler).TryGet(out NetworkObject no);
            spawned.Add(no);
            return no.GetComponent<EnemyAI>();
        }

        // Pushes for a moment, then holds the boost button (left click, or B).
        private static void RollAndCharge(bool mouse = true)
        {
            K.Press(Key.W);
            Tick(20);
            if (mouse) M.Press(0);
            else K.Press(Key.B);
        }

        private void ChargeAndBoost()
        {
            RollAndCharge();
            for (int f = 0; f < 150 && !cart.ChargeReady; f++) Tick();
            M.Release(0);
            Assert.True(cart.IsBoosting);
        }

        // Turns 4 degrees a frame while charging until the drift level: the drifting frames it took
        // and the pusher's mean speed meanwhile.
        private (int frames, float speed) DriftTo(int level)
        {
            int drifting = 0;
            float speed = 0f;
            for (int f = 0; f < 150 && cart.DriftLevel < level; f++)
            {
                Look(4f, 0f);
                if (cart.IsDrifting) { drifting++; speed += PusherSpeed; }
            }
            Assert.Equal(level, cart.DriftLevel);
            return (drifting, speed / Mathf.Max(drifting, 1));
        }


        [Fact]
        public void PushRollsAheadSwingsToTheViewReversesAndStandsWhenLetGo()
        {
            Set(CartConfig.TurnSpeed, 5f);
            Set(CartConfig.MaxTurnDegrees, 150f);
            Push();
            float start = Along(P.transform.position);
            K.Press(Key.W);
            Tick(60);
            K.Release(Key.W);
            float rolled = Along(P.transform.position) - start;
            Assert.InRange(rolled, 3f, 4.2f);     // a second at walking pace, the cart's weight taken off
            Assert.InRange(Along(cart.transform.position - P.transform.position), 1.2f, 1.4f);
            Assert.Equal(90f, Yaw(cart), 1);

            // S pulls the cart back, far slower than pushing, and it stays in front.
            Tick(20);
            float before = Along(P.transform.position);
            K.Press(Key.S);
            Tick(60);
            K.Release(Key.S);
            Assert.InRange(before - Along(P.transform.position), 0.1f * rolled, 0.4f * rolled);
            Assert.True(Along(cart.transform.position - P.transform.position) > 1.2f);

            // A 90 degree flick turns the view by MaxTurnDegrees a second only; the cart swings
            // after it at TurnRate and lines up a moment later.
            Tick(10);
            float cart0 = Yaw(cart);
            float view = Flick(90f);
            Assert.Equal(150f / 60f, view, 2);
            Assert.Equal(view * (1f - Mathf.Exp(-5f / 60f)), Mathf.DeltaAngle(cart0, Yaw(cart)), 2);
            Tick(20);
            Assert.InRange(Mathf.DeltaAngle(Yaw(cart), Yaw(P)), 0.3f, 2.4f);
            Tick(60);
            Assert.Equal(0f, Mathf.DeltaAngle(Yaw(cart), Yaw(P)), 1);

            // G lets go: the cart stays where it stood while the player walks off.
            Tap(Key.G);
            Assert.False(cart.isHeld || P.isHoldingObject);
            Vector3 stood = cart.transform.position;
            K.Press(Key.S);
            Tick(30);
            Assert.True(Vector3.Distance(stood, cart.transform.position) < 0.05f);
            Assert.True(Vector3.Distance(stood, P.transform.position) > 2.5f);
        }

        [Fact]
        public void PushingPutsThePushersHandsOnTheHandleAndLettingGoDropsThem()
        {
            Transform Hand(string side) => P.thisPlayerModel.bones.Single(b => b.name == "hand." + side);
            float Off(string side, float x) =>
                Vector3.Distance(Hand(side).position, cart.transform.TransformPoint(new Vector3(x, CartPrefab.HandleY, CartPrefab.HandleZ)));
            Push();
            K.Press(Key.W);
            Tick(30);
            Assert.True(Off("L", -0.30f) < 0.02f && Off("R", 0.30f) < 0.02f, $"hands {Off("L", -0.30f)} and {Off("R", 0.30f)} m off the grips");
            Tap(Key.G);
            Assert.True(Off("L", -0.30f) > 0.3f && Off("R", 0.30f) > 0.3f);
            Assert.DoesNotContain("Cart poses: could not find", System.IO.File.ReadAllText(Game.File("BepInEx", "LogOutput.log")));
        }

        [Fact]
        public void HoldingLeftClickWhileRollingChargesAndReleaseBoosts()
        {
            Push();
            RollAndCharge();
            int frames = 0;
            while (!cart.ChargeReady && frames++ < 150) Tick();
            Assert.InRange(frames, 70, 80);       // ChargeTime, 1.2 s of rolling
            AudioSource sound = cart.GetComponent<AudioSource>();
            sound.OneShots.Clear();
            float stamina = P.sprintMeter;
            ShoppingCartItem.LastBoostTier = 0;
            M.Release(0);
            Assert.True(cart.IsBoosting);
            Assert.Equal(3, ShoppingCartItem.LastBoostTier);
            Assert.Equal(stamina - 0.3f, P.sprintMeter, 3);
            Assert.Contains(CartAudio.Boost, sound.OneShots);
            var noise = Traverse.Create(RoundManager.Instance).Field("LastNoise").GetValue<(Vector3, float range, float loudness, int)>();
            Assert.Equal((9f, 0.8f), (noise.range, noise.loudness));   // 18 m, halved in the closed ship
            Tick(6);
            Assert.Equal(10f, PusherSpeed, 1);    // BoostSpeed
        }

        [Fact]
        public void ChargingWhileTurningHardDriftsToLevelTwoAndOpensTheJumpWindow()
        {
            Push(-3f);
            RollAndCharge();
            int level1 = DriftTo(1).frames;
            int level2 = level1 + DriftTo(2).frames;
            Assert.InRange(level1, 32, 35);        // Level1Time, 0.55 s of drifting
            Assert.InRange(level2, 70, 74);        // Level2Time, 1.2 s
            Look(4f, 0f);
            Assert.True(cart.IsDrifting && cart.skidAudio.isPlaying);
            Assert.Equal("SUPER!", Hud("TankState"));
            M.Release(0);
            Assert.True(cart.IsBoosting && cart.JumpAllowed);
            Assert.Equal(3, ShoppingCartItem.LastBoostTier);
            Tick(6);
            Assert.Equal("JUMP!", Hud("TankState"));
            Assert.True(Vector3.Dot(P.thisController.velocity, cart.transform.forward) > 11.5f);   // 1.2 x BoostSpeed
            K.Press(Key.Space);
            Assert.True(P.isJumping);
        }

        [Fact]
        public void BoostRamsWhatIsInFrontAndACrashShakesRecoilsAndSpills()
        {
            Set(CartConfig.RamPlayers, true);
            Set(CartConfig.SpillOnCrash, true);
            Scrap(-2.5f, 0f, 30);
            Scrap(-2.5f, 0.3f, 30);
            PlayerControllerB bystander = Bystander(new Vector3(3f, 0f, 0.95f));
            EnemyAI enemy = Enemy(new Vector3(3.5f, 0f, -0.4f));
            Push();
            ChargeAndBoost();
            Assert.Equal(2, cart.ContentCount);
            var sound = cart.GetComponent<AudioSource>();
            var shake = Traverse.Create(HUDManager.Instance).Field("lastShake");
            shake.SetValue(null);
            for (int f = 0; f < 90 && cart.CrashCount == 0; f++) Tick();
            Assert.Equal(1, cart.CrashCount);
            // Boosting head-on into the back wall: a big shake, a bounce of 1.2 x 3 straight back,
            // and loot knocked out.
            Assert.Equal(ScreenShakeType.Big, shake.GetValue<ScreenShakeType?>());
            Assert.Equal(-3.6f, Along(P.externalForceAutoFade), 2);
            Assert.Contains(CartAudio.Crash, sound.OneShots);
            Assert.True(cart.ContentCount < 2, "spilled nothing");
            // The ram on the way: a full boost takes FullBoostDamage off a player and half a hit
            // point off an enemy (carried until it makes a whole one).
            Assert.Equal(90, bystander.health);
            Assert.Equal(3, enemy.enemyHP);
            Assert.Equal(0.5f, ShoppingCartItem.RamOwed(enemy), 3);
            Assert.Contains(CartAudio.Ram, sound.OneShots);
        }

        [Fact]
        public void BoughtSteeringTurnsTwiceAsFastAndBoughtDriftKeepsPushingAndFillsSooner()
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            int credits = terminal.groupCredits;
            string save = GameNetworkManager.Instance.currentSaveFileName;
            undo.Add(() =>
            {
                foreach (CartUpgrades.Upgrade u in new[] { CartUpgrades.Steering, CartUpgrades.Drift })
                {
                    CartUpgrades.SetForTest(u, false);
                    ES3.DeleteKey(u.Key, save);
                }
                terminal.SyncGroupCreditsClientRpc(credits, terminal.numberOfItemsInDropship);
            });
            Set(CartConfig.CrashSpeed, 100f);
            var turn = new float[2];
            var drift = new (int frames, float speed)[2];
            for (int owned = 0; owned < 2; owned++)
            {
                if (owned == 1)
                {
                    terminal.SyncGroupCreditsClientRpc(credits + 300, terminal.numberOfItemsInDropship);
                    GameHost.Type("buy cart steering");
                    GameHost.Type("buy cart drift");
                    Assert.True(CartUpgrades.Steering.Owned && CartUpgrades.Drift.Owned);
                    Assert.Equal(credits, terminal.groupCredits);
                }
                Push(-3f);
                turn[owned] = Flick(90f);
                RollAndCharge();
                drift[owned] = DriftTo(1);
                Tap(Key.G);
                M.Release(0);
                K.Release(Key.W);
                cart.NetworkObject.Despawn();
            }
            Assert.Equal(2f * turn[0], turn[1], 2);
            Assert.InRange(drift[1].frames, 0.6f * drift[0].frames, 0.8f * drift[0].frames);   // 0.7
            Assert.True(drift[1].speed > 1.5f * drift[0].speed, $"drifting at {drift[0].speed} then {drift[1].speed} m/s");
        }

        [Fact]
        public void HudShowsLoadValueTanksAndStateWhilePushingInTheClearestSlot()
        {
            Set(CartConfig.MaxItems, 2);
            Scrap(1.5f, 0f, 40);
            Scrap(3f, 0f, 25);
            Push();
            Tick(12);
            var panel = (RectTransform)HUDManager.Instance.HUDContainer.transform.Find("LethalGoHomeCartHud");
            float Fill(string part) => ((RectTransform)panel.Find(part + "/Fill")).anchorMax.y;
            Assert.True(CartHud.Visible);
            Assert.Equal(("$0", "0/2", "BOOST", "LMB"), (Hud("Value"), Hud("LoadCount"), Hud("TankLabel"), Hud("TankState")));

            // Charging standing still asks to roll; rolling fills the tanks a third at a time.
            M.Press(0);
            Tick(10);
            Assert.Equal("ROLL!", Hud("TankState"));
            K.Press(Key.W);
            for (int f = 0; f < 150 && cart.ChargeFraction < 0.5f; f++) Tick();
            Tick();
            Assert.Equal("HOLD", Hud("TankState"));
            Assert.Equal((1f, 0f), (Fill("Tank0"), Fill("Tank2")));
            Assert.InRange(Fill("Tank1"), 0.45f, 0.6f);
            for (int f = 0; f < 150 && !cart.ChargeReady; f++) Tick();
            Tick();
            Assert.Equal("RELEASE", Hud("TankState"));
            M.Release(0);
            Tick();
            Assert.Equal("GO!", Hud("TankState"));

            // Scooped loot: its value and the load bar, FULL at MaxItems.
            for (int f = 0; f < 90 && cart.ContentCount < 2; f++) Tick();
            K.Release(Key.W);
            Tick();
            Assert.Equal(("$65", "FULL"), (Hud("Value"), Hud("LoadCount")));
            Assert.Equal(1f, ((RectTransform)panel.Find("LoadBar/Fill")).anchorMax.x);

            // Something drawn over the panel's slot sends it to the clearest other one (the HUD's
            // graphics are looked up again every 5 s), and back when it moves over there.
            var cover = new GameObject("Cover", typeof(RectTransform)).AddComponent<UnityEngine.UI.Image>().rectTransform;
            undo.Add(() => Object.Destroy(cover.gameObject));
            cover.SetParent(panel.parent, false);
            cover.anchorMin = cover.anchorMax = cover.pivot = panel.pivot;
            cover.sizeDelta = panel.sizeDelta;
            string side = CartHud.Side;
            foreach (string expected in new[] { side == "right" ? "left" : "right", side })
            {
                cover.anchoredPosition = panel.anchoredPosition;
                for (int f = 0; f < 330 && CartHud.Side != expected; f++) Tick();
                Assert.Equal(expected, CartHud.Side);
                Tick(60);
                Assert.Equal(expected == "right", panel.anchoredPosition.x > 0f);
            }

            Tap(Key.G);
            Tick(10);
            Assert.False(CartHud.Visible);
        }


        [Theory]
        [InlineData(true, 150f, 2.5f)]   // the view turns no faster than the cart may (150 deg/s)
        [InlineData(false, 150f, 90f)]   // a free view; the cart still swings at 150 deg/s at most
        [InlineData(true, 0f, 90f)]      // MaxTurnDegrees 0: no cap on either
        public void AFlickTurnsViewAndCartWithinTheirLimits(bool limitView, float maxTurn, float viewTurn)
        {
            Set(CartConfig.LimitViewTurn, limitView);
            Set(CartConfig.MaxTurnDegrees, maxTurn);
            Set(CartConfig.TurnSpeed, 5f);
            Push();
            Tick(5);
            float cart0 = Yaw(cart);
            Assert.Equal(viewTurn, Flick(90f), 2);
            Assert.Equal(P.thisPlayerBody.localEulerAngles.y, P.previousYRot, 3);   // the look yaw kept in step
            float share = viewTurn * (1f - Mathf.Exp(-5f / 60f));
            Assert.Equal(maxTurn > 0f ? Mathf.Min(share, maxTurn / 60f) : share, Mathf.DeltaAngle(cart0, Yaw(cart)), 2);
        }

        [Fact]
        public void TurningTheCartIntoAWallIsRefusedAndTurningAwayIsNot()
        {
            Push(-3f, 3.2f);              // along the ship's left wall (inner face at z 4)
            int refused = ShoppingCartItem.TurnsBlocked;
            float toWall = 0f;
            for (int f = 0; f < 20; f++) toWall += Flick(-2.5f);
            Assert.InRange(toWall, -20f, -5f);   // 50 degrees asked for
            Assert.True(ShoppingCartItem.TurnsBlocked > refused);
            Assert.Equal(2.5f, Flick(2.5f), 2);
        }

        [Theory]
        [InlineData(Key.D, true, 0.4853f)]   // across the cart: SpeedByAlignment(0) / SpeedByAlignment(1)
        [InlineData(Key.S, true, 0.2527f)]   // backing up: SpeedByAlignment(-1) / SpeedByAlignment(1)
        [InlineData(Key.S, false, 0f)]       // Handling/Reverse off: S does nothing
        public void MoveKeysAreScaledByHowTheyLineUpWithTheCart(Key key, bool reverse, float share)
        {
            Set(CartConfig.AllowReverse, reverse);
            Push();
            float Speed(Key k)
            {
                K.Press(k);
                Tick(10);
                K.Release(k);
                return PusherSpeed;
            }
            float ahead = Speed(Key.W);
            Assert.Equal(share, Speed(key) / ahead, 3);
        }

        [Theory]
        [InlineData(0.2f, 1f, 0.6f, 0, 4f)]     // under a third of ChargeTime: no boost, walking on
        [InlineData(0.4f, 1f, 0.6f, 1, 6f)]     // one tank: Tier1BoostSpeed of BoostSpeed
        [InlineData(0.4f, 1f, 0f, 0, 4f)]       // a tier speed of 0 gives no boost
        [InlineData(0.7f, 1f, 0.6f, 2, 8f)]     // two tanks: Tier2BoostSpeed
        [InlineData(0.7f, 0.15f, 0.6f, 2, 6f)]  // short of stamina: what is left, for a weaker boost
        public void BKeyChargeGivesTheTierItReached(float charge, float stamina, float tier1Speed, int tier, float speed)
        {
            Set(CartConfig.Tier1BoostSpeed, tier1Speed);
            Set(CartConfig.RamForce, 30);
            Push();
            RollAndCharge(mouse: false);
            for (int f = 0; f < 150 && cart.ChargeFraction < charge; f++) Tick();
            ShoppingCartItem.LastBoostTier = 0;
            P.sprintMeter = stamina;
            K.Release(Key.B);
            Assert.Equal(tier > 0, cart.IsBoosting);
            Assert.Equal(tier, ShoppingCartItem.LastBoostTier);
            Assert.Equal(Mathf.Max(0f, stamina - 0.1f * tier), P.sprintMeter, 3);
            if (tier > 0) Assert.Equal(10 * tier, cart.RamDamage);   // a third of FullBoostDamage a tank
            Tick(6);
            Assert.Equal(speed, PusherSpeed, 1);
        }

        [Theory]
        [InlineData(0, true, false, false, 0.7f)]  // a straight full charge: no jump window
        [InlineData(1, true, false, true, 0.7f)]   // drift level 1 opens it, with the plain boost
        [InlineData(2, true, true, true, 1f)]      // level 2: the longer super boost; a tired jump is retried
        [InlineData(0, false, false, true, 0.7f)]  // JumpOnlyAfterDrift off: jumping as usual
        public void DriftLevelDecidesTheBoostAndTheJump(int level, bool jumpOnlyAfterDrift, bool tired, bool jumps, float seconds)
        {
            Set(CartConfig.JumpOnlyAfterDrift, jumpOnlyAfterDrift);
            Set(CartConfig.CrashSpeed, 100f);
            Push(-3f);
            RollAndCharge();
            if (level > 0) DriftTo(level);
            else for (int f = 0; f < 150 && !cart.ChargeReady; f++) Tick();
            Assert.Equal(level, cart.DriftLevel);
            M.Release(0);
            if (tired) { P.sprintMeter = 0f; P.isExhausted = true; }
            K.Press(Key.Space);
            Tick(2);
            Assert.Equal(jumps, P.isJumping);
            int frames = 2;
            while (cart.IsBoosting && frames < 100) { Tick(); frames++; }
            Assert.InRange(frames, seconds * 60f - 1f, seconds * 60f + 1f);
        }

        [Theory]
        [InlineData(6.5f, false, true, 0, 0f)]     // walking (4 m/s) is under CrashSpeed: no crash, nothing spilled
        [InlineData(2f, false, true, 1, -0.6f)]    // over a lowered CrashSpeed: a crash with the small bounce, and a spill
        [InlineData(6.5f, true, false, 1, -3.6f)]  // a boost crashes with the big bounce; SpillOnCrash off keeps the load
        public void AWallHitCrashesOnlyAboveCrashSpeed(float crashSpeed, bool boost, bool spill, int crashes, float bounce)
        {
            Set(CartConfig.CrashSpeed, crashSpeed);
            Set(CartConfig.SpillOnCrash, spill);
            Set(CartConfig.CollectBoost, false);   // walking stays walking once the loot is in
            float x = boost ? -2.5f : 1f;
            GrabbableObject loot = Scrap(x + 2f, 0f, 10);
            Push(x);
            if (boost) ChargeAndBoost();
            else K.Press(Key.W);
            for (int f = 0; f < 120 && cart.CrashCount == 0; f++) Tick();
            Assert.True(Along(cart.transform.position) > 5.5f, "never reached the wall");
            Assert.Equal(crashes, cart.CrashCount);
            if (crashes > 0) Assert.Equal(bounce, Along(P.externalForceAutoFade), 2);
            Tick(5);
            Assert.Equal(crashes > 0 && spill, loot.transform.parent != cart.transform);
        }

        [Theory]
        [InlineData(true, false)]   // RamPlayers off: the boost spares the player; the enemy still takes its share
        [InlineData(false, true)]   // no boost: walking into them does nothing
        public void RammingHurtsPlayersOnlyWithRamPlayersAndOnlyWhileBoosting(bool boost, bool ramPlayers)
        {
            Set(CartConfig.RamPlayers, ramPlayers);
            PlayerControllerB bystander = Bystander(new Vector3(3f, 0f, 0.95f));
            EnemyAI enemy = Enemy(new Vector3(3.5f, 0f, -0.4f));
            Push();
            if (boost) ChargeAndBoost();
            else K.Press(Key.W);
            for (int f = 0; f < 200 && Along(cart.transform.position) < 4.5f; f++) Tick();
            Assert.True(Along(cart.transform.position) >= 4.5f);
            Assert.Equal(100, bystander.health);
            Assert.Equal(boost ? 0.5f : 0f, ShoppingCartItem.RamOwed(enemy), 3);
        }

        [Fact]
        public void EnemyRamDamageCarriesFractionsIntoWholeHits()
        {
            EnemyAI enemy = Enemy(new Vector3(5f, 0f, -3f));
            Assert.Equal(new[] { 0, 0, 1 }, new[] { 0, 1, 2 }.Select(_ => ShoppingCartItem.RamEnemy(enemy, 0.4f, P)));
            Assert.Equal(2, enemy.enemyHP);
            Assert.Equal(0, ShoppingCartItem.RamEnemy(enemy, 0f, P));
            Assert.Equal(0, ShoppingCartItem.RamEnemy(null, 1f, P));
            Assert.Equal(0.2f, ShoppingCartItem.RamOwed(enemy), 3);
        }
    }
}
