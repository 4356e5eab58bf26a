using UnityEngine;

namespace LethalGoHome;

/// <summary>
/// A card that always turns to face the local camera. Re-aims right before each
/// camera renders, so the turn happens after Unity's animation and physics
/// update positions and never visibly lags or jitters.
/// </summary>
internal sealed class FacingCard : MonoBehaviour
{
    /// <summary>
    /// Transform the card tracks; once it is destroyed, the card destroys itself on the next
    /// render.
    /// </summary>
    internal Transform follow;
    internal Vector3 offset;
    internal Mode mode;
    internal float roll;
    internal MeshRenderer card;

    /// <summary>Last applied facing direction (the way the card's picture points).</summary>
    internal Vector3 LastForward { get; private set; }

    internal enum Mode
    {
        /// <summary>Takes the camera's rotation, spun by its own roll (arrows).</summary>
        Full,
        /// <summary>Stands along its own axis and turns around it to face the camera.</summary>
        Axial,
        /// <summary>Faces the camera with its own roll, shrinking when seen from the side.</summary>
        Cap
    }

    internal Vector3 axis = Vector3.forward;
    internal Vector2 size = Vector2.one;
    internal bool visible = true;

    internal static FacingCard Create(Transform follow, string name, Material material,
        Mode mode, Vector3 offset, Vector2 size)
    {
        // Hook runs before AddComponent, whose OnEnable subscribes to CameraFacing.BeforeRender.
        CameraFacing.Hook();
        var renderer = GameEffectAssets.Card(null, name, material);
        var facing = renderer.gameObject.AddComponent<FacingCard>();
        facing.follow = follow;
        facing.mode = mode;
        facing.offset = offset;
        facing.size = size;
        facing.card = renderer;
        // Starts hidden. Face turns it on only once it has been placed, so it never shows at a
        // stale pose.
        renderer.enabled = false;
        return facing;
    }

    private void OnEnable()
    {
        CameraFacing.BeforeRender += Face;
    }

    private void OnDisable()
    {
        CameraFacing.BeforeRender -= Face;
    }

    /// <summary>
    /// Runs once per rendering camera, so each camera gets its own pose and LastForward holds the
    /// result for the last camera rendered.
    /// </summary>
    private void Face(Camera cam)
    {
        if (follow == null)
        {
            Destroy(gameObject); // Owner went away (cart destroyed)
            return;
        }

        var on = visible && follow.gameObject.activeInHierarchy;
        if (card.enabled != on)
        {
            card.enabled = on; // Only touch on transitions; repeated writes would mark the object dirty
        }
        if (!on)
        {
            return;
        }

        // Keep the render layer in sync with the cart so hiding layers (body
        // cam, map) behaves exactly like the cart itself.
        gameObject.layer = follow.gameObject.layer;

        var scale = follow.lossyScale;
        // Absolute values keep a mirrored parent from flipping or inverting the card.
        scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
        var position = follow.TransformPoint(offset);
        var toCam = cam.transform.position - position;

        Quaternion rotation;
        Vector3 localScale;
        switch (mode)
        {
            case Mode.Full:
                // Match the camera's rotation, spun by the card's roll.
                rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, roll);
                localScale = new Vector3(size.x * scale.x, size.y * scale.y, 1f);
                break;
            case Mode.Axial:
            {
                // Stand along the cart's own axis and turn around it so the
                // face points toward the camera.
                var upAxis = follow.TransformDirection(axis).normalized;
                var length = Vector3.Scale(axis, scale).magnitude;          // World size along the axis
                // The camera direction across the axis decides where the card faces.
                var across = toCam - Vector3.Dot(toCam, upAxis) * upAxis;
                // With the camera on the axis line, nothing is left across it. Fall back to a
                // direction built from the camera's right.
                if (across.sqrMagnitude < 1e-6f)
                {
                    across = Vector3.Cross(upAxis, cam.transform.right);
                }
                // Forward points away from the camera, the same sense as Full mode.
                rotation = Quaternion.LookRotation(-across.normalized, upAxis);
                localScale = new Vector3(size.x * scale.x, size.y * length, 1f);
                break;
            }
            default:
            {
                // Cap: face the camera with its roll, full size when seen
                // end-on and shrinking as the axis turns side-on.
                var upAxis = follow.TransformDirection(axis).normalized;
                // A camera at the card's own position can't be normalised, so it counts as end-on.
                var flatness = toCam.sqrMagnitude > 1e-6f
                    ? Mathf.Abs(Vector3.Dot(upAxis, toCam.normalized))          // 0 = viewed from the side, 1 = viewed end-on
                    : 1f;
                rotation = cam.transform.rotation * Quaternion.Euler(0f, 0f, roll);
                // Example: side-on (0) gives 0.15 of full size, and half-way (0.5) gives 0.575.
                var cap = Mathf.Lerp(0.15f, 1f, flatness);
                // Both sides scale by scale.x, so the cap keeps its size ratio whatever the cart's
                // y scale.
                localScale = new Vector3(size.x * scale.x * cap, size.y * scale.x * cap, 1f);
                break;
            }
        }
        transform.SetPositionAndRotation(position, rotation);
        transform.localScale = localScale;
        LastForward = transform.forward;
    }
}
