// Game stand-in: the round manager (builds the level, spawns scrap and enemies, counts collected scrap). A plain stand-in, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public StartOfRound playersManager;
    public SelectableLevel currentLevel;
    public GameObject[] insideAINodes = new GameObject[0], outsideAINodes = new GameObject[0];
    public Transform spawnedScrapContainer;
    public float scrapValueMultiplier = 0.4f, currentMaxInsidePower;
    public int scrapCollectedInLevel, totalScrapValueInLevel;
    readonly HashSet<GrabbableObject> collected = new();
    GameObject levelRoot;

    void Awake() => Instance = this;

    /// <summary>Builds the level's outside and facility around the ship, then spawns its scrap.</summary>
    internal void LoadNewLevel(SelectableLevel level)
    {
        if (levelRoot != null) Destroy(levelRoot);
        currentLevel = level;
        currentMaxInsidePower = level.maxEnemyPowerCount;
        scrapCollectedInLevel = totalScrapValueInLevel = 0;
        collected.Clear();
        levelRoot = new GameObject("Level " + level.sceneName);
        // A fixed layout stands in for the game's generated interior: two flat box floors and one
        // entrance on each side, outside at ground level and inside 200 units below.
        Floor("Ground", new Vector3(0f, -0.5f, 0f), new Vector3(400f, 1f, 400f));
        Floor("FacilityFloor", new Vector3(0f, -200.5f, 0f), new Vector3(140f, 1f, 140f));
        spawnedScrapContainer = new GameObject("SpawnedScrap").transform;
        spawnedScrapContainer.SetParent(levelRoot.transform, false);
        var outside = new List<GameObject>();
        for (int i = 0; i < 24; i++)
        {
            // 24 outside nodes, one every 15 degrees, on four rings: dist is 14 + (i % 4) * 12,
            // giving 14, 26, 38 and 50, so i = 5 sits at 75 degrees, 26 units out; the 7 by 7 loop
            // below gives 49 inside nodes 15 units apart.
            float angle = i * 15f, dist = 14f + (i % 4) * 12f;
            outside.Add(Node("OutsideAINode", Quaternion.Euler(0f, angle, 0f) * new Vector3(-dist, 0f, 0f)));
        }
        var inside = new List<GameObject>();
        for (int x = -3; x <= 3; x++)
            for (int z = -3; z <= 3; z++) inside.Add(Node("AINode", new Vector3(x * 15f, -200f, z * 15f)));
        outsideAINodes = outside.ToArray();
        insideAINodes = inside.ToArray();
        Entrance(new Vector3(-60f, 0f, 30f), true);
        Entrance(new Vector3(0f, -200f, -50f), false);
        if (level.spawnEnemiesAndScrap) SpawnScrapInLevel();
    }

    void Floor(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name) { layer = StandInContent.RoomLayer };
        go.transform.SetParent(levelRoot.transform, false);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
    }

    GameObject Node(string tag, Vector3 at)
    {
        var go = new GameObject(tag) { tag = tag };
        go.transform.SetParent(levelRoot.transform, false);
        go.transform.position = at;
        return go;
    }

    void Entrance(Vector3 at, bool outside)
    {
        var go = Node("EntranceTeleport", at);
        var point = new GameObject("EntrancePoint").transform;
        point.SetParent(go.transform, false);
        point.localPosition = new Vector3(0f, 0f, outside ? 2f : -2f);
        var net = go.AddComponent<NetworkObject>();
        var door = go.AddComponent<EntranceTeleport>();
        door.isEntranceToBuilding = outside;
        door.entranceId = 0;
        door.entrancePoint = point;
        net.Spawn();
    }

    /// <summary>Removes the level, the scrap left outside the ship and the enemies.</summary>
    internal void UnloadLevel()
    {
        foreach (var g in FindObjectsOfType<GrabbableObject>())
            if (!g.isInShipRoom && !g.isHeld) Despawn(g);
        foreach (var e in FindObjectsOfType<EnemyAI>()) Despawn(e);
        if (levelRoot != null) Destroy(levelRoot);
        insideAINodes = outsideAINodes = new GameObject[0];
    }

    static void Despawn(Component c)
    {
        var no = c.GetComponent<NetworkObject>();
        if (no != null && no.IsSpawned) no.Despawn(true); else Destroy(c.gameObject);
    }

    /// <summary>Places the level's scrap in the facility: kinds drawn by rarity, values between the item's min and max.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel()
    {
        var pool = new List<SpawnableItemWithRarity>();
        int total = 0;
        foreach (var e in currentLevel.spawnableScrap)
            if (e != null && e.rarity > 0 && e.spawnableItem != null && e.spawnableItem.spawnPrefab != null) { pool.Add(e); total += e.rarity; }
        if (pool.Count == 0 || insideAINodes.Length == 0) return;
        var refs = new List<NetworkObjectReference>();
        var values = new List<int>();
        // The int overload excludes its max, so 10 to 16 items spawn; the count is fixed here and
        // not taken from the level, as the game does.
        int count = Random.Range(10, 17);
        for (int i = 0; i < count; i++)
        {
            int roll = Random.Range(0, total);
            SpawnableItemWithRarity pick = pool[0];
            foreach (var e in pool) { if (roll < e.rarity) { pick = e; break; } roll -= e.rarity; }
            Item item = pick.spawnableItem;
            Vector3 at = insideAINodes[Random.Range(0, insideAINodes.Length)].transform.position
                + new Vector3(Random.Range(-3f, 3f), 0.5f, Random.Range(-3f, 3f));
            GameObject go = Instantiate(item.spawnPrefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f), spawnedScrapContainer);
            var grab = go.GetComponent<GrabbableObject>();
            grab.fallTime = 0f;
            grab.isInFactory = true;
            var no = go.GetComponent<NetworkObject>();
            no.Spawn();
            refs.Add(no);
            values.Add(Mathf.Max(1, (int)(Random.Range(item.minValue, item.maxValue) * scrapValueMultiplier)));
        }
        SyncScrapValuesClientRpc(refs.ToArray(), values.ToArray());
    }

    /// <summary>Gives each spawned scrap item its value (host and clients at once here).</summary>
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
        {
            if (!spawnedScrap[i].TryGet(out NetworkObject no)) continue;
            var grab = no.GetComponent<GrabbableObject>();
            if (grab == null) continue;
            grab.SetScrapValue(allScrapValue[i]);
            totalScrapValueInLevel += allScrapValue[i];
        }
    }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null) enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        GameObject go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponentInChildren<NetworkObject>();
        no.Spawn(true);
        return no;
    }

    /// <summary>Counts a scrap item brought to the ship once toward the level's collected value.</summary>
    public void CollectNewScrapForThisRound(GrabbableObject scrapObject)
    {
        if (scrapObject == null || !collected.Add(scrapObject)) return;
        scrapCollectedInLevel += scrapObject.scrapValue;
    }

    /// <summary>A noise enemies can hear: the last one is kept for anyone listening.</summary>
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        if (noiseIsInsideClosedShip) noiseRange /= 2f;
        // The noise is only stored, and no enemy is told of it here, whereas the game passes it to
        // the enemies within range.
        LastNoise = (noisePosition, noiseRange, noiseLoudness, noiseID);
    }

    internal (Vector3 position, float range, float loudness, int id) LastNoise;
}
