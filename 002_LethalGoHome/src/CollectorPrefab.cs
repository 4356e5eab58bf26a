/*
 * Builds a networked collector prefab, runs each collector instance, and places collectors on the
 * server after a level's scrap is spawned. Create must run before any spawn, because every spawn
 * path instantiates its Prefab. A collector hooks its child trigger so the owning player can ask
 * CollectorNetwork for a delivery. It refreshes its hover tip from the local player's held cart
 * four times a second, and on the server it expires reservations and despawns itself after the
 * ship leaves. Spawning waits, then fills each allowed slot from shuffled AI nodes reachable from
 * entrance anchors, falling back to the other side and then to the ring around an entrance. The
 * search is spread across frames.
 */
using GameNetcodeStuff;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace LethalGoHome;

internal static class CollectorPrefab
{
    /// <summary>
    /// Set by Create; every instantiate call in this file clones it.
    /// </summary>
    internal static GameObject Prefab;

    internal static void Create()
    {
        Prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeCollector");
        Prefab.layer = 6;
        var network = Prefab.GetComponent<NetworkObject>();
        // Parent changes are not synced by netcode, and the object survives its owner
        // disconnecting.
        network.AutoObjectParentSync = false;
        network.DontDestroyWithOwner = true;

        // The solid body spans heights 0 to 1.2, and the trigger box below spans -0.05 to 1.25 and
        // is wider, so it encloses the body on every side.
        var solid = Prefab.AddComponent<BoxCollider>();
        solid.center = new Vector3(0f, 0.6f, 0f);
        solid.size = new Vector3(0.6f, 1.2f, 0.6f);

        var interactionHost = new GameObject("Collector interaction");
        interactionHost.transform.SetParent(Prefab.transform, false);
        interactionHost.layer = 9;
        CartPrefab.TrySetTag(interactionHost, "InteractTrigger");
        var box = interactionHost.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = new Vector3(0f, 0.6f, 0f);
        box.size = new Vector3(1.05f, 1.3f, 1.05f);
        var trigger = interactionHost.AddComponent<InteractTrigger>();
        trigger.hoverTip = "Send items to ship : [E]";
        trigger.disabledHoverTip = "Collector already used";
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = true;
        // Every event field gets a fresh instance, so Start's AddListener on onInteract has an
        // object to attach to.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();
        // The trigger is handed over directly; Start searches the children for one only when this
        // reference is null.
        Prefab.AddComponent<CollectorItem>().trigger = trigger;
    }
}

internal sealed class CollectorItem : MonoBehaviour
{
    internal InteractTrigger trigger;
    /// <summary>
    /// Maps ids resolved through CollectorNetwork.Find to realtimeSinceStartup deadlines; entries
    /// are dropped once the item is missing, no longer held, or past its deadline.
    /// </summary>
    internal readonly Dictionary<ulong, float> reservations = new Dictionary<ulong, float>();
    internal CollectorPreview visual;
    /// <summary>
    /// Once true, the trigger stays non-interactable and the disabled tip reads "already used".
    /// </summary>
    internal bool used;
    internal int visualGeneration;
    /// <summary>
    /// Game-time deadline that throttles the tip refresh in Update.
    /// </summary>
    private float nextTip;
    /// <summary>
    /// Records that this collector has been on a moon; it feeds CollectorRules.ShouldLeave.
    /// </summary>
    private bool wasOnMoon;
    /// <summary>
    /// Set before the despawn request, so later frames never request it again.
    /// </summary>
    private bool leaving;
    /// <summary>
    /// Looks the component up on every access.
    /// </summary>
    internal NetworkObject Net => GetComponent<NetworkObject>();

    private void Start()
    {
        if (trigger == null) trigger = GetComponentInChildren<InteractTrigger>(true);
        if (trigger != null) trigger.onInteract.AddListener(Interact);
        visual = gameObject.AddComponent<CollectorPreview>();
        // When Load reports failure, the preview component is removed again and the collector runs
        // without it.
        if (!visual.Load(false, false)) Destroy(visual);
        StartCoroutine(RequestInitialState());
    }

