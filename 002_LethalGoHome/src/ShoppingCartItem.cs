/*
 * Drives a pushable shopping cart item. While a player holds it, each LateUpdate places the cart
 * ahead of that player along a smoothed yaw and sets its height and pitch from ground raycasts. On
 * the owning local client, boost, thrust, drag and crash effects then reach the player as added
 * external forces. Holding activate charges a tiered boost, with drift levels, that fires on
 * release; with a JetReactorItem child mounted, activate instead starts a gas-fed thrust that
 * strikes enemies in a sphere ahead. Loose items near the front are scooped through CartNetwork
 * requests, children of the cart count as its contents, and crashes or damage spill some of them,
 * while Update handles scan-node hiding, seat exit, tooltips and the ship or elevator flags of the
 * contents.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Events;
using GameNetcodeStuff;

namespace LethalGoHome
{
    /// <summary>
    /// Extends GrabbableObject so the game's grab system drives it; isHeld, playerHeldBy and
    /// isPocketed decide each frame whether LateUpdate places the cart itself or leaves it to the
    /// base item behaviour.
    /// </summary>
    public class ShoppingCartItem : GrabbableObject
    {
        public AudioSource rollAudio;

        /// <summary>
        /// Basket colliders are switched on every held frame and set to ignore the pusher's
        /// CharacterController for the length of a push session, so the cart does not shove its own
        /// player.
        /// </summary>
        public UnityEngine.Collider[] basketColliders;

        /// <summary>
        /// Added to Patches.CartRegions on Start; the code here keeps its physics region disabled
        /// both while the cart is pushed and while it is idle.
        /// </summary>
        public PlayerPhysicsRegion rideRegion;

        public BoxCollider rideZoneCollider;

        /// <summary>
        /// Seat trigger: its early interact event calls OnSitDown, and LocalPlayerSeatedHere
        /// compares it with the player's current animation trigger.
        /// </summary>
        public InteractTrigger hopTrigger;

        public AudioSource chargeAudio;

        public AudioSource skidAudio;

        public Transform seat;

        /// <summary>
        /// Each cart adds itself in Start and removes itself in OnDestroy, so the list holds carts
        /// that are started and not yet destroyed.
        /// </summary>
        public static readonly System.Collections.Generic.List<ShoppingCartItem> AllCarts = new System.Collections.Generic.List<ShoppingCartItem>();

        /// <summary>
        /// Reach is the farthest the cart sits from the player along its heading; FrontHalf is both
        /// the height of the forward probe and the amount taken off the cast hit, and together they
        /// make the probe length used in LateUpdate.
        /// </summary>
        private const float Reach = 1.3f;
        private const float FrontHalf = 0.75f;
        /// <summary>
        /// Layer masks used as given for ground rays, wall casts and scoopable props; ground and
        /// wall share one value.
        /// </summary>
        private const int GroundMask = 301992193;
        private const int WallMask = 301992193;
        private const int PropsMask = 64;

        /// <summary>
        /// yaw is the cart's own heading that chases the player's facing; smoothY is the eased
        /// ground height; pitch and driftAngle are the tilt angles written into the rotation each
        /// held frame.
        /// </summary>
        private float yaw;
        private float smoothY;
        private float pitch;
        private float driftAngle;
        private bool wasHeldByPlayer;
        private PlayerControllerB lastPusher;
        private Vector3 lastPos;
        /// <summary>
        /// Smoothed horizontal speed in units per second, measured from the cart's own displacement
        /// in TrackSpeed rather than from the player's velocity.
        /// </summary>
        private float speed;
        /// <summary>
        /// boostTimer counts down from boostDuration after a release; boostSpeedMul, boostStrength
        /// and boostTierSpeed each scale the boost push, and boostTier (1 to 3 once a boost fires)
        /// also scales ram damage.
        /// </summary>
        private float boostTimer;
        private float boostDuration;
        private float boostSpeedMul = 1f;
        private float boostStrength = 1f;
        private int boostTier = 3;
        private float boostTierSpeed = 1f;
        /// <summary>
        /// chargeTime grows only while moving; chargeFull latches once ChargeTime is reached;
        /// driftTime and driftLevel measure drifting within the current charge.
        /// </summary>
        private bool charging;
        private float chargeTime;
        private bool chargeFull;
        private float driftTime;
        private int driftLevel;
        private bool drifting;
        /// <summary>
        /// Degrees per second of change in the cart's yaw, used for drift detection and the drift
        /// roll.
        /// </summary>
        private float yawRate;
        private float prevYaw;
        /// <summary>
        /// Seconds after a drift-charged release during which JumpAllowed reports true.
        /// </summary>
        private float jumpWindow;
        /// <summary>
        /// Static copies of the last boost tier and the last ram damages, written on each release
        /// or ram.
        /// </summary>
        internal static int LastBoostTier;
        internal static int LastRamDamage;

        internal static float LastEnemyRam;

        /// <summary>
        /// Scales the configured ram force by tier thirds and rounds: with RamForce 30, tier 3
        /// gives 30, tier 2 gives 20 and tier 1 gives 10.
        /// </summary>
        internal int RamDamage =>
            Mathf.RoundToInt(CartConfig.RamForce.Value * boostTier / 3f);
        /// <summary>
        /// Same thirds scaling without rounding, so fractions appear: EnemyRamDamage 2 at tier 1 is
        /// about 0.667, which RamEnemy carries over between rams.
        /// </summary>
        internal float EnemyRamDamage =>
            CartConfig.RamEnemyDamage.Value * boostTier / 3f;

        /// <summary>
        /// Fraction of enemy ram damage not yet applied, keyed by enemy and shared by every cart
        /// because it is static.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<EnemyAI, float> ramOwed =
            new System.Collections.Generic.Dictionary<EnemyAI, float>();

        /// <summary>
        /// Adds amount to what the enemy is owed and applies only whole points, keeping the rest.
        /// Three rams of 0.667 give 0.667 (no hit), 1.333 (hit 1, keep 0.333) and 1.0 (hit 1, keep
        /// 0); the 0.0001 nudge lets a float sum such as 0.9999998 floor to 1. Returns the whole
        /// damage applied, or 0 for a null enemy or an amount of zero or less.
        /// </summary>
        internal static int RamEnemy(EnemyAI enemy, float amount,
            PlayerControllerB by)
        {
            if (enemy == null || amount <= 0f) return 0;
            ramOwed.TryGetValue(enemy, out float owed);
            owed += amount;
            int whole = Mathf.FloorToInt(owed + 0.0001f);
            ramOwed[enemy] = owed - whole;
            if (whole > 0) enemy.HitEnemy(whole, by, true);
            return whole;
        }

        /// <summary>
        /// Pending fraction for an enemy, or 0 when the enemy is null or has no entry.
        /// </summary>
        internal static float RamOwed(EnemyAI enemy) =>
            enemy != null && ramOwed.TryGetValue(enemy, out float v) ? v : 0f;

        /// <summary>
        /// Each push field holds the push added last frame; the next frame subtracts it from the
        /// measured forward speed so the part of the velocity caused by that push is not counted as
        /// the player's own speed.
        /// </summary>
        float boostPushAlong;
        /// <summary>
        /// Starts high so the after-collect curve begins at its far end; lastContentCount -1 means
        /// no baseline yet, so the first tick can never count as a collect.
        /// </summary>
        float sinceCollect = 99f;
        int lastContentCount = -1;
        float airTime;
        /// <summary>
        /// Seconds of extra drag left after a crash.
        /// </summary>
        float wallStun;
        /// <summary>
        /// Incremented once per detected crash.
        /// </summary>
        public int CrashCount;
        float collectTimer;
        float collectPushAlong;
        /// <summary>
        /// Enemies and players already struck during the current thrust, so each is hit once per
        /// thrust; cleared in StartThrust.
        /// </summary>
        readonly HashSet<UnityEngine.Object> killedThisThrust =
            new HashSet<UnityEngine.Object>();
        JetReactorItem reactor;
        bool thrusting;
        /// <summary>
        /// Exposed as ReactorHeat and ReactorOverheated; with no reactor mounted they ease back to
        /// zero, with one mounted they are set to zero each frame.
        /// </summary>
        float reactorHeat;
        bool overheated;
        float thrustPushAlong;
        /// <summary>
        /// Pusher health seen on the last owner tick; -1 when no session is running, which turns
        /// the damage check off.
        /// </summary>
        int lastPusherHealth = -1;
        float burnTimer;
        /// <summary>
        /// Extra height the cart rides at while a reactor is mounted, eased toward
        /// JetReactorItem.RideHeight at 1.5 units per second.
        /// </summary>
        float rideOffset;
        /// <summary>
        /// Targets already rammed during the current boost; cleared on each release so one boost
        /// hits each target once.
        /// </summary>
        readonly HashSet<UnityEngine.Object> rammedThisBoost =
            new HashSet<UnityEngine.Object>();
        readonly List<GrabbableObject> contents = new List<GrabbableObject>();
        /// <summary>
        /// Instance ids of loaded items that already received their random tilt, so each item is
        /// tilted once while it stays in the cart.
        /// </summary>
        readonly System.Collections.Generic.HashSet<int> tilted =
            new System.Collections.Generic.HashSet<int>();
        /// <summary>
        /// Normal of the nearest wall hit by this frame's forward cast, zero when nothing was hit.
        /// </summary>
        Vector3 lastWallNormal;
        float crashCooldown;
        float scoopTimer;
        float noiseTimer;
        float flagTimer;
        /// <summary>
        /// Previous frame's blocked state, so a crash fires only on the frame the cart first
        /// becomes blocked.
        /// </summary>
        bool wasBlocked;
        /// <summary>
        /// Front point at the last scoop tick; the scoop capsule spans from it to the current
        /// front, so items passed between ticks are still swept.
        /// </summary>
        Vector3 lastScoopFront;
        bool hasScoopFront;

        /// <summary>
        /// Centre and radius of the latest thrust kill sphere, stored for other code to read.
        /// </summary>
        internal Vector3 LastKillCenter;
        internal float LastKillRadius;

        /// <summary>
        /// Reused buffers for the NonAlloc physics queries; a query that touches more colliders
        /// than the buffer holds reports only as many as fit.
        /// </summary>
        readonly RaycastHit[] hitBuffer = new RaycastHit[24];
        readonly Collider[] overlapBuffer = new Collider[32];
        readonly HashSet<GrabbableObject> scoopedThisTick =
            new HashSet<GrabbableObject>();
        /// <summary>
        /// Scan-node objects switched off while their item is loaded, mapped to that item so they
        /// can be switched back on when it leaves.
        /// </summary>
        readonly Dictionary<GameObject, GrabbableObject> hiddenScanNodes =
            new Dictionary<GameObject, GrabbableObject>();
        readonly List<GameObject> scanNodesToRestore =
            new List<GameObject>();
        /// <summary>
        /// Loaded items already handled by scan hiding, so their nodes are hidden once when they
        /// arrive rather than on every pass.
        /// </summary>
        readonly HashSet<GrabbableObject> scanChecked =
            new HashSet<GrabbableObject>();
        readonly List<ScanNodeProperties> scanNodeBuffer =
            new List<ScanNodeProperties>();
        /// <summary>
        /// Time of the next scan-hiding pass; passes run at most every 0.2 s.
        /// </summary>
        float nextScanHide;
        readonly Collider[] turnBuffer = new Collider[16];

        internal static int TurnsBlocked;

        /// <summary>
        /// When set, CanScoop also accepts items inside the ship room or elevator.
        /// </summary>
        internal static bool ScoopShipItemsForTest;

        /// <summary>
        /// Builds visuals, audio clips and helper components before base.Start, then registers the
        /// cart and hooks the seat trigger. yaw, smoothY and lastPos are seeded from the current
        /// transform so the first held frame and the first speed sample do not jump from zero.
        /// </summary>
        public override void Start()
        {
            if (rideRegion != null) Patches.CartRegions.Add(rideRegion);
            CartVisuals.Build(this);
            CartAudio.EnsureClips();
            BorrowVanillaBits();
            // A full battery is created only when none is set.
            if (insertedBattery == null) insertedBattery = new Battery(false, 1f);
            // CartCruiserRide and CartPoses are added only when absent, so a prefab that already
            // carries them does not get duplicates.
            if (GetComponent<CartCruiserRide>() == null)
                gameObject.AddComponent<CartCruiserRide>();
            base.Start();
            AllCarts.Add(this);
            CartHud.Ensure();
             (GetComponent<CartPoses>() ?? gameObject.AddComponent<CartPoses>()).Init(this);
            if (hopTrigger != null)
            {
                // The early interact event is created when missing so the listener has something
                // to attach to.
                if (hopTrigger.onInteractEarly == null)
                    hopTrigger.onInteractEarly = new InteractEvent();
                hopTrigger.onInteractEarly.AddListener(_ => OnSitDown());
            }
            // The roll loop starts silent and keeps playing; TrackSpeed fades its volume and pitch
            // with speed.
            if (rollAudio != null && CartAudio.Roll != null)
            {
                rollAudio.clip = CartAudio.Roll;
                rollAudio.volume = 0f;
                rollAudio.Play();
            }
            yaw = transform.eulerAngles.y;
            smoothY = transform.position.y;
            lastPos = transform.position;
        }

        /// <summary>
        /// Passing null to RestoreScanNodes switches every hidden node back on, and the pusher's
        /// collision with the basket is restored before the base teardown.
        /// </summary>
        public override void OnDestroy()
        {
            AllCarts.Remove(this);
            RestoreScanNodes(null);
            if (lastPusher != null) SetPusherCollision(lastPusher, false);
            base.OnDestroy();
        }

        /// <summary>
        /// Runs after player movement, so the cart is placed from the player's final position this
        /// frame. When the cart is dropped or pocketed it ends any push session, disables the ride
        /// region, updates reactor state, runs the base item update and tracks speed; otherwise it
        /// chases yaw, probes walls and ground, and writes the transform itself.
        /// </summary>
        public override void LateUpdate()
        {
            bool ownedByPlayer = isHeld && playerHeldBy != null && !isPocketed;

            if (!ownedByPlayer)
            {
                // The change from held to not held is caught here, so OnLetGo runs once per push
                // session.
                if (wasHeldByPlayer) OnLetGo();
                if (rideRegion != null) rideRegion.disablePhysicsRegion = true;
                UpdateReactorHeat(Time.deltaTime);
                base.LateUpdate();
                TrackSpeed();
                return;
            }
            // The first held frame starts a push session and makes sure the HUD exists.
            if (!wasHeldByPlayer)
            {
                OnStartPushing(playerHeldBy);
                CartHud.Ensure();
            }

            PlayerControllerB p = playerHeldBy;
            // Clamped so the divisions by dt below stay finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);

            UpdateCharge(dt);

            if (skidAudio != null)
            {
                float wantSkid = drifting ? 0.55f : 0f;
                skidAudio.volume = Mathf.MoveTowards(skidAudio.volume, wantSkid, dt * 3f);
                skidAudio.pitch = driftLevel == 2 ? 1.25f : (driftLevel == 1 ? 1.1f : 1f);
                if (skidAudio.volume > 0f && !skidAudio.isPlaying)
                { skidAudio.clip = CartAudio.Skid; skidAudio.Play(); }
                else if (skidAudio.volume <= 0f && skidAudio.isPlaying) skidAudio.Stop();
            }

            // The mounted reactor is searched again every 15 frames, or every frame while none is
            // cached.
            if (Time.frameCount % 15 == 0 || reactor == null) RefreshReactor();
            UpdateReactorHeat(dt);

            // Turn rate doubles while charging; ViewTurnLimit applies the same doubling to its
            // cap.
            float turn = CartConfig.TurnSpeed.Value
                * CartUpgrades.TurnMultiplier
                * (charging ? 2f : 1f);
            float camYaw = p.transform.eulerAngles.y;
            // Exponential chase: each frame covers the fraction 1 - e^(-turn*dt) of the remaining
            // angle, so the result is frame-rate independent. With turn 10 and dt 0.02 that is
            // about 18%, or 9 degrees of a 50 degree gap.
            float chase = Mathf.DeltaAngle(yaw, camYaw)
                * (1f - Mathf.Exp(-turn * dt));
            // Caps the turn at MaxTurnDegrees per second, scaled like the turn rate; a limit of
            // zero or less turns the cap off.
            float viewLimit = ViewTurnLimit * dt;
            if (viewLimit > 0f) chase = Mathf.Clamp(chase, -viewLimit, viewLimit);
            yaw += chase;
            // Yaw rate comes from the change actually applied, and feeds drift detection and the
            // drift roll.
            yawRate = Mathf.DeltaAngle(prevYaw, yaw) / dt;
            prevYaw = yaw;
            Vector3 dir = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            // The sphere cast starts at the player raised by FrontHalf and runs the full probe
            // length plus 0.05; with nothing struck, hit equals that whole distance, 2.1.
            Vector3 head = p.transform.position + Vector3.up * FrontHalf;
            const float reach = Reach + FrontHalf;
            float hit = CastIgnoringSelf(head, 0.3f, dir, reach + 0.05f, WallMask, p,
                out lastWallNormal);
            // The cart sits at the hit distance minus FrontHalf, kept between 0.55 and Reach: an
            // open path gives 2.1 - 0.75 = 1.35, clamped to 1.3, and a wall at 1.5 gives 0.75.
            float dist = Mathf.Clamp(hit - FrontHalf, 0.55f, Reach);
            // Blocked means the hit is more than 0.15 short of the full probe, i.e. below 1.9.
            bool blocked = hit < reach - 0.15f;
            Vector3 pos = p.transform.position + dir * dist;
            // Ground is sampled under the cart and 0.55 ahead of and behind it; the front and back
            // samples fall back to the centre height when they find nothing.
            float ground = GroundHeight(pos, p.transform.position.y);
            float groundFront = GroundHeight(pos + dir * 0.55f, ground);
            float groundBack = GroundHeight(pos - dir * 0.55f, ground);
            float target = ground;
            // The cast to object compares the plain reference and skips Unity's overloaded null
            // check; the local player measures its feet with CartLift.Current, remote players with
            // this cart's rideOffset.
            bool isLocal = (object)GameNetworkManager.Instance != null
                && p == GameNetworkManager.Instance.localPlayerController;
            float playerFeetY = p.transform.position.y - (isLocal ? CartLift.Current : rideOffset);
            // A local player counts as airborne only when its controller is not grounded and its
            // feet are more than 0.2 above ground; a remote player is judged by a 0.35 height gap
            // alone.
            bool inAir = isLocal
                ? (!p.thisController.isGrounded && playerFeetY > ground + 0.2f)
                : (playerFeetY > ground + 0.35f);
            // Air time resets to zero on landing and, above 0.1 s, cuts boost and thrust pushes to
            // 70%.
            airTime = inAir ? airTime + dt : 0f;
            // In the air the cart follows just under the player's feet instead of the ground, but
            // never drops below the ground.
            if (inAir) target = Mathf.Max(ground, playerFeetY - 0.05f);
            // A target more than 2.5 away is taken at once instead of eased toward.
            if (Mathf.Abs(smoothY - target) > 2.5f) smoothY = target;
            // Height eases at rate 18, closing about 30% of the gap in a 0.02 s frame.
            smoothY = Mathf.Lerp(smoothY, target, 1f - Mathf.Exp(-18f * dt));
            // Pitch follows the slope across the 1.1 span between the back and front samples,
            // limited to 22 degrees either way: a back sample 0.2 higher than the front gives
            // atan(0.2/1.1), about 10.3 degrees.
            float wantPitch = Mathf.Clamp(
                Mathf.Atan2(groundBack - groundFront, 1.1f) * Mathf.Rad2Deg, -22f, 22f);
            if (inAir) wantPitch = 0f;
            // Poses laid over the slope: nose down by up to 9 degrees, fading over the last 0.25 s
            // of a boost, 6 while thrusting, or nose up by up to 3 as the charge fills.
            if (boostTimer > 0f) wantPitch -= 9f * Mathf.Clamp01(boostTimer / 0.25f);
            else if (thrusting) wantPitch -= 6f;
            else if (charging) wantPitch += 3f * Mathf.Min(chargeTime / CartConfig.ChargeTime.Value, 1f);
            pitch = Mathf.Lerp(pitch, wantPitch, 1f - Mathf.Exp(-10f * dt));
            // Reactor is the property that checks the mount, so a removed reactor sends the ride
            // height back toward zero.
            float rideTarget = Reactor != null ? JetReactorItem.RideHeight : 0f;
            rideOffset = Mathf.MoveTowards(rideOffset, rideTarget, dt * 1.5f);
            pos.y = smoothY + rideOffset;
            // Drift roll is 0.18 of the yaw rate: 100 degrees per second adds 18 degrees of extra
            // yaw and 4.5 degrees of roll after the 0.25 factor.
            float driftRoll = drifting
                ? Mathf.Clamp(yawRate * 0.18f, -22f, 22f)
                : 0f;
            driftAngle = Mathf.Lerp(driftAngle, driftRoll, 1f - Mathf.Exp(-8f * dt));

            transform.SetPositionAndRotation(pos, Quaternion.Euler(pitch, yaw + driftAngle, -driftAngle * 0.25f));
            // Every basket collider is enabled each held frame.
            for (int i = 0; i < basketColliders.Length; i++)
                basketColliders[i].enabled = true;
            if (rideRegion != null) rideRegion.disablePhysicsRegion = true;
            if (radarIcon != null) radarIcon.position = transform.position;
            TrackSpeed();

            // Forces and gameplay ticks run only where this client owns the cart and is the
            // pusher; other clients only place the cart.
            if (base.IsOwner && p == GameNetworkManager.Instance.localPlayerController)
            {
                OwnerPushTick(p, dir, blocked, dt);
                // Control tips are rebuilt when reactor presence or its gas count differs from
                // what was last shown.
                if (tipsShowJet != (Reactor != null)
                    || (Reactor != null && tipsGas != Reactor.Gas))
                    SetControlTipsForItem();
            }
            // Stored after OwnerPushTick, so the crash check there compares against the previous
            // frame.
            wasBlocked = blocked;
        }


        /// <summary>
        /// Measures horizontal speed from frame displacement and eases toward it at rate 8; a
        /// single-frame value above 40 units per second is taken as 0.
        /// </summary>
        void TrackSpeed()
        {
            float dt = Mathf.Max(Time.deltaTime, 1e-4f);
            Vector3 delta = transform.position - lastPos;
            delta.y = 0f;
            float inst = delta.magnitude / dt;
            if (inst > 40f) inst = 0f;
            speed = Mathf.Lerp(speed, inst, 1f - Mathf.Exp(-8f * dt));
            lastPos = transform.position;

            if (rollAudio != null)
            {
                // Roll volume reaches its 0.55 ceiling at 7 units per second and fades out when
                // the cart is idle and slow; pitch rises from 0.75 by a tenth per unit of speed,
                // up to 1.95 at 12.
                float wantVol = (isHeld && playerHeldBy != null) || speed > 0.5f
                    ? Mathf.Clamp01(speed / 7f) * 0.55f
                    : 0f;
                rollAudio.volume = Mathf.Lerp(rollAudio.volume, wantVol, 1f - Mathf.Exp(-10f * dt));
                rollAudio.pitch = 0.75f + Mathf.Clamp(speed, 0f, 12f) / 10f;
            }
        }
        /// <summary>
        /// Every effect reaches the player by adding to externalForces or externalForceAutoFade.
        /// Charge drag, coast drag, cruise, collect push, stun drag, boost, crash recoil, damage
        /// reaction, scooping and noise are handled in that order, and the crash check reads
        /// blocked against wasBlocked before LateUpdate stores the new value.
        /// </summary>
        void OwnerPushTick(PlayerControllerB p, Vector3 dir, bool blocked, float dt)
        {
            CartControlPatches.TickJumpBuffer(p, this);
            crashCooldown -= dt;
            scoopTimer -= dt;
            noiseTimer -= dt;

            Vector3 flatVel = p.thisController.velocity;
            flatVel.y = 0f;

            // While charging, the player is slowed by half its velocity, except in a drift with
            // the drift upgrade owned, where 0.35 of the velocity is added while speed is below
            // BoostEndSpeed.
            if (charging)
            {
                if (drifting && CartUpgrades.Drift.Owned)
                {
                    if (flatVel.magnitude < CartConfig.BoostEndSpeed.Value)
                        p.externalForces += flatVel * 0.35f;
                }
                else
                    p.externalForces += -flatVel * 0.5f;
            }
            else if (boostTimer <= 0f && !thrusting
                     && flatVel.sqrMagnitude > 0.25f
                     && p.moveInputVector.sqrMagnitude < 0.01f)
            {
                // Coasting with no input drags velocity that points away from the heading. allow
                // is the alignment curve over its straight-ahead value, and the drag factor is (1
                // - allow) / allow capped at 0.9: allow 0.5 drags by 0.9 of velocity, allow 0.8 by
                // 0.25.
                float alignment = Vector3.Dot(flatVel.normalized, dir);
                float allow = CartCurves.SpeedByAlignment.Evaluate(alignment)
                    / CartCurves.SpeedByAlignment.Evaluate(1f);
                if (allow < 0.999f)
                    p.externalForces += -flatVel
                        * Mathf.Min((1f - allow) / Mathf.Max(allow, 0.01f), 0.9f);
            }

            // Without thrust, a mounted turbine adds a constant cruise push while the player
            // presses forward or already moves forward faster than that bonus plus 0.5.
            if (thrusting) ThrustTick(p, dir, flatVel);
            else if (Reactor != null && !charging
                     && (p.moveInputVector.y > 0.1f
                         || Vector3.Dot(flatVel, dir) > CartConfig.TurbineCruiseBonus.Value + 0.5f))
                p.externalForces += dir * CartConfig.TurbineCruiseBonus.Value;

            sinceCollect += dt;
            // A rise in content count with no boost running starts a 0.7 s collect push; the
            // baseline is updated either way.
            int dropped = ContentCount;
            if (lastContentCount >= 0 && dropped > lastContentCount
                && boostTimer <= 0f
                && CartConfig.CollectBoost.Value)
            {
                collectTimer = 0.7f;
                sinceCollect = 0f;
            }
            lastContentCount = dropped;
            // The collect push tops the forward speed up to BoostEndSpeed shaped by the
            // after-collect curve, scaled by the blend curve as collectTimer runs down: a target
            // of 6 with forward speed 4, after removing last frame's push, gives a push of 2 times
            // that scale.
            if (collectTimer > 0f && boostTimer <= 0f)
            {
                collectTimer -= dt;
                float dead = 1f - CartCurves.BoostBlend.Evaluate(Mathf.Clamp01(collectTimer / 0.7f));
                float fade = CartConfig.BoostEndSpeed.Value
                    * CartCurves.AfterCollect.Evaluate(sinceCollect);
                float along = Vector3.Dot(flatVel, dir) - collectPushAlong;
                collectPushAlong = Mathf.Clamp(fade - along, 0f, fade) * dead;
                p.externalForces += dir * collectPushAlong;
            }
            else collectPushAlong = 0f;

            if (wallStun > 0f)
            {
                wallStun -= dt;
                p.externalForces += -flatVel * 0.3f;
            }

            // The boost eases from BoostSpeed times the drift multiplier toward BoostEndSpeed
            // along the blend curve as boostTimer falls, is scaled by stamina strength and tier
            // speed, and, like the collect push, fills only the gap up to that speed.
            if (boostTimer > 0f && boostDuration > 0f)
            {
                float u = Mathf.Clamp01(boostTimer / boostDuration);
                float blend = CartCurves.BoostBlend.Evaluate(u);
                float boost = Mathf.Lerp(CartConfig.BoostSpeed.Value * boostSpeedMul,
                    CartConfig.BoostEndSpeed.Value, blend) * boostStrength * boostTierSpeed;
                if (airTime > 0.1f) boost *= 0.7f;
                float alongBoost = Vector3.Dot(flatVel, dir) - boostPushAlong;
                boostPushAlong = Mathf.Clamp(boost - alongBoost, 0f, boost);
                p.externalForces += dir * boostPushAlong;
                // Ramming is checked only during a boost, and only when either ram damage setting
                // is above zero.
                if (CartConfig.RamForce.Value > 0
                    || CartConfig.RamEnemyDamage.Value > 0f)
                    RamTick(p, dir);

                // On the last boost frame up to 4 units of the push move into
                // externalForceAutoFade.
                if (boostTimer - dt <= 0f)
                    p.externalForceAutoFade += dir * Mathf.Min(boostPushAlong, 4f);
            }
            else boostPushAlong = 0f;

            // A crash needs the change from unblocked to blocked, speed above CrashSpeed, and the
            // 1.2 s cooldown run out.
            if (blocked && !wasBlocked && speed > CartConfig.CrashSpeed.Value
                && crashCooldown <= 0f)
            {
                crashCooldown = 1.2f;
                CrashCount++;
                HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
                bool crashEngaged = boostTimer > 0f || charging;
                // Head-on means the wall faces within 50 degrees of the heading; recoil is larger
                // when a boost or charge was active, and smaller head-on than glancing.
                bool head = lastWallNormal != Vector3.zero
                    && Vector3.Dot(-lastWallNormal, dir) >= Mathf.Cos(50f * Mathf.Deg2Rad);
                float recoil = crashEngaged ? (head ? 1.2f : 1.5f) : (head ? 0.2f : 0.3f);
                Vector3 ref_ = new Vector3(lastWallNormal.x, 0f, lastWallNormal.z);
                // The bounce follows the wall normal flattened to the ground; when the flattened
                // normal is shorter than 0.35, including when nothing was hit, it pushes straight
                // back.
                Vector3 bounce = ref_.magnitude < 0.35f ? -dir : ref_.normalized;
                p.externalForceAutoFade = bounce * (recoil * 3f);

                // Stun is almost nothing with a reactor mounted.
                wallStun = Reactor != null ? 0.005f : (crashEngaged ? 0.6f : 0.7f);
                CancelCharge();
                CartNetwork.RequestFx(this, 0);
                // Spills 1 to 3 items, since Random.Range with ints excludes the upper bound;
                // skipped while a collect push is running.
                if (CartConfig.SpillOnCrash.Value && collectTimer <= 0f)
                    RequestSpill(UnityEngine.Random.Range(1, 4));
            }

            // Any loss of health since the last tick cancels an active charge or boost and can
            // spill 1 or 2 items.
            if (lastPusherHealth >= 0 && p.health < lastPusherHealth)
            {
                if (charging || boostTimer > 0f)
                {
                    CancelCharge();
                    CartNetwork.RequestFx(this, 3);
                }
                if (CartConfig.SpillOnDamage.Value)
                    RequestSpill(UnityEngine.Random.Range(1, 3));
            }
            lastPusherHealth = p.health;

            // Scooping runs every 0.15 s when enabled.
            if (CartConfig.AutoScoop.Value && scoopTimer <= 0f)
            {
                scoopTimer = 0.15f;
                ScoopTick();
            }

            // Above speed 3.5 the cart makes a noise every 0.6 s, its loudness rising with speed
            // to 0.6 at 10 and above.
            if (noiseTimer <= 0f && speed > 3.5f)
            {
                noiseTimer = 0.6f;
                RoundManager.Instance.PlayAudibleNoise(
                    transform.position, 12f,
                    Mathf.Clamp01(speed / 10f) * 0.6f, 0,
                    isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
            }
        }

        /// <summary>
        /// Resets per-session state so an earlier charge, thrust, stun or air time does not carry
        /// over, turns the cart to the player's facing, and stops the basket colliding with this
        /// pusher.
        /// </summary>
        void OnStartPushing(PlayerControllerB p)
        {
            wasHeldByPlayer = true;
            lastPusher = p;
            yaw = p.transform.eulerAngles.y;
            smoothY = transform.position.y;
            lastPusherHealth = p.health;
            CancelCharge();
            if (thrusting) StopThrust();
            wallStun = 0f;
            airTime = 0f;
            SetPusherCollision(p, true);
        }

        /// <summary>
        /// Ends the session: restores basket collision for the pusher, clears charge and thrust,
        /// and levels the pitch.
        /// </summary>
        void OnLetGo()
        {
            wasHeldByPlayer = false;
            if (lastPusher != null) SetPusherCollision(lastPusher, false);
            lastPusher = null;
            lastPusherHealth = -1;
            CancelCharge();
            if (thrusting) StopThrust();
            pitch = 0f;
        }

        /// <summary>
        /// Turns collision between the player's CharacterController and each basket collider off or
        /// on; returns early when any part is missing.
        /// </summary>
        void SetPusherCollision(PlayerControllerB p, bool ignore)
        {
            if (p == null || p.thisController == null || basketColliders == null) return;
            foreach (var c in basketColliders)
                if (c != null) Physics.IgnoreCollision(p.thisController, c, ignore);
        }


        /// <summary>
        /// With a reactor mounted, button down starts thrust and button up is ignored; otherwise
        /// down starts a charge and up releases it.
        /// </summary>
        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            if (playerHeldBy == null) return;
            RefreshReactor();
            if (Reactor != null)
            {
                if (buttonDown) StartThrust();
                return;
            }
            if (buttonDown) StartCharge();
            else ReleaseCharge();
        }

        /// <summary>
        /// Ignored while a boost is running; restarts the charge loop sound at low pitch.
        /// </summary>
        void StartCharge()
        {
            if (boostTimer > 0f) return;
            charging = true;
            chargeTime = 0f;
            chargeFull = false;
            driftTime = 0f;
            driftLevel = 0;
            if (chargeAudio != null && CartAudio.ChargeLoop != null)
            {
                chargeAudio.clip = CartAudio.ChargeLoop;
                chargeAudio.pitch = 0.8f;
                chargeAudio.volume = 0.5f;
                chargeAudio.Play();
            }
        }

        /// <summary>
        /// Also counts down the boost and jump window on every held frame. Charge builds only above
        /// speed 2, and a drift needs that speed plus a yaw rate above 45 degrees per second.
        /// </summary>
        void UpdateCharge(float dt)
        {
            if (boostTimer > 0f) boostTimer -= dt;
            if (jumpWindow > 0f) jumpWindow -= dt;
            if (!charging) { drifting = false; return; }
            if (speed > 2f) chargeTime += dt;
            drifting = speed > 2f && Mathf.Abs(yawRate) > 45f;
            // The drift upgrade speeds up drift time by about 1.43; outside a drift, drift time
            // drains at half rate.
            if (drifting)
                driftTime += dt
                    * (CartUpgrades.Drift.Owned
                        ? 1.4285715f
                        : 1f);
            else
                driftTime = Mathf.Max(0f, driftTime - dt * 0.5f);
            // Drift level rises past DriftLevel1Time and DriftLevel2Time, only upward within one
            // charge, and each rise plays a cue.
            int lvl = driftTime >= CartConfig.DriftLevel2Time.Value ? 2
                : (driftTime >= CartConfig.DriftLevel1Time.Value ? 1 : 0);
            if (lvl > driftLevel)
            {
                driftLevel = lvl;
                CartAudio.PlayChargeLevel(GetComponent<AudioSource>(), lvl);
            }
            if (!chargeFull && chargeTime >= CartConfig.ChargeTime.Value)
            {
                chargeFull = true;
                CartAudio.PlayChargeLevel(GetComponent<AudioSource>(), 2);
            }
            // The charge loop's pitch rises from 0.8 to 1.3 as the charge fills.
            if (chargeAudio != null)
                chargeAudio.pitch = 0.8f
                    + 0.5f * Mathf.Min(chargeTime / CartConfig.ChargeTime.Value, 1f);
        }

        /// <summary>
        /// Turns the charge into a boost tier: a full charge or any drift level gives tier 3;
        /// otherwise the charge fraction gives tier 2 from two thirds, tier 1 from one third, and
        /// nothing below. ChargeTime 1.5 held for 0.6 s gives 0.4, tier 1.
        /// </summary>
        void ReleaseCharge()
        {
            if (!charging) return;
            bool full = chargeFull;
            int lvl = driftLevel;
            charging = false;
            drifting = false;
            if (chargeAudio != null) chargeAudio.Stop();
            float tFrac = Mathf.Clamp01(
                chargeTime / Mathf.Max(CartConfig.ChargeTime.Value, 0.01f));
            int tier = full || lvl > 0 ? 3 : tFrac >= 2f / 3f ? 2 : tFrac >= 1f / 3f ? 1 : 0;
            float speed = tier == 3 ? 1f
                : (tier == 2 ? CartConfig.Tier2BoostSpeed.Value
                    : (tier == 1 ? CartConfig.Tier1BoostSpeed.Value : 0f));
            // Tier 0, or a tier speed set to zero or less, ends the charge without a boost.
            if (tier == 0 || speed <= 0f) return;
            boostTier = tier;
            boostTierSpeed = speed;
            LastBoostTier = tier;
            // A level-2 drift uses the drift boost time and speed multiplier; any drift level
            // opens the jump window.
            boostDuration = lvl == 2 ? CartConfig.DriftBoostTime.Value : CartConfig.BoostTime.Value;
            boostSpeedMul = lvl == 2 ? CartConfig.DriftBoostSpeedMultiplier.Value : 1f;
            jumpWindow = lvl > 0 ? CartConfig.DriftJumpWindow.Value : 0f;
            driftLevel = 0;
            driftTime = 0f;
            boostTimer = boostDuration;
            rammedThisBoost.Clear();
            CartAudio.PlayBoost(GetComponent<AudioSource>());
            var boostAnim = Anim;
            if (boostAnim != null) boostAnim.Kick(-5f, -0.06f, 0f);
            PlayerControllerB p = playerHeldBy;
            // Stamina cost, strength and noise apply only on the owning local pusher; other
            // clients keep the strength of their previous boost.
            if (!base.IsOwner || p == null || p != GameNetworkManager.Instance.localPlayerController)
                return;
            // Cost scales by tier thirds; strength is the share of the cost the sprint meter
            // covers, at least 0.35: a meter of 0.2 against a cost of 0.4 gives 0.5.
            float cost = CartConfig.BoostStaminaCost.Value * tier / 3f;
            boostStrength = cost <= 0f ? 1f
                : Mathf.Max(Mathf.Clamp01(p.sprintMeter / cost), 0.35f);
            p.sprintMeter = Mathf.Clamp01(p.sprintMeter - cost);
            RoundManager.Instance.PlayAudibleNoise(transform.position, 18f, 0.8f, 0,
                isInElevator && StartOfRound.Instance.hangarDoorsClosed, 0);
        }

        /// <summary>
        /// Searches direct children only for a JetReactorItem whose MountedOn is this cart; the
        /// first match is kept.
        /// </summary>
        void RefreshReactor()
        {
            reactor = null;
            for (int i = 0; i < transform.childCount; i++)
            {
                var r = transform.GetChild(i).GetComponent<JetReactorItem>();
                if (r != null && r.MountedOn == this) { reactor = r; return; }
            }
        }

        /// <summary>
        /// Needs a cached reactor and at least one gas; only the local pusher takes the gas and
        /// requests the sync, while the burn timer and thrust state are set on any client that
        /// reaches this point.
        /// </summary>
        void StartThrust()
        {
            if (thrusting || reactor == null) return;
            bool local = playerHeldBy != null
                && playerHeldBy == GameNetworkManager.Instance.localPlayerController;
            if (reactor.Gas <= 0)
            {
                if (local) HUDManager.Instance?.DisplayTip("No gas",
                    "The turbine needs gas for a jet boost. Find gas tanks and pour "
                    + "them in (hold one, look at the cart, "
                    + ControlLabels.Activate + ").",
                    false, false, "LC_Tip1");
                return;
            }
            if (local)
            {
                reactor.Gas -= 1;
                CartNetwork.RequestSetGas(this, reactor.Gas);
            }
            // Burn time has a floor of 0.1 s.
            burnTimer = Mathf.Max(0.1f, CartConfig.GasBurnTime.Value);
            thrusting = true;
            killedThisThrust.Clear();
            var chargeAnim = Anim;
            if (chargeAnim != null) chargeAnim.Kick(-4f, -0.04f, 0f);
            if (reactor != null) reactor.SetThrust(true);
        }

        void StopThrust()
        {
            thrusting = false;
            thrustPushAlong = 0f;
            if (reactor != null) reactor.SetThrust(false);
        }

        /// <summary>
        /// Runs every frame, held or not. With no reactor it stops any thrust and eases heat to
        /// zero over ReactorCooldown seconds; with one, thrust ends and the overheat cue plays when
        /// the burn timer runs out.
        /// </summary>
        void UpdateReactorHeat(float dt)
        {
            if (Reactor == null)
            {
                if (thrusting) StopThrust();
                reactorHeat = Mathf.MoveTowards(reactorHeat, 0f,
                    dt / Mathf.Max(CartConfig.ReactorCooldown.Value, 0.1f));
                overheated = overheated && reactorHeat > 0f;
                return;
            }
            if (thrusting)
            {
                burnTimer -= dt;
                if (burnTimer <= 0f)
                {
                    StopThrust();
                    reactor.PlayOverheat();
                }
            }
            reactorHeat = 0f;
            overheated = false;
        }

        /// <summary>
        /// Pushes toward ReactorSpeed the way the boost does, then tests a sphere at the reactor's
        /// nose. Each enemy is struck once per thrust: killed if it can die, destroyed if it only
        /// can be destroyed and vaporizing is on, otherwise hit for 100.
        /// </summary>
        void ThrustTick(PlayerControllerB p, Vector3 dir, Vector3 flatVel)
        {
            float force = CartConfig.ReactorSpeed.Value * (airTime > 0.1f ? 0.7f : 1f);
            float along = Vector3.Dot(flatVel, dir) - thrustPushAlong;
            thrustPushAlong = Mathf.Clamp(force - along, 0f, force);
            p.externalForces += dir * thrustPushAlong;

            Vector3 center = (Reactor != null ? Reactor.transform : transform)
                .TransformPoint(new Vector3(0f, 0f,
                    JetReactorItem.FrontLocalZ + 0.8f * JetReactorItem.Scale * 0.5f));
            float radius = Mathf.Max(0.8f,
                JetReactorItem.Radius + 0.25f);
            LastKillCenter = center;
            LastKillRadius = radius;
            // Layer 3 is added to the mask only when the config lets the jet harm players.
            int mask = 8912896 | (CartConfig.ReactorKillsPlayers.Value ? (1 << 3) : 0);
            int n = Physics.OverlapSphereNonAlloc(center, radius, overlapBuffer, mask,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Collider c = overlapBuffer[i];
                // Colliders under the cart, loaded items included, are skipped.
                if (c == null || c.transform.IsChildOf(transform)) continue;
                if (c.TryGetComponent(out EnemyAICollisionDetect detect)
                    && detect.mainScript != null)
                {
                    EnemyAI enemy = detect.mainScript;
                    if (enemy.isEnemyDead) continue;
                    if (!killedThisThrust.Add(enemy)) continue;
                    if (enemy.enemyType != null && enemy.enemyType.canDie)
                        enemy.KillEnemyServerRpc(false);
                    else if (enemy.enemyType != null && enemy.enemyType.canBeDestroyed
                             && CartConfig.ReactorVaporizes.Value)
                        enemy.KillEnemyServerRpc(true);
                    else
                        enemy.HitEnemyOnLocalClient(100, dir,
                            p, true);
                    CartNetwork.RequestFx(this, 1);
                    continue;
                }
                // Other living, controlled players not parented to the cart take 100 damage and a
                // push along the heading, credited to the pusher.
                if (c.TryGetComponent(out PlayerControllerB player)
                    && player != p && !player.isPlayerDead
                    && player.isPlayerControlled
                    && player.transform.parent != transform
                    && killedThisThrust.Add(player))
                {
                    player.DamagePlayerFromOtherClientServerRpc(
                        100, dir * 30f, (int)p.playerClientId);
                    CartNetwork.RequestFx(this, 1);
                }
            }
        }

        /// <summary>
        /// Clears charge, drift and any running boost; used on crash, damage, session start and
        /// end, and the fx cases 0 and 3.
        /// </summary>
        internal void CancelCharge()
        {
            charging = false;
            chargeTime = 0f;
            chargeFull = false;
            boostTimer = 0f;
            drifting = false;
            driftTime = 0f;
            driftLevel = 0;
            if (chargeAudio != null) chargeAudio.Stop();
        }

        /// <summary>
        /// Nothing is rammed below speed 2.5. A sphere at the cart's front collects hittables; the
        /// dedupe key is the enemy script or player rather than the collider, so a target with
        /// several colliders is rammed once per boost.
        /// </summary>
        void RamTick(PlayerControllerB pusher, Vector3 dir)
        {
            if (speed < 2.5f) return;
            Vector3 front = transform.TransformPoint(new Vector3(0f, 0.7f, 0.85f));
            int hits = Physics.OverlapSphereNonAlloc(front, 0.85f, overlapBuffer,
                8912896 | (CartConfig.RamPlayers.Value ? (1 << 3) : 0),
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < hits; i++)
            {
                Collider c = overlapBuffer[i];
                if (c == null || c.transform.IsChildOf(transform)) continue;
                if (!c.TryGetComponent(out IHittable hittable)) continue;
                UnityEngine.Object key = c;
                if (c.TryGetComponent(out EnemyAICollisionDetect detect)
                    && detect.mainScript != null)
                {
                    if (detect.mainScript.isEnemyDead) continue;
                    key = detect.mainScript;
                }
                if (c.TryGetComponent(out PlayerControllerB player))
                {
                    // The pusher, dead players and players parented to the cart are skipped.
                    if (player == pusher || player.transform.parent == transform
                        || player.isPlayerDead) continue;
                    key = player;
                }
                if (!rammedThisBoost.Add(key)) continue;
                // Players take the rounded RamDamage, enemies the fractional EnemyRamDamage
                // through RamEnemy, and other hittables 1 point when RamDamage is above zero.
                if (player != null)
                {
                    int damage = RamDamage;
                    if (damage <= 0) continue;
                    LastRamDamage = damage;
                    player.DamagePlayerFromOtherClientServerRpc(
                        damage, dir, (int)pusher.playerClientId);
                }
                else if (detect != null && detect.mainScript != null)
                {
                    LastEnemyRam = EnemyRamDamage;
                    RamEnemy(detect.mainScript, EnemyRamDamage, pusher);
                }
                else if (RamDamage > 0)
                {
                    hittable.Hit(1, dir,
                        pusher, true);
                }
                CartNetwork.RequestFx(this, 1);
            }
        }

        /// <summary>
        /// Rebuilds the contents list on each read.
        /// </summary>
        public int ContentCount { get { RefreshContents(); return contents.Count; } }

        public bool HasRoom => ContentCount < CartConfig.MaxItems.Value;

        public bool IsCharging => charging;
        public float Speed => speed;
        public bool ChargeReady => chargeFull;
        /// <summary>
        /// True while charging too slowly for the charge to build.
        /// </summary>
        public bool ChargeStalled => charging && speed <= 2f;


        public float ChargeFraction =>
            Mathf.Clamp01(chargeTime / Mathf.Max(CartConfig.ChargeTime.Value, 0.01f));

        public bool IsBoosting => boostTimer > 0f;

        /// <summary>
        /// Searches again when the cached reactor is gone or mounted on something else.
        /// </summary>
        public JetReactorItem Reactor
        {
            get
            {
                if (reactor == null || reactor.MountedOn != this) RefreshReactor();
                return reactor;
            }
        }

        public bool IsThrusting => thrusting;

        /// <summary>
        /// Thrust left as a fraction of GasBurnTime; 0 when not thrusting.
        /// </summary>
        public float BurnLeft
        {
            get
            {
                if (!thrusting) return 0f;
                return Mathf.Clamp01(burnTimer
                    / Mathf.Max(0.1f, CartConfig.GasBurnTime.Value));
            }
        }

        public bool IsDrifting => drifting;

        public int DriftLevel => driftLevel;

        public float DriftYawRate => yawRate;

        public bool JumpAllowed => jumpWindow > 0f;

        /// <summary>
        /// Looked up on each access and can be null, so callers check it.
        /// </summary>
        internal CartAnimator Anim =>
            GetComponent<CartAnimator>();

        public bool ReactorOverheated => overheated;

        public float ReactorHeat => reactorHeat;

        public float BoostFraction
        {
            get
            {
                if (boostDuration <= 0f) return 0f;
                return Mathf.Clamp01(boostTimer / boostDuration);
            }
        }

        /// <summary>
        /// Sums scrapValue over the current contents.
        /// </summary>
        public int LootValue
        {
            get
            {
                int v = 0;
                foreach (var g in RefreshContents()) v += g.scrapValue;
                return v;
            }
        }

        internal int HiddenScanNodes => hiddenScanNodes.Count;

        /// scanner rays pass through the basket mesh, so we toggle the node
        /// gameobjects of inside items off while they're loaded.
        void UpdateScanHiding()
        {
            if (Time.time < nextScanHide) return;
            nextScanHide = Time.time + 0.2f;

            var now = RefreshContents();
            scanChecked.RemoveWhere(g => g == null || !now.Contains(g));
            foreach (var g in now)
            {
                if (!scanChecked.Add(g)) continue;
                g.GetComponentsInChildren(true, scanNodeBuffer);
                foreach (var node in scanNodeBuffer)
                {
                    var go = node.gameObject;
                    if (go == g.gameObject || !go.activeSelf) continue;
                    go.SetActive(false);
                    hiddenScanNodes[go] = g;
                }
            }
            RestoreScanNodes(now);
        }

        /// <summary>
        /// Re-enables hidden nodes whose item is missing from still or destroyed; a null still
        /// restores them all. Keys are gathered first because the dictionary cannot change while it
        /// is being enumerated.
        /// </summary>
        void RestoreScanNodes(List<GrabbableObject> still)
        {
            if (hiddenScanNodes.Count == 0) return;
            scanNodesToRestore.Clear();
            foreach (var kv in hiddenScanNodes)
                if (still == null || kv.Value == null || !still.Contains(kv.Value))
                    scanNodesToRestore.Add(kv.Key);
            foreach (var go in scanNodesToRestore)
            {
                if (go != null) go.SetActive(true);
                hiddenScanNodes.Remove(go);
            }
        }

        /// <summary>
        /// Turn cap in degrees per second, doubled while charging like the turn rate.
        /// </summary>
        internal float ViewTurnLimit =>
            CartConfig.MaxTurnDegrees.Value
            * CartUpgrades.TurnMultiplier
            * (charging ? 2f : 1f);
        /// <summary>
        /// A turn is allowed when the basket would be clear at the new yaw, or when it is already
        /// blocked at the old one, so a cart stuck against a wall can still turn away.
        /// </summary>
        internal bool CanTurnTo(float fromYaw, float toYaw)
        {
            PlayerControllerB p = playerHeldBy;
            if (p == null) return true;
            return BasketClear(p, toYaw) || !BasketClear(p, fromYaw);
        }

        /// <summary>
        /// Tests a box 0.9 wide and 1.1 long, centred 0.6 ahead of the player along yaw and
        /// spanning 0.3 to WallTop above the feet plus ride height; any collider that is not part
        /// of the cart or the player blocks it.
        /// </summary>
        bool BasketClear(PlayerControllerB p, float yaw)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 dir = rot * Vector3.forward;
            float feet = transform.position.y - rideOffset;
            float basketLength = 1.2f;
            Vector3 center = new Vector3(p.transform.position.x, feet,
                p.transform.position.z) + dir * (basketLength * 0.5f)
                + Vector3.up * (rideOffset + (0.3f + CartPrefab.WallTop) * 0.5f);
            Vector3 half = new Vector3(0.45f, (CartPrefab.WallTop - 0.3f) * 0.5f,
                basketLength * 0.5f - 0.05f);
            int n = Physics.OverlapBoxNonAlloc(center, half, turnBuffer, rot,
                WallMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                Collider c = turnBuffer[i];
                if (c == null) continue;
                if (c.transform.IsChildOf(transform)) continue;
                if (c.transform.IsChildOf(p.transform)) continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Contents are direct children that are grabbable, not held, not deactivated and not the
        /// mounted reactor; the list returned is the shared field and is overwritten by the next
        /// call.
        /// </summary>
        public List<GrabbableObject> RefreshContents()
        {
            contents.Clear();
            for (int i = 0; i < transform.childCount; i++)
            {
                var g = transform.GetChild(i).GetComponent<GrabbableObject>();
                if (g == null || g == this) continue;
                if (g.isHeld || g.deactivated) continue;
                if (g is JetReactorItem jr && jr.MountedOn == this) continue;
                contents.Add(g);
            }
            return contents;
        }

        /// <summary>
        /// Random spot on the basket floor, raised 0.14 per full six items: 13 items give layer 2,
        /// so y = FloorTop + 0.04 + 0.28 plus the item's vertical offset.
        /// </summary>
        public Vector3 NextPileLocalPosition(GrabbableObject item)
        {
            int pileUp = ContentCount / 6;
            float side = UnityEngine.Random.Range(-0.32f, 0.32f);
            float forward = UnityEngine.Random.Range(-0.35f, 0.45f);
            float y = CartPrefab.FloorTop + 0.04f + pileUp * 0.14f;
            if (item != null && item.itemProperties != null)
                y += item.itemProperties.verticalOffset;
            return new Vector3(side, y, forward);
        }

        public Vector3 SeatWorldPosition =>
            transform.TransformPoint(new Vector3(0f, CartPrefab.FloorTop + 0.08f, 0.05f));

        /// <summary>
        /// Sweeps a 0.6 capsule from the last front point to the current one; a move of 3 units or
        /// more (9 squared) starts the sweep afresh from the current point. It takes at most 4
        /// items per tick and no more than the free space, requesting each item once.
        /// </summary>
        void ScoopTick()
        {
            Vector3 curFront = transform.TransformPoint(new Vector3(0f, 0.35f, FrontHalf + 0.15f))
                - Vector3.up * rideOffset;
            Vector3 sweepFrom = hasScoopFront
                && (curFront - lastScoopFront).sqrMagnitude < 9f
                ? lastScoopFront : curFront;
            lastScoopFront = curFront;
            hasScoopFront = true;
            if (!HasRoom) return;
            int n = Physics.OverlapCapsuleNonAlloc(sweepFrom, curFront, 0.6f,
                overlapBuffer, PropsMask, QueryTriggerInteraction.Ignore);
            int picked = 0;
            int space = CartConfig.MaxItems.Value - ContentCount;
            scoopedThisTick.Clear();
            for (int i = 0; i < n && picked < space && picked < 4; i++)
            {
                var g = overlapBuffer[i].GetComponent<GrabbableObject>();
                if (CartConfig.SelfTest.Value && g != null && g != this
                    && g.transform.parent != transform)
                    Plugin.Log.LogInfo($"[NET] scoop sees {g.name}: canScoop={CanScoop(g)} held={g.isHeld} " +
                        $"fallTime={g.fallTime:0.00} scrap={g.itemProperties.isScrap} " +
                        $"twoHanded={g.itemProperties.twoHanded}");
                if (CanScoop(g) && scoopedThisTick.Add(g)) { CartNetwork.RequestScoop(this, g, NextPileLocalPosition(g)); picked++; }
            }
        }
        /// <summary>
        /// Accepts a loose, grabbable, one-handed item that is not a cart, not already in this one,
        /// and whose fallTime has reached 1; it must be scrap unless equipment scooping is on, and
        /// outside the ship and elevator unless the test flag is set.
        /// </summary>
        public bool CanScoop(GrabbableObject g)
        {
            if (g == null || g == this || g is ShoppingCartItem) return false;
            if (g.isHeld || g.isHeldByEnemy || g.deactivated || !g.grabbable) return false;
            if (g.transform.parent == transform) return false;
            if (g.fallTime < 1f) return false;
            if (!g.itemProperties.isScrap && !CartConfig.ScoopEquipment.Value) return false;
            if (g.itemProperties.twoHanded) return false;
            if (g.isInShipRoom || g.isInElevator)
            {
                if (!ScoopShipItemsForTest) return false;
            }
            return true;
        }

        /// <summary>
        /// Shuffles a copy of the contents with a Fisher-Yates pass, then gives the first howMany a
        /// spill target and sends them in one request; an empty cart spills nothing.
        /// </summary>
        void RequestSpill(int howMany)
        {
            var items = RefreshContents();
            if (items.Count == 0) return;
            var pool = new List<GrabbableObject>(items);
            for (int i = pool.Count - 1; i > 0; i--)
            { int j = UnityEngine.Random.Range(0, i + 1); (pool[i], pool[j]) = (pool[j], pool[i]); }
            int n = Mathf.Min(howMany, pool.Count);
            var list = new List<(GrabbableObject item, Vector3 target)>();
            for (int i = 0; i < n; i++)
                list.Add((pool[i], SpillTarget(pool[i])));
            CartNetwork.RequestSpill(this, list);
        }

        /// <summary>
        /// Tries six random directions 2 to 4 units out, stopping the horizontal probe 0.25 short
        /// of any wall but at least 0.9 out, then casts up to 6 down for floor that is not part of
        /// the cart. After six misses it uses the item's own floor position under the cart.
        /// </summary>
        Vector3 SpillTarget(GrabbableObject item)
        {
            Vector3 from = transform.position + Vector3.up * 0.8f;
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(2f, 4f);
                Vector3 off = new Vector3(c.x, 0f, c.y);
                float free = CastIgnoringSelf(from, 0.15f, off.normalized, off.magnitude, WallMask, null);
                if (Physics.Raycast(from + off.normalized * Mathf.Max(free - 0.25f, 0.9f), Vector3.down,
                        out RaycastHit down, 6f, WallMask, QueryTriggerInteraction.Ignore)
                    && !down.collider.transform.IsChildOf(transform))
                    return down.point + Vector3.up * (0.04f + item.itemProperties.verticalOffset);
            }
            return item.GetItemFloorPosition(transform.position + Vector3.up * 0.15f);
        }
        /// <summary>
        /// Sends hop effect code 2 and replaces the control tips with the climb-out hint.
        /// </summary>
        void OnSitDown()
        {
            CartNetwork.RequestFx(this, 2);
            HUDManager.Instance.ChangeControlTipMultiple(
                new[] { "Climb out : " + ControlLabels.Jump }, false, null);
        }

        /// <summary>
        /// Seated means the player's current animation trigger is this cart's seat trigger.
        /// </summary>
        bool LocalPlayerSeatedHere(PlayerControllerB local)
        {
            return local != null && hopTrigger != null
                && local.currentTriggerInAnimationWith == hopTrigger;
        }

        internal void RequestSpillForTest(int howMany)
        {
            RequestSpill(howMany);
        }

        /// <summary>
        /// Stores what it shows in tipsShowJet and tipsGas, which LateUpdate compares to decide
        /// when to rebuild.
        /// </summary>
        public override void SetControlTipsForItem()
        {
            tipsShowJet = Reactor != null;
            tipsGas = tipsShowJet ? Reactor.Gas : -1;
            ControlLabels.ItemTips(
                !tipsShowJet
                    ? new[] { "Charge boost : hold " + ControlLabels.Activate }
                    : (tipsGas > 0
                        ? new[] { $"Jet boost ({tipsGas}/3 gas)"
                            + " : " + ControlLabels.Activate }
                        : new[] { "Jet boost : needs gas tanks" }),
                itemProperties);
        }

        bool tipsShowJet;

        int tipsGas = -1;

        internal void ExitSeatForTest(PlayerControllerB local)
        {
            if (LocalPlayerSeatedHere(local)) ExitSeat(local);
        }

        /// <summary>
        /// A seated local player leaves on Jump or Interact pressed this frame; missing input
        /// actions count as not pressed.
        /// </summary>
        void SeatExitTick(PlayerControllerB local)
        {
            if (!LocalPlayerSeatedHere(local)) return;
            var asset = IngamePlayerSettings.Instance?.playerInput?.actions;
            bool jump = asset != null
                && (asset.FindAction("Jump", false)?.WasPressedThisFrame() ?? false);
            bool interact = asset != null
                && (asset.FindAction("Interact", false)?.WasPressedThisFrame() ?? false);
            if (!jump && !interact) return;
            ExitSeat(local);
        }

        /// <summary>
        /// Tries the right side, then the left, one unit out, skipping a spot whose sphere at head
        /// height touches a wall; when both are blocked the player is placed in front of the cart.
        /// </summary>
        void ExitSeat(PlayerControllerB local)
        {
            hopTrigger.StopSpecialAnimation();
            HUDManager.Instance.ClearControlTips();
            foreach (float side in new[] { 1f, -1f })
            {
                Vector3 spot = transform.TransformPoint(new Vector3(side * 1.0f, 0.15f, 0.05f));
                if (Physics.CheckSphere(spot + Vector3.up * 0.9f, 0.35f, WallMask,
                        QueryTriggerInteraction.Ignore)) continue;
                local.TeleportPlayer(spot);
                return;
            }
            local.TeleportPlayer(transform.TransformPoint(new Vector3(0f, 0.15f, FrontHalf + 0.25f + 0.55f)));
        }

        /// <summary>
        /// Runs every frame whoever holds the cart: scan hiding, tooltip text every 30 frames, idle
        /// ride height, seat trigger state and exit, and a content flag sync every 0.25 s.
        /// </summary>
        public override void Update()
        {
            base.Update();
            UpdateScanHiding();
            if (Time.frameCount % 30 == 0)
            {
                customGrabTooltip = "Push cart : " + ControlLabels.Interact;
                if (hopTrigger != null)
                    hopTrigger.hoverTip = "Sit in : " + ControlLabels.Interact;
            }

            if (!isHeld)
            {
                rideOffset = Mathf.MoveTowards(rideOffset,
                    Reactor != null ? JetReactorItem.RideHeight : 0f,
                    Time.deltaTime * 1.5f);
                if (rideOffset > 0f) transform.position += Vector3.up * rideOffset;
            }

            var local = GameNetworkManager.Instance != null
                ? GameNetworkManager.Instance.localPlayerController : null;
            if (hopTrigger != null && local != null)
            {
                LocalPlayerSeatedHere(local);
                bool mePushing = playerHeldBy == local;
                // The player pushing the cart, and dead players, cannot sit in it.
                hopTrigger.interactable =
                    !mePushing && !local.isPlayerDead;
                SeatExitTick(local);
            }
            flagTimer -= Time.deltaTime;
            if (flagTimer <= 0f)
            {
                flagTimer = 0.25f;
                SyncContentFlags(local);
            }
        }
        /// <summary>
        /// Ship and elevator state come from the pusher while held, otherwise from the cart. Loaded
        /// items that reached their floor target get one random tilt of up to 30 degrees on two
        /// axes, the reactor excepted, and any item whose flags differ is updated; scrap newly
        /// entering the ship outside the ship phase is collected for the round.
        /// </summary>
        void SyncContentFlags(PlayerControllerB local)
        {
            if (local == null) return;
            bool inShip = isHeld && playerHeldBy != null ? playerHeldBy.isInHangarShipRoom : isInShipRoom;
            bool inElevator = isHeld && playerHeldBy != null ? playerHeldBy.isInElevator : isInElevator;
            var content = RefreshContents();
            tilted.RemoveWhere(id => !content.Exists(g => g.GetInstanceID() == id));
            var all = new List<GrabbableObject>(content);
            var r = Reactor;
            if (r != null) all.Add(r);
            foreach (var g in all)
            {
                if (!(g is JetReactorItem) && g.reachedFloorTarget && tilted.Add(g.GetInstanceID()))
                    g.transform.Rotate(UnityEngine.Random.Range(-30f, 30f), 0f,
                        UnityEngine.Random.Range(-30f, 30f), Space.Self);

                if (g.isInShipRoom != inShip || g.isInElevator != inElevator)
                {
                    local.SetItemInElevator(inShip, inElevator, g);
                    if (inShip && g.itemProperties.isScrap
                        && !g.scrapPersistedThroughRounds && !StartOfRound.Instance.inShipPhase)
                        RoundManager.Instance.CollectNewScrapForThisRound(g);
                }
            }
        }

        /// <summary>
        /// Fills gaps from other items: drop and grab sounds from the first two-handed item that
        /// has them when the cart has none, and the mixer group from the first prefab AudioSource
        /// that has one. The seat trigger takes the first hover icon found on another trigger.
        /// </summary>
        void BorrowVanillaBits()
        {
            var source = GetComponent<AudioSource>();
            var all = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null
                ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (all != null)
                foreach (Item other in all)
                {
                    if (other == null || other.spawnPrefab == null || other == itemProperties) continue;
                    if (itemProperties.dropSFX == null && other.twoHanded && other.dropSFX != null)
                    { itemProperties.dropSFX = other.dropSFX; itemProperties.grabSFX = other.grabSFX; }
                    var prefab = other.spawnPrefab.GetComponent<AudioSource>();
                    if (prefab != null && prefab.outputAudioMixerGroup != null && source.outputAudioMixerGroup == null)
                    {
                        source.outputAudioMixerGroup = prefab.outputAudioMixerGroup;
                        if (rollAudio != null) rollAudio.outputAudioMixerGroup = prefab.outputAudioMixerGroup;
                    }
                }
            if (hopTrigger != null && hopTrigger.hoverIcon == null)
            {
                foreach (var other in FindObjectsByType<InteractTrigger>(FindObjectsSortMode.None))
                    if (other != hopTrigger && other.hoverIcon != null)
                    { hopTrigger.hoverIcon = other.hoverIcon; break; }
            }
        }

        /// <summary>
        /// Casts 3.5 down from 1.2 above the point and keeps the highest hit that is not the cart
        /// or a player, so a surface up to 1.2 above still counts as ground; with no hit it returns
        /// fallback.
        /// </summary>
        float GroundHeight(Vector3 at, float fallback)
        {
            int n = Physics.RaycastNonAlloc(at + Vector3.up * 1.2f, Vector3.down, hitBuffer,
                3.5f, GroundMask, QueryTriggerInteraction.Ignore);
            float best = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuffer[i];
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                if (h.point.y > best) best = h.point.y;
            }
            return float.IsNegativeInfinity(best) ? fallback : best;
        }
        float CastIgnoringSelf(Vector3 origin, float radius, Vector3 dir, float distance,
            int mask, PlayerControllerB ignorePlayer)
        {
            return CastIgnoringSelf(origin, radius, dir, distance, mask, ignorePlayer,
                out _);
        }

        /// <summary>
        /// Returns the nearest valid hit distance with its normal, or the full distance and a zero
        /// normal. Skips the cart, the given player, any player, carts parented to this one, and
        /// hits at distance zero, which sphere casts report for colliders already overlapping the
        /// start.
        /// </summary>
        float CastIgnoringSelf(Vector3 origin, float radius, Vector3 dir, float distance,
            int mask, PlayerControllerB ignorePlayer, out Vector3 normal)
        {
            normal = Vector3.zero;
            int n = Physics.SphereCastNonAlloc(origin, radius, dir, hitBuffer, distance, mask,
                QueryTriggerInteraction.Ignore);
            float best = distance;
            for (int i = 0; i < n; i++)
            {
                var h = hitBuffer[i];
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (ignorePlayer != null && h.collider.transform.IsChildOf(ignorePlayer.transform)) continue;
                if (h.collider.GetComponentInParent<PlayerControllerB>() != null) continue;
                var item = h.collider.GetComponentInParent<ShoppingCartItem>();
                if (item != null && item.transform.parent == transform) continue;
                if (h.distance <= 0f) continue;
                if (h.distance < best)
                {
                    best = h.distance;
                    normal = h.normal;
                }
            }
            return best;
        }

        /// <summary>
        /// Plays local effects by code: 0 crash (cancels charge, sound, strong kick), 1 ram, 2 hop,
        /// 3 cancel charge only, 4 ratchet sound; other codes do nothing.
        /// </summary>
        internal void PlayFx(byte fx)
        {
            var source = GetComponent<AudioSource>();
            switch (fx)
            {
                case 0:
                    CancelCharge();
                    CartAudio.PlayCrash(source);
                    if (Anim != null) Anim.Kick(6f, 0.12f, UnityEngine.Random.Range(-5f, 5f));
                    break;
                case 3:
                    CancelCharge();
                    break;
                case 4: CartAudio.PlayRatchet(source); break;
                case 1:
                    CartAudio.PlayRam(source);
                    if (Anim != null) Anim.Kick(3f, 0.05f, UnityEngine.Random.Range(-2f, 2f));
                    break;
                case 2:
                    CartAudio.PlayHop(source);
                    if (Anim != null) Anim.Kick(0f, 0.16f, UnityEngine.Random.Range(-2f, 2f));
                    break;
            }
        }
    }
}
