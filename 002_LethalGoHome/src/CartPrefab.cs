/*
 * Builds the shopping cart's network prefab and shop item in code. Create makes the root object
 * and adds positional audio, a handle-end collider, and the ShoppingCartItem and DriftSparks
 * components. It then gives the cart its basket colliders, the ride-zone physics region, the
 * sit-in trigger with its seat, and three looping audio sources. Finally it registers the item in
 * the shop at the configured price. The size constants here also set where CartPoses puts the
 * pusher's and the rider's hands.
 */
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome;

internal static class CartPrefab
{
    // Half-metre basket. Front of the model (+z) is the push side.
    public const float HalfWidth = 0.5f;
    /// <summary>
    /// These are cart-local z positions: the basket's back and front walls, and the handle line
    /// behind the back wall.
    /// </summary>
    public const float BackZ = -0.55f;
    public const float FrontZ = 0.65f;
    public const float HandleZ = -0.78f;

    // All vertical dimensions in this file are multiples of this, so CartHeight scales the
    // whole cart (mesh included) without the colliders floating above a shrunken model.
    public static readonly float FloorTop = 0.45f * CartConfig.CartHeight.Value;
    /// <summary>
    /// These are set from config when the class is first used, so later config changes do not move
    /// them. With CartHeight 1, the floor top is at 0.45, the walls reach 1.0 and the handle sits
    /// at 1.08.
    /// </summary>
    public static readonly float WallTop = 1.0f * CartConfig.CartHeight.Value;
    public static readonly float HandleY = 1.08f * CartConfig.CartHeight.Value;

    /// <summary>
    /// Unity layer indices assigned to the cart's objects below.
    /// </summary>
    public const int LayerProps = 6;
    public const int LayerRoom = 8;
    public const int LayerInteractable = 9;
    public const int LayerScanNode = 22;

    public static Item CartItem;
    public static GameObject Prefab;

    public static void Create()
    {
        Prefab = NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeShoppingCart");
        GameObject root = Prefab;
        root.layer = LayerProps;
        CartPrefab.TrySetTag(root, "PhysicsProp");

        NetworkObject netObj = root.GetComponent<NetworkObject>();
        // Netcode will not sync parent changes for this object, and the cart stays in the world
        // when its owner disconnects.
        netObj.AutoObjectParentSync = false;
        netObj.DontDestroyWithOwner = true;

        // Positional audio on the root for the bumps, skids and thrust
        AudioSource sfx = root.AddComponent<AudioSource>();
        CartPrefab.ConfigureAudio(sfx, 20f);

        // Solid collider around the handle end of the cart
        BoxCollider baby = root.AddComponent<BoxCollider>();
        // Sits at the handle end (z -0.73, next to HandleZ -0.78); only its centre height follows
        // CartHeight.
        baby.center = new Vector3(0f, 0.85f * CartConfig.CartHeight.Value, -0.73f);
        baby.size = new Vector3(1.15f, 0.6f, 0.35f);

        CartPrefab.CartItem = BuildItem(root);
        ShoppingCartItem cart = root.AddComponent<ShoppingCartItem>();
        root.AddComponent<DriftSparks>();

        cart.itemProperties = CartPrefab.CartItem;
        cart.grabbable = true;
        cart.grabbableToEnemies = false;
        cart.insertedBattery = new Battery(false, 1f);
        cart.useCooldown = 0f;
        cart.customGrabTooltip = "Push cart : [E]";

        // These add child objects and fill the cart's basket, ride region, hop trigger and seat
        // fields. CartPoses later reads the hop trigger to find the rider.
        BuildBasket(root, cart, netObj);
        BuildHopTrigger(root, cart);
        BuildScanNode(root);

        // Roll, charge and skid each get their own child AudioSource, so one loop does not cut off
        // another; all three are set to loop.
        GameObject rollObj = new("RollAudio");
        rollObj.transform.SetParent(root.transform, false);
        rollObj.transform.localPosition = new Vector3(0f, 0.2f, 0f);
        cart.rollAudio = rollObj.AddComponent<AudioSource>();
        CartPrefab.ConfigureAudio(cart.rollAudio, 18f);
        cart.rollAudio.loop = true;
        cart.rollAudio.playOnAwake = false;

        GameObject chargeObj = new("ChargeAudio");
        chargeObj.transform.SetParent(root.transform, false);
        chargeObj.transform.localPosition = new Vector3(0f, 0.8f, -0.4f);
        cart.chargeAudio = chargeObj.AddComponent<AudioSource>();
        CartPrefab.ConfigureAudio(cart.chargeAudio, 16f);
        cart.chargeAudio.loop = true;

        GameObject skidObj = new("SkidAudio");
        skidObj.transform.SetParent(root.transform, false);
        skidObj.transform.localPosition = new Vector3(0f, 0.1f, -0.4f);
        cart.skidAudio = skidObj.AddComponent<AudioSource>();
        CartPrefab.ConfigureAudio(cart.skidAudio, 20f);
        cart.skidAudio.loop = true;

        // Set only after the whole hierarchy is built, just before the item is registered in the
        // shop with its terminal info node.
        CartPrefab.CartItem.spawnPrefab = CartPrefab.Prefab;

        Items.RegisterShopItem(CartPrefab.CartItem, null, null, CartPrefab.BuildInfoNode(),
            CartConfig.Price.Value);
    }

