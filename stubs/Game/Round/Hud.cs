// Game stand-in: the HUD (tips, control tips, scrap-found boxes) and the player's input settings. A plain stand-in, not the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public enum ScreenShakeType { Big }

/// <summary>One of the HUD boxes that show a newly found scrap item.</summary>
public class ScrapItemBox : MonoBehaviour { public Transform itemObjectContainer; }

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public GameObject HUDContainer;
    public TextMeshProUGUI weightCounter, tipsPanelHeader, tipsPanelBody;
    public TextMeshProUGUI[] controlTipLines;
    public ScrapItemBox[] ScrapItemBoxes;
    public List<GrabbableObject> itemsToBeDisplayed = new();
    public Material hologramMaterial;
    int nextBoxIndex;
    static readonly HashSet<string> tipsSeen = new();
    ScreenShakeType? lastShake;

    void Awake()
    {
        Instance = this;
        var canvasObject = new GameObject("HUDCanvas", typeof(RectTransform));
        canvasObject.transform.SetParent(transform, false);
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
        HUDContainer.transform.SetParent(canvasObject.transform, false);
        var rect = (RectTransform)HUDContainer.transform;
        rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
        weightCounter = Text("WeightCounter");
        weightCounter.text = "0 lb";
        weightCounter.color = new Color(1f, 0.43f, 0f);
        tipsPanelHeader = Text("TipHeader");
        tipsPanelBody = Text("TipBody");
        controlTipLines = new TextMeshProUGUI[4];
        for (int i = 0; i < controlTipLines.Length; i++) controlTipLines[i] = Text("ControlTip" + i);
        ScrapItemBoxes = new ScrapItemBox[3];
        for (int i = 0; i < ScrapItemBoxes.Length; i++)
        {
            var box = new GameObject("ScrapItemBox" + i, typeof(RectTransform));
            box.transform.SetParent(HUDContainer.transform, false);
            ScrapItemBoxes[i] = box.AddComponent<ScrapItemBox>();
            ScrapItemBoxes[i].itemObjectContainer = new GameObject("ItemObjectContainer").transform;
            ScrapItemBoxes[i].itemObjectContainer.SetParent(box.transform, false);
        }
        hologramMaterial = new Material(Shader.Find("HDRP/Unlit"));
    }

    TextMeshProUGUI Text(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(HUDContainer.transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "Tip1")
    {
        // Seen tips are kept only in this static set for the life of the process, so a tip shown
        // with useSave shows again after a restart; the game keeps them in its save data instead.
        if (useSave && !tipsSeen.Add(prefsKey)) return;
        tipsPanelHeader.text = headerText;
        tipsPanelBody.text = bodyText;
        tipsPanelHeader.color = isWarning ? new Color(1f, 0.2f, 0.2f) : Color.white;
    }

    /// <summary>Shows the held item's tips; when holding an item the first line is its drop prompt.</summary>
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        ClearControlTips();
        int line = 0;
        if (holdingItem && itemProperties != null) controlTipLines[line++].text = "Drop " + itemProperties.itemName + " : [G]";
        if (allLines == null) return;
        foreach (string text in allLines)
            if (line < controlTipLines.Length) controlTipLines[line++].text = text;
    }

    public void ClearControlTips()
    {
        foreach (var t in controlTipLines) t.text = "";
    }

    /// <summary>The HUD draws no health here.</summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) { }

    /// <summary>
    /// The shake is only recorded here and the camera does not move, unlike the game, which plays a
    /// shake on the player's camera.
    /// </summary>
    public void ShakeCamera(ScreenShakeType shakeType) => lastShake = shakeType;

    /// <summary>Queues a scrap item the local player just found and shows it.</summary>
    public void AddNewScrapFoundToDisplay(GrabbableObject GObject)
    {
        if (GObject == null || itemsToBeDisplayed.Contains(GObject)) return;
        itemsToBeDisplayed.Add(GObject);
        DisplayNewScrapFound();
    }

    /// <summary>Shows the first queued item in the next box: a copy of its prefab's meshes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0) return;
        GrabbableObject found = itemsToBeDisplayed[0];
        itemsToBeDisplayed.RemoveAt(0);
        if (found == null || found.itemProperties == null) return;
        Transform container = ScrapItemBoxes[nextBoxIndex].itemObjectContainer;
        nextBoxIndex = (nextBoxIndex + 1) % ScrapItemBoxes.Length;
        for (int i = 0; i < container.childCount; i++) Destroy(container.GetChild(i).gameObject);
        var display = new GameObject(found.itemProperties.itemName);
        display.transform.SetParent(container, false);
        GameObject prefab = found.itemProperties.spawnPrefab;
        if (prefab == null) return;
        foreach (MeshRenderer r in prefab.GetComponentsInChildren<MeshRenderer>(true))
        {
            var filter = r.GetComponent<MeshFilter>();
            if (filter == null) continue;
            var part = new GameObject(r.name) { layer = 5 };
            part.transform.SetParent(display.transform, false);
            part.transform.localPosition = prefab.transform.InverseTransformPoint(r.transform.position);
            part.transform.localRotation = Quaternion.Inverse(prefab.transform.rotation) * r.transform.rotation;
            part.transform.localScale = r.transform.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            // The copies keep the prefab's own materials and appear at once; the game gives the
            // copies hologramMaterial and plays the box's display animation, and hologramMaterial
            // is never used here.
            part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
        }
    }
}

/// <summary>The player's settings: the input actions (keyboard and mouse) the player and the menus read.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;

    void Awake()
    {
        Instance = this;
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        InputActionMap map = asset.AddActionMap("Movement");
        map.AddAction("Move", InputActionType.Value).AddCompositeBinding("2DVector")
            .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s").With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
        map.AddAction("Look", InputActionType.Value, "<Mouse>/delta");
        map.AddAction("SwitchItem", InputActionType.Value, "<Mouse>/scroll/y");
        string[] buttons =
        {
            "Jump", "<Keyboard>/space", "Crouch", "<Keyboard>/leftCtrl", "Sprint", "<Keyboard>/leftShift",
            "Interact", "<Keyboard>/e", "Discard", "<Keyboard>/g", "ActivateItem", "<Mouse>/leftButton",
            "ItemSecondaryUse", "<Keyboard>/q", "ItemTertiaryUse", "<Keyboard>/e", "PingScan", "<Mouse>/rightButton",
            "OpenMenu", "<Keyboard>/escape", "InspectItem", "<Keyboard>/z",
        };
        for (int i = 0; i < buttons.Length; i += 2) map.AddAction(buttons[i], InputActionType.Button, buttons[i + 1]);
        playerInput = gameObject.AddComponent<PlayerInput>();
        playerInput.actions = asset;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() => UpdateGameToMatchSettings();

    /// <summary>Applies the settings: here, turns the player's actions on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGameToMatchSettings() => playerInput.actions.Enable();
}
