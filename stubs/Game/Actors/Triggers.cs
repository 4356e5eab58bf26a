// Game stand-in: triggers, regions and vehicles (InteractTrigger, PlayerPhysicsRegion, QuicksandTrigger,
// EntranceTeleport, VehicleController, CauseOfDeath). A plain stand-in, not the game.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Suffocation, Mauling }

[Serializable] public class InteractEvent : UnityEvent<PlayerControllerB> { }

[Serializable] public class InteractEventFloat : UnityEvent<float> { }

/// <summary>
/// Something a player uses with Interact (E) while looking at its trigger collider: a button, a
/// ladder (climbs to the other end) or a seat (a special animation that holds the player at
/// playerPositionNode, under overridePlayerParent, until StopSpecialAnimation).
/// </summary>
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "Use : [E]", disabledHoverTip = "", holdTip = "", animationString, stopAnimationString;
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, triggerOnce;
    public bool interactCooldown = true, isLadder, disableTriggerMesh, hidePlayerItem, allowUseWhileInAnimation;
    public bool specialCharacterAnimation, stopAnimationManually, lockPlayerPosition, setVehicleAnimation, clampLooking;
    public float cooldownTime = 1f, timeToHold = 0.5f, timeToHoldSpeedMultiplier = 1f, animationWaitTime;
    public float minVerticalClamp, maxVerticalClamp, horizontalClamp;
    public Transform playerPositionNode, overridePlayerParent, topOfLadderPosition, bottomOfLadderPosition;
    public InteractEvent onInteract = new InteractEvent(), onInteractEarly = new InteractEvent(), onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent(), onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();
    public bool isPlayingSpecialAnimation;
    public Transform lockedPlayer;
    Transform lockedPlayerParent;
    float cooldownUntil;

    /// <summary>A player uses the trigger (playerTransform is the player's body).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Transform playerTransform)
    {
        PlayerControllerB p = playerTransform != null ? playerTransform.GetComponentInParent<PlayerControllerB>() : null;
        if (p == null || !interactable || Time.time < cooldownUntil || (p.inSpecialInteractAnimation && !allowUseWhileInAnimation)) return;
        if (p.isHoldingObject && !(p.twoHanded ? twoHandedItemAllowed : oneHandedItemAllowed)) return;
        if (interactCooldown) cooldownUntil = Time.time + cooldownTime;
        if (triggerOnce) interactable = false;
        onInteractEarly?.Invoke(p);
        if (isLadder) ClimbLadder(p);
        else if (specialCharacterAnimation) StartCoroutine(BeginSpecialAnimation(p));
        onInteract?.Invoke(p);
    }

    void ClimbLadder(PlayerControllerB p)
    {
        if (topOfLadderPosition == null || bottomOfLadderPosition == null) return;
        float middle = (topOfLadderPosition.position.y + bottomOfLadderPosition.position.y) / 2f;
        // Climbing moves the player straight to whichever end is farther from them in this stub,
        // unlike the game, where the player is carried along the ladder by a climbing animation.
        p.TeleportPlayer(p.transform.position.y < middle ? topOfLadderPosition.position : bottomOfLadderPosition.position);
    }

    /// <summary>Takes the player into the animation after animationWaitTime (at the soonest in the next frame's coroutine step).</summary>
    IEnumerator BeginSpecialAnimation(PlayerControllerB p)
    {
        yield return animationWaitTime > 0f ? new WaitForSeconds(animationWaitTime) : null;
        if (p == null || p.isPlayerDead || isPlayingSpecialAnimation) yield break;
        isPlayingSpecialAnimation = true;
        lockedPlayer = p.transform;
        lockedPlayerParent = p.transform.parent;
        p.currentTriggerInAnimationWith = this;
        p.inSpecialInteractAnimation = true;
        if (setVehicleAnimation) p.inVehicleAnimation = true;
        if (overridePlayerParent != null) p.transform.SetParent(overridePlayerParent, true);
        if (p.playerBodyAnimator != null && !string.IsNullOrEmpty(animationString)) p.playerBodyAnimator.SetTrigger(animationString);
        LateUpdate();
        if (stopAnimationManually) yield break;
        yield return new WaitForSeconds(1f);
        if (isPlayingSpecialAnimation && lockedPlayer == p.transform) StopSpecialAnimation();
    }

    void LateUpdate()
    {
        if (!isPlayingSpecialAnimation) return;
        if (lockedPlayer == null) { isPlayingSpecialAnimation = false; return; }
        if (lockPlayerPosition && playerPositionNode != null) lockedPlayer.position = playerPositionNode.position;
    }

    /// <summary>Lets the player out of the animation (and out from under the seat's parent).</summary>
    public void StopSpecialAnimation()
    {
        PlayerControllerB p = lockedPlayer != null ? lockedPlayer.GetComponent<PlayerControllerB>() : null;
        if (p != null)
        {
            if (overridePlayerParent != null && lockedPlayer.parent == overridePlayerParent) lockedPlayer.SetParent(lockedPlayerParent, true);
            if (p.currentTriggerInAnimationWith == this) p.currentTriggerInAnimationWith = null;
            p.inSpecialInteractAnimation = false;
            if (setVehicleAnimation) p.inVehicleAnimation = false;
            if (p.playerBodyAnimator != null && !string.IsNullOrEmpty(stopAnimationString)) p.playerBodyAnimator.SetTrigger(stopAnimationString);
            onStopInteract?.Invoke(p);
        }
        isPlayingSpecialAnimation = false;
        lockedPlayer = null;
    }
}

