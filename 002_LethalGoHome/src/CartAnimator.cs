using System;
using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// Child of the cart: spins the wheels from the distance travelled, leans the
/// cart into corners, and gives quick impact kicks on bumps. Runs after the
/// cart's own movement so the tilt never bites into physics.
/// </summary>
[DefaultExecutionOrder(200)]
internal class CartAnimator : MonoBehaviour
{
    private ShoppingCartItem cart;
    private Transform visuals;
    private Transform[] wheels;

    private Vector3 lastPos;
    private float lastYaw;
    private float wheelAngle;

    private float roll, rollVel;        // Leaning (degrees)
    private float pitch, pitchVel;      // Nose dive / tail lift (degrees)
    private float squash, squashVel;    // Squash and stretch

    /// <summary>
    /// -1 means no baseline yet, so the first frame's basket count never triggers a clunk.
    /// </summary>
    private int lastCount = -1;

    /// <summary>
    /// Metres. 1 m of forward travel turns the wheels 1 / 0.085 rad, about 674 degrees.
    /// </summary>
    private const float WheelRadius = 0.085f;

    public void Init(ShoppingCartItem owner, Transform visualRoot, Transform[] wheelTransforms)
    {
        cart = owner;
        visuals = visualRoot;
        wheels = wheelTransforms;
        lastPos = transform.position;
        lastYaw = transform.eulerAngles.y;
    }

    /// <summary>Quick nudge for hops, boosts, and dashpad kickoffs.</summary>
    public void Kick(float pitchDeg, float squashAmount, float rollDeg)
    {
        // Velocities, not raw angles: the spring then carries the motion.
        pitchVel += pitchDeg * 12f;
        squashVel += squashAmount * 14f;
        rollVel += rollDeg * 12f;
    }

    private void LateUpdate()
    {
        if (visuals == null || cart == null)
        {
            return;
        }

        // The upper bound stops a long hitch from blowing up the springs. The lower bound keeps
        // the divisions by dt finite.
        var dt = Mathf.Clamp(Time.deltaTime, 0.0001f, 0.05f);

        // Measure real movement from the cart body (the visuals may be offset).
        var delta = transform.position - lastPos;
        lastPos = transform.position;
        // Squared, so this means more than 2 m in a single frame.
        if (delta.sqrMagnitude > 4f)
        {
            delta = Vector3.zero; // Teleport or network snap isn't motion
        }
        var flat = new Vector3(delta.x, 0f, delta.z);
        // Signed distance, not speed, so reversing spins the wheels backward.
        var forwardSpeed = Vector3.Dot(flat, transform.forward);    // Forward distance this frame
        var speed = flat.magnitude / dt;

        // Wheels: forward roll rotates the axle around local X.
        wheelAngle = Mathf.Repeat(wheelAngle + forwardSpeed / WheelRadius * Mathf.Rad2Deg, 360f);
        for (var i = 0; i < wheels.Length; i++)
        {
            if (wheels[i] != null)
            {
                wheels[i].localRotation = Quaternion.Euler(wheelAngle, 0f, 0f);
            }
        }

        // Lean into turns: cornering pendulum around the length axis (Z).
        var yaw = transform.eulerAngles.y;
        // DeltaAngle wraps, so 359 to 1 reads as +2 degrees, not -358.
        var yawRate = Mathf.DeltaAngle(lastYaw, yaw) / dt;          // Degrees per second
        lastYaw = yaw;
        // Example: 90 deg/s at 5 m/s leans 90 * 5 * 0.006 = 2.7 degrees. Speed counts only up to
        // 10, and the lean stops at ±5.
        var targetRoll = Mathf.Clamp(yawRate * Mathf.Min(speed, 10f) * 0.006f, -5f, 5f);
        Spring(ref roll, ref rollVel, targetRoll, 90f, 9f, dt);

        // Pitch settling back to neutral after kicks (around X).
        Spring(ref pitch, ref pitchVel, 0f, 120f, 10f, dt);

        // Squash settling back to neutral.
        Spring(ref squash, ref squashVel, 0f, 160f, 11f, dt);

        // Something landed in the basket: little clunk.
        var items = cart.ContentCount;
        if (lastCount >= 0 && items > lastCount)
        {
            Kick(1.5f, 0.06f, UnityEngine.Random.Range(-1.5f, 1.5f));
        }
        lastCount = items;

        // Tiny wobble from the carpet texture, scaled by speed.
        var texture = Mathf.Clamp01(speed / 8f);
        var t = Time.time;
        // Products of two sines at unrelated rates give an irregular wobble rather than a steady
        // hum. It peaks at 0.6 and 0.8 degrees once speed reaches 8 m/s.
        var ripple = Mathf.Sin(t * 37f) * Mathf.Sin(t * 23f) * 0.6f * texture;
        var lurch = Mathf.Sin(t * 31f + 1.3f) * Mathf.Sin(t * 19f) * 0.8f * texture;

        // Squash lowers the height and widens the cart sideways and lengthwise.
        var stretch = Mathf.Clamp(squash, -0.12f, 0.20f);
        visuals.localRotation = Quaternion.Euler(pitch + ripple, 0f, roll + lurch);
        // The clamp bounds the look even when the spring overshoots. Example: squash 0.2 gives
        // height 0.8 and width and length 1.1.
        visuals.localScale = new Vector3(1f + stretch * 0.5f, 1f - stretch, 1f + stretch * 0.5f);
    }

    /// <summary>
    /// Velocity is updated first, and position then uses the new value (semi-implicit Euler).
    /// </summary>
    private static void Spring(ref float x, ref float v, float target, float stiffness, float damping, float dt)
    {
        v += ((target - x) * stiffness - v * damping) * dt;
        x += v * dt;
    }
}
