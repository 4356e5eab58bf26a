// Game stand-in: grabbable items (GrabbableObject, Battery, WalkieTalkie). A plain stand-in, not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// An item a player can carry. Held, it follows its holder's hand (parentObject) in LateUpdate.
/// Let go, Update places it between startFallingPosition and targetFloorPosition (both local to its
/// parent, or world positions without one) while fallTime runs from 0 to 1, then keeps it on
/// targetFloorPosition.
/// </summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true, grabbableToEnemies = true, deactivated;
    public bool isHeld, isHeldByEnemy, isPocketed, heldByPlayerOnServer, isBeingUsed;
    public bool isInShipRoom, isInElevator, isInFactory, scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public int scrapValue, floorYRot = -1;
    public float fallTime, useCooldown;
    public bool hasHitGround, reachedFloorTarget;
    public Vector3 startFallingPosition, targetFloorPosition;
    public Transform parentObject, radarIcon;
    public MeshRenderer mainObjectRenderer;
    public Battery insertedBattery;
    public string customGrabTooltip;
    public Collider[] propColliders;
    float currentUseCooldown;
    readonly List<Renderer> hiddenMeshes = new List<Renderer>();
    /// <summary>Set once the scrap was shown as found.</summary>
    internal bool standInFound;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        propColliders = GetComponentsInChildren<Collider>(true);
        if (mainObjectRenderer == null) mainObjectRenderer = GetComponent<MeshRenderer>();
        if (insertedBattery == null && itemProperties != null && itemProperties.requiresBattery) insertedBattery = new Battery(false, 1f);
        if (!isHeld && fallTime < 1f) FallToGround();
    }

    public virtual void Update()
    {
        if (currentUseCooldown > 0f) currentUseCooldown -= Time.deltaTime;
        if (isHeld || isHeldByEnemy || parentObject != null) return;
        if (fallTime < 1f) fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
        Vector3 at = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
        if (transform.parent != null) transform.localPosition = at;
        else transform.position = at;
        if (fallTime < 1f || reachedFloorTarget) return;
        reachedFloorTarget = true;
        if (hasHitGround) return;
        hasHitGround = true;
        OnHitGround();
    }

    public virtual void LateUpdate()
    {
        if (parentObject != null)
        {
            Vector3 offset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
            Vector3 turn = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
            transform.rotation = parentObject.rotation * Quaternion.Euler(turn);
            transform.position = parentObject.position + parentObject.rotation * offset;
        }
        if (radarIcon != null) radarIcon.position = transform.position;
    }

    public virtual void OnDestroy() { }

    /// <summary>Starts a fall from where the item is to the floor below it.</summary>
    public void FallToGround(bool randomizePosition = false)
    {
        Transform parent = transform.parent;
        Vector3 floor = GetItemFloorPosition();
        startFallingPosition = parent != null ? parent.InverseTransformPoint(transform.position) : transform.position;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        fallTime = 0f;
        hasHitGround = reachedFloorTarget = false;
    }

    /// <summary>The floor below startPosition (the item's own position by default), raised by the item's vertical offset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        Vector3 from = startPosition == Vector3.zero ? transform.position + Vector3.up * 0.15f : startPosition;
        float best = float.MaxValue;
        Vector3 floor = from;
        foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 80f, ~((1 << 3) | (1 << 6) | (1 << 22)), QueryTriggerInteraction.Ignore))
        {
            if (hit.distance >= best || hit.collider.transform.IsChildOf(transform)
                || hit.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
            best = hit.distance;
            floor = hit.point;
        }
        return best < float.MaxValue ? floor + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f) : from;
    }

    public virtual void OnHitGround()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (source != null && itemProperties != null && itemProperties.dropSFX != null) source.PlayOneShot(itemProperties.dropSFX);
    }

    /// <summary>Solid colliders on (lying about) or off (in a hand).</summary>
    public void EnablePhysics(bool enable)
    {
        if (propColliders == null) propColliders = GetComponentsInChildren<Collider>(true);
        foreach (Collider c in propColliders)
            if (c != null && !c.isTrigger) c.enabled = enable;
    }

    /// <summary>Hides the item's visible renderers, or shows again the ones it hid.</summary>
    public void EnableItemMeshes(bool enable)
    {
        if (enable)
        {
            foreach (Renderer r in hiddenMeshes) if (r != null) r.enabled = true;
            hiddenMeshes.Clear();
            return;
        }
        foreach (Renderer r in GetComponentsInChildren<Renderer>())
            if (r.enabled) { r.enabled = false; hiddenMeshes.Add(r); }
    }

    bool HeldByLocal => playerHeldBy != null && playerHeldBy.IsOwner;

    public virtual void GrabItem() { }

    public virtual void EquipItem()
    {
        isPocketed = false;
        EnableItemMeshes(true);
        if (HeldByLocal) SetControlTipsForItem();
    }

    public virtual void PocketItem()
    {
        isPocketed = true;
        EnableItemMeshes(false);
    }

    /// <summary>The holder lets go; runs last, then the item has no holder.</summary>
    public virtual void DiscardItem()
    {
        if (HeldByLocal && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        isPocketed = isBeingUsed = false;
        EnableItemMeshes(true);
        playerHeldBy = null;
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void ItemInteractLeftRight(bool right) { }

    /// <summary>The holder presses (or releases) use: respects the cooldown and the battery, then ItemActivate.</summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (itemProperties == null || (buttonDown && currentUseCooldown > 0f)) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        if (buttonDown)
        {
            currentUseCooldown = useCooldown;
            if (itemProperties.automaticallySetUsingPower) isBeingUsed = !isBeingUsed;
        }
        ItemActivate(isBeingUsed, buttonDown);
    }

    public virtual void SetControlTipsForItem()
    {
        if (HUDManager.Instance != null && itemProperties != null)
            HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);
    }

    public virtual int GetItemDataToSave() => 0;

    public virtual void LoadItemSaveData(int saveData) { }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) node.subText = "Value: $" + setValueTo;
    }
}

/// <summary>An item's charge.</summary>
[Serializable]
public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

/// <summary>A hand radio: while switched on (isBeingUsed) it plays what other radios transmit.</summary>
public class WalkieTalkie : GrabbableObject
{
    /// <summary>Plays the clip on every switched-on walkie-talkie in the world.</summary>
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (clip == null) return;
        foreach (WalkieTalkie w in FindObjectsOfType<WalkieTalkie>())
        {
            AudioSource speaker = w.isBeingUsed ? w.GetComponent<AudioSource>() : null;
            if (speaker != null && speaker != audioSource) speaker.PlayOneShot(clip, vol);
        }
    }
}
