using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using static StandIn.GameHost;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests;

// The cart in the world: turbine lift, ladder pads, water, the cruiser, drift sparks and sounds.
// Each test builds its piece of world on a floor away from the ship (in orbit) and removes it.
public class CartWorldTests
{
    private static PlayerControllerB P => GameNetworkManager.Instance.localPlayerController;
    private static readonly Vector3 Site = new Vector3(0f, 0f, 80f);

    // What a test builds or spawns; disposing lets go of it all and puts the player back in the ship.
    private sealed class Scene : IDisposable
    {
        private readonly List<GameObject> made = new List<GameObject>();
        private readonly int health;
        private readonly float sprint, fov;

        public Scene()
        {
            Game.Start();
            (health, sprint, fov) = (P.health, P.sprintMeter, P.gameplayCamera.fieldOfView);
            Box("Floor", 8, Site + new Vector3(0f, -0.5f, 8f), new Vector3(40f, 1f, 40f));
        }

        // A box collider: solid on the room layer like the stand-in's level floors, or a trigger.
        public GameObject Box(string name, int layer, Vector3 center, Vector3 size, bool trigger = false)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = center;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = trigger;
            made.Add(go);
            return go;
        }

        // Instantiated and spawned as the game spawns items, enemies and vehicles.
        public T Spawn<T>(GameObject prefab, Vector3 at, Action<GameObject> fit = null) where T : Component
        {
            var go = Object.Instantiate(prefab, at, Quaternion.identity, StartOfRound.Instance.propsContainer);
            fit?.Invoke(go);
            go.GetComponent<NetworkObject>().Spawn();
            made.Add(go);
            return go.GetComponent<T>();
        }

        public ShoppingCartItem Cart(Vector3 at)
        {
            var cart = Spawn<ShoppingCartItem>(CartPrefab.CartItem.spawnPrefab, at + Vector3.up * 0.3f);
            Tick(40);
            return cart;
        }

        // A ladder: a climbable InteractTrigger with its foot at 'foot', its top 'rise' up and 0.9 m on (+z).
        public InteractTrigger Ladder(Vector3 foot, float rise)
        {
            var go = Box("Ladder", 9, foot + new Vector3(0f, rise / 2f, 0.35f), new Vector3(0.6f, rise, 0.2f), true);
            var ladder = go.AddComponent<InteractTrigger>();
            ladder.isLadder = true;
            ladder.bottomOfLadderPosition = Node(go, new Vector3(0f, -rise / 2f, -0.35f));
            ladder.topOfLadderPosition = Node(go, new Vector3(0f, rise / 2f, 0.9f));
            return ladder;
        }

        // Water: a quicksand trigger marked as water, 1.5 m deep, its surface at 'surface'.
        public QuicksandTrigger Water(float z, float length, float surface)
        {
            var water = Box("Water", 0, Site + new Vector3(0f, surface - 0.75f, z), new Vector3(10f, 1.5f, length), true)
                .AddComponent<QuicksandTrigger>();
            water.isWater = true;
            return water;
        }

