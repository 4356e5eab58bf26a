/*
 * Runs a ship upgrade, bought at the terminal, that pulls shopping carts near the ship door into
 * the ship once it is owned. The host decides everything: clients send a request op on the Req
 * channel, and the host answers on the State channel with the owned flag, the price and a result
 * code. The host then drives cart moves through Move messages. A message meant for the local peer
 * skips the network: its bytes are wrapped in a reader and passed straight to the handler.
 * Register resets the shared static state for each session, and on the host it loads ownership
 * from the save file. Update runs the cart scan on the host every half second.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace LethalGoHome;

[HarmonyPatch]
internal sealed class CartMagnet : MonoBehaviour
{
    /// <summary>
    /// Host and clients must use matching names. The payloads are: Req carries one op byte; State
    /// carries the owned bool, the int price and the result byte; Move carries the op byte, the
    /// object id and a Vector3.
    /// </summary>
    private const string Req = "LGH_Magnet_Req_v1", State = "LGH_Magnet_State_v1", Move = "LGH_Magnet_Move_v1";
    /// <summary>
    /// The single component added by Create. Static handlers reach the visual and pendingDrops
    /// through it, and they skip that work while it is null.
    /// </summary>
    private static CartMagnet instance;
    /// <summary>
    /// owned mirrors the host's purchase state. synced turns true at once on the host, and on a
    /// client when the first State arrives; after that Update stops polling.
    /// </summary>
    private static bool owned, synced;
    private static string saveFile;
    /// <summary>
    /// The price shown in the terminal. On clients it comes from the host's State message, so the
    /// host's config value is the one displayed.
    /// </summary>
    private static int price;
    private GameObject visual;
    private static Mesh horseshoeCurve;
    /// <summary>
    /// Maps a cart's network id to the time before which the host won't ask the holder to drop that
    /// cart again.
    /// </summary>
    private readonly Dictionary<ulong, float> pendingDrops = new Dictionary<ulong, float>();
    /// <summary>
    /// nextCheck sets the host scan to every 0.5 s. nextSync spaces client state queries 3 s apart.
    /// </summary>
    private float nextCheck, nextSync;

    internal static void Create(Plugin plugin)
    {
        // Later calls keep the first component.
        if (instance == null) instance = plugin.gameObject.AddComponent<CartMagnet>();
    }

    internal static void Register()
    {
        var m = NetworkManager.Singleton;
        if (m == null || m.CustomMessagingManager == null) return;
        // Reset before anything is loaded, so ownership from an earlier session can't carry into
        // this one.
        owned = false; synced = false;
        price = Mathf.Max(0, CartConfig.MagnetPrice.Value);
        if (instance != null)
        {
            instance.pendingDrops.Clear();
            instance.nextSync = 0f;
            if (instance.visual != null) Destroy(instance.visual);
        }
        saveFile = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null;
        // Only the host reads the save. A missing key gives false. A load error is logged and
        // leaves owned false.
        if (m.IsServer && !string.IsNullOrEmpty(saveFile))
            try { owned = ES3.Load("LGH_CartMagnet", saveFile, false); }
            catch (Exception e) { Plugin.Log.LogWarning("Magnet save load: " + e.Message); }
        m.CustomMessagingManager.RegisterNamedMessageHandler(Req, OnRequest);
        m.CustomMessagingManager.RegisterNamedMessageHandler(State, OnState);
        m.CustomMessagingManager.RegisterNamedMessageHandler(Move, OnMove);
        // The host is the authority, so it counts as synced straight away. Clients stay unsynced
        // until a State message arrives.
        if (m.IsServer) { synced = true; instance?.RefreshVisual(); }
    }

    /// <summary>
    /// Gives the horizontal distance only when the heights differ by 8 or less; otherwise it
    /// returns infinity, so every range test fails. Example: offsets x=3, y=2, z=4 give 5; a y gap
    /// of 10 gives infinity.
    /// </summary>
    internal static float DoorDistance(Vector3 cart, Vector3 door) =>
        Mathf.Abs(cart.y - door.y) <= 8f
            ? new Vector2(cart.x - door.x, cart.z - door.z).magnitude
            : float.PositiveInfinity;

    /// <summary>
    /// Flips ownership without writing the save. It then broadcasts state with result 0, so no tip
    /// is shown.
    /// </summary>
    internal static bool DebugToggle()
    {
        owned = !owned;
        if (!owned && instance != null && instance.visual != null) Destroy(instance.visual);
        foreach (var client in NetworkManager.Singleton.ConnectedClientsIds) SendState(client, 0);
        return owned;
    }

    /// <summary>
    /// 96 bytes covers the largest payload, Move, which needs 1+8+12 bytes. Temp allocation means
    /// every writer is disposed through using.
    /// </summary>
    private static FastBufferWriter Writer() => new FastBufferWriter(96, Allocator.Temp);

    private static void Request(byte op)
    {
        var m = NetworkManager.Singleton;
        if (m == null || !m.IsListening || m.CustomMessagingManager == null) return;
        using var w = Writer();
        w.WriteValueSafe(op);
        // On the host the request is handled in place from the bytes just written, instead of
        // being sent over the network.
        if (m.IsServer)
        {
            using var r = new FastBufferReader(w, Allocator.Temp);
            OnRequest(m.LocalClientId, r);
        }
        else m.CustomMessagingManager.SendNamedMessage(Req, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
    }

    /// <summary>
    /// Matches only living, player-controlled players, so requests from dead or absent senders are
    /// ignored.
    /// </summary>
    private static PlayerControllerB Player(ulong id)
    {
        PlayerControllerB[] all = StartOfRound.Instance?.allPlayerScripts;
        if (all != null)
            foreach (PlayerControllerB p in all)
                if (p != null && p.isPlayerControlled && !p.isPlayerDead && p.actualClientId == id)
                    return p;
        return null;
    }

    /// <summary>
    /// Op 0 is a state query and op 1 is a purchase; other ops are dropped. Results: 1 bought, 2
    /// already owned, 3 too few credits, 4 failed (no terminal, no save file, or a save exception).
    /// Result 0 means state only.
    /// </summary>
    private static void OnRequest(ulong sender, FastBufferReader r)
    {
        NetworkManager m = NetworkManager.Singleton;
        if (m == null || !m.IsServer) return;
        r.ReadValueSafe(out byte op);
        if (Player(sender) == null) return;
        byte result = 0;
        if (op == 1)
        {
            Terminal t = UnityEngine.Object.FindObjectOfType<Terminal>();
            // The price is read again from config at the moment of purchase.
            int p = Mathf.Max(0, CartConfig.MagnetPrice.Value);
            // The save is written before owned and the credits change, so a save exception leaves
            // both untouched. Example: 500 credits and a price of 300 leave 200, synced to all
            // clients.
            if (owned) result = 2;
            else if (t == null || string.IsNullOrEmpty(saveFile)) result = 4;
            else if (t.groupCredits < p) result = 3;
            else
                try { ES3.Save("LGH_CartMagnet", true, saveFile); owned = true; t.groupCredits -= p; t.SyncGroupCreditsClientRpc(t.groupCredits, -1); result = 1; }
                catch (Exception e) { Plugin.Log.LogWarning("Magnet save failed: " + e.Message); result = 4; }
        }
        else if (op != 0) return;
        // A purchase updates every client, but only the buyer gets result 1 and sees a tip; the
        // others get 0. All other outcomes answer the sender only.
        if (result == 1)
            foreach (ulong c in m.ConnectedClientsIds) SendState(c, c == sender ? result : (byte)0);
        else SendState(sender, result);
    }

    /// <summary>
    /// The write order here must match the read order in OnState.
    /// </summary>
    private static void SendState(ulong client, byte result)
    {
        NetworkManager m = NetworkManager.Singleton;
        using var w = Writer();
        w.WriteValueSafe(owned);
        int p = Mathf.Max(0, CartConfig.MagnetPrice.Value);
        w.WriteValueSafe(p);
        w.WriteValueSafe(result);
        // For the local peer, the host's id is passed as the sender so OnState's sender check
        // passes.
        if (client == m.LocalClientId)
        {
            using var r = new FastBufferReader(w, Allocator.Temp);
            OnState(NetworkManager.ServerClientId, r);
        }
        else m.CustomMessagingManager.SendNamedMessage(State, client, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnState(ulong sender, FastBufferReader r)
    {
        // States that don't come from the host are ignored.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out bool o); r.ReadValueSafe(out int p); r.ReadValueSafe(out byte result);
        owned = o; price = p; synced = true;
        instance?.RefreshVisual();
        // Result 0 is a silent sync. Codes 1–3 get their own text; any other code, including 4,
        // shows the generic failure.
        if (result != 0 && HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Cart magnet", result == 1 ? "Magnet installed on the ship." : result == 2 ? "The ship already has the magnet." : result == 3 ? "Not enough credits." : "The magnet could not be purchased.", false, false, "LGH_Magnet");
    }

    /// <summary>
    /// Appends the listing to store pages, which are found by the placeholder in the node text, and
    /// only while the magnet isn't owned.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.TextPostProcess))]
    [HarmonyPostfix]
    private static void AddToStore(TerminalNode node, ref string __result)
    {
        if (node != null && node.displayText != null && node.displayText.Contains("[buyableItemsList]") && !owned)
            __result += $"\n* CART MAGNET // Price: ${price}\n  Type CART MAGNET for details.\n";
    }

    /// <summary>
    /// Returning false skips the game's own parser and uses the node set here; any other input
    /// returns true and parses normally.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), nameof(Terminal.ParsePlayerSentence))]
    [HarmonyPrefix]
    private static bool Command(Terminal __instance, ref TerminalNode __result)
    {
        string text = __instance.screenText != null ? __instance.screenText.text : null;
        if (text == null) return true;
        // textAdded counts the characters typed after the existing text, and the clamp keeps
        // Substring in range. Example: "  Buy CART\tmagnet " becomes "buy cart magnet".
        int count = Mathf.Clamp(__instance.textAdded, 0, text.Length);
        string sentence = string.Join(" ", text.Substring(text.Length - count).ToLowerInvariant().Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        if (sentence != "cart magnet" && sentence != "buy cart magnet") return true;
        TerminalNode result = ScriptableObject.CreateInstance<TerminalNode>();
        result.clearPreviousText = true;
        // Buying only sends the request. The outcome arrives later as a tip through OnState, so
        // the terminal text can't state it.
        if (owned) result.displayText = "\nCART MAGNET\n\nAlready installed on the ship.\n\n";
        else if (sentence == "cart magnet") result.displayText = $"\nCART MAGNET\n\nInstall for ${price}. Bring a shopping cart close to the ship door and the magnet attaches it inside.\nType BUY CART MAGNET to purchase.\n\n";
        else { Request(1); result.displayText = "\nCART MAGNET\n\nPurchase requested. The host will confirm the result.\n\n"; }
        __result = result;
        return false;
    }

    private void Update()
    {
        NetworkManager m = NetworkManager.Singleton; StartOfRound round = StartOfRound.Instance;
        if (m == null || !m.IsListening || round == null) return;
        // Runs every frame while networking is active, on the host and on clients.
        CartUpgrades.Tick();
        // A client that has no host state yet sends a query every 3 s until a State arrives.
        if (!m.IsServer && !synced && Time.time >= nextSync) { nextSync = Time.time + 3f; Request(0); }
        // RefreshVisual returns without building if the ship objects aren't ready, so this retries
        // every frame.
        if (owned && visual == null) RefreshVisual();
        // The scan runs only on the host, only while the ship has landed and isn't leaving, and at
        // most every 0.5 s.
        if (!m.IsServer || !owned || !round.shipHasLanded || round.shipIsLeaving || round.inShipPhase || round.shipDoorNode == null || round.shipInnerRoomBounds == null || Time.time < nextCheck) return;
        nextCheck = Time.time + 0.5f;
        foreach (ShoppingCartItem cart in ShoppingCartItem.AllCarts.ToArray())
        {
            // Skips carts that are despawned, already in the ship, or beyond the configured range.
            if (cart == null || cart.NetworkObject == null || !cart.NetworkObject.IsSpawned || cart.isInShipRoom ||
                DoorDistance(cart.transform.position, round.shipDoorNode.position) > CartConfig.MagnetRange.Value) continue;
            // A cart counts as hopping if its hop trigger is animating, or if any player is
            // parented under it or animating with its trigger; a hopping cart isn't moved.
            bool hopping = cart.hopTrigger != null && cart.hopTrigger.isPlayingSpecialAnimation;
            foreach (PlayerControllerB p in round.allPlayerScripts)
                if (p != null && (p.transform.IsChildOf(cart.transform) || (cart.hopTrigger != null && p.currentTriggerInAnimationWith == cart.hopTrigger))) { hopping = true; break; }
            if (hopping) continue;
            // The load is the cart itself (always 1 here, since carts in the ship were skipped)
            // plus each loose child item not already in the ship. Example: a cart holding three
            // items gives 4. MagnetRules.CanAttach then checks this load against the ship's item
            // count and capacity.
            int cartLoad = cart.isInShipRoom ? 0 : 1;
            foreach (var g in cart.GetComponentsInChildren<GrabbableObject>(true))
                if (g != null && g != cart && !g.isHeld && !g.isInShipRoom) cartLoad++;
            if (!MagnetRules.CanAttach(owned, round.shipHasLanded, round.shipIsLeaving, round.inShipPhase, hopping,
                DoorDistance(cart.transform.position, round.shipDoorNode.position), CartConfig.MagnetRange.Value,
                round.currentShipItemCount, cartLoad, round.maxShipItemCapacity)) continue;
            // For a held cart, the host asks the holder to drop it, at most once every 3 s per
            // cart. The attach happens on a later scan, once the cart is no longer held.
            if (cart.isHeld)
            {
                PlayerControllerB holder = cart.playerHeldBy;
                if (holder != null && (!pendingDrops.TryGetValue(cart.NetworkObjectId, out float until) || until <= Time.time))
                {
                    pendingDrops[cart.NetworkObjectId] = Time.time + 3f;
                    SendMove(holder.actualClientId, 0, cart.NetworkObjectId, Vector3.zero);
                }
                continue;
            }
            // The destination is the centre of the ship's inner bounds, 0.35 above their floor.
            // Every client gets the same move and reparents the cart locally.
            pendingDrops.Remove(cart.NetworkObjectId);
            Bounds r = round.shipInnerRoomBounds.bounds;
            var dest = new Vector3(r.center.x, r.min.y + 0.35f, r.center.z);
            foreach (var client in m.ConnectedClientsIds) SendMove(client, 1, cart.NetworkObjectId, dest);
        }
    }

    /// <summary>
    /// Op 0 asks the receiver to drop the cart; op 1 attaches it at the given position.
    /// </summary>
    private static void SendMove(ulong client, byte op, ulong id, Vector3 position)
    {
        NetworkManager m = NetworkManager.Singleton;
        using var w = Writer(); w.WriteValueSafe(op); w.WriteValueSafe(id); w.WriteValueSafe(position);
        if (client == m.LocalClientId) { using var r = new FastBufferReader(w, Allocator.Temp); OnMove(NetworkManager.ServerClientId, r); }
        else m.CustomMessagingManager.SendNamedMessage(Move, client, w, NetworkDelivery.ReliableSequenced);
    }

    private static void OnMove(ulong sender, FastBufferReader r)
    {
        // Only the host may move carts.
        if (sender != NetworkManager.ServerClientId) return;
        r.ReadValueSafe(out byte op); r.ReadValueSafe(out ulong id); r.ReadValueSafe(out Vector3 position);
        // Ids that are no longer spawned are ignored.
        if (NetworkManager.Singleton == null || !NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject obj)) return;
        ShoppingCartItem cart = obj.GetComponent<ShoppingCartItem>();
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        StartOfRound round = StartOfRound.Instance;
        if (cart == null || round == null) return;
        if (op == 0)
        {
            // Only the peer holding the cart drops it, and not while a grab animation is playing.
            if (local != null && local.currentlyHeldObjectServer == cart && cart.isHeld && !local.isGrabbingObjectAnimation)
                local.DiscardHeldObject();
        }
        else if (op == 1 && round.elevatorTransform != null)
        {
            // If the cart still looks held on this peer, the attach waits for the drop.
            if (cart.isHeld && instance != null) instance.StartCoroutine(WaitForDrop(cart, position));
            else Attach(cart, position);
        }
    }

    private static IEnumerator WaitForDrop(ShoppingCartItem cart, Vector3 dest)
    {
        // Real time is used, so the timescale doesn't affect the wait. After 5 s a still-held cart
        // is left where it is.
        float until = Time.realtimeSinceStartup + 5f;
        while (cart != null && cart.isHeld && Time.realtimeSinceStartup < until) yield return null;
        if (cart != null && !cart.isHeld) Attach(cart, dest);
    }

    /// <summary>
    /// Reparents the cart to the ship, keeping its world pose, then places it at the destination.
    /// The fall fields are set as if it had already landed there.
    /// </summary>
    private static void Attach(ShoppingCartItem cart, Vector3 dest)
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null || cart.isHeld) return;
        Transform ship = round.elevatorTransform;
        cart.parentObject = null;
        cart.transform.SetParent(ship, true);
        cart.transform.position = dest;
        // Both fall targets are in ship-local space, because the ship is now the parent.
        cart.startFallingPosition = ship.InverseTransformPoint(dest);
        cart.targetFloorPosition = cart.startFallingPosition;
        cart.fallTime = 1f;
        cart.hasHitGround = true;
        cart.reachedFloorTarget = true;
        GameNetcodeStuff.PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        // Only the local player's controller is used to mark the cart as inside the ship.
        if (local != null) local.SetItemInElevator(true, true, cart);
    }

    private void RefreshVisual()
    {
        // Removes the visual when the magnet isn't owned; when it is owned, the visual is built
        // only once.
        if (!owned)
        {
            if (visual != null) Destroy(visual);
            visual = null;
            return;
        }
        if (visual != null) return;
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null || round.shipDoorNode == null) return;
        CartVisuals.EnsureAssets();
        visual = new GameObject("CartMagnetVisual");
        visual.transform.SetParent(round.elevatorTransform, false);
        // outward runs from the room centre to the door, flattened against the ship's up axis.
        // Without room bounds it falls back to the ship's forward direction.
        Vector3 outward = round.shipInnerRoomBounds != null
            ? Vector3.ProjectOnPlane(round.shipDoorNode.position - round.shipInnerRoomBounds.bounds.center, round.elevatorTransform.up).normalized
            : round.elevatorTransform.forward;
        Vector3 position = round.shipDoorNode.position + outward * 1.1f + round.elevatorTransform.up * 2.2f;
        if (round.shipInnerRoomBounds != null)
        {
            Bounds r = round.shipInnerRoomBounds.bounds;
            // inwardReach approximates the half-width of the bounds along outward; doorDepth is
            // how far the door sits from the centre along outward. Example: outward (1,0,0),
            // extent x 5, door 4 out: the offset is 5−4+1.4=2.4, which is 1.4 past the bounds
            // face. The height is 2.9 above the floor.
            float inwardReach = Mathf.Abs(outward.x) * r.extents.x + Mathf.Abs(outward.z) * r.extents.z;
            float doorDepth = Vector3.Dot(round.shipDoorNode.position - r.center, outward);
            position = round.shipDoorNode.position + outward * (inwardReach - doorDepth + 1.4f);
            position.y = r.min.y + 2.9f;
        }
        visual.transform.position = position;
        // The 180° roll puts the arc, which is built below the origin, on top, with the pole tips
        // pointing down.
        visual.transform.rotation = Quaternion.LookRotation(outward, round.elevatorTransform.up) * Quaternion.Euler(0f, 0f, 180f);
        // The mesh is built once and shared by every rebuild.
        if (horseshoeCurve == null) horseshoeCurve = BuildHorseshoeCurve();
        var fluid = new GameObject("RoundedMagnet");
        fluid.transform.SetParent(visual.transform, false);
        fluid.AddComponent<MeshFilter>().sharedMesh = horseshoeCurve;
        fluid.AddComponent<MeshRenderer>().sharedMaterial = CartVisuals.plastic;
        AddBar("LeftArm", new Vector3(-0.5f, 0.115f, 0f), new Vector3(0.24f, 0.47f, 0.18f), CartVisuals.plastic);
        AddBar("RightArm", new Vector3(0.5f, 0.115f, 0f), new Vector3(0.24f, 0.47f, 0.18f), CartVisuals.plastic);
        AddBar("LeftPole", new Vector3(-0.5f, 0.44f, 0f), new Vector3(0.24f, 0.18f, 0.18f), CartVisuals.metal);
        AddBar("RightPole", new Vector3(0.5f, 0.44f, 0f), new Vector3(0.24f, 0.18f, 0.18f), CartVisuals.metal);
    }

    /// <summary>
    /// Needs visual to be set, because each bar is parented to it.
    /// </summary>
    private void AddBar(string name, Vector3 pos, Vector3 scale, Material material)
    {
        var bar = new GameObject(name);
        bar.transform.SetParent(visual.transform, false);
        bar.transform.localPosition = pos;
        bar.transform.localScale = scale;
        bar.AddComponent<MeshFilter>().sharedMesh = CartVisuals.cube;
        bar.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Builds the lower half-ring, angles π to 2π, between radius 0.38 and 0.62, 0.18 deep, centred
    /// 0.12 below the origin. Its open ends sit at x ±0.5 to line up with the arms. Each quad has
    /// its own vertices, so the recalculated normals stay flat across each face.
    /// </summary>
    private static Mesh BuildHorseshoeCurve()
    {
        const int Segments = 32;
        const float Inner = 0.38f, Outer = 0.62f, HalfDepth = 0.09f;
        Vector3 Point(float radius, float angle, float z) =>
            new Vector3(radius * Mathf.Cos(angle), -0.12f + radius * Mathf.Sin(angle), z);
        var vertices = new List<Vector3>();
        var triangles = new List<int>();
        // The vertex order (a,b,c then a,c,d) decides which side of the quad faces outward.
        void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            int start = vertices.Count;
            vertices.Add(a); vertices.Add(b); vertices.Add(c); vertices.Add(d);
            triangles.Add(start); triangles.Add(start + 1); triangles.Add(start + 2);
            triangles.Add(start); triangles.Add(start + 2); triangles.Add(start + 3);
        }
        for (int i = 0; i < Segments; i++)
        {
            // With 32 segments, each one spans π/32, about 5.6°.
            float a1 = Mathf.PI + i * Mathf.PI / Segments, a2 = Mathf.PI + (i + 1) * Mathf.PI / Segments;
            Vector3 outerBack1 = Point(Outer, a1, -HalfDepth), outerBack2 = Point(Outer, a2, -HalfDepth);
            Vector3 innerBack1 = Point(Inner, a1, -HalfDepth), innerBack2 = Point(Inner, a2, -HalfDepth);
            Vector3 outerFront1 = Point(Outer, a1, HalfDepth), outerFront2 = Point(Outer, a2, HalfDepth);
            Vector3 innerFront1 = Point(Inner, a1, HalfDepth), innerFront2 = Point(Inner, a2, HalfDepth);
            Quad(innerBack1, innerBack2, outerBack2, outerBack1);
            Quad(outerFront1, outerFront2, innerFront2, innerFront1);
            Quad(outerBack1, outerBack2, outerFront2, outerFront1);
            Quad(innerBack2, innerBack1, innerFront1, innerFront2);
        }
        var mesh = new Mesh { name = "Rounded horseshoe magnet" };
        mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
        return mesh;
    }
}