    private IEnumerator RequestInitialState()
    {
        // After the two-second wait the behaviour may already be destroyed or its object
        // despawned, so both are rechecked before asking for state.
        yield return new WaitForSeconds(2f);
        if (this != null && Net != null && Net.IsSpawned) CollectorNetwork.RequestState(this);
    }

    private void Interact(PlayerControllerB player)
    {
        // Only the player controller owned by this machine sends the request, so other clients
        // seeing the same interaction send no duplicate.
        if (player != null && player.IsOwner) CollectorNetwork.RequestDelivery(this);
    }

    private void LeaveWithTheShip()
    {
        var manager = NetworkManager.Singleton;
        var round = StartOfRound.Instance;
        // Runs only on the server, only while spawned, and only until leaving is set.
        if (leaving || manager == null || !manager.IsServer || round == null || Net == null || !Net.IsSpawned) return;
        // While neither inShipPhase nor shipIsLeaving holds, the collector only records that it
        // has been on a moon.
        if (!round.inShipPhase && !round.shipIsLeaving) { wasOnMoon = true; return; }
        if (!CollectorRules.ShouldLeave(wasOnMoon, round.shipIsLeaving, round.inShipPhase)) return;
        leaving = true;
        Plugin.Log.LogInfo("Collector: removed as the ship left.");
        CollectorNetwork.ReleaseAndDespawn(this);
    }

    private void Update()
    {
        LeaveWithTheShip();
        // Below this point work runs at most every 0.25 s; the leave check above still runs every
        // frame.
        if (trigger == null || Time.time < nextTip) return;
        nextTip = Time.time + 0.25f;
        // Reservations expire only on the server.
        if (reservations.Count > 0 && NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) ExpireReservations();
        var player = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        var cart = player != null ? player.currentlyHeldObjectServer as ShoppingCartItem : null;
        // The count caps at 15: a cart holding 20 items shows "Send 15 items", and a count of 1
        // drops the plural s.
        int count = cart != null ? Mathf.Min(cart.ContentCount, 15) : 0;
        trigger.hoverTip = $"Send {count} item{(count == 1 ? "" : "s")} from your cart to the ship : {ControlLabels.Interact}";
        // Chooses the disabled tip in priority order: already used, then no cart held, then an
        // empty cart.
        trigger.disabledHoverTip = used ? "Collector already used" : cart == null ? "Push your cart here to send its load" : "Your cart is empty";
        trigger.interactable = !used && count > 0;
    }

    /// <summary>
    /// Counts only direct children of this transform that no player or enemy holds, and includes
    /// inactive children because of the true argument.
    /// </summary>
    internal List<GrabbableObject> Contents()
    {
        return GetComponentsInChildren<GrabbableObject>(true)
            .Where(x => x != null && x.transform.parent == transform && !x.isHeld && !x.isHeldByEnemy)
            .ToList();
    }

    internal void ExpireReservations()
    {
        // Keys are copied to an array first, because entries are removed during the loop.
        foreach (var id in reservations.Keys.ToArray())
        {
            var item = CollectorNetwork.Find<GrabbableObject>(id);
            if (item == null || !item.isHeld || Time.realtimeSinceStartup >= reservations[id]) reservations.Remove(id);
        }
    }

    internal Vector3 NextPosition(int count)
    {
        // Lays items out in rows of five, 0.23 apart and centred on x, with rows 0.18 higher each:
        // count 7 gives x 0 and y 0.43, and count 0 gives x -0.46 and y 0.25.
        return new Vector3((count % 5 - 2) * 0.23f, 0.25f + (count / 5) * 0.18f, -0.65f);
    }

    private void OnDestroy()
    {
        var round = StartOfRound.Instance;
        if (round == null || round.propsContainer == null) return;
        // Children are destroyed with their parent, so the contents are moved to the props
        // container first, keeping their world positions.
        foreach (var item in Contents()) item.transform.SetParent(round.propsContainer, true);
    }
}

