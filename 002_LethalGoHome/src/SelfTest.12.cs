using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome;

internal static partial class SelfTest
{
    /// <summary>
    /// The full self-test on the host: ship checks first (handling, carrying, loading, radio, bulb
    /// health), then the jet reactor fitted to the cart, then the moon, whose checks expect the bulb
    /// state that BulbHealthTest leaves, then the departure, and the summary last.
    /// </summary>
    private static IEnumerator Run()
    {
        BeginChecks();
        Log("Waiting for the ship to settle...");
        yield return new WaitForSeconds(8f);

        StartOfRound sor = StartOfRound.Instance;
        PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        List<Item> items = sor.allItemsList.itemsList;
        // The tests run along the ship's longer floor axis, from its centre.
        Bounds bounds = sor.shipInnerRoomBounds.bounds;
        var (dir, half) = ShipAxis(bounds);
        Vector3 floor = new Vector3(bounds.center.x, p.transform.position.y, bounds.center.z);
        float yaw = Quaternion.LookRotation(dir).eulerAngles.y;

        ShoppingCartItem cart = Spawn(CartPrefab.Prefab, floor, yaw) as ShoppingCartItem;
        yield return new WaitForSeconds(1.5f);
        if (cart == null) { Fail("self-test", "no cart"); yield return Finish(); yield break; }
        yield return GrabFromBehind(p, cart);
        yield return HandlingTest(p, cart, floor, dir, half, yaw);
        yield return SlotsTest(p, cart, floor, dir, yaw);
        yield return LoadingRulesTest(p, cart, floor, dir, yaw);
        yield return RadioTest(items, p, floor, dir, yaw);
        yield return BulbHealthTest(items, p, floor, dir, yaw);
        // The moon's jet, turbine and Collector checks push a cart with a jet reactor and gas: one
        // is held, aimed at the cart and dropped, as a player fits it, then its gas is filled.
        Vector3 inward = Flat(bounds.center - cart.transform.position).normalized;
        GrabbableObject reactor = Spawn(ReactorPrefab.ReactorItem.spawnPrefab, cart.transform.position + inward * 1.3f, yaw);
        p.TeleportPlayer(cart.transform.position + inward * 2.6f + Vector3.up * 0.05f, true, Quaternion.LookRotation(-inward).eulerAngles.y);
        yield return new WaitForSeconds(1f);
        yield return GrabAt(p, reactor, reactor.transform.position);
        Aim(p, cart.transform.position);
        p.DiscardHeldObject();
        yield return new WaitForSeconds(ReactorInstaller.Duration + 0.5f);
        CartNetwork.RequestSetGas(cart, 3);
        yield return MoonTest(p, cart);
        yield return DepartureAndDineTest(p);
        yield return Finish();
    }

    // What the self-test and the item bench start with: counts at zero, the shot folder, and the
    // log watched for the mod's errors.
    private static void BeginChecks()
    {
        modErrors = 0;
        failed = 0;
        passed = 0;
        errorSamples.Clear();
        Directory.CreateDirectory(ShotDir);
        Application.logMessageReceived += OnLog;
    }

    // The ship's longer floor axis, and half its length.
    private static (Vector3 dir, float half) ShipAxis(Bounds bounds) =>
        bounds.size.x >= bounds.size.z
            ? (Vector3.right, bounds.size.x * 0.5f)
            : (Vector3.forward, bounds.size.z * 0.5f);

    private static IEnumerator BenchCollection(PlayerControllerB p, List<Item> items, Vector3 center, Vector3 dir,
        float half, float yaw, List<Item> vanilla) =>
        new dx(0) { p = p, items = items, center = center, dir = dir, half = half, yaw = yaw, vanilla = vanilla };

    private static IEnumerator BenchCollector(PlayerControllerB p, List<Item> items, Vector3 center, Vector3 dir, float yaw) =>
        new dy(0) { p = p, items = items, center = center, dir = dir, yaw = yaw };

    // Icons are sorted by x: each one must stand to the right of the one before, at another height.
    private static bool IsZigZagStep(RectTransform[] icons, int i) =>
        icons[i].anchoredPosition.x > icons[i - 1].anchoredPosition.x &&
        Mathf.Abs(icons[i].anchoredPosition.y - icons[i - 1].anchoredPosition.y) > 1f;

    private sealed partial class dx
    {
        private int ade;
        private object adf;
        private cz adg;
        private Vector3 adh, adi;
        private List<GrabbableObject> adj;
        private GrabbableObject adk, adl;
        private BenchRecorder adm;
        private int adn, ado;
        private float adp, adq, adr, ads, adu, adv;
        private List<string> adt;
        public List<Item> items, vanilla;
        public PlayerControllerB p;
        public Vector3 dir, center;
        public float half, yaw;

        public dx(int initialState)
        {
            ade = initialState;
        }

        public void Dispose()
        {
            adg = null;
            adj = null;
            adk = adl = null;
            adm = null;
            adt = null;
            ade = -2;
        }
    }

    // What the collection bench's lambdas share: the item list, the cart and what ended up in it.
    private sealed class cz
    {
        public List<Item> items;
        public ShoppingCartItem cart;
        public List<GrabbableObject> inCart;

        internal Item aae(string name) => items.FirstOrDefault(x => x != null && x.itemName == name);
        internal bool aaf(GrabbableObject g) => g != cart;
        internal bool aag(GrabbableObject g) => inCart.Contains(g);
        internal Vector3 aah() => cart.transform.position - cart.transform.forward * 1.6f + Vector3.up * 1.8f;
        internal Vector3 aai() => cart.transform.TransformPoint(new Vector3(0f, CartPrefab.FloorTop, 0f));
    }

    // What the Collector bench's lambdas share: where to look and where the load lands.
    private sealed class db
    {
        public List<Item> items;
        public StartOfRound sor;
        public Vector3 face, drop;

        internal Item aak(string name) => items.FirstOrDefault(x => x != null && x.itemName == name);
        internal Vector3 aal() => face;
        internal Vector3 aam() => face;
        internal Vector3 aan() => drop;
        internal bool aao(GrabbableObject g) => g != null && sor.shipInnerRoomBounds.bounds.Contains(g.transform.position);
    }

    // What BulbHealthTest's zig-zag lambda shares.
    private sealed class cq
    {
        public RectTransform[] bulbIcons;
    }

    // BulbHealthTest as an iterator object: it runs the routine itself.
    private sealed partial class dz
    {
        private IEnumerator body;

        object IEnumerator<object>.Current => aej;
        object IEnumerator.Current => aej;

        void IEnumerator.Reset() => throw new NotSupportedException();

        public bool MoveNext()
        {
            if (aei == 0) { body = BulbHealthTest(items, p, start, dir, yaw); aei = 1; }
            if (aei != 1 || !body.MoveNext()) { aei = -1; return false; }
            aej = body.Current;
            return true;
        }
    }
}