    private static Item BuildItem(GameObject prefab)
    {
        // Price, weight and grab pose come from config. Both hands are needed, and use is a held
        // button, matching the hold-to-charge boost tooltip.
        Item item = ScriptableObject.CreateInstance<Item>();
        item.name = "LethalGoHomeShoppingCartItem";
        item.itemName = "Shopping cart";
        item.itemId = 47190;
        item.isScrap = false;
        item.creditsWorth = CartConfig.Price.Value;
        item.weight = CartConfig.Weight.Value;
        item.twoHanded = true;
        item.twoHandedAnimation = true;
        item.grabAnim = CartConfig.PushPose.Value;
        item.grabAnimationTime = 0f;
        item.requiresBattery = false;
        item.automaticallySetUsingPower = false;
        item.itemSpawnsOnGround = true;
        item.isConductiveMetal = true;
        // Grab, use, discard and left/right interact calls are all flagged to be synced.
        item.syncGrabFunction = true;
        item.syncUseFunction = true;
        item.syncDiscardFunction = true;
        item.syncInteractLRFunction = true;
        item.holdButtonUse = true;
        item.canBeInspected = false;
        item.allowDroppingAheadOfPlayer = false;
        item.disableHandsOnWall = false;
        item.canBeGrabbedBeforeGameStart = true;
        item.restingRotation = Vector3.zero;
        item.rotationOffset = Vector3.zero;
        item.positionOffset = Vector3.zero;
        item.verticalOffset = 0f;
        item.floorYOffset = -90;
        item.highestSalePercentage = 80;
        item.toolTips = new[] { "Charge boost : [Hold LMB]" };
        // The variant and clink lists are set to empty arrays rather than null.
        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.clinkAudios = new AudioClip[0];
        item.itemIcon = CartIcon.Create();
        item.spawnPrefab = prefab;
        return item;
    }

