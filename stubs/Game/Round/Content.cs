// Game stand-in: the round's data types (levels, items, enemies, scan nodes) and the plain content the stand-in ships with. A plain stand-in, not the game.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;

public enum LevelWeatherType { None, Rainy, Foggy }

public class ItemGroup : ScriptableObject { }

[System.Serializable]
public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }

[System.Serializable]
public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }

/// <summary>A moon (or the company building): what spawns there and how risky it is.</summary>
public class SelectableLevel : ScriptableObject
{
    public string PlanetName, sceneName, riskLevel;
    public int levelID, maxEnemyPowerCount = 10;
    public bool spawnEnemiesAndScrap = true;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new(), DaytimeEnemies = new();
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public bool canDie = true, canBeDestroyed, spawningDisabled;
}

/// <summary>An item's shared properties (one asset per kind of item).</summary>
public class Item : ScriptableObject
{
    public string itemName, grabAnim;
    public int itemId, minValue, maxValue, creditsWorth, highestSalePercentage = 80, floorYOffset;
    public float weight = 1f, verticalOffset, grabAnimationTime;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public bool isScrap, twoHanded, twoHandedAnimation, requiresBattery, automaticallySetUsingPower, itemSpawnsOnGround = true,
        syncGrabFunction, syncUseFunction, syncDiscardFunction, syncInteractLRFunction, holdButtonUse, canBeInspected,
        allowDroppingAheadOfPlayer, disableHandsOnWall, canBeGrabbedBeforeGameStart, isConductiveMetal, saveItemVariable;
    public string[] toolTips = new string[0];
    public Vector3 restingRotation, rotationOffset, positionOffset;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public AudioClip[] clinkAudios = new AudioClip[0];
    public AudioClip grabSFX, dropSFX;
    public List<ItemGroup> spawnPositionTypes = new();
}

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new(); }

/// <summary>What the scanner shows for an object.</summary>
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange = 1, maxRange = 13, creatureScanID = -1;
    public bool requiresLineOfSight = true;
}

/// <summary>The stand-in's own assets: made once, as prefabs (outside the scenes, never running).</summary>
internal static class StandInContent
{
    internal const int PropsLayer = 6, RoomLayer = 8, EnemiesLayer = 19, ScanNodeLayer = 22;
    static SelectableLevel[] levels;
    static List<Item> items;
    static Material lit;
    static AudioMixerGroup sfx;
    internal static List<Item> Shop;
    internal static BuyableVehicle[] Vehicles;

    internal static GameObject NewPrefab(string name, PrimitiveType? shape = null)
    {
        GameObject go = shape.HasValue ? GameObject.CreatePrimitive(shape.Value) : new GameObject();
        go.name = name;
        Engine.MakePrefab(go);
        go.AddComponent<NetworkObject>();
        return go;
    }

    static Item NewItem(string name, int id, bool scrap, int min, int max, float weight, Vector3 size, bool twoHanded = false)
    {
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = item.itemName = name;
        item.itemId = id; item.isScrap = scrap; item.minValue = min; item.maxValue = max; item.weight = weight;
        item.twoHanded = item.twoHandedAnimation = twoHanded;
        item.grabAnim = twoHanded ? "HoldLung" : "HoldItem";
        item.syncGrabFunction = item.syncDiscardFunction = item.allowDroppingAheadOfPlayer = true;
        item.verticalOffset = size.y / 2f;
        GameObject prefab = NewPrefab(name, PrimitiveType.Cube);
        prefab.transform.localScale = size;
        prefab.layer = PropsLayer;
        prefab.tag = "PhysicsProp";
        prefab.GetComponent<MeshRenderer>().sharedMaterial = lit ??= new Material(Shader.Find("HDRP/Lit"));
        prefab.AddComponent<AudioSource>().outputAudioMixerGroup = sfx ??= new AudioMixerGroup { name = "SFX" };
        item.grabSFX = AudioClip.Create(name + " grab", 4410, 1, 44100, false);
        item.dropSFX = AudioClip.Create(name + " drop", 8820, 1, 44100, false);
        GrabbableObject grab = prefab.AddComponent<GrabbableObject>();
        grab.itemProperties = item;
        grab.grabbable = grab.grabbableToEnemies = true;
        grab.mainObjectRenderer = prefab.GetComponent<MeshRenderer>();
        GameObject scan = new GameObject("ScanNode") { layer = ScanNodeLayer };
        scan.transform.SetParent(prefab.transform, false);
        scan.AddComponent<BoxCollider>().isTrigger = true;
        ScanNodeProperties node = scan.AddComponent<ScanNodeProperties>();
        node.headerText = name; node.subText = "Value: $0"; node.nodeType = scrap ? 2 : 0;
        item.spawnPrefab = prefab;
        return item;
    }

