using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Holds a player's body in the bulb failure pose (slumped forward over the spine) for a set time.
/// The pose runs under a child object named OriginalBulbFailure, which exists only while it plays.
/// Order 30000 puts the bend on top of this frame's animation, as CartPoses does.
/// </summary>
[DefaultExecutionOrder(30000)]
internal sealed class BulbFailurePose : MonoBehaviour
{
    private GameObject playing;
    private float start, end;

    public void Play(float seconds)
    {
        start = Time.realtimeSinceStartup;
        end = start + seconds;
        if (playing == null)
        {
            playing = new GameObject("OriginalBulbFailure");
            playing.transform.SetParent(transform, false);
        }
    }

    private void LateUpdate()
    {
        if (playing == null) return;
        float now = Time.realtimeSinceStartup;
        if (now >= end) { Destroy(playing); playing = null; return; }
        PlayerControllerB p = GetComponent<PlayerControllerB>();
        Transform spine = p != null && p.thisPlayerModel != null ? FindSpine(p.thisPlayerModel) : null;
        if (spine == null) return;
        // The slump eases in over half a second and holds at 50 degrees until the end.
        float bend = 50f * Mathf.SmoothStep(0f, 1f, (now - start) / 0.5f);
        spine.rotation = Quaternion.AngleAxis(bend, transform.right) * spine.rotation;
    }

    private static Transform FindSpine(SkinnedMeshRenderer model)
    {
        if (model.bones == null) return null;
        foreach (Transform bone in model.bones)
            if (bone != null && (bone.name == "spine.001" || bone.name == "spine")) return bone;
        return null;
    }
}