    private static void BuildBasket(
        GameObject root, ShoppingCartItem cart, NetworkObject netObj)
    {
        GameObject basket = new("Basket");
        basket.transform.SetParent(root.transform, false);
        basket.layer = LayerRoom;
        CartPrefab.TrySetTag(basket, "DoNotSet");

        // With CartHeight 1: len is 1.2, mid is 0.05 (the basket is centred slightly forward of
        // the root), and depth is 0.55.
        float len = FrontZ - BackZ;
        float mid = (FrontZ + BackZ) * 0.5f;
        float depth = WallTop - FloorTop;

        // Floor
        BoxCollider floor = basket.AddComponent<BoxCollider>();
        // The floor is 0.06 thick with its top face exactly at FloorTop. It is 0.06 wider and
        // longer than the wall span, so its edges overlap the walls.
        floor.center = new Vector3(0f, FloorTop - 0.03f, mid);
        floor.size = new Vector3(HalfWidth * 2f + 0.06f, 0.06f, len + 0.06f);

        // Four walls so anything of decent size stays inside
        BoxCollider left = CartPrefab.AddBox(basket, new Vector3(-HalfWidth, FloorTop + depth * 0.5f, mid),
            new Vector3(0.06f, depth, len));
        // Side walls stand at x ±HalfWidth and the front and back walls at FrontZ and BackZ. Each
        // is 0.06 thick and spans from FloorTop to WallTop.
        BoxCollider right = CartPrefab.AddBox(basket, new Vector3(HalfWidth, FloorTop + depth * 0.5f, mid),
            new Vector3(0.06f, depth, len));
        BoxCollider front = CartPrefab.AddBox(basket, new Vector3(0f, FloorTop + depth * 0.5f, FrontZ),
            new Vector3(HalfWidth * 2f, depth, 0.06f));
        BoxCollider back = CartPrefab.AddBox(basket, new Vector3(0f, FloorTop + depth * 0.5f, BackZ),
            new Vector3(HalfWidth * 2f, depth, 0.06f));
        cart.basketColliders = new Collider[] { floor, left, right, front, back };

        GameObject rideZoneObj = new("RideZone");
        rideZoneObj.transform.SetParent(basket.transform, false);
        rideZoneObj.layer = LayerRoom;
        CartPrefab.TrySetTag(rideZoneObj, "DoNotSet");

        // The column above the collider is the ride zone: anything in here is on the cart
        BoxCollider rideZone = rideZoneObj.AddComponent<BoxCollider>();
        rideZone.isTrigger = true;
        // The trigger reaches from 0.05 below FloorTop to 1.25 above it. It is 0.02 narrower and
        // shorter than the wall spacing, covering the basket and the space above it.
        rideZone.center = new Vector3(0f, FloorTop + 0.6f, mid);
        rideZone.size = new Vector3(HalfWidth * 2f - 0.02f, 1.3f, len - 0.02f);

        // A kinematic Rigidbody without gravity lets the trigger report contacts without physics
        // ever moving it.
        Rigidbody kin = rideZoneObj.AddComponent<Rigidbody>();
        kin.isKinematic = true;
        kin.useGravity = false;

        PlayerPhysicsRegion region = rideZoneObj.AddComponent<PlayerPhysicsRegion>();
        // The region is tied to the cart root and its NetworkObject, and it uses the same trigger
        // for both physics and item drops.
        region.physicsTransform = root.transform;
        region.parentNetworkObject = netObj;
        region.allowDroppingItems = false;
        region.priority = 2;
        region.physicsCollider = rideZone;
        region.itemDropCollider = rideZone;
        // How far the floor can tilt before a rider (and the stuff on it) starts sliding off
        region.maxTippingAngle = 60f;
        // The region starts switched off; the cart keeps references to both the region and the
        // trigger.
        region.disablePhysicsRegion = true;

        cart.rideRegion = region;
        cart.rideZoneCollider = rideZone;
    }

    private static void BuildHopTrigger(GameObject root, ShoppingCartItem cart)
    {
        // Trigger colliders on the side and front panels of the cart
        GameObject trigObj = new("HopTrigger");
        trigObj.transform.SetParent(root.transform, false);
        trigObj.layer = LayerInteractable;
        CartPrefab.TrySetTag(trigObj, "InteractTrigger");

        float len = FrontZ - BackZ;
        float mid = (FrontZ + BackZ) * 0.5f;
        // The panels span from a fixed 0.5 up to WallTop (0.5 tall at CartHeight 1); the base
        // height does not scale.
        float height = WallTop - 0.5f;
        float centreY = 0.5f + height * 0.5f;

        // Three 0.1-thick triggers sit 0.09 outside the left, right and front walls; the handle
        // end has none.
        CartPrefab.AddTrigger(trigObj, new Vector3(-HalfWidth - 0.09f, centreY, mid),
            new Vector3(0.1f, height, len));
        CartPrefab.AddTrigger(trigObj, new Vector3(HalfWidth + 0.09f, centreY, mid),
            new Vector3(0.1f, height, len));
        CartPrefab.AddTrigger(trigObj, new Vector3(0f, centreY, FrontZ + 0.09f),
            new Vector3(HalfWidth * 2f, height, 0.1f));

        GameObject seat = new("Seat");
        seat.transform.SetParent(root.transform, false);
        // The rider sits CartConfig.SeatHeight above the basket floor
        seat.transform.localPosition = new Vector3(0f, FloorTop + CartConfig.SeatHeight.Value, 0.1f);
        seat.transform.localRotation = Quaternion.identity; // cart faces the same way the player does, no yaw offset

        InteractTrigger trigger = trigObj.AddComponent<InteractTrigger>();
        trigger.hoverTip = "Sit in : [E]";
        trigger.specialCharacterAnimation = true;
        // Plays the SA_Truck seat animation, which is stopped manually with SA_stopAnimation. The
        // player is locked to the seat node and parented to the cart root.
        trigger.animationString = "SA_Truck";
        trigger.stopAnimationManually = true;
        trigger.stopAnimationString = "SA_stopAnimation";
        trigger.lockPlayerPosition = true;
        trigger.playerPositionNode = seat.transform;
        trigger.overridePlayerParent = root.transform;
        trigger.setVehicleAnimation = true;
        trigger.hidePlayerItem = false;     // keep the held item visible
        trigger.allowUseWhileInAnimation = false;
        trigger.animationWaitTime = 0f;     // no wait before the animation starts
        trigger.clampLooking = true;        // so you can turn around and look back at what you hit
        trigger.minVerticalClamp = -60f;
        trigger.maxVerticalClamp = 60f;
        trigger.horizontalClamp = 110f;     // roughly what you can reach round without twisting in the seat
        cart.seat = seat.transform;

        trigger.disabledHoverTip = "";
        trigger.interactable = true;
        // A rider may hold a one-handed item but not a two-handed one, with a 0.6 s cooldown
        // between interactions.
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = false;
        trigger.holdInteraction = false;
        trigger.interactCooldown = true;
        trigger.cooldownTime = 0.6f;
        trigger.timeToHold = 0.3f;
        trigger.timeToHoldSpeedMultiplier = 1f;
        trigger.holdTip = "";
        trigger.triggerOnce = false;
        trigger.isLadder = false;
        trigger.disableTriggerMesh = false;
        // Every event is given a fresh empty instance rather than being left unset.
        trigger.onInteract = new InteractEvent();
        trigger.onInteractEarly = new InteractEvent();
        trigger.onInteractEarlyOtherClients = new InteractEvent();
        trigger.onStopInteract = new InteractEvent();
        trigger.onCancelAnimation = new InteractEvent();
        trigger.holdingInteractEvent = new InteractEventFloat();

        cart.hopTrigger = trigger;
    }

