using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace LethalGoHome
{
    // A pickupable jet reactor. It bolts onto a shopping cart as a thruster, or can be held on its own.
    // Its gas is kept in the save, up to 3.
    public class JetReactorItem : GrabbableObject
    {
        /// <summary>
        /// Read from config once, when the type is first used. Later config changes do not apply to
        /// these values.
        /// </summary>
        public static readonly float Scale = CartConfig.TurbineScale.Value;
        // Uniform, so the model's aspect ratio is kept and only its size changes.
        public static readonly float ModelScale = 0.47f * Scale;

        public static readonly float Radius = 0.48f * Scale;
        /// <summary>
        /// With Scale 1, Radius is 0.48 and RideHeight is 0.92.
        /// </summary>
        public static readonly float RideHeight = 2f * Radius - 0.04f;
        public static readonly float ModelZ = 0.137f * Scale;
        public static readonly float HalfLength = 0.935f * Scale;
        // Mounted on the base, ahead of the cart, blasting toward the handle
        public static readonly Vector3 MountLocal = new Vector3(0f, -RideHeight + Radius,
            -1.95f + HalfLength - ModelZ);
        /// <summary>
        /// With Scale 1, MountLocal is (0, -0.44, -1.152) and FrontLocalZ is 1.072.
        /// </summary>
        public static readonly float FrontLocalZ = ModelZ + HalfLength;
        public const int MaxGas = 3;

        public int Gas;
        public AudioSource jetAudio;
        public Transform flame;
        public Transform fan;
        private bool thrusting;
        private float fanSpeed;
        private bool wasMounted;
        private BoxCollider grabBox;
        private Vector3 fullGrabCenter;
        private Vector3 fullGrabSize;
        // A small puff of flame comes out once the reactor is bolted in
        private float puffTimer;
        // The reactor spins up for a moment when it is bolted in.
        private const float InstallTime = 0.55f;
        private float installT = 1f;

        public override void SetControlTipsForItem()
        {
            ControlLabels.ItemTips(new[] { "Bolt onto a cart: look at it + " + ControlLabels.Drop }, itemProperties);
        }

        // Persisted with the save, so fuel survives the ship's autosave and returning from a moon
        public override int GetItemDataToSave()
        {
            return Gas;
        }

        public override void LoadItemSaveData(int saveData)
        {
            // Saved values outside 0 to 3 are clamped into that range.
            Gas = Mathf.Clamp(saveData, 0, MaxGas);
        }

        internal void PlayFill()
        {
            CartAudio.PlayClank(GetComponent<AudioSource>());
        }

        // Mounted reactors keep only their rear half clickable. Holding the reactor restores the normal box.
        private void ApplyGrabBox(bool mounted)
        {
            // The collider's original box is captured on first use and restored whenever the
            // reactor is not mounted.
            if (grabBox == null)
            {
                grabBox = GetComponent<BoxCollider>();
                if (grabBox == null) { return; }
                fullGrabCenter = grabBox.center;
                fullGrabSize = grabBox.size;
            }

            if (!mounted)
            {
                grabBox.center = fullGrabCenter;
                grabBox.size = fullGrabSize;
                return;
            }

            // With Scale 1 the span runs from 0.602 to 1.072, giving center 0.837 and length 0.47.
            // It is never shorter than 0.3.
            float start = -0.55f - MountLocal.z;
            float end = FrontLocalZ;
            grabBox.center = new Vector3(fullGrabCenter.x, fullGrabCenter.y, (start + end) * 0.5f);
            grabBox.size = new Vector3(fullGrabSize.x, fullGrabSize.y, Mathf.Max(0.3f, end - start));
        }

        // Bolted onto a cart: parented to that cart and resting at the mount pose
        public ShoppingCartItem MountedOn
        {
            get
            {
                // Requires the floor target to be within 0.05 units of MountLocal, since 0.0025 is
                // 0.05 squared.
                if (isHeld || isHeldByEnemy || transform.parent == null) { return null; }
                ShoppingCartItem cart = transform.parent.GetComponent<ShoppingCartItem>();
                if (cart == null) { return null; }
                // Only a resting mount, where the floor target is still at the mount position, counts.
                if (!((targetFloorPosition - MountLocal).sqrMagnitude < 0.0025f)) { return null; }
                return cart;
            }
        }

        public override void Start()
        {
            ReactorVisuals.Build(this);
            CartAudio.EnsureClips();
            if (insertedBattery == null) { insertedBattery = new Battery(false, 1f); }
            base.Start();
            if (jetAudio != null)
            {
                jetAudio.clip = CartAudio.JetLoop;
                jetAudio.loop = true;
                jetAudio.volume = 0f;
            }
            SetFlame(false);
        }

        public override void Update()
        {
            // A mounted reactor counts as already landed, so the base update does not let it fall.
            if (MountedOn != null)
            {
                fallTime = 1f;
                hasHitGround = true;
                reachedFloorTarget = true;
            }
            base.Update();
        }

        public override void LateUpdate()
        {
            ShoppingCartItem mount = MountedOn;
            // Bolted on this frame
            if (mount != null && !wasMounted) { installT = 0f; }
            // Also runs while no box has been found yet, so the first frame sets it up.
            if ((mount != null) != wasMounted || grabBox == null) { ApplyGrabBox(mount != null); }
            wasMounted = mount != null;
            if (mount != null)
            {
                if (installT < 1f)
                {
                    installT = Mathf.Min(1f, installT + Time.deltaTime / InstallTime);
                    // Lands with a slight overshoot, spinning backwards while it does so
                    float e = EaseOutBack(installT);
                    // EaseOutBack is 0 at the start, so the reactor begins 0.35 below and 0.9
                    // behind the mount (times Scale), tilted 40 degrees. It overshoots slightly
                    // before resting at the mount.
                    transform.localPosition = MountLocal + new Vector3(0f, -0.35f, -0.9f) * Scale * (1f - e);
                    transform.localRotation = Quaternion.Euler(0f, 0f, 40f * (1f - e));
                    if (installT >= 1f)
                    {
                        CartAudio.PlayClank(GetComponent<AudioSource>());
                        mount.Anim?.Kick(2f, 0.08f, UnityEngine.Random.Range(-3f, 3f));
                        fanSpeed = 1800f;
                        puffTimer = 0.2f;
                    }
                }
                else
                {
                    transform.localPosition = MountLocal;
                    transform.localRotation = Quaternion.identity;
                }
                // The map marker follows the cart as it rolls
                if (radarIcon != null) { radarIcon.position = transform.position; }
            }
            else
            {
                // Only an unmounted reactor uses the base positioning, and leaving the cart always
                // cuts thrust.
                base.LateUpdate();
                if (thrusting) { SetThrust(false); }
            }

            float dt = Time.deltaTime;
            // Targets 2400 while thrusting, 240 while the mounted cart is held, and otherwise 0.
            // It changes by at most 3000 per second, so 0 to 2400 takes 0.8 s.
            fanSpeed = Mathf.MoveTowards(fanSpeed, thrusting ? 2400f :
                (mount != null && mount.isHeld ? 240f : 0f), dt * 3000f);
            if (fan != null)
            {
                fan.Rotate(0f, 0f, fanSpeed * dt, Space.Self);
            }

            if (puffTimer > 0f)
            {
                puffTimer -= dt;
                // While thrusting the flame belongs to the thrust, so the puff does not switch it
                // off.
                if (!thrusting) { SetFlame(puffTimer > 0f); }
                // A short, lively puff out the back of the reactor
                if (flame != null)
                {
                    flame.localScale = new Vector3(1f, 1f, UnityEngine.Random.Range(0.3f, 0.6f)) * Scale;
                }
            }

            if (thrusting && flame != null)
            {
                float t = UnityEngine.Random.Range(0.85f, 1.2f);
                flame.localScale = new Vector3(UnityEngine.Random.Range(0.92f, 1.05f), UnityEngine.Random.Range(0.92f, 1.05f), t) * Scale;
            }

            if (jetAudio != null)
            {
                // Without thrust the jet sound fades out
                float target = thrusting ? 0.9f : 0f;
                // Reaches 0.9 in 0.36 s.
                jetAudio.volume = Mathf.MoveTowards(jetAudio.volume, target, dt * 2.5f);
                // Pitch runs from 0.8 at rest to 1.25 at 2400, so 1800 gives 1.1375.
                jetAudio.pitch = 0.8f + fanSpeed / 2400f * 0.45f;
                if (jetAudio.volume > 0f && !jetAudio.isPlaying) { jetAudio.Play(); }
                else if (jetAudio.volume <= 0f && jetAudio.isPlaying) { jetAudio.Stop(); }
            }
        }

        public void SetThrust(bool on)
        {
            // Repeated calls with the same state do nothing, so the start sound plays only on a
            // change.
            if (thrusting == on)
            {
                return;
            }
            thrusting = on;
            SetFlame(on);
            AudioSource a = GetComponent<AudioSource>();
            if (on) { CartAudio.PlayJetStart(a); }
        }

        public void PlayOverheat()
        {
            CartAudio.PlayOverheat(GetComponent<AudioSource>());
        }

        /// <summary>
        /// Returns 0 at t = 0 and 1 at t = 1, peaking near 1.1 around t = 0.6.
        /// </summary>
        private static float EaseOutBack(float t)
        {
            float s = t - 1f;
            return 1f + 2.70158f * s * s * s + 1.70158f * s * s;
        }

        private void SetFlame(bool on)
        {
            if (flame != null) { flame.gameObject.SetActive(on); }
        }
    }

}