        public void Dispose()
        {
            Keyboard.current.Release(Key.W);
            Mouse.current.Release(0);
            P.currentTriggerInAnimationWith?.StopSpecialAnimation();
            if (P.isHoldingObject) P.DiscardHeldObject();
            P.TeleportPlayer(StartOfRound.Instance.playerSpawnPositions[0].position);
            Tick(2);
            foreach (GameObject go in made.Where(g => g != null))
                if (go.GetComponent<NetworkObject>() is NetworkObject no && no.IsSpawned) no.Despawn();
                else Object.Destroy(go);
            (P.health, P.sprintMeter, P.gameplayCamera.fieldOfView) = (health, sprint, fov);
            Tick(3);
        }
    }

    private static Transform Node(GameObject parent, Vector3 local)
    {
        var node = new GameObject("Node").transform;
        node.SetParent(parent.transform, false);
        node.localPosition = local;
        return node;
    }

    // Turns the camera to the point; a key pressed before the next frame acts where it looks.
    private static void Aim(Vector3 point) =>
        P.gameplayCamera.transform.rotation = Quaternion.LookRotation(point - P.gameplayCamera.transform.position);

    private static void Tap(Key key)
    {
        Keyboard.current.Press(key);
        Tick();
        Keyboard.current.Release(key);
        Tick();
    }

    private static Vector3 Handle(ShoppingCartItem cart) =>
        cart.transform.TransformPoint(new Vector3(0f, 0.85f * CartConfig.CartHeight.Value, -0.73f));

    // The middle of the cart's right-hand seat panel.
    private static Vector3 SidePanel(ShoppingCartItem cart) => cart.transform.TransformPoint(new Vector3(0.59f, 0.92f, 0f));

    // Stands behind the cart (feet at feetY), looks at its handle and presses E.
    private static void TakeHandle(ShoppingCartItem cart, float feetY = 0.05f)
    {
        Vector3 spot = cart.transform.TransformPoint(new Vector3(0f, 0f, -1.75f));
        P.TeleportPlayer(new Vector3(spot.x, feetY, spot.z), true, cart.transform.eulerAngles.y);
        Tick(5);
        Aim(Handle(cart));
        Tap(Key.E);
        Tick(3);
        Assert.True(cart.isHeld && cart.playerHeldBy == P, "the cart's handle was not taken");
    }

    // Holds a jet reactor beside the cart, looks at the cart and drops it: the fitting bolts it on.
    private static JetReactorItem MountReactor(Scene scene, ShoppingCartItem cart)
    {
        Vector3 beside = cart.transform.TransformPoint(new Vector3(1.2f, 0.3f, -1.2f));
        var reactor = scene.Spawn<JetReactorItem>(ReactorPrefab.ReactorItem.spawnPrefab, beside);
        Tick(40);
        P.TeleportPlayer(new Vector3(beside.x, 0.05f, beside.z) - cart.transform.forward * 1.5f);
        Tick(3);
        Aim(reactor.transform.position);
        Tap(Key.E);
        Aim(Handle(cart));
        Tap(Key.G);
        Run(1.6f);
        Assert.Same(reactor, cart.Reactor);
        return reactor;
    }

    // Runs frames until the condition holds (true) or time is up (false).
    private static bool RunUntil(Func<bool> done, float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; Tick())
            if (done()) return true;
        return done();
    }

    // Turning the view right while the frames run.
    private static bool TurnUntil(Func<bool> done, float seconds) =>
        RunUntil(() => { Mouse.current.Move(new Vector2(15f, 0f)); return done(); }, seconds);

    // Pushing forward while the boost charges, then letting go: the boost starts.
    private static void ChargeAndBoost(ShoppingCartItem cart)
    {
        Keyboard.current.Press(Key.W);
        Mouse.current.Press(0);
        Assert.True(RunUntil(() => cart.ChargeReady, 2f), "the charge did not fill");
        Mouse.current.Release(0);
        Tick();
        Assert.True(cart.IsBoosting);
    }

    // The pad of a ladder once a scan finds it (scans run every 2 s of pads being shown).
    private static GameObject PadOf(InteractTrigger ladder)
    {
        Assert.True(RunUntil(() => LadderPads.All.Any(l => l.trigger == ladder && l.pad != null), 2.5f), "no pad");
        return LadderPads.All.Single(l => l.trigger == ladder).pad;
    }

    private static void Near(float expected, float actual, float within = 0.05f) =>
        Assert.InRange(actual, expected - within, expected + within);

    // The field of view a frame after something set it.
    private static float View(float set)
    {
        P.gameplayCamera.fieldOfView = set;
        Tick();
        return P.gameplayCamera.fieldOfView;
    }

    private static float Feet => P.thisController.bounds.min.y;

    private static string Log() => File.ReadAllText(Game.File("BepInEx", "LogOutput.log"));

    [Fact]
    public void TurbineLiftRaisesThePusherAndStepsUpUntilATeleport()
    {
        using var s = new Scene();
        var cart = s.Cart(Site);
        MountReactor(s, cart);
        float normalStep = P.thisController.stepOffset, ride = JetReactorItem.RideHeight;

        TakeHandle(cart);
        Run(1f);
        Assert.Equal(ride, CartLift.Current, 3);
        Near(ride, P.transform.position.y);
        Near(0f, Feet);
        // The vanilla centre easing (1.28 standing) is lowered by the lift, so the capsule stays down.
        Assert.Equal(1.28f - ride, P.thisController.center.y, 2);
        Assert.DoesNotContain("CartLift: expected 2 collider-centre constants", Log());
        Assert.Equal(Mathf.Min(Mathf.Max(normalStep, CartConfig.TurbineStepHeight.Value), P.thisController.height - 0.01f),
            P.thisController.stepOffset);

        // A 0.5 m step, above the normal step offset, is climbed while pushing.
        s.Box("Step", 8, Site + new Vector3(0f, 0.25f, 5f), new Vector3(6f, 0.5f, 4f));
        Keyboard.current.Press(Key.W);
        Run(1.2f);
        Keyboard.current.Release(Key.W);
        Tick(10);
        Near(0.5f, Feet);

        // A teleport drops the lift and gives the centre back at once.
        P.TeleportPlayer(Site + new Vector3(4f, 0.05f, 0f));
        Assert.Equal(0f, CartLift.Current);
        Assert.Equal(1.28f, P.thisController.center.y, 2);

        // Let go, the lift eases away and the step offset is the player's own again.
        Tap(Key.G);
        Run(1f);
        Assert.Equal(0f, CartLift.Current);
        Assert.Equal(normalStep, P.thisController.stepOffset);
        Assert.Equal(1.28f, P.thisController.center.y, 2);
    }

    [Fact]
    public void LadderPadLaunchesCartAndPusherToTheTopWithItsSoundsAndNoFallDamage()
    {
        using var s = new Scene();
        s.Box("Ledge", 8, Site + new Vector3(0f, 2f, 12f), new Vector3(6f, 4f, 8f));
        var ladder = s.Ladder(Site + new Vector3(0f, 0f, 7.55f), 4f);
        var cart = s.Cart(Site);
        TakeHandle(cart);
        var pad = PadOf(ladder);
        Assert.True(pad.activeInHierarchy);

        int launches = LadderPads.Launches, health = P.health;
        Keyboard.current.Press(Key.W);
        Assert.True(RunUntil(() => LadderPads.Launches > launches, 4f), "no launch");
        Keyboard.current.Release(Key.W);
        Assert.True(RunUntil(() => !LadderPads.Flying, 3f));
        Tick(20);

        Assert.Equal(launches + 1, LadderPads.Launches);
        Near(CartConfig.LadderPadExtraHeight.Value, LadderPads.LastPeakAboveTop);
        Near(4f, Feet);
        Near(4f, cart.transform.position.y);
        Assert.True(cart.isHeld && cart.playerHeldBy == P);
        Assert.True(P.transform.position.z > ladder.transform.position.z);
        Assert.Equal(new[] { CartAudio.Hop, CartAudio.Boost }, pad.GetComponent<AudioSource>().OneShots);
        Assert.Equal(health, P.health);
        Assert.False(P.takingFallDamage);
    }

    // Pads show only while this player pushes a cart and the setting allows them, and only at
    // ladders rising a metre or more.
    [Fact]
    public void LadderPadsShowOnlyWhilePushingAtLaddersOfAMetreOrMore()
    {
        using var s = new Scene();
        var tall = s.Ladder(Site + new Vector3(0f, 0f, 6f), 2f);
        var low = s.Ladder(Site + new Vector3(4f, 0f, 6f), 0.9f);
        var cart = s.Cart(Site);
        Assert.DoesNotContain(LadderPads.All, l => l.trigger == tall);

        TakeHandle(cart);
        var pad = PadOf(tall);
        Assert.DoesNotContain(LadderPads.All, l => l.trigger == low);
        Assert.True(pad.activeSelf);
        try
        {
            CartConfig.LadderJumpPads.Value = false;
            Tick();
            Assert.False(pad.activeSelf);
        }
        finally { CartConfig.LadderJumpPads.Value = true; }
        Tick();
        Assert.True(pad.activeSelf);
        Tap(Key.G);
        Assert.False(pad.activeSelf);
    }

    // Owner, controlled, alive, holding, cart held, by this player, not pocketed: each one counts.
    [Fact]
    public void LadderPadLaunchNeedsEveryCondition()
    {
        for (int broken = -1; broken < 7; broken++)
        {
            bool[] ok = Enumerable.Range(0, 7).Select(i => i != broken).ToArray();
            Assert.Equal(broken < 0, LadderPadRules.CanLaunch(ok[0], ok[1], ok[2], ok[3], ok[4], ok[5], !ok[6]));
        }
    }

    [Fact]
    public void BoostingCartSkimsOverWaterOnAnInvisibleFloor()
    {
        using var s = new Scene();
        var water = s.Water(12f, 16f, 0.5f);
        var cart = s.Cart(Site);
        TakeHandle(cart);
        ChargeAndBoost(cart);
        Assert.True(RunUntil(() => P.transform.position.z > Site.z + 6f, 2f));

        Assert.True(WaterSkim.Active && WaterSkim.OnWater);
        Near(0.55f, Feet);
        var floor = GameObject.Find("LGH_WaterSkimFloor");
        Assert.True(floor.activeSelf && floor.GetComponent<Renderer>() == null);
        Assert.Equal(0.55f, floor.GetComponent<BoxCollider>().bounds.max.y, 2);
        Assert.False(water.sinkingLocalPlayer || P.isUnderwater);
    }

    // Without the setting, without a boost, or with the feet already deep under the surface, the
    // pusher wades in and sinks.
    [Theory]
    [InlineData(false, true, 0.5f)]
    [InlineData(true, false, 0.5f)]
    [InlineData(true, true, 0.7f)]
    public void PusherSinksWhenTheCartDoesNotSkim(bool setting, bool boost, float surface)
    {
        using var s = new Scene();
        var water = s.Water(10f, 12f, surface);
        var cart = s.Cart(Site);
        TakeHandle(cart);
        try
        {
            CartConfig.SkimWater.Value = setting;
            if (boost) ChargeAndBoost(cart);
            else Keyboard.current.Press(Key.W);
            Assert.True(RunUntil(() => water.sinkingLocalPlayer, 3f), "the pusher did not sink");
            Assert.False(WaterSkim.OnWater);
        }
        finally { CartConfig.SkimWater.Value = true; }
    }

    [Fact]
    public void CartRidesTheCruiserAndTakingASeatDropsItAndClampsTheView()
    {
        using var s = new Scene();
        InteractTrigger seat = null;
        var truckPrefab = Object.FindObjectOfType<Terminal>().buyableVehicles[0].vehiclePrefab;
        var truck = s.Spawn<VehicleController>(truckPrefab, Site + new Vector3(-6f, 0.8f, 6f), go =>
        {
            // The driver's seat: an animated interaction on the truck's side.
            var node = s.Box("DriverSeat", 9, Vector3.zero, new Vector3(0.3f, 1f, 0.2f), true);
            node.transform.SetParent(go.transform, false);
            node.transform.localPosition = new Vector3(0.55f, 0f, 0.1f);
            seat = node.AddComponent<InteractTrigger>();
            seat.specialCharacterAnimation = seat.stopAnimationManually = seat.setVehicleAnimation = true;
        });

        // A cart dropped onto the truck lands on its roof and rides along.
        var cart = s.Cart(truck.transform.position + Vector3.up * 2f);
        Tick(20);
        float roof = cart.transform.position.y;
        Vector3 onTruck = truck.transform.InverseTransformPoint(cart.transform.position);
        truck.transform.SetPositionAndRotation(truck.transform.position + new Vector3(0f, 0f, 3f), Quaternion.Euler(0f, 90f, 0f));
        Tick(2);
        Near(0f, Vector3.Distance(truck.transform.TransformPoint(onTruck), cart.transform.position), 0.01f);
        Near(90f, cart.transform.eulerAngles.y, 0.5f);

        // Picked up, it lets go of the truck: set down elsewhere, it stays when the truck drives on.
        TakeHandle(cart, roof + 0.05f);
        P.TeleportPlayer(Site + new Vector3(4f, 0.05f, 0f), true, 0f);
        Tick(3);
        Tap(Key.G);
        Tick(40);
        Vector3 down = cart.transform.position;
        truck.transform.SetPositionAndRotation(truck.transform.position + new Vector3(0f, 0f, 3f), Quaternion.identity);
        Tick(2);
        Near(0f, Vector3.Distance(down, cart.transform.position), 0.01f);
        Near(0f, down.y);

        // Pushed to the seat lifted by a reactor: taking the seat drops the cart and the lift.
        MountReactor(s, cart);
        TakeHandle(cart);
        P.TeleportPlayer(truck.transform.position + new Vector3(2.8f, -0.7f, 0f), true, 0f);
        Run(1f);
        Assert.True(CartLift.Current > 0f);
        Assert.Equal(100f, View(100f));
        Aim(seat.transform.position);
        Tap(Key.E);
        Assert.Same(seat, P.currentTriggerInAnimationWith);
        Assert.False(cart.isHeld || P.isHoldingObject);
        Assert.Equal(0f, CartLift.Current);
        Assert.Equal(1.28f, P.thisController.center.y, 2);

        // Seated, the field of view stays within 46-68.
        Assert.Equal(68f, View(100f));
        Assert.Equal(46f, View(20f));
        Tap(Key.Space);
        Assert.Null(P.currentTriggerInAnimationWith);
    }

    // Another cart's seat is no cruiser seat: the pushed cart stays in hand.
    [Fact]
    public void SeatOutsideAVehicleKeepsThePushedCart()
    {
        using var s = new Scene();
        var other = s.Cart(Site + new Vector3(-1f, 0f, 0f));
        var cart = s.Cart(Site + new Vector3(1f, 0f, 0f));
        TakeHandle(cart);
        Aim(SidePanel(other));
        Tap(Key.E);
        Tick(2);
        Assert.True(cart.isHeld && P.currentlyHeldObjectServer == cart);
        Assert.Null(P.currentTriggerInAnimationWith);
    }

    [Fact]
    public void DriftingCartThrowsSparksBlueOnBothSidesFromLevelTwo()
    {
        using var s = new Scene();
        var cart = s.Cart(Site);
        TakeHandle(cart);
        Assert.Null(cart.transform.Find("DriftSparks"));
        var sparks = cart.GetComponent<DriftSparks>();
        // Which side's sparks show, and what the streaks following each side are made of.
        string Shown() => string.Join(" ", new[] { "Left", "Right" }.Select(side =>
        {
            Transform cluster = cart.transform.Find("DriftSparks/" + side);
            if (cluster == null || !cluster.gameObject.activeSelf) return "-";
            return string.Join(",", sparks.StreakCards.Where(c => c.follow == cluster)
                .Select(c => c.card.sharedMaterial.name.Contains("Blue") ? "blue" : "orange").Distinct());
        }));

        // Charging while turning right: the inner (left) side sparks orange.
        Keyboard.current.Press(Key.W);
        Mouse.current.Press(0);
        Assert.True(TurnUntil(() => cart.IsDrifting, 1f));
        Tick();
        Assert.Equal("orange -", Shown());
        Assert.True(TurnUntil(() => cart.DriftLevel == 1, 1.5f));
        Assert.Equal("orange -", Shown());
        Assert.True(TurnUntil(() => cart.DriftLevel == 2, 1.5f));
        Tick();
        Assert.Equal("blue blue", Shown());

        // Still charging at speed after the drift, the sparks go on; the boost ends them.
        Assert.True(RunUntil(() => !cart.IsDrifting, 1f));
        Tick();
        Assert.True(cart.IsCharging && cart.Speed > 2f);
        Assert.Equal("blue blue", Shown());
        Mouse.current.Release(0);
        Tick();
        Assert.Equal("- -", Shown());
    }

    [Fact]
    public void CartSoundsPlayOnTheirEvents()
    {
        using var s = new Scene();
        s.Box("Wall", 8, Site + new Vector3(0f, 1.5f, 11.5f), new Vector3(6f, 3f, 1f));
        Item toy = StartOfRound.Instance.allItemsList.itemsList.First(i => i.itemName == "Toy robot");
        s.Spawn<GrabbableObject>(toy.spawnPrefab, Site + new Vector3(0f, 0.5f, 4f)).SetScrapValue(40);
        s.Spawn<EnemyAI>(StartOfRound.Instance.levels[1].Enemies[0].enemyType.enemyPrefab, Site + new Vector3(0f, 0f, 8f));
        var cart = s.Cart(Site);
        TakeHandle(cart);
        var source = cart.GetComponent<AudioSource>();
        source.OneShots.Clear();

        // Pushing rolls, charging hums, a full charge chimes; the boost scoops, rams, crashes.
        Keyboard.current.Press(Key.W);
        Mouse.current.Press(0);
        Run(0.5f);
        Assert.True(cart.rollAudio.isPlaying && cart.rollAudio.clip == CartAudio.Roll && cart.rollAudio.volume > 0.05f);
        Assert.True(cart.chargeAudio.isPlaying && cart.chargeAudio.clip == CartAudio.ChargeLoop);
        Assert.True(RunUntil(() => cart.ChargeReady, 1.5f));
        Mouse.current.Release(0);
        Assert.True(RunUntil(() => cart.CrashCount > 0, 2f), "no crash at the wall");
        Assert.False(cart.chargeAudio.isPlaying);
        Assert.Equal(new[] { CartAudio.Scoop, CartAudio.ChargeLevel2, CartAudio.Boost, CartAudio.Ram, CartAudio.Crash }, source.OneShots);

        // Hurt with loot aboard, it spills.
        P.DamagePlayer(5);
        Tick(3);
        Assert.Same(CartAudio.Spill, source.LastOneShot);

        // A drift skids and chimes its first level.
        P.TeleportPlayer(Site + new Vector3(0f, 0.05f, 0f), true, 0f);
        Mouse.current.Press(0);
        Assert.True(TurnUntil(() => cart.DriftLevel == 1, 2f));
        Assert.Same(CartAudio.ChargeLevel1, source.LastOneShot);
        Assert.True(cart.skidAudio.isPlaying && cart.skidAudio.clip == CartAudio.Skid);
        Keyboard.current.Release(Key.W);
        Tap(Key.G);

        // Sitting in it hops.
        Tick(40);
        P.TeleportPlayer(cart.transform.position + cart.transform.right * 1.5f, true, cart.transform.eulerAngles.y);
        Tick(5);
        Aim(SidePanel(cart));
        Tap(Key.E);
        Tick();
        Assert.Same(cart.hopTrigger, P.currentTriggerInAnimationWith);
        Assert.Same(CartAudio.Hop, source.LastOneShot);
        Tap(Key.Space);
        Assert.Null(P.currentTriggerInAnimationWith);
    }

    [Fact]
    public void ReactorSoundsPlayOnTheirEvents()
    {
        using var s = new Scene();
        var cart = s.Cart(Site);
        var reactor = MountReactor(s, cart);
        var sfx = reactor.GetComponent<AudioSource>();
        Assert.Contains(CartAudio.Ratchet, cart.GetComponent<AudioSource>().OneShots);
        Assert.Contains(CartAudio.Clank, sfx.OneShots);

        float burn = CartConfig.GasBurnTime.Value;
        try
        {
            CartConfig.GasBurnTime.Value = 0.5f;
            reactor.LoadItemSaveData(1);
            TakeHandle(cart);
            Keyboard.current.Press(Key.W);
            Mouse.current.Press(0);
            Tick(20);
            Assert.True(cart.IsThrusting);
            Assert.Same(CartAudio.JetStart, sfx.LastOneShot);
            Assert.True(reactor.jetAudio.isPlaying && reactor.jetAudio.clip == CartAudio.JetLoop);
            Assert.True(RunUntil(() => !cart.IsThrusting, 1f));
            Assert.Same(CartAudio.Overheat, sfx.LastOneShot);
            Assert.Equal(0, reactor.Gas);
        }
        finally { CartConfig.GasBurnTime.Value = burn; }
    }

    // A WAV file: RIFF header, fmt chunk, silent samples.
    private static byte[] Wav(short format, short channels, short bits, int dataBytes)
    {
        var m = new MemoryStream();
        var w = new BinaryWriter(m);
        w.Write("RIFFxxxxWAVEfmt ".ToCharArray());
        w.Write(16); w.Write(format); w.Write(channels); w.Write(22050);
        w.Write(22050 * channels * bits / 8); w.Write((short)(channels * bits / 8)); w.Write(bits);
        w.Write("data".ToCharArray()); w.Write(dataBytes); w.Write(new byte[dataBytes]);
        return m.ToArray();
    }

    // At start, a WAV named after a sound in the plug-ins' folder (first) or in GameAssets/Audio
    // replaces the generated one; one that can't be read leaves a warning and the generated sound.
    [Fact]
    public void WavFilesReplaceTheGeneratedSoundsAtStart()
    {
        string dir = Path.Combine(Path.GetTempPath(), "lgh-wav-" + Guid.NewGuid().ToString("N"));
        string plugins = Path.Combine(dir, "plugins"), audio = Path.Combine(plugins, "GameAssets", "Audio");
        try
        {
            Game.CopyPlugins(plugins);
            File.WriteAllBytes(Path.Combine(plugins, "boost.wav"), Wav(1, 1, 16, 400));
            File.WriteAllBytes(Path.Combine(audio, "boost.wav"), Wav(1, 1, 16, 400));
            File.WriteAllBytes(Path.Combine(audio, "hop.wav"), Wav(3, 2, 32, 800));
            File.WriteAllBytes(Path.Combine(audio, "crash.wav"), Wav(1, 1, 8, 400));
            // Empty chunks, then a fmt chunk cut short.
            byte[] cut = Wav(1, 1, 16, 400);
            File.WriteAllBytes(Path.Combine(plugins, "ram.wav"), cut.Take(12).Concat(new byte[24]).Concat(cut.Skip(12).Take(16)).ToArray());

            Game.RunExample(plugins, Path.Combine(dir, "game"), "", 60000);
            string[] log = File.ReadAllLines(Path.Combine(dir, "game", "BepInEx", "LogOutput.log"));
            string Line(string part) => log.FirstOrDefault(l => l.Contains(part)) ?? "";
            Assert.NotEmpty(Line("GONEHome 1.21.43 loaded"));
            Assert.StartsWith("[Info", Line("Using custom sound " + Path.Combine(plugins, "boost.wav")));
            Assert.StartsWith("[Info", Line("Using custom sound " + Path.Combine(audio, "hop.wav")));
            Assert.StartsWith("[Warning", Line("cart_crash: only 16-bit PCM or 32-bit float WAV is supported."));
            Assert.StartsWith("[Warning", Line("Could not load ram.wav:"));
            Assert.Single(log, l => l.Contains("Using custom sound") && l.Contains("boost.wav"));
            Assert.DoesNotContain(log, l => l.Contains("Using custom sound") && (l.Contains("crash.wav") || l.Contains("ram.wav")));
        }
        finally { Directory.Delete(dir, true); }
    }
}
