// Game stand-in: the round's state (ship, players, levels, landing and leaving). A plain stand-in, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

[Serializable]
public class EndOfGameStats { public int daysSpent, scrapValueCollected, deaths; }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    /// <summary>Raised in Awake once levels and allItemsList are filled (for the mod-loader libraries).</summary>
    internal static event Action<StartOfRound> StandInAwake;

    public Transform elevatorTransform, propsContainer, shipDoorNode, outsideShipSpawnPosition;
    public Transform[] playerSpawnPositions = new Transform[0];
    public Collider shipInnerRoomBounds, shipBounds;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public PlayerControllerB localPlayerController;
    public Dictionary<ulong, int> ClientPlayerList = new();
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int currentLevelID = 1, maxShipItemCapacity = 999, connectedPlayersAmount;
    /// <summary>Layers Default, Room and Colliders.</summary>
    public int collidersAndRoomMaskAndDefault = 1 | 1 << 8 | 1 << 11;
    public AllItemsList allItemsList;
    public EndOfGameStats gameStats = new();
    public AudioListener audioListener;
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving, shipDoorsEnabled, hangarDoorsClosed = true, localPlayerUsingController;
    internal GameObject hangarDoor;

    /// <summary>Items lying in the ship room.</summary>
    public int currentShipItemCount
    {
        get { int n = 0; foreach (var g in FindObjectsOfType<GrabbableObject>()) if (g.isInShipRoom) n++; return n; }
    }

    void Awake()
    {
        Instance = this;
        levels = StandInContent.Levels();
        currentLevel = levels[currentLevelID];
        allItemsList = ScriptableObject.CreateInstance<AllItemsList>();
        allItemsList.itemsList.AddRange(StandInContent.Items());
        StandInAwake?.Invoke(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        inShipPhase = true;
        SetDoors(true);
        if (IsServer) LoadShipItems();
    }

    void SetDoors(bool closed)
    {
        hangarDoorsClosed = closed;
        shipDoorsEnabled = !closed;
        if (hangarDoor != null) hangarDoor.SetActive(closed);
    }

    public void ChangeLevel(int levelID)
    {
        currentLevelID = levelID;
        currentLevel = levels[levelID];
    }

    /// <summary>Points the ship at the chosen level.</summary>
    public void ChangePlanet() => currentLevel = levels[currentLevelID];

    /// <summary>Pulls the lever: generates the current level and lands on it.</summary>
    public void StartGame()
    {
        if (!inShipPhase || shipIsLeaving) return;
        inShipPhase = false;
        RoundManager.Instance.LoadNewLevel(currentLevel);
        StartCoroutine(Land());
    }

    IEnumerator Land()
    {
        yield return new WaitForSeconds(2f);
        shipHasLanded = true;
        SetDoors(false);
    }

    /// <summary>Sends the ship back to orbit: the level and everything left outside go, a day passes, the dead revive.</summary>
    public void EndGameServerRpc(int playerClientId)
    {
        if (!shipHasLanded || shipIsLeaving) return;
        StartCoroutine(Leave());
    }

    IEnumerator Leave()
    {
        shipIsLeaving = true;
        SetDoors(true);
        yield return new WaitForSeconds(3f);
        shipHasLanded = false;
        gameStats.scrapValueCollected += RoundManager.Instance.scrapCollectedInLevel;
        RoundManager.Instance.UnloadLevel();
        PassTimeToNextDay(connectedPlayersAmount + 1);
        ReviveDeadPlayers();
        inShipPhase = true;
        shipIsLeaving = false;
        SaveShipItems();
    }

    /// <summary>An item kept in the save: which (by its item's name), where, its value and, where its item saves one, its data.</summary>
    sealed record SavedItem(string Item, float X, float Y, float Z, int Value, int Data);

    const string ShipItemsKey = "ShipItems";

    /// <summary>Back in orbit the game saves: the items in the ship room go into the save file.</summary>
    void SaveShipItems()
    {
        var saved = new List<SavedItem>();
        foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
        {
            if (!g.isInShipRoom || g.itemProperties == null || !allItemsList.itemsList.Contains(g.itemProperties)) continue;
            Vector3 at = g.transform.position;
            saved.Add(new SavedItem(g.itemProperties.itemName, at.x, at.y, at.z, g.scrapValue, g.itemProperties.saveItemVariable ? g.GetItemDataToSave() : 0));
        }
        ES3.Save(ShipItemsKey, saved, GameNetworkManager.Instance.currentSaveFileName);
    }

    /// <summary>The round's start on the host: the items the save keeps in the ship are spawned there again.</summary>
    void LoadShipItems()
    {
        foreach (SavedItem s in ES3.Load(ShipItemsKey, GameNetworkManager.Instance.currentSaveFileName, new List<SavedItem>()))
        {
            Item item = allItemsList.itemsList.Find(i => i.itemName == s.Item);
            if (item == null || item.spawnPrefab == null) continue;
            GrabbableObject grab = SpawnInShip(item, new Vector3(s.X, s.Y, s.Z));
            grab.scrapPersistedThroughRounds = true;
            grab.SetScrapValue(s.Value);
            if (item.saveItemVariable) grab.LoadItemSaveData(s.Data);
        }
    }

    /// <summary>An item put in the ship at a point and spawned, as a delivery or a loaded save does.</summary>
    internal GrabbableObject SpawnInShip(Item item, Vector3 at)
    {
        GameObject go = Instantiate(item.spawnPrefab, at, Quaternion.identity, elevatorTransform);
        var grab = go.GetComponent<GrabbableObject>();
        grab.fallTime = 0f;
        grab.isInElevator = grab.isInShipRoom = true;
        go.GetComponent<NetworkObject>().Spawn();
        return grab;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PassTimeToNextDay(int connectedPlayersOnServer = 0) => gameStats.daysSpent++;

    /// <summary>Brings every player back alive to a spawn position in the ship.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = allPlayerScripts[i];
            if (p == null) continue;
            if (p.isPlayerDead) gameStats.deaths++;
            p.isPlayerDead = false;
            p.health = 100;
            p.isInsideFactory = false;
            p.TeleportPlayer(playerSpawnPositions[i % playerSpawnPositions.Length].position);
            if (p.IsOwner && HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(100, false);
        }
    }
}