[HarmonyLib.HarmonyPatch]
internal static class CollectorSpawning
{
    private const int FloorMask = 301992193;

    /// <summary>
    /// On the server only, after four seconds, places one collector 1.4 units to the elevator's
    /// right of the first player spawn point, or of the elevator when that list is empty or null.
    /// </summary>
    internal static IEnumerator SpawnDebugInShip()
    {
        yield return new WaitForSeconds(4f);
        var round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) yield break;
        Vector3 origin = round.playerSpawnPositions != null && round.playerSpawnPositions.Length != 0 ? round.playerSpawnPositions[0].position : round.elevatorTransform.position;
        Object.Instantiate(CollectorPrefab.Prefab, origin + round.elevatorTransform.right * 1.4f, round.elevatorTransform.rotation).GetComponent<NetworkObject>().Spawn(true);
        Plugin.Log.LogInfo("Collector: spawned debug NPC in ship.");
    }

    [HarmonyLib.HarmonyPatch(typeof(RoundManager), nameof(RoundManager.SpawnScrapInLevel))]
    [HarmonyLib.HarmonyPostfix]
    private static void OnLevelGenerated(RoundManager __instance)
    {
        // The postfix runs on every machine; only the server continues, and only when the
        // collector is enabled in config.
        if (!CartConfig.CollectorEnabled.Value || NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
        __instance.StartCoroutine(SpawnWhenReady(__instance));
    }

    private static IEnumerator SpawnWhenReady(RoundManager round)
    {
        yield return new WaitForSeconds(2f);
        // After the wait the ship may already be leaving, or the level may not spawn enemies and
        // scrap; either ends the search.
        if (round == null || StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving ||
            round.currentLevel == null || !round.currentLevel.spawnEnemiesAndScrap) yield break;
        // Any weather other than None counts as stormy for the spawn limit.
        bool stormy = round.currentLevel.currentWeather != LevelWeatherType.None;
        int possible = CollectorRules.SpawnLimit(round.currentLevel.riskLevel, stormy);
        if (possible == 0) yield break;

        // Shuffles by sorting on a random key per node. TrySpawn removes nodes from the front of
        // these shared lists, so a node used or rejected for one slot is never retried for later
        // slots.
        var inside = (round.insideAINodes ?? System.Array.Empty<GameObject>()).Where(n => n != null).OrderBy(_ => Random.value).ToList();
        var outside = (round.outsideAINodes ?? System.Array.Empty<GameObject>()).Where(n => n != null).OrderBy(_ => Random.value).ToList();
        // When the round has no outside nodes, tagged scene objects are searched instead.
        if (outside.Count == 0) outside = GameObject.FindGameObjectsWithTag("OutsideAINode").Where(n => n != null).OrderBy(_ => Random.value).ToList();
        var indoorAnchors = EntranceAnchors(true);
        var outdoorAnchors = EntranceAnchors(false);
        var used = new List<Vector3>();
        int indoors = 0, outdoors = 0;
        var spawnTimer = System.Diagnostics.Stopwatch.StartNew();
        // A one-element array carries TrySpawn's result out, since an iterator cannot take ref or
        // out parameters.
        var success = new bool[1];
        for (int i = 0; i < possible; i++)
        {
            // Each slot rolls separately: a chance of 0 or less skips every slot, and a chance of
            // 1 or more skips none.
            if (CartConfig.CollectorSpawnChance.Value <= 0f ||
                (CartConfig.CollectorSpawnChance.Value < 1f && Random.value >= CartConfig.CollectorSpawnChance.Value)) continue;
            bool indoor = CollectorRules.PreferIndoor(Random.value, CartConfig.CollectorIndoorChance.Value);
            var attempts = indoor ? inside : outside;
            var fallback = indoor ? outside : inside;
            // Yielding the nested enumerator runs TrySpawn to completion before the result is
            // read.
            yield return TrySpawn(attempts, used, indoor ? indoorAnchors : outdoorAnchors, success);
            if (success[0]) { if (indoor) indoors++; else outdoors++; continue; }
            yield return TrySpawn(fallback, used, indoor ? outdoorAnchors : indoorAnchors, success);
            // A success from the fallback list counts toward the other side, so an indoor slot
            // filled from outside nodes raises outdoors. When both lists fail, the entrance ring
            // is tried and counted as indoors.
            if (success[0]) { if (indoor) outdoors++; else indoors++; }
            else if (TrySpawnAtMainEntrance(used)) { indoors++; Plugin.Log.LogInfo("Collector: using the supported main entrance room fallback."); }
        }
        Plugin.Log.LogInfo($"Collector: spawned {indoors} inside and {outdoors} outside of {possible} possible slots on {round.currentLevel.riskLevel} (weather={stormy}); search took {spawnTimer.ElapsedMilliseconds} ms, spread over frames (longest step {LongestStepMs:0.0} ms).");
    }

    /// <summary>
    /// For inside true, keeps entrances whose isEntranceToBuilding is false, and the reverse for
    /// outside. Each point is snapped to the NavMesh within 4 units and kept only if the snap moved
    /// it less than 2 units vertically. Outdoor anchors also include the ship's outside spawn
    /// position.
    /// </summary>
    private static List<Vector3> EntranceAnchors(bool inside)
    {
        var anchors = new List<Vector3>();
        foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance == null || !entrance.gameObject.activeInHierarchy || entrance.isEntranceToBuilding == inside) continue;
            Vector3 point = entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            if (NavMesh.SamplePosition(point, out var hit, 4f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - point.y) < 2f) anchors.Add(hit.position);
        }
        if (!inside && StartOfRound.Instance != null && StartOfRound.Instance.outsideShipSpawnPosition != null)
        {
            var ship = StartOfRound.Instance.outsideShipSpawnPosition.position;
            if (NavMesh.SamplePosition(ship, out var hit, 4f, NavMesh.AllAreas) && Mathf.Abs(hit.position.y - ship.y) < 2f) anchors.Add(hit.position);
        }
        return anchors;
    }

    /// <summary>
    /// Casts down from 0.6 above the centre and four points 0.25 away on x and z, each over 1.4
    /// units. Every ray must hit a surface no steeper than normal.y 0.7, about 46 degrees, within
    /// 0.45 of the given height.
    /// </summary>
    private static bool Supported(Vector3 at)
    {
        int layers = FloorMask;
        Vector3[] offsets = { Vector3.zero, Vector3.right * 0.25f, Vector3.left * 0.25f, Vector3.forward * 0.25f, Vector3.back * 0.25f };
        foreach (var offset in offsets)
        {
            if (!Physics.Raycast(at + offset + Vector3.up * 0.6f, Vector3.down, out var hit, 1.4f, layers, QueryTriggerInteraction.Ignore)) return false;
            if (hit.normal.y < 0.7f || Mathf.Abs(hit.point.y - at.y) > 0.45f) return false;
        }
        return true;
    }

    /// <summary>
    /// Largest time slice of the spawn search in milliseconds, kept as a maximum and shown in the
    /// summary log.
    /// </summary>
    internal static float LongestStepMs;

    private static IEnumerator TrySpawn(List<GameObject> candidates, List<Vector3> placed, List<Vector3> anchors, bool[] result)
    {
        result[0] = false;
        // With no anchors, nothing is reachable, so the call fails without consuming any
        // candidates.
        if (anchors.Count == 0) yield break;
        var path = new NavMeshPath();
        int checkedCount = 0;
        var step = System.Diagnostics.Stopwatch.StartNew();
        // At most 80 candidates are consumed per call, whether or not they pass.
        while (candidates.Count > 0 && checkedCount++ < 80)
        {
            // Once a slice exceeds 2 ms, the search waits a frame before checking the next
            // candidate, keeping each frame's share short.
            if (step.Elapsed.TotalMilliseconds > 2) { LongestStepMs = Mathf.Max(LongestStepMs, (float)step.Elapsed.TotalMilliseconds); yield return null; step.Restart(); }
            var graphNode = candidates[0];
            candidates.RemoveAt(0);
            if (graphNode == null || !NavMesh.SamplePosition(graphNode.transform.position, out var onNavMesh, 2f, NavMesh.AllAreas)) continue;
            // Rejects a point closer than 12 units to any collector placed earlier in this round's
            // search.
            if (!Supported(onNavMesh.position) || placed.Any(p => Vector3.Distance(p, onNavMesh.position) < 12f)) continue;
            bool reachable = false;
            // One NavMeshPath is reused; a complete path from any single anchor is enough.
            foreach (var anchor in anchors) if (NavMesh.CalculatePath(anchor, onNavMesh.position, NavMesh.AllAreas, path) && path.status == NavMeshPathStatus.PathComplete) { reachable = true; break; }
            if (!reachable) continue;
            // Frames may have passed since the search began, so the ship is checked again right
            // before spawning.
            if (StartOfRound.Instance == null || StartOfRound.Instance.shipIsLeaving) yield break;
            Object.Instantiate(CollectorPrefab.Prefab, onNavMesh.position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<NetworkObject>().Spawn(true);
            placed.Add(onNavMesh.position);
            result[0] = true;
            LongestStepMs = Mathf.Max(LongestStepMs, (float)step.Elapsed.TotalMilliseconds);
            yield break;
        }
        LongestStepMs = Mathf.Max(LongestStepMs, (float)step.Elapsed.TotalMilliseconds);
    }
    /// <summary>
    /// Tries rings of radius 1.5, 2.2 and 3 around each active entrance with id 0 whose
    /// isEntranceToBuilding is false, the kind the indoor anchors use. Each ring is probed in 12
    /// steps of 30 degrees; step 3 lies at centre plus (0, 0, radius).
    /// </summary>
    private static bool TrySpawnAtMainEntrance(List<Vector3> placed)
    {
        foreach (var entrance in Object.FindObjectsOfType<EntranceTeleport>())
        {
            if (entrance == null || !entrance.gameObject.activeInHierarchy || entrance.isEntranceToBuilding || entrance.entranceId != 0) continue;
            Vector3 center = entrance.entrancePoint != null ? entrance.entrancePoint.position : entrance.transform.position;
            foreach (float radius in new[] { 1.5f, 2.2f, 3f })
            {
                for (int step = 0; step < 12; step++)
                {
                    float angle = step * Mathf.PI / 6f;
                    Vector3 point = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // Drops the probe onto the floor with a ray starting 1.5 above and reaching 3
                    // down; points with no floor are skipped.
                    if (!Physics.Raycast(point + Vector3.up * 1.5f, Vector3.down, out var floor, 3f, FloorMask, QueryTriggerInteraction.Ignore)) continue;
                    point.y = floor.point.y;
                    // Rejects points more than 1.5 off the door height, unsupported points, points
                    // within 1.5 of a placed collector, and points whose capsule from 0.35 to 1.1
                    // up with radius 0.25 overlaps geometry.
                    if (Mathf.Abs(point.y - center.y) > 1.5f || !Supported(point) || placed.Any(p => Vector3.Distance(p, point) < 1.5f) ||
                        Physics.CheckCapsule(point + Vector3.up * 0.35f, point + Vector3.up * 1.1f, 0.25f, FloorMask, QueryTriggerInteraction.Ignore)) continue;
                    Vector3 doorLevel = center + Vector3.up * 0.7f;
                    Vector3 spawnLevel = point + Vector3.up * 0.7f;
                    // Requires a clear line at 0.7 height from the door to the point, so the
                    // collector is not behind a wall.
                    if (Physics.Linecast(doorLevel, spawnLevel, FloorMask, QueryTriggerInteraction.Ignore)) continue;
                    Object.Instantiate(CollectorPrefab.Prefab, point, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<NetworkObject>().Spawn(true);
                    placed.Add(point);
                    return true;
                }
            }
        }
        // Reached only when no probe around any qualifying entrance passed every check.
        Plugin.Log.LogWarning("Collector entrance fallback: no supported, clear space found near the main entrance.");
        return false;
    }
}
