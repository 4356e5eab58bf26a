/*
 * Poses the player pushing a cart and the player seated in it, on top of whatever pose the bones
 * already hold this frame. Each LateUpdate turns the cart's yaw rate and its boost, thrust and
 * charge flags into smoothed values. When RabbidPoses is on, it then tilts the spine with Lean and
 * pins each arm with SolveTwoBone: the pusher's hands go to handle points from CartPrefab, and the
 * rider's hands move between the front rail and a raised pose. Bones are looked up by name once
 * per renderer in a static cache shared by every cart, and nothing runs until Init sets the cart.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Runs this LateUpdate after components with a lower execution order, so these rotations are
/// applied last.
/// </summary>
[DefaultExecutionOrder(30000)]
internal class CartPoses : MonoBehaviour
{
    /// <summary>
    /// Valid needs the spine and all six arm bones; chest and head may be null and are checked
    /// wherever they are used.
    /// </summary>
    private sealed class Rig
    {
        public Transform spine, chest, head;
        public Transform upperL, lowerL, handL;
        public Transform upperR, lowerR, handR;

        public bool Valid => spine != null && upperL != null && lowerL != null && handL != null &&
                             upperR != null && lowerR != null && handR != null;
    }

    /// <summary>
    /// Invalid rigs are cached too, so a renderer missing bones is searched and warned about only
    /// once.
    /// </summary>
    private static readonly Dictionary<SkinnedMeshRenderer, Rig> rigs = new();

    private ShoppingCartItem cart;
    private float lastYaw, turnLean, riderArmsUp, driverBoostLean;

    public void Init(ShoppingCartItem owner)
    {
        cart = owner;
        lastYaw = transform.eulerAngles.y;
    }

    private void LateUpdate()
    {
        if (cart == null)
        {
            return;
        }

        // The clamp keeps the rate division off zero and stops one long frame from taking a huge
        // smoothing step.
        float dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);
        float yaw = transform.eulerAngles.y;
        // positive = cart yawing right = lean left into the turn
        float rate = Mathf.DeltaAngle(lastYaw, yaw) / dt;
        lastYaw = yaw;
        // The target lean is 0.12 degrees per degree per second, capped at 18: turning at +90
        // deg/s gives a target of -10.8. The exponential factor keeps smoothing independent of
        // frame rate; at 60 fps each frame closes about 12.5% of the gap.
        turnLean = Mathf.Lerp(turnLean, Mathf.Clamp(-rate * 0.12f, -18f, 18f), 1f - Mathf.Exp(-8f * dt));

        bool boosting = cart.IsBoosting || cart.IsThrusting;
        // Arms rise in about 1/6 s and drop over 0.4 s, while the driver lean takes 0.25 s either
        // way. These values update even with poses off.
        riderArmsUp = Mathf.MoveTowards(riderArmsUp, boosting ? 1f : 0f, dt * (boosting ? 6f : 2.5f));
        driverBoostLean = Mathf.MoveTowards(driverBoostLean, boosting || cart.IsCharging ? 1f : 0f, dt * 4f);

        if (!CartConfig.RabbidPoses.Value)
        {
            return;
        }

        PlayerControllerB driver = cart.isHeld ? cart.playerHeldBy : null;
        if (driver != null && !driver.isPlayerDead)
        {
            PoseDriver(driver);
        }

        InteractTrigger trigger = cart.hopTrigger;
        if (trigger != null && trigger.isPlayingSpecialAnimation && trigger.lockedPlayer != null)
        {
            PlayerControllerB rider = trigger.lockedPlayer.GetComponent<PlayerControllerB>();
            if (rider != null && !rider.isPlayerDead)
            {
                PoseRider(rider);
            }
        }
    }

    private void PoseDriver(PlayerControllerB p)
    {
        Rig rig = GetRig(p.thisPlayerModel);
        if (rig == null)
        {
            return;
        }

        Transform body = p.thisPlayerBody;
        // Lean about the body's right axis runs from 22 degrees at rest to 36 at full boost or
        // charge.
        Lean(rig, body.right, 22f + 14f * driverBoostLean);

        Vector3 gripL = transform.TransformPoint(new Vector3(-0.30f, CartPrefab.HandleY, CartPrefab.HandleZ));
        Vector3 gripR = transform.TransformPoint(new Vector3(0.30f, CartPrefab.HandleY, CartPrefab.HandleZ));
        // The pole sits below and behind, plus 0.6 out from each shoulder, so the elbows bend down
        // and out.
        Vector3 pole = body.up * -0.4f - body.forward * 0.2f;
        SolveTwoBone(rig.upperL, rig.lowerL, rig.handL, gripL, rig.upperL.position - body.right * 0.6f + pole);
        SolveTwoBone(rig.upperR, rig.lowerR, rig.handR, gripR, rig.upperR.position + body.right * 0.6f + pole);

        // First person: the camera / held items follow the arms model, which has its own skeleton
        if (CartConfig.FirstPersonGrip.Value && p == GameNetworkManager.Instance.localPlayerController)
        {
            Rig armsRig = GetRig(p.thisPlayerModelArms);
            if (armsRig != null)
            {
                SolveTwoBone(armsRig.upperL, armsRig.lowerL, armsRig.handL, gripL,
                    armsRig.upperL.position - body.right * 0.6f + pole);
                SolveTwoBone(armsRig.upperR, armsRig.lowerR, armsRig.handR, gripR,
                    armsRig.upperR.position + body.right * 0.6f + pole);
            }
        }
    }

    private void PoseRider(PlayerControllerB p)
    {
        Rig rig = GetRig(p.thisPlayerModel);
        if (rig == null)
        {
            return;
        }

        Transform body = p.thisPlayerBody;
        // Side lean goes from 14 degrees at rest to -4 with the arms fully up.
        Lean(rig, body.right, 14f - 18f * riderArmsUp);
        Lean(rig, body.forward, turnLean);

        // Rest grips sit on the front wall top at FrontZ, 0.02 above WallTop, placed through this
        // cart's transform.
        Vector3 rail = transform.TransformPoint(new Vector3(-0.28f, CartPrefab.WallTop + 0.02f, 0.65f));
        Vector3 railR = transform.TransformPoint(new Vector3(0.28f, CartPrefab.WallTop + 0.02f, 0.65f));
        Vector3 headCentre = (rig.head != null ? rig.head.position : rig.spine.position + body.up * 0.8f);
        Vector3 up = headCentre + body.up * 0.75f - body.right * 0.45f + body.forward * 0.1f;
        Vector3 upR = headCentre + body.up * 0.75f + body.right * 0.45f + body.forward * 0.1f;

        // 18 rad/s is about 2.9 Hz. One hand gets +wave and the other -wave, so they alternate,
        // and the swing fades out with riderArmsUp.
        float wave = Mathf.Sin(Time.time * 18f) * 0.08f * riderArmsUp;
        Vector3 handL = Vector3.Lerp(rail, up + body.forward * wave, riderArmsUp);
        Vector3 handR = Vector3.Lerp(railR, upR - body.forward * wave, riderArmsUp);
        // Pole height moves from 0.3 below to 0.3 above the shoulder as the arms rise, which turns
        // the elbows upward.
        Vector3 polA = rig.upperL.position - body.right * 0.6f + body.up * (-0.3f + 0.6f * riderArmsUp);
        Vector3 polB = rig.upperR.position + body.right * 0.6f + body.up * (-0.3f + 0.6f * riderArmsUp);
        SolveTwoBone(rig.upperL, rig.lowerL, rig.handL, handL, polA);
        SolveTwoBone(rig.upperR, rig.lowerR, rig.handR, handR, polB);

        if (rig.head != null && riderArmsUp > 0f)
        {
            // Tip the head back
            rig.head.rotation = Quaternion.AngleAxis(-25f * riderArmsUp, body.right) * rig.head.rotation;
        }
    }

    /// <summary>
    /// Splits the angle 55/45 between spine and chest: 29 degrees gives 15.95 and 13.05. With no
    /// chest bone, only the spine share is applied.
    /// </summary>
    private static void Lean(Rig rig, Vector3 axis, float degrees)
    {
        if (Mathf.Abs(degrees) < 0.01f)
        {
            return;
        }

        rig.spine.rotation = Quaternion.AngleAxis(degrees * 0.55f, axis) * rig.spine.rotation;
        if (rig.chest != null)
        {
            rig.chest.rotation = Quaternion.AngleAxis(degrees * 0.45f, axis) * rig.chest.rotation;
        }
    }

    // Textbook analytic two-bone IK: aim the upper bone, then swing the lower bone so the
    // end effector lands on clamp(target) with the elbow bent towards the pole.
    private static void SolveTwoBone(Transform upper, Transform lower, Transform end, Vector3 target, Vector3 pole)
    {
        Vector3 a = upper.position;
        Vector3 b = lower.position;
        Vector3 c = end.position;
        float l1 = (b - a).magnitude;
        float l2 = (c - b).magnitude;
        if (l1 < 0.0001f || l2 < 0.0001f)
        {
            return;
        }

        Vector3 toTarget = target - a;
        // Reach is clamped just inside |l1-l2| to l1+l2 so the triangle always exists; an
        // unreachable target ends at full stretch along the same line.
        float d = Mathf.Clamp(toTarget.magnitude, Mathf.Abs(l1 - l2) + 0.001f, l1 + l2 - 0.001f);
        Vector3 dir = toTarget.sqrMagnitude > 1e-8f ? toTarget.normalized : (c - a).normalized;

        // Law of cosines at the shoulder: l1 0.3, l2 0.25 and d 0.4 give cos 0.781 and sin 0.624.
        float cos = Mathf.Clamp((l1 * l1 + d * d - l2 * l2) / (2f * l1 * d), -1f, 1f);
        float sin = Mathf.Sqrt(1f - cos * cos);
        // The bend plane is the pole direction with its part along dir removed; a pole lying on
        // that line falls back to the current elbow.
        Vector3 planeNormal = Vector3.ProjectOnPlane(pole - a, dir);
        if (planeNormal.sqrMagnitude < 1e-6f)
        {
            planeNormal = Vector3.ProjectOnPlane(b - a, dir);
        }

        planeNormal.Normalize();
        Vector3 elbow = a + (dir * cos + planeNormal * sin) * l1;

        upper.rotation = Quaternion.FromToRotation(b - a, elbow - a) * upper.rotation;
        // Positions are read again because the upper rotation may have moved them; the end is then
        // aimed at the clamped point a + dir * d.
        lower.rotation = Quaternion.FromToRotation(end.position - lower.position, a + dir * d - lower.position) *
                         lower.rotation;
    }

    private static Rig GetRig(SkinnedMeshRenderer smr)
    {
        if (smr == null)
        {
            return null;
        }

        if (rigs.TryGetValue(smr, out Rig cached))
        {
            return cached != null && cached.Valid ? cached : null;
        }

        Dictionary<string, Transform> bones = new();
        foreach (Transform t in smr.bones)
        {
            if (t != null && !bones.ContainsKey(t.name))
            {
                bones[t.name] = t;
            }
        }

        Transform Find(params string[] names)
        {
            foreach (string n in names)
            {
                if (bones.TryGetValue(n, out Transform t))
                {
                    return t;
                }
            }

            return null;
        }

        Rig rig = new()
        {
            spine = Find("spine.001", "spine"),
            chest = Find("spine.003", "spine.002"),
            head = Find("spine.004", "head"),
            upperL = Find("arm.L_upper", "upper_arm.L"),
            lowerL = Find("arm.L_lower", "forearm.L"),
            handL = Find("hand.L"),
            upperR = Find("arm.R_upper", "upper_arm.R"),
            lowerR = Find("arm.R_lower", "forearm.R"),
            handR = Find("hand.R")
        };

        if (!rig.Valid)
        {
            Plugin.Log.LogWarning($"Cart poses: could not find all arm/spine bones on {smr.name}; poses disabled for it.");
        }

        rigs[smr] = rig;
        return rig.Valid ? rig : null;
    }
}