    static EnemyType NewEnemy<T>(string name, float power) where T : EnemyAI
    {
        EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = type.enemyName = name; type.PowerLevel = power;
        GameObject prefab = NewPrefab(name);
        T ai = prefab.AddComponent<T>();
        ai.enemyType = type;
        GameObject body = new GameObject("Collision") { layer = EnemiesLayer };
        body.transform.SetParent(prefab.transform, false);
        BoxCollider box = body.AddComponent<BoxCollider>();
        box.isTrigger = true; box.center = new Vector3(0f, 1f, 0f); box.size = new Vector3(1f, 2f, 1f);
        body.AddComponent<EnemyAICollisionDetect>().mainScript = ai;
        type.enemyPrefab = prefab;
        return type;
    }

    /// <summary>Every item the game knows (the ship's full list), made on first use.</summary>
    internal static List<Item> Items()
    {
        if (items != null) return items;
        items = new List<Item>
        {
            NewItem("Metal sheet", 1, true, 20, 60, 1.1f, new Vector3(0.6f, 0.05f, 0.4f)),
            NewItem("Big crate", 2, true, 60, 120, 1.4f, new Vector3(0.8f, 0.6f, 0.6f), twoHanded: true),
            NewItem("Toy robot", 3, true, 30, 80, 1.1f, new Vector3(0.25f, 0.4f, 0.2f)),
            NewItem("Flashlight", 4, false, 0, 0, 1.05f, new Vector3(0.08f, 0.08f, 0.3f)),
            NewItem("Boombox", 5, false, 0, 0, 1.16f, new Vector3(0.5f, 0.3f, 0.15f)),
        };
        items[0].isConductiveMetal = true;
        Shop = new List<Item> { items[3], items[4] };
        items[3].creditsWorth = 15; items[4].creditsWorth = 60;
        foreach (Item tool in Shop)
        {
            tool.requiresBattery = tool.canBeGrabbedBeforeGameStart = true;
            tool.toolTips = new[] { "Switch on : [LMB]" };
        }
        GameObject car = NewPrefab("Truck", PrimitiveType.Cube);
        car.transform.localScale = new Vector3(2.5f, 1.5f, 5f);
        car.AddComponent<Rigidbody>();
        car.AddComponent<VehicleController>();
        Vehicles = new[] { new BuyableVehicle { vehicleDisplayName = "Truck", vehiclePrefab = car, creditsWorth = 400 } };
        return items;
    }

    /// <summary>The levels: the company building (no scrap) and two moons with an outside and a facility.</summary>
    internal static SelectableLevel[] Levels()
    {
        if (levels != null) return levels;
        List<Item> all = Items();
        EnemyType masked = NewEnemy<MaskedPlayerEnemy>("Masked", 1f), crawler = NewEnemy<CrawlerAI>("Crawler", 3f);
        SelectableLevel Level(int id, string planet, string scene, string risk, LevelWeatherType weather)
        {
            SelectableLevel l = ScriptableObject.CreateInstance<SelectableLevel>();
            l.name = scene; l.levelID = id; l.PlanetName = planet; l.sceneName = scene; l.riskLevel = risk;
            l.currentWeather = weather;
            for (int i = 0; i < 3; i++) l.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = all[i], rarity = 30 - 8 * i });
            l.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = crawler, rarity = 50 });
            l.OutsideEnemies.Add(new SpawnableEnemyWithRarity { enemyType = masked, rarity = 10 });
            return l;
        }
        SelectableLevel company = Level(0, "0 Company", "CompanyBuilding", "Safe", LevelWeatherType.None);
        company.spawnEnemiesAndScrap = false;
        company.spawnableScrap.Clear(); company.Enemies.Clear(); company.OutsideEnemies.Clear();
        levels = new[] { company, Level(1, "11 Cinder", "Level1Cinder", "C", LevelWeatherType.None),
            Level(2, "24 Marsh", "Level2Marsh", "B", LevelWeatherType.Rainy) };
        return levels;
    }
}
