// Game stand-in: start-up (launch option, main menu, hosting) and the round scene it loads. A plain stand-in, not the game.
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

/// <summary>The first scene: the player picks online or LAN, which opens the main menu.</summary>
public class PreInitSceneScript : MonoBehaviour
{
    bool chosen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => chosen = false;

    /// <summary>
    /// The online argument is ignored in this stub, unlike the game, which records the choice and
    /// uses it to decide how the session is hosted.
    /// </summary>
    public void ChooseLaunchOption(bool online)
    {
        if (chosen) return;
        chosen = true;
        if (GameNetworkManager.Instance == null)
        {
            var go = new GameObject("GameNetworkManager");
            go.AddComponent<GameNetworkManager>();
            go.AddComponent<IngamePlayerSettings>();
        }
        var menu = new GameObject("MenuManager").AddComponent<MenuManager>();
        menu.isInitScene = false;
        Destroy(gameObject);
    }
}

/// <summary>The main menu: Host opens the lobby settings, Confirm starts hosting.</summary>
public class MenuManager : MonoBehaviour
{
    public bool isInitScene;
    public TMP_InputField lobbyNameInputField;
    public GameObject HostSettingsScreen;

    void Awake()
    {
        HostSettingsScreen = new GameObject("HostSettingsScreen");
        HostSettingsScreen.transform.SetParent(transform, false);
        HostSettingsScreen.SetActive(false);
        lobbyNameInputField = HostSettingsScreen.AddComponent<TMP_InputField>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => HostSettingsScreen.SetActive(false);

    public void ClickHostButton() => HostSettingsScreen.SetActive(true);

    public void ConfirmHostButton()
    {
        if (!HostSettingsScreen.activeSelf || GameNetworkManager.Instance.isHostingGame) return;
        if (string.IsNullOrEmpty(lobbyNameInputField.text)) lobbyNameInputField.text = "Unnamed";
        GameNetworkManager.Instance.lobbyName = lobbyNameInputField.text;
        GameNetworkManager.Instance.StartHost();
    }
}

/// <summary>Keeps the session (save file, local player) and starts the host.</summary>
public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "SaveFile1", lobbyName;
    public PlayerControllerB localPlayerController;
    public bool isHostingGame;

    void Awake() => Instance = this;

    /// <summary>
    /// Runs the game's start-up through its own methods: launch option, menu, host, round scene.
    /// Like the player, it chooses and clicks only when nothing else (a mod) did within 3 s.
    /// </summary>
    public static void Boot()
    {
        var pre = new GameObject("PreInitScene").AddComponent<PreInitSceneScript>();
        if (!TickUntil(() => FindObjectOfType<MenuManager>() != null)) pre.ChooseLaunchOption(false);
        Engine.Tick();
        var menu = FindObjectOfType<MenuManager>();
        if (TickUntil(() => Instance.isHostingGame)) return;
        menu.ClickHostButton();
        Engine.Tick();
        menu.ConfirmHostButton();
        Engine.Tick();
    }

    static bool TickUntil(System.Func<bool> done)
    {
        for (float end = Time.time + 3f; !done() && Time.time < end;) Engine.Tick();
        return done();
    }

    public void StartHost()
    {
        var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (!nm.IsListening) nm.StartHost();
        isHostingGame = true;
        foreach (var menu in FindObjectsOfType<MenuManager>()) Destroy(menu.gameObject);
        localPlayerController = RoundScene.Load(nm.LocalClientId);
    }
}

/// <summary>Builds the round scene: the ship with its room, door and terminal, the round systems, the HUD and the local player.</summary>
internal static class RoundScene
{
    static GameObject Part(string name, Transform parent, Vector3 at, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static BoxCollider Box(string name, Transform parent, Vector3 at, Vector3 size, bool trigger = false, int layer = StandInContent.RoomLayer)
    {
        var box = Part(name, parent, at, layer).AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }

    static T Networked<T>(string name, Transform parent = null) where T : NetworkBehaviour
    {
        var go = new GameObject(name);
        if (parent != null) go.transform.SetParent(parent, false);
        go.AddComponent<NetworkObject>();
        return go.AddComponent<T>();
    }

    internal static PlayerControllerB Load(ulong clientId)
    {
        var round = Networked<StartOfRound>("StartOfRound");
        var ship = new GameObject("HangarShip").transform;
        round.elevatorTransform = ship;
        round.propsContainer = new GameObject("PropsContainer").transform;
        Box("ShipFloor", ship, new Vector3(0f, -0.25f, 0f), new Vector3(14f, 0.5f, 8f));
        Box("WallBack", ship, new Vector3(7.1f, 2f, 0f), new Vector3(0.2f, 4f, 8f));
        Box("WallLeft", ship, new Vector3(0f, 2f, 4.1f), new Vector3(14.4f, 4f, 0.2f));
        Box("WallRight", ship, new Vector3(0f, 2f, -4.1f), new Vector3(14.4f, 4f, 0.2f));
        Box("WallFrontLeft", ship, new Vector3(-7.1f, 2f, 2.75f), new Vector3(0.2f, 4f, 2.5f));
        Box("WallFrontRight", ship, new Vector3(-7.1f, 2f, -2.75f), new Vector3(0.2f, 4f, 2.5f));
        round.hangarDoor = Box("HangarDoor", ship, new Vector3(-7.1f, 2f, 0f), new Vector3(0.2f, 4f, 3f)).gameObject;
        round.shipInnerRoomBounds = Box("ShipInnerRoomBounds", ship, new Vector3(0f, 2f, 0f), new Vector3(14f, 4f, 8f), true, 2);
        round.shipBounds = Box("ShipBounds", ship, new Vector3(0f, 2.5f, 0f), new Vector3(16f, 6f, 10f), true, 2);
        round.shipDoorNode = Part("ShipDoorNode", ship, new Vector3(-7.3f, 0.5f, 0f)).transform;
        round.outsideShipSpawnPosition = Part("OutsideShipSpawn", ship, new Vector3(-10f, 0.1f, 0f)).transform;
        round.playerSpawnPositions = new Transform[4];
        for (int i = 0; i < 4; i++)
            round.playerSpawnPositions[i] = Part("PlayerSpawn" + i, ship, new Vector3(2f + 2f * (i / 2), 0.1f, i % 2 == 0 ? -2f : 2f)).transform;

        var rm = Networked<RoundManager>("RoundManager");
        rm.playersManager = round;
        var terminal = Networked<Terminal>("Terminal", ship);
        terminal.transform.localPosition = new Vector3(5f, 0f, 3.6f);
        var hud = Networked<HUDManager>("HUDManager");
        foreach (NetworkBehaviour nb in new NetworkBehaviour[] { round, rm, terminal, hud }) nb.GetComponent<NetworkObject>().Spawn();

        Vector3 spawn = round.playerSpawnPositions[0].position;
        PlayerControllerB player = PlayerControllerB.StandInCreate("Player", clientId, 0, spawn);
        player.isPlayerControlled = player.isInElevator = player.isInHangarShipRoom = true;
        round.allPlayerScripts = new[] { player };
        round.localPlayerController = player;
        round.ClientPlayerList[clientId] = 0;
        if (player.gameplayCamera != null)
            round.audioListener = player.gameplayCamera.GetComponent<AudioListener>() ?? player.gameplayCamera.gameObject.AddComponent<AudioListener>();
        return player;
    }
}