    private static void BuildScanNode(GameObject root)
    {
        GameObject node = new("ScanNode");
        node.transform.SetParent(root.transform, false);
        // A 0.6 m trigger cube sits 0.8 up from the root on the scan node layer, and it scans from
        // 1 to 13 units with line of sight.
        node.transform.localPosition = new Vector3(0f, 0.8f, 0f);
        node.layer = LayerScanNode;

        BoxCollider col = node.AddComponent<BoxCollider>();
        col.isTrigger = true;
        col.size = Vector3.one * 0.6f;

        ScanNodeProperties scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = "Shopping cart";
        scan.subText = "Push it. Ride it. Fill it.";
        scan.nodeType = 0;
        scan.minRange = 1;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;
        scan.creatureScanID = -1;
    }

    private static TerminalNode BuildInfoNode()
    {
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "LethalGoHomeCartInfo";
        // Shown in the terminal for the shop entry, replacing any earlier text.
        node.clearPreviousText = true;
        node.displayText =
            "\nSHOPPING CART\n\n" +
            "A big wire cart with a seat for your least favourite coworker.\n\n" +
            "* Grab the handle [E] to push it. It swings round to where you look.\n" +
            "* Hold left click while rolling to charge a boost. When it dings, let go to launch.\n" +
            "  Costs stamina. Rams anything in front of it.\n" +
            "* One teammate can sit in [E] and ride along. Space to climb out.\n" +
            "* Every item that lands in the cart gives you a burst of speed.\n" +
            "* Push it into loose scrap to scoop it up, or look at it and drop [G] what you are carrying.\n" +
            "* Crashing into walls or getting hurt spills loot everywhere.\n" +
            "* Wheel it into the ship and everything inside counts as collected.\n" +
            "* Found a jet reactor? Drop it onto the cart to bolt it on. Hold left click to fire.\n" +
            "  It kills whatever is in front of the cart. Including your crew.\n\n";
        return node;
    }

    /// <summary>
    /// Each call adds another BoxCollider to the same object, so one object can hold several boxes.
    /// </summary>
    private static BoxCollider AddBox(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
        return c;
    }

    private static void AddTrigger(GameObject go, Vector3 center, Vector3 size)
    {
        AddBox(go, center, size).isTrigger = true;
    }

    private static void ConfigureAudio(AudioSource a, float maxDistance)
    {
        a.playOnAwake = false;
        // Fully 3D, with linear falloff from 1 unit out to maxDistance and no Doppler pitch shift.
        a.spatialBlend = 1f;
        a.rolloffMode = AudioRolloffMode.Linear;
        a.minDistance = 1f;
        a.maxDistance = maxDistance;
        a.dopplerLevel = 0f;
    }

    internal static void TrySetTag(GameObject go, string tag)
    {
        try
        {
            // Unity throws UnityException when the tag is not in the project's tag list. The
            // object is then left untagged with a warning instead of aborting prefab creation.
            go.tag = tag;
        }
        catch (UnityException)
        {
            Plugin.Log.LogWarning($"Tag '{tag}' is not defined; leaving {go.name} untagged.");
        }
    }
}
