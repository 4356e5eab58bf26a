/*
 * Drives scripted in-game benches that move the local player, spawn items and a shopping cart,
 * record the run with BenchRecorder and then report pass/fail through Check. dx pushes a cart over
 * a line of spawned items and checks what it scoops and how its speed changes. dy loads a cart by
 * hand, brings it to a spawned CollectorItem, fires its interaction and checks that the load
 * reached the ship room and that sound was recorded. Each enumerator is a Unity coroutine:
 * MoveNext runs one step, stores what to yield and the next state number, and returns true until
 * the run ends. dz shows only its fields, constructor and Dispose here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;
using ImageConversion = UnityEngine.ImageConversion;
using Object = UnityEngine.Object;

namespace LethalGoHome;

internal static partial class SelfTest {
    private sealed partial class dx : IEnumerator<object>, IEnumerator, IDisposable {
        /// <summary>
        /// Both Current getters return adf, the value the last step yielded: a WaitForSeconds, the
        /// result of a helper such as GrabFromBehind or Shot, or null to resume next frame.
        /// </summary>
        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return adf;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return adf;
            }
        }

        /// <summary>
        /// The bench can't be rewound; starting it again needs a new instance.
        /// </summary>
        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        public bool MoveNext()
        {
            // Each case first sets ade to -1 so a re-entrant call in the middle of a step falls to
            // default and stops. It then stores the next state before returning true, so the
            // scheduler resumes at the following case.
            switch (ade)
            {
                default:
                    return false;
                case 0:
                    ade = -1;
                    adg = new cz();
                    adg.items = items;
                    // adh is the horizontal sideways axis. For dir = (0,0,1), Cross(up, dir) gives
                    // (1,0,0), which is used to stagger items sideways.
                    adh = Vector3.Cross(Vector3.up, dir).normalized;
                    // The cart is placed half - 2.2 back from center along dir. With half = 10 it
                    // sits 7.8 m behind center, leaving room ahead of it for the item line.
                    adi = center - dir * (half - 2.2f);
                    adg.cart = Spawn(CartPrefab.Prefab, adi, yaw) as ShoppingCartItem;
                    adf = new WaitForSeconds(1.5f);
                    ade = 1;
                    return true;
                case 1:
                {
                    ade = -1;
                    if (adg.cart == null)
                    {
                        Fail("collection bench", "no cart");
                        return false;
                    }
                    // The three named items plus vanilla, with any name that resolves to null
                    // dropped, so the line may be shorter than expected.
                    List<Item> small = new List<Item> { adg.aae("Lightbulb"), adg.aae("Juice pouch"), adg.aae("Small fanfare horn") }
                        .Concat(vanilla)
                        .Where(x => x != null)
                        .ToList();
                    // The two-handed item must be scrap with a GrabbableObject prefab that is
                    // neither a cart nor a JetReactorItem, so the check is about an ordinary heavy
                    // item.
                    Item twoHanded = adg.items.FirstOrDefault(x => x != null && x.isScrap && x.twoHanded && x.spawnPrefab != null
                        && x.spawnPrefab.GetComponent<GrabbableObject>() != null
                        && !(x.spawnPrefab.GetComponent<GrabbableObject>() is ShoppingCartItem)
                        && !(x.spawnPrefab.GetComponent<GrabbableObject>() is JetReactorItem));
                    Item tool = adg.aae("Flashlight") ?? adg.aae("Pro-flashlight") ?? adg.aae("Shovel");
                    adj = new List<GrabbableObject>();
                    float offset = 2.4f;
                    foreach (Item item in small)
                    {
                        // Items start 2.4 m ahead of the cart, 0.75 m apart. Even indices sit 0.1
                        // m to one side and odd ones 0.1 m to the other (Count % 2 * 0.2 - 0.1),
                        // so the cart must sweep a slight zigzag. With four items the offsets are
                        // 2.4, 3.15, 3.9 and 4.65, leaving offset at 5.4.
                        adj.Add(Spawn(item.spawnPrefab, adi + dir * offset + adh * (adj.Count % 2 * 0.2f - 0.1f), yaw));
                        offset += 0.75f;
                    }
                    // The two-handed item lands 0.3 m and the tool 1.3 m past the last small item
                    // (5.7 m and 6.7 m in the four-item case), so both lie in the cart's path
                    // after the scoopable ones.
                    adk = twoHanded != null ? Spawn(twoHanded.spawnPrefab, adi + dir * (offset + 0.3f), yaw) : null;
                    adl = tool != null ? Spawn(tool.spawnPrefab, adi + dir * (offset + 1.3f), yaw) : null;
                    foreach (GrabbableObject loot in adj)
                    {
                        if (loot.itemProperties.isScrap)
                        {
                            // Only scrap gets a value of 25, which feeds the LootValue shown in
                            // the scoop check.
                            loot.SetScrapValue(25);
                        }
                    }
                    adf = new WaitForSeconds(1.5f);
                    ade = 2;
                    return true;
                }
                case 2:
                    ade = -1;
                    Log("Collection line: " + string.Join(", ", adj.Select(g => g.itemProperties.itemName))
                        + "; two-handed: " + (adk != null ? adk.itemProperties.itemName : "none")
                        + "; tool: " + (adl != null ? adl.itemProperties.itemName : "none"));
                    // The yielded helper runs as a nested coroutine; state 3 resumes only after it
                    // finishes.
                    adf = GrabFromBehind(p, adg.cart);
                    ade = 3;
                    return true;
                case 3:
                    ade = -1;
                    // If the grab failed, the bench ends here and the recorder is never started.
                    if (!adg.cart.isHeld)
                    {
                        Fail("collection bench", "couldn't grab the cart");
                        return false;
                    }
                    // The player is moved 1.3 m behind the cart's spawn point, facing along dir,
                    // to push it.
                    p.TeleportPlayer(adi - dir * 1.3f, true, yaw, false, true);
                    adf = new WaitForSeconds(1f);
                    ade = 4;
                    return true;
                case 4:
                    ade = -1;
                    adm = new BenchRecorder();
                    // The recorder runs as its own coroutine on StartOfRound. This enumerator only
                    // polls adm.Done, so the push and the recording overlap in time.
                    StartOfRound.Instance.StartCoroutine(adm.Run(Path.Combine(BenchDir, "4_cart_collection"), 14f, 10f));
                    adf = new WaitForSeconds(1f);
                    ade = 5;
                    return true;
                case 5:
                    ade = -1;
                    // adn is the last seen ContentCount and ado the total pickups. adp and adq
                    // hold the sum and count of steady-speed samples, adr the peak speed near a
                    // pickup, adt the pickup timestamps and adv the elapsed push time. ads, the
                    // time since the last pickup, starts at 99 so no early frame counts as just
                    // after a pickup.
                    adn = adg.cart.ContentCount;
                    ado = 0;
                    adp = 0f;
                    adq = 0f;
                    adr = 0f;
                    ads = 99f;
                    adt = new List<string>();
                    adv = 0f;
                    return PushAlong();
                case 6:
                    ade = -1;
                    // adv grows by one frame's time per resume because PushAlong yields null.
                    adv += Time.deltaTime;
                    return PushAlong();
                case 7:
                    ade = -1;
                    return WaitForRecording();
                case 8:
                    ade = -1;
                    if (p.isHoldingObject)
                    {
                        p.DiscardHeldObject(false, null, default(Vector3), true);
                        adf = new WaitForSeconds(0.6f);
                        ade = 9;
                        return true;
                    }
                    return DespawnLeftovers();
                case 9:
                    ade = -1;
                    return DespawnLeftovers();
                case 10:
                    ade = -1;
                    return false;
            }
        }

        /// <summary>
        /// Runs once per frame for up to 9 s or until the recording stops. Frames are classed by
        /// time since the last pickup: more than 1.2 s (and more than 1.2 s into the push, to skip
        /// the start-up) counts as steady pushing, under 0.7 s counts toward the burst peak, and
        /// 0.7–1.2 s is ignored.
        /// </summary>
        private bool PushAlong()
        {
            if (adv < 9f && !adm.Done)
            {
                // externalForces is added to on every frame, so the shove is reapplied
                // continuously rather than once.
                p.externalForces += dir * 3.2f;
                HoldView(p, yaw, 28f);
                ads += Time.deltaTime;
                int count = adg.cart.ContentCount;
                // A rise of more than one in a frame counts every new item. Each rise resets ads
                // and logs the elapsed time, e.g. "3.4s".
                if (count > adn)
                {
                    ado += count - adn;
                    ads = 0f;
                    adt.Add($"{adv:0.0}s");
                    adn = count;
                }
                if (ads > 1.2f && adv > 1.2f)
                {
                    adp += adg.cart.Speed;
                    adq += 1f;
                }
                else if (ads < 0.7f)
                {
                    adr = Mathf.Max(adr, adg.cart.Speed);
                }
                adf = null;
                ade = 6;
                return true;
            }
            // Average steady speed. With no steady samples it is 0, so the burst check then passes
            // on any positive peak with at least one pickup.
            adu = adq > 0f ? adp / adq : 0f;
            return WaitForRecording();
        }

        /// <summary>
        /// Keeps the view held each frame until the recorder reports Done, then runs all the checks
        /// once.
        /// </summary>
        private bool WaitForRecording()
        {
            if (!adm.Done)
            {
                HoldView(p, yaw, 28f);
                adf = null;
                ade = 7;
                return true;
            }
            Log($"Recorded 4_cart_collection: {adm.Frames} frames in {adm.Seconds:0.0} s");
            // inCart is taken from the cart's child GrabbableObjects filtered by adg.aaf. The
            // two-handed, tool and no-circles checks below read it.
            adg.inCart = adg.cart.GetComponentsInChildren<GrabbableObject>().Where(new Func<GrabbableObject, bool>(adg.aaf)).ToList();
            int scooped = adj.Count(new Func<GrabbableObject, bool>(adg.aag));
            Check("cart scoops every small item it rolls over", scooped == adj.Count, $"{scooped}/{adj.Count} in the basket (pickups at {string.Join(", ", adt)}), loot value ${adg.cart.LootValue}");
            if (adk != null)
            {
                Check("two-handed items are left on the floor", !adg.inCart.Contains(adk), $"{adk.itemProperties.itemName} in cart: {adg.inCart.Contains(adk)}");
            }
            if (adl != null)
            {
                Check("tools are left on the floor", !adg.inCart.Contains(adl), $"{adl.itemProperties.itemName} in cart: {adg.inCart.Contains(adl)}");
            }
            // The burst check needs the post-pickup peak above 115% of steady speed: with a steady
            // 2.00 m/s the peak must exceed 2.30 m/s, and at least one pickup must have happened.
            Check("each pickup gives a speed burst", adr > adu * 1.15f && ado > 0, $"top speed just after a pickup {adr:0.00} m/s vs {adu:0.00} m/s steady pushing");
            Check("scooped items show no circles", adg.inCart.Sum(g => VisibleLoops(g)) == 0, $"{adg.inCart.Sum(g => VisibleLoops(g))} visible");
            // Shot's result is yielded, so cleanup starts only after it completes.
            adf = Shot("bench_collection_basket", new Func<Vector3>(adg.aah), new Func<Vector3>(adg.aai), null);
            ade = 8;
            return true;
        }

        private bool DespawnLeftovers()
        {
            // Only the two-handed item and the tool are despawned, and only if they still exist
            // and are spawned on the network.
            foreach (GrabbableObject leftover in new GrabbableObject[] { adk, adl }.Where(g => g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned))
            {
                leftover.NetworkObject.Despawn(true);
            }
            adf = new WaitForSeconds(0.5f);
            ade = 10;
            return true;
        }
    }

    /// <summary>
    /// Collector bench: the player drops anything held, three of the spawned items are placed in a
    /// cart, the cart is brought near a spawned CollectorItem, and its interaction is invoked while
    /// the run is recorded.
    /// </summary>
    private sealed class dy : IEnumerator<object>, IEnumerator, IDisposable {
        /// <summary>
        /// Current step; -1 while a step runs, -2 after Dispose, and any state without a case makes
        /// MoveNext return false.
        /// </summary>
        private int state;

        private object current;

        public List<Item> items;

        public PlayerControllerB p;

        public Vector3 dir;

        public Vector3 center;

        public float yaw;

        private db ctx;

        private Vector3 side;

        private Vector3 standPoint;

        private Vector3 collectorPos;

        private CollectorItem collector;

        private List<GrabbableObject> loot;

        private ShoppingCartItem cart;

        private List<GrabbableObject> loaded;

        private BenchRecorder recorder;

        private int index;

        [DebuggerHidden]
        public dy(int initialState)
        {
            state = initialState;
        }

        object IEnumerator<object>.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        object IEnumerator.Current
        {
            [DebuggerHidden]
            get
            {
                return current;
            }
        }

        [DebuggerHidden]
        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Drops references to spawned objects and helpers and sets state to -2, which falls to
        /// default in MoveNext, so a disposed bench can't resume.
        /// </summary>
        public void Dispose()
        {
            ctx = null;
            collector = null;
            loot = null;
            cart = null;
            loaded = null;
            recorder = null;
            state = -2;
        }

        public bool MoveNext()
        {
            switch (state)
            {
                default:
                    return false;
                case 0:
                    state = -1;
                    ctx = new db();
                    ctx.items = items;
                    ctx.sor = StartOfRound.Instance;
                    // A held item is dropped first so the scripted grabs start empty-handed, with
                    // 0.8 s for it to settle.
                    if (p.isHoldingObject)
                    {
                        p.DiscardHeldObject(false, null, default(Vector3), true);
                        current = new WaitForSeconds(0.8f);
                        state = 1;
                        return true;
                    }
                    return StepToStand();
                case 1:
                    state = -1;
                    return StepToStand();
                case 2:
                {
                    state = -1;
                    collectorPos = standPoint + dir * 2.6f;
                    // The collector stands 2.6 m ahead of the stand point, rotated to face back
                    // toward the player. It is spawned on the network so the interaction and
                    // shipping run on a networked object.
                    GameObject spawned = Object.Instantiate<GameObject>(CollectorPrefab.Prefab, collectorPos, Quaternion.LookRotation(-dir));
                    spawned.GetComponent<NetworkObject>().Spawn(true);
                    collector = spawned.GetComponent<CollectorItem>();
                    string[] names = new string[] { "Juice pouch", "Lightbulb", "Small fanfare horn", "Curled fanfare horn" };
                    loot = new List<GrabbableObject>();
                    // Items are spread sideways at (i - 1.5) * 0.45, i.e. -0.675, -0.225, 0.225
                    // and 0.675 m, 0.8 m ahead, with scrap values 30, 35, 40 and 45. A name that
                    // resolves to null is skipped, so loot can be shorter than names and its
                    // indices then no longer match them.
                    for (int i = 0; i < names.Length; i++)
                    {
                        Item item = ctx.aak(names[i]);
                        if (item != null)
                        {
                            GrabbableObject spawnedLoot = Spawn(item.spawnPrefab, standPoint + side * ((i - 1.5f) * 0.45f) + dir * 0.8f, yaw);
                            spawnedLoot.SetScrapValue(30 + i * 5);
                            loot.Add(spawnedLoot);
                        }
                    }
                    current = new WaitForSeconds(2.5f);
                    state = 3;
                    return true;
                }
                case 3:
                    state = -1;
                    // Aim point 0.6 m above the collector's origin, reused for aiming, the [E]
                    // press and the view held while recording.
                    ctx.face = collector.transform.position + Vector3.up * 0.6f;
                    Log($"Collector bench: Collector at {collectorPos}, items {string.Join(", ", loot.Select(g => g.itemProperties.itemName))}");
                    // The cart goes 1.2 m to the opposite side of the stand point, clear of the
                    // item row.
                    cart = Spawn(CartPrefab.Prefab, standPoint - side * 1.2f, yaw) as ShoppingCartItem;
                    current = new WaitForSeconds(1.5f);
                    state = 4;
                    return true;
                case 4:
                    state = -1;
                    loaded = new List<GrabbableObject>();
                    index = 0;
                    return LoadNext();
                case 5:
                    state = -1;
                    current = new WaitForSeconds(0.6f);
                    state = 6;
                    return true;
                case 6:
                    state = -1;
                    // If the grab didn't leave exactly this item in hand, it is skipped without
                    // trying to drop it into the cart.
                    if (p.currentlyHeldObjectServer != loot[index])
                    {
                        index++;
                        return LoadNext();
                    }
                    // Aims at the cart's floor height in the cart's own space, so the drop lands
                    // in the basket wherever the cart has turned.
                    Aim(p, cart.transform.TransformPoint(new Vector3(0f, CartPrefab.FloorTop, 0f)));
                    p.DiscardHeldObject(false, null, default(Vector3), true);
                    current = new WaitForSeconds(0.9f);
                    state = 7;
                    return true;
                case 7:
                    state = -1;
                    // An item counts as loaded only if it ended up parented under this cart; one
                    // that fell beside it is left out.
                    if (loot[index].GetComponentInParent<ShoppingCartItem>() == cart)
                    {
                        loaded.Add(loot[index]);
                    }
                    index++;
                    return LoadNext();
                case 8:
                    state = -1;
                    return ApproachCollector();
                case 9:
                    state = -1;
                    return StartRecording();
                case 10:
                    state = -1;
                    Aim(p, ctx.face);
                    // Invokes the collector trigger's onInteract with the player directly,
                    // standing in for pressing [E].
                    collector.trigger.onInteract.Invoke(p);
                    Log($"Collector bench: [E] pressed with {loaded.Count} items in the cart");
                    current = HoldLook(p, new Func<Vector3>(ctx.aam), 10f);
                    state = 11;
                    return true;
                case 11:
                {
                    state = -1;
                    Bounds bounds = ctx.sor.shipInnerRoomBounds.bounds;
                    // Aim point at the centre of the ship room, 0.25 m above its floor, for the
                    // final look while the load arrives.
                    ctx.drop = new Vector3(bounds.center.x, bounds.min.y + 0.25f, bounds.center.z);
                    current = HoldLook(p, new Func<Vector3>(ctx.aan), 4f);
                    state = 12;
                    return true;
                }
                case 12:
                case 13:
                    state = -1;
                    return WatchRecording();
                case 14:
                    state = -1;
                    return false;
            }
        }

        /// <summary>
        /// Sets the sideways axis (right of dir for a horizontal dir) and a stand point 1.2 m
        /// behind center, then moves the player there facing along dir.
        /// </summary>
        private bool StepToStand()
        {
            side = Vector3.Cross(Vector3.up, dir).normalized;
            standPoint = center - dir * 1.2f;
            p.TeleportPlayer(standPoint, true, yaw, false, true);
            current = new WaitForSeconds(1f);
            state = 2;
            return true;
        }

        /// <summary>
        /// Tries at most the first three items; index advances after every attempt, whether or not
        /// it succeeded. When finished, the cart is grabbed from behind if it exists; without a
        /// cart the loading and the push are skipped.
        /// </summary>
        private bool LoadNext()
        {
            if (index < 3 && index < loot.Count && cart != null)
            {
                current = GrabAt(p, loot[index], loot[index].transform.position);
                state = 5;
                return true;
            }
            if (cart != null)
            {
                current = GrabFromBehind(p, cart);
                state = 8;
                return true;
            }
            return ApproachCollector();
        }

        /// <summary>
        /// Moves the player along the Flat cart-to-collector offset by that distance less 1.6 m
        /// (not below 0), turned to face the collector. E.g. with the cart 4 m away the player
        /// jumps 2.4 m, keeping the same offset from the cart.
        /// </summary>
        private bool ApproachCollector()
        {
            if (cart != null)
            {
                Vector3 toCollector = Flat(collector.transform.position - cart.transform.position);
                p.TeleportPlayer(p.transform.position + toCollector.normalized * Mathf.Max(0f, toCollector.magnitude - 1.6f), true, Quaternion.LookRotation(toCollector.normalized).eulerAngles.y, false, true);
                current = new WaitForSeconds(0.8f);
                state = 9;
                return true;
            }
            return StartRecording();
        }

        /// <summary>
        /// The 5_collector recording starts before the interaction, and the view is held for 6 s so
        /// the run is captured from before [E].
        /// </summary>
        private bool StartRecording()
        {
            recorder = new BenchRecorder();
            StartOfRound.Instance.StartCoroutine(recorder.Run(Path.Combine(BenchDir, "5_collector"), 30f, 10f));
            current = HoldLook(p, new Func<Vector3>(ctx.aal), 6f);
            state = 10;
            return true;
        }

        /// <summary>
        /// Polls once per frame until the recording ends. Then it counts loaded items that pass
        /// ctx.aao and checks the load count, the shipping and the recorded sound.
        /// </summary>
        private bool WatchRecording()
        {
            if (!recorder.Done)
            {
                LookAt(p, ctx.face);
                current = null;
                state = 13;
                return true;
            }
            Log($"Recorded 5_collector: {recorder.Frames} frames in {recorder.Seconds:0.0} s, audio {BenchAudio.LastSeconds:0.0} s");
            int shipped = loaded.Count(new Func<GrabbableObject, bool>(ctx.aao));
            Check("Collector bench: three items loaded into the cart", loaded.Count == 3, $"{loaded.Count}/3");
            // Passes only if something was loaded, every loaded item passes ctx.aao, and the
            // collector reports used.
            Check("Collector bench: [E] takes the cart's load to the ship", loaded.Count > 0 && shipped == loaded.Count && collector.used, $"{shipped}/{loaded.Count} in the ship room, used {collector.used}");
            // The sound check needs over 15 s of audio with a peak above 0.01.
            Check("game sound was recorded", BenchAudio.LastSeconds > 15f && BenchAudio.LastPeak > 0.01f, $"{BenchAudio.LastSeconds:0.0} s, peak level {BenchAudio.LastPeak:0.000}");
            if (p.isHoldingObject)
            {
                p.DiscardHeldObject(false, null, default(Vector3), true);
                current = new WaitForSeconds(0.5f);
                state = 14;
                return true;
            }
            return false;
        }
    }

    private sealed partial class dz : IEnumerator<object>, IEnumerator, IDisposable {
        private int aei;

        private object aej;

        public List<Item> items;

        public PlayerControllerB p;

        public Vector3 start;

        public Vector3 dir;

        public float yaw;

        private cq aek;

        private Item ael;

        private Item aem;

        private Terminal aen;

        private string aeo;

        private string aep;

        private LightbulbItem aeq;

        private MethodInfo aer;

        private string aes;

        private HealthUpgradeItem aet;

        private LightbulbItem aeu;

        private GameObject aev;

        [DebuggerHidden]
        public dz(int initialState)
        {
            // Stores the starting step number.
            aei = initialState;
        }

        /// <summary>
        /// Drops every reference field and sets aei to -2.
        /// </summary>
        public void Dispose()
        {
            aek = null;
            ael = null;
            aem = null;
            aen = null;
            aeo = null;
            aep = null;
            aeq = null;
            aer = null;
            aes = null;
            aet = null;
            aeu = null;
            aev = null;
            aei = -2;
        }
    }
}