/// <summary>A moving floor: while enabled, the local player standing in physicsCollider rides along under physicsTransform.</summary>
public class PlayerPhysicsRegion : MonoBehaviour
{
    public Transform physicsTransform;
    public NetworkObject parentNetworkObject;
    public Collider physicsCollider, itemDropCollider;
    public bool allowDroppingItems = true, disablePhysicsRegion;
    public int priority;
    public float maxTippingAngle = 25f;
    PlayerControllerB rider;

    void Update()
    {
        PlayerControllerB p = StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;
        if (p == null || physicsTransform == null) return;
        bool inside = !disablePhysicsRegion && physicsCollider != null && physicsCollider.enabled && !p.inSpecialInteractAnimation
            && physicsCollider.bounds.Contains(p.transform.position + Vector3.up * 0.2f);
        if (inside && p.transform.parent == null)
        {
            rider = p;
            p.transform.SetParent(physicsTransform, true);
        }
        else if (!inside) LetRiderOff();
    }

    void LetRiderOff()
    {
        if (rider != null && physicsTransform != null && rider.transform.parent == physicsTransform) rider.transform.SetParent(null, true);
        rider = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() => LetRiderOff();
}

/// <summary>Quicksand or water: the local player inside it sinks, and suffocates when fully sunk.</summary>
public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater, sinkingLocalPlayer;
    PlayerControllerB sinker;
    float sunk;

    void OnTriggerEnter(Collider other) => OnTriggerStay(other);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnTriggerStay(Collider other)
    {
        PlayerControllerB p = other != null ? other.GetComponent<PlayerControllerB>() : null;
        if (p == null || !p.IsOwner || p.isPlayerDead) return;
        sinker = p;
        sinkingLocalPlayer = true;
    }

    void Update()
    {
        if (!sinkingLocalPlayer || sinker == null) return;
        Collider area = GetComponent<Collider>();
        if (sinker.isPlayerDead || area == null || !area.bounds.Contains(sinker.transform.position)) { StopSinkingLocalPlayer(sinker); return; }
        sunk += Time.deltaTime / (isWater ? 10f : 5f);
        sinker.isUnderwater = isWater && sunk > 0.5f;
        sinker.externalForces -= sinker.thisController.velocity * 0.5f;
        if (sunk >= 1f) sinker.KillPlayer(Vector3.zero, false, CauseOfDeath.Suffocation);
    }

    public void StopSinkingLocalPlayer(PlayerControllerB playerScript)
    {
        sinkingLocalPlayer = false;
        sunk = 0f;
        if (playerScript != null) playerScript.isUnderwater = false;
        sinker = null;
    }
}

/// <summary>A door between the outside and the facility (entrance 0 is the main one).</summary>
public class EntranceTeleport : MonoBehaviour
{
    public int entranceId;
    public bool isEntranceToBuilding;
    public Transform entrancePoint;
}

/// <summary>A vehicle: the local player controls it while seated through its InteractTrigger (Jump gets out).</summary>
public class VehicleController : NetworkBehaviour
{
    public bool localPlayerInControl, localPlayerInPassengerSeat;
    public PlayerControllerB currentDriver;
    public InteractTrigger driverSeatTrigger;

    void Start()
    {
        if (driverSeatTrigger == null) driverSeatTrigger = GetComponentInChildren<InteractTrigger>();
        if (driverSeatTrigger == null) return;
        driverSeatTrigger.onInteract.AddListener(p => { currentDriver = p; localPlayerInControl = p.IsOwner; });
        driverSeatTrigger.onStopInteract.AddListener(p => { if (currentDriver == p) { currentDriver = null; localPlayerInControl = false; } });
    }

    void Update()
    {
        if (localPlayerInControl && currentDriver != null && driverSeatTrigger != null && PlayerControllerB.Pressed("Jump"))
            driverSeatTrigger.StopSpecialAnimation();
    }
}
