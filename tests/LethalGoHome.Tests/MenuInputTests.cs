/*
 * Drives the running game through xUnit facts that check the mod's LethalSettings page and its
 * input sidecar's handling of keys, mouse and control tips. Each fact calls Game.Start and
 * advances frames with GameHost.Tick or GameHost.Run. Hold spawns an item and puts it in the local
 * player's hand, and Drop lets go of it, despawns it and returns the player to the spot Hold
 * stored in the static place field. Tap and PushAndCharge press and release inputs. Every change
 * to config entries, registered pages, plug-in entries, bindings or player flags is undone in a
 * finally block, because the game's state carries over into the next test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using GameNetcodeStuff;
using LethalGoHomeInput;
using LethalSettings.UI;
using LethalSettings.UI.Components;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>Issue 11: the settings page, the input sidecar's keys and the control labels.</summary>
    public class MenuInputTests
    {
        private static PlayerControllerB Me => GameNetworkManager.Instance.localPlayerController;
        private static Keyboard Keys => Keyboard.current;

        /// <summary>
        /// Single throws when the page is missing from the list or registered in it twice, so every
        /// caller also checks that the page was registered exactly once.
        /// </summary>
        private static ModMenu.ModSettingsConfig Page(List<ModMenu.ModSettingsConfig> menu) =>
            menu.Single(m => m.Id == "lethalgohome.shoppingcart");

        /// <summary>
        /// Matches on the component's Text property through reflection, since the lookup is generic
        /// over the component type. Single makes the lookup fail if a label is missing or appears
        /// twice on the page.
        /// </summary>
        private static T Control<T>(ModMenu.ModSettingsConfig page, string text) where T : MenuComponent =>
            page.MenuComponents.OfType<T>().Single(c => (string)typeof(T).GetProperty("Text").GetValue(c) == text);

        [Fact]
        public void SettingsPageIsInBothMenusAndItsControlsChangeTheConfig()
        {
            Game.Start();
            // The main menu and the in-game quick menu each get their own page object, and NotSame
            // checks that they do not share one.
            ModMenu.ModSettingsConfig main = Page(ModMenu.registeredMainMenuMods), game = Page(ModMenu.registeredQuickMenuMods);
            Assert.NotSame(main, game);
            foreach (var page in new[] { main, game })
            {
                Assert.Equal("Lethal Go Home", page.Name);
                Assert.Equal(2, page.MenuComponents.OfType<LabelComponent>().Count());
                Assert.Equal(13, page.MenuComponents.OfType<ToggleComponent>().Count());
                Assert.Equal(26, page.MenuComponents.OfType<SliderComponent>().Count());
            }
            // One control is taken from each menu's page, so the test shows that both pages are
            // bound to the same config entries.
            var items = Control<SliderComponent>(game, "Maximum cart items");
            var reverse = Control<ToggleComponent>(main, "Reverse with S / back (slow)");
            int itemsWas = CartConfig.MaxItems.Value;
            bool reverseWas = CartConfig.AllowReverse.Value;
            // A freshly built page starts out showing the entry's current value.
            Assert.Equal(itemsWas, items.Value);
            Assert.Equal(reverseWas, reverse.Value);
            try
            {
                // itemsWas % 15 + 1 always lands in 1..15 and differs from any non-negative old
                // value. For example, 4 becomes 5 and 15 becomes 1, so the write is a real change.
                items.SetValue(itemsWas % 15 + 1);
                reverse.SetValue(!reverseWas);
                Assert.Equal(itemsWas % 15 + 1, CartConfig.MaxItems.Value);
                Assert.Equal(!reverseWas, CartConfig.AllowReverse.Value);
                // Reading the .cfg file shows that a change made from the menu is written to disk,
                // not only held in memory.
                string cfg = File.ReadAllText(Game.File("BepInEx", "config", "lethalgohome.shoppingcart.cfg"));
                Assert.Contains("MaxItems = " + (itemsWas % 15 + 1), cfg);
            }
            finally
            {
                // Both the controls and the entries are reset, so neither the page nor the config
                // is left with the test's values.
                items.SetValue(itemsWas);
                reverse.SetValue(reverseWas);
                CartConfig.MaxItems.Value = itemsWas;
                CartConfig.AllowReverse.Value = reverseWas;
            }
        }

        [Fact]
        public void PageShowsTheEntrysValueWhenBuiltClampedOnlyForDisplay()
        {
            Game.Start();
            var price = Control<SliderComponent>(Page(ModMenu.registeredMainMenuMods), "Cart store price");
            int was = CartConfig.Price.Value;
            try
            {
                // OnInitialize rebuilds the slider from the entry, the way the page does when it
                // opens.
                CartConfig.Price.Value = 2500;   // beyond the slider's 0..1000
                price.OnInitialize(price);
                // The slider shows its maximum, but the entry keeps 2500. Clamping affects only
                // what is displayed.
                Assert.Equal(1000f, price.Value);
                Assert.Equal(2500, CartConfig.Price.Value);
            }
            finally
            {
                CartConfig.Price.Value = was;
                // Rebuilt again after the reset, so the shared page no longer shows the clamped
                // value.
                price.OnInitialize(price);
            }
        }

        [Fact]
        public void WithoutLethalSettingsOnlyAWarningIsLoggedAndALaterTryRegisters()
        {
            Game.Start();
            const string Guid = "com.willis.lc.lethalsettings";
            // This private static flag guards Register. The test lowers it to force a fresh
            // registration attempt.
            FieldInfo registered = typeof(ModSettingsPage).GetField("registered", BindingFlags.NonPublic | BindingFlags.Static);
            var plugin = Chainloader.PluginInfos[Guid];
            // Page counts are taken before any change, so the finally block can trim each list
            // back to exactly these lengths.
            int mainCount = ModMenu.registeredMainMenuMods.Count, gameCount = ModMenu.registeredQuickMenuMods.Count;
            var logged = new List<(LogLevel, string)>();
            Action<LogLevel, string, string> log = (level, source, text) => logged.Add((level, text));
            ManualLogSource.LogWritten += log;
            try
            {
                // With the plug-in entry gone from the Chainloader, Register sees LethalSettings
                // as absent.
                Chainloader.PluginInfos.Remove(Guid);
                registered.SetValue(null, false);
                ModSettingsPage.Register();
                (LogLevel level, string text) = Assert.Single(logged);
                Assert.Equal(LogLevel.Warning, level);
                Assert.StartsWith("Could not register LethalSettings page", text);
                // The failed attempt adds no page to either menu.
                Assert.Equal(mainCount, ModMenu.registeredMainMenuMods.Count);
                Assert.Equal(gameCount, ModMenu.registeredQuickMenuMods.Count);

                // The failed try left the flag down: with the plug-in back, the next call registers, once.
                Chainloader.PluginInfos[Guid] = plugin;
                ModSettingsPage.Register();
                // The second call adds nothing, because the flag was raised by the first
                // successful call.
                ModSettingsPage.Register();
                Assert.Equal(mainCount + 1, ModMenu.registeredMainMenuMods.Count);
                Assert.Equal(gameCount + 1, ModMenu.registeredQuickMenuMods.Count);
            }
            finally
            {
                ManualLogSource.LogWritten -= log;
                Chainloader.PluginInfos[Guid] = plugin;
                // The flag is raised again and the pages this test added are removed, so the game
                // is left in its registered state.
                registered.SetValue(null, true);
                ModMenu.registeredMainMenuMods.RemoveRange(mainCount, ModMenu.registeredMainMenuMods.Count - mainCount);
                ModMenu.registeredQuickMenuMods.RemoveRange(gameCount, ModMenu.registeredQuickMenuMods.Count - gameCount);
            }
        }

        [Fact]
        public void BKeyChargesAndReleasesTheBoostLikeTheLeftClick()
        {
            Game.Start();
            ShoppingCartItem cart = Hold<ShoppingCartItem>("Shopping cart");
            try
            {
                int byKey = PushAndCharge(cart, () => Keys.Press(Key.B), () => Keys.Release(Key.B));
                int byClick = PushAndCharge(cart, () => Mouse.current.Press(0), () => Mouse.current.Release(0));
                // Charging through the key and through the click gives the same tier, so B is
                // bound to the same charge-and-release path as the left mouse button.
                Assert.Equal(3, byKey);   // a full charge
                Assert.Equal(byClick, byKey);
            }
            finally { Drop(cart); }
        }

        // Pushes the cart down the ship, charges for 1.4 s and lets go; returns the boost's tier.
        private static int PushAndCharge(ShoppingCartItem cart, Action press, Action release)
        {
            // The static tier is reset first, so a tier left over from an earlier boost cannot
            // pass the check.
            ShoppingCartItem.LastBoostTier = 0;
            // The player is moved to a point 6 m along the ship and turned to yaw 270, so the push
            // runs down the ship's length.
            Me.TeleportPlayer(StartOfRound.Instance.elevatorTransform.TransformPoint(new Vector3(6f, 0.1f, 0f)));
            Me.transform.rotation = Quaternion.Euler(0f, 270f, 0f);
            GameHost.Tick(5);
            Keys.Press(Key.W);
            try
            {
                // The cart is pushed with W for 0.4 s before the charge starts.
                GameHost.Run(0.4f);
                press();
                GameHost.Run(1.4f);
                // After 1.4 s the charge is still in progress, and releasing the input turns it
                // into a boost within one tick.
                Assert.True(cart.IsCharging);
                release();
                GameHost.Tick();
                Assert.False(cart.IsCharging);
                Assert.True(cart.IsBoosting);
            }
            finally
            {
                // Releasing again in the finally block means a failed assertion cannot leave the
                // button or W held for later tests.
                release();
                Keys.Release(Key.W);
            }
            // LastBoostTier is read only after this run, once the boost has had time to end.
            GameHost.Run(1f);   // the boost runs out
            return ShoppingCartItem.LastBoostTier;
        }

        [Fact]
        public void MenusBlockTheBoostPressButItsReleaseStillEndsTheCharge()
        {
            Game.Start();
            ShoppingCartItem cart = Hold<ShoppingCartItem>("Shopping cart");
            try
            {
                // While chat is open, pressing B does not start a charge.
                Me.isTypingChat = true;
                Tap(Key.B, () => Assert.False(cart.IsCharging));
                Me.isTypingChat = false;
                // Chat opened during a charge: letting go still ends it.
                Tap(Key.B, () =>
                {
                    Assert.True(cart.IsCharging);
                    // Chat opens while the key is still down, and the release in Tap must still
                    // end the charge.
                    Me.isTypingChat = true;
                });
                Assert.False(cart.IsCharging);
            }
            finally
            {
                Me.isTypingChat = false;
                Drop(cart);
            }
        }

        [Fact]
        public void BracketAndBackslashKeysWorkTheRadioInHand()
        {
            Game.Start();
            RabbidRadio radio = Hold<RabbidRadio>("Old radio");
            // A third song (the game data has two), so that next and previous lead to different tracks.
            RadioNetwork.Tracks.Add(RadioNetwork.Tracks[0]);
            try
            {
                // A freshly held radio starts on track 0, not playing.
                Assert.Equal((0, false), (radio.track, radio.playing));
                Tap(Key.LeftBracket);
                // From track 0, the previous-track key wraps round to the last of the three
                // tracks, index 2.
                Assert.Equal(2, radio.track);
                Tap(Key.RightBracket);
                // Next from index 2 wraps back to 0.
                Assert.Equal(0, radio.track);
                Tap(Key.Backslash);
                // Backslash toggles playback on and then off.
                Assert.True(radio.playing);
                Tap(Key.Backslash);
                Assert.False(radio.playing);
            }
            finally
            {
                // The duplicate track is removed so the shared list goes back to the game's own
                // two tracks.
                RadioNetwork.Tracks.RemoveAt(2);
                Drop(radio);
            }
        }

        [Fact]
        public void UnloadedSidecarNoLongerHearsTheBKey()
        {
            Game.Start();
            var info = Chainloader.PluginInfos["lethalgohome.inputsupport"];
            ShoppingCartItem cart = Hold<ShoppingCartItem>("Shopping cart");
            try
            {
                // Destroying the plug-in component stands for unloading the sidecar. Unity carries
                // out the destroy at the end of a frame, which is why a tick follows.
                Object.Destroy(info.Instance);
                GameHost.Tick();
                Tap(Key.B, () => Assert.False(cart.IsCharging));
                // Loaded again, the sidecar hears the key again.
                GameHost.Manager.AddComponent<InputPlugin>();
                Tap(Key.B, () => Assert.True(cart.IsCharging));
            }
            finally
            {
                // Unity's overloaded null check reports a destroyed component as null. In that
                // case a sidecar is added back so later tests still get key input.
                if (info.Instance == null) GameHost.Manager.AddComponent<InputPlugin>();
                Drop(cart);
            }
        }

        [Fact]
        public void ItemTipsShowTheKeysTheActionsAreBoundTo()
        {
            Game.Start();
            GasTankItem tank = Hold<GasTankItem>("Gas tank");
            // Only the first two tip lines are compared: the drop line and the use line.
            Func<string[]> tips = () => HUDManager.Instance.controlTipLines.Select(t => t.text).Take(2).ToArray();
            try
            {
                Assert.Equal(new[] { "Drop Gas tank : [G]", "Fuel the turbine : [LMB]" }, tips());
                Rebind("Discard", "<Keyboard>/h");
                Rebind("ActivateItem", "<Keyboard>/f");
                // Switching to the current slot again rebuilds the tips, so they pick up the new
                // bindings.
                Me.SwitchToItemSlot(Me.currentItemSlot);
                Assert.Equal(new[] { "Drop Gas tank : [H]", "Fuel the turbine : [F]" }, tips());
                // A controller player with no pad binding is told so, not shown a keyboard key.
                StartOfRound.Instance.localPlayerUsingController = true;
                Me.SwitchToItemSlot(Me.currentItemSlot);
                // With controller mode on and no gamepad binding, each tip shows [unbound] instead
                // of the keyboard key.
                Assert.Equal(new[] { "Drop Gas tank : [unbound]", "Fuel the turbine : [unbound]" }, tips());
            }
            finally
            {
                StartOfRound.Instance.localPlayerUsingController = false;
                Rebind("Discard", null);
                Rebind("ActivateItem", null);
                Drop(tank);
            }
        }

        // The player's rebinding of an action's first binding (null puts the default back).
        private static void Rebind(string action, string path)
        {
            // InputBinding is a struct, so the first binding is copied, given its override path,
            // and written back into the list. Without that write-back the change would be lost.
            var bindings = (List<InputBinding>)IngamePlayerSettings.Instance.playerInput.actions.FindAction(action).bindings;
            InputBinding b = bindings[0];
            b.overridePath = path;
            bindings[0] = b;
        }

        // Presses and releases a key, checking what holds while it is down.
        private static void Tap(Key key, Action whileDown = null)
        {
            // The key is released in a finally block, so a failed whileDown check cannot leave it
            // held. The tick after the release lets the release take effect before the next step.
            Keys.Press(key);
            try
            {
                GameHost.Tick();
                whileDown?.Invoke();
            }
            finally { Keys.Release(key); }
            GameHost.Tick();
        }

        // Spawns the item in front of the local player, who grabs it; Drop puts the player back here.
        private static (Vector3 at, Quaternion facing) place;

        /// <summary>
        /// The item is looked up by display name among all items, spawned 1 m in front of the
        /// player under the ship's transform, and spawned on the network. Its spot and rotation are
        /// saved in place before the grab.
        /// </summary>
        private static T Hold<T>(string itemName) where T : GrabbableObject
        {
            Item item = StartOfRound.Instance.allItemsList.itemsList.Find(i => i.itemName == itemName);
            Transform me = Me.transform;
            GameObject go = Object.Instantiate(item.spawnPrefab, me.position + me.forward, Quaternion.identity, StartOfRound.Instance.elevatorTransform);
            go.GetComponent<NetworkObject>().Spawn();
            T held = go.GetComponent<T>();
            place = (me.position, me.rotation);
            GameHost.Tick(2);
            Me.GrabObjectServerRpc(held.NetworkObject);
            // The loop waits out the grab animation for at most 300 ticks, so a grab that never
            // ends cannot hang the test. The held-object check then fails instead.
            for (int i = 0; i < 300 && Me.isGrabbingObjectAnimation; i++) GameHost.Tick();
            GameHost.Tick(5);
            Assert.Same(held, Me.currentlyHeldObjectServer);
            return held;
        }

        private static void Drop(GrabbableObject held)
        {
            // The item is discarded only if it is still in hand and despawned only if it is still
            // spawned, so Drop also works after the test has already let go.
            if (Me.currentlyHeldObjectServer == held) Me.DiscardHeldObject();
            GameHost.Tick(2);
            if (held != null && held.NetworkObject.IsSpawned) held.NetworkObject.Despawn();
            Me.TeleportPlayer(place.at);
            Me.transform.rotation = place.facing;
            GameHost.Tick(5);
        }
    }
}
