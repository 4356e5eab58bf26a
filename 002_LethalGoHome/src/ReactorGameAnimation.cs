/*
 * Adds a keyframed sway to a reactor model mounted on a shopping cart by replaying small position
 * and rotation offsets loaded from CSV files. Init stores the model and its starting local
 * position. Each LateUpdate picks a clip from the cart's crash count and drift yaw rate, samples
 * it through Load and Sample, converts the pose into the model's axes and eases the model toward
 * it. Execution order 210 runs this LateUpdate after scripts with a lower order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace LethalGoHome;

[DefaultExecutionOrder(210)]
internal sealed class ReactorGameAnimation : MonoBehaviour
{
    private JetReactorItem reactor;
    private Transform model;
    private Vector3 basePosition;
    private int lastCrash;
    private float collisionUntil;
    private Vector3 offset;
    private Quaternion rotation = Quaternion.identity;

    /// <summary>
    /// Parsed clips by name, with failures stored as empty arrays, so each file is read at most
    /// once and a bad file warns only once.
    /// </summary>
    private static readonly Dictionary<string, Frame[]> cache = new Dictionary<string, Frame[]>();
    /// <summary>
    /// Basis converts the file's rotation frame into the model's; IdleReference and
    /// PositionReference are the poses sampled values are measured against, so a sample equal to
    /// them gives no offset.
    /// </summary>
    private static readonly Quaternion Basis = new Quaternion(0f, 0.70710677f, 0.70710677f, 0f);
    private static readonly Quaternion IdleReference = new Quaternion(0f, 1f, 0f, 0f);
    private static readonly Vector3 PositionReference = new Vector3(0.001f, -0.994f, 1.108f);
    private struct Frame { public float t; public Vector3 pos; public Quaternion rot; }

    internal void Init(JetReactorItem owner, Transform target)
    {
        reactor = owner;
        model = target;
        basePosition = target.localPosition;
    }

    private static Frame[] Load(string name)
    {
        Frame[] cached;
        if (cache.TryGetValue(name, out cached)) return cached;
        try
        {
            var frames = new List<Frame>();
            string[] lines = File.ReadAllLines(AssetPaths.Resolve(Path.Combine("Animations", name + ".csv")));
            foreach (string line in lines)
            {
                // Lines starting with # and blank lines are skipped; every other line must hold 8
                // numbers: time, position x y z, then rotation x y z w.
                if (line.StartsWith("#") || string.IsNullOrWhiteSpace(line)) continue;
                string[] values = line.Split(',');
                if (values.Length != 8) throw new InvalidDataException("Bad animation frame");
                float[] n = new float[8];
                for (int i = 0; i < n.Length; i++) n[i] = float.Parse(values[i], CultureInfo.InvariantCulture);
                frames.Add(new Frame
                {
                    t = n[0],
                    pos = new Vector3(n[1], n[2], n[3]),
                    rot = new Quaternion(n[4], n[5], n[6], n[7])
                });
            }
            // Fewer than 2 frames cannot form a segment, so it is treated as a failure.
            if (frames.Count < 2) throw new InvalidDataException("Empty animation");
            return cache[name] = frames.ToArray();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Could not load reactor animation " + name + ": " + e.Message);
            return cache[name] = Array.Empty<Frame>();
        }
    }

    private static Frame Sample(Frame[] frames, float time, bool loop)
    {
        // Looping wraps the time into 0..length, otherwise it holds at the ends. The search stops
        // at the second-to-last frame, so a and b always exist; e.g. frames at 0, 0.5 and 1 with
        // time 0.75 give index 1 and f = 0.5.
        float length = frames[frames.Length - 1].t;
        time = loop ? Mathf.Repeat(time, length) : Mathf.Clamp(time, 0f, length);
        int index = 0;
        while (index + 1 < frames.Length - 1 && frames[index + 1].t < time) index++;
        Frame a = frames[index], b = frames[index + 1];
        float f = Mathf.InverseLerp(a.t, b.t, time);
        return new Frame { pos = Vector3.Lerp(a.pos, b.pos, f), rot = Quaternion.Slerp(a.rot, b.rot, f) };
    }

    private void LateUpdate()
    {
        if (reactor == null || model == null) return;
        ShoppingCartItem cart = reactor.MountedOn;
        // Strength grows with cart speed and is full at 2 or more, e.g. speed 1 gives 0.5; it is 0
        // when unmounted or when the config option is off.
        float crank = cart != null && CartConfig.OriginalJetAnimation.Value
            ? Mathf.Clamp01(cart.Speed / 2f)
            : 0f;
        if (cart != null && cart.CrashCount != lastCrash)
        {
            lastCrash = cart.CrashCount;
            // A new crash opens a 1.067 second window in which the collision clip plays once.
            collisionUntil = Time.time + 1.067f;
        }

        bool colliding = CartConfig.OriginalJetAnimation.Value && cart != null && Time.time < collisionUntil;
        Frame[] source = Load(colliding ? "collision"
            : cart != null && cart.DriftYawRate > 20f ? "turn_a"
            : cart != null && cart.DriftYawRate < -20f ? "turn_b" : "idle");
        Vector3 targetOffset = Vector3.zero;
        Quaternion targetRot = Quaternion.identity;
        if (source.Length > 1 && (crank > 0f || colliding))
        {
            // Collision is sampled by the time since the crash, without looping; other clips loop
            // on Time.time.
            Frame current = Sample(source, colliding ? 1.067f - (collisionUntil - Time.time) : Time.time, !colliding);
            Vector3 gmDelta = current.pos - PositionReference;
            // The file's y and z are swapped and x is negated to match the model's axes, then
            // scaled by half the model scale.
            targetOffset = new Vector3(-gmDelta.x, gmDelta.z, gmDelta.y) * (JetReactorItem.ModelScale * 0.5f);
            Quaternion gmDelta2 = current.rot * Quaternion.Inverse(IdleReference);
            targetRot = Basis * gmDelta2 * Quaternion.Inverse(Basis);
            // Rotation is applied at most at half strength, and position at full strength only
            // during a collision.
            float blend = colliding ? 0.5f : crank * 0.5f;
            targetOffset *= colliding ? 1f : crank;
            targetRot = Quaternion.Slerp(Quaternion.identity, targetRot, blend);
        }
        // Frame-rate independent easing: at 60 fps each frame covers about 0.125 of the remaining
        // gap. With no active clip the targets are zero offset and identity, so the model eases
        // back to its starting pose.
        float pose = 1f - Mathf.Exp(-8f * Time.deltaTime);
        offset = Vector3.Lerp(offset, targetOffset, pose);
        rotation = Quaternion.Slerp(rotation, targetRot, pose);
        model.localPosition = basePosition + offset;
        model.localRotation = rotation;
    }
}
