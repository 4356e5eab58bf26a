// Game stand-in: the player (GameNetcodeStuff.PlayerControllerB). A plain stand-in, not the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    /// <summary>
    /// One player. The owner reads the actions of IngamePlayerSettings' PlayerInput (Move, Look, Jump,
    /// Crouch, Sprint, Interact, Discard, ActivateItem, ItemSecondaryUse, ItemTertiaryUse, SwitchItem)
    /// and keys 1-4, moves through its CharacterController, and grabs, drops and uses items.
    /// </summary>
    public class PlayerControllerB : NetworkBehaviour, IHittable
    {
        const float Gravity = 26f, MaxFall = 38f, JumpSpeed = 9f, WalkSpeed = 4.6f, HurtFall = 30f, DeadlyFall = 45f;

        public string playerUsername = "Player";
        public ulong playerClientId, actualClientId, playerSteamId;
        public int currentSuitID;

        public Transform thisPlayerBody, localItemHolder;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;

        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public bool isPlayerDead, isPlayerControlled, isInsideFactory, isInHangarShipRoom, isInElevator;
        public bool isClimbingLadder, isUnderwater, isTypingChat, inTerminalMenu, inSpecialMenu;
        public bool inSpecialInteractAnimation, inVehicleAnimation, disableMoveInput;
        public InteractTrigger currentTriggerInAnimationWith;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer, currentlyGrabbingObject;
        public bool isHoldingObject, twoHanded, isGrabbingObjectAnimation, equippedUsableItemQE;
        public float carryWeight = 1f, grabDistance = 3.2f;
        /// <summary>Props (6), room (8) and interactable objects (9): what the grab and interact rays see.</summary>
        public int interactableObjectsMask = (1 << 6) | (1 << 8) | (1 << 9);

        public Vector2 moveInputVector;
        /// <summary>Velocity added for one frame (used up by the next Update); the auto-fade part eases out.</summary>
        public Vector3 externalForces, externalForceAutoFade;
        public float sprintMeter = 1f, fallValue, fallValueUncapped, cameraUp, previousYRot;
        public bool isSprinting, isCrouching, isJumping, isExhausted, takingFallDamage;

        bool hooked;

        /// <summary>Builds a whole player (body, camera, item holder, model, controller), spawned as the player object of clientId.</summary>
        internal static PlayerControllerB StandInCreate(string name, ulong clientId, int playerIndex, Vector3 position)
        {
            var go = new GameObject(name) { layer = 3, tag = "Player" };
            go.transform.position = position;
            CharacterController cc = go.AddComponent<CharacterController>();
            cc.height = 2.5f; cc.radius = 0.4f; cc.center = new Vector3(0f, 1.28f, 0f);
            Camera cam = Part(go.transform, "PlayerCamera", new Vector3(0f, 2.1f, 0f)).AddComponent<Camera>();
            cam.fieldOfView = 66f;
            go.AddComponent<NetworkObject>();
            var p = go.AddComponent<PlayerControllerB>();
            p.playerUsername = name == "Player" ? "Player #" + playerIndex : name;
            p.playerClientId = (ulong)playerIndex; p.actualClientId = clientId;
            p.thisPlayerBody = go.transform; p.thisController = cc; p.gameplayCamera = cam;
            p.localItemHolder = Part(cam.transform, "LocalItemHolder", new Vector3(0.25f, -0.35f, 0.55f)).transform;
            GameObject model = Part(go.transform, "ScavengerModel", Vector3.zero);
            p.playerBodyAnimator = model.AddComponent<Animator>();
            p.thisPlayerModel = model.AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModel.bones = Skeleton(model.transform);
            p.thisPlayerModelLOD1 = Part(model.transform, "LOD1", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelLOD2 = Part(model.transform, "LOD2", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelArms = Part(cam.transform, "ScavengerModelArms", Vector3.zero).AddComponent<SkinnedMeshRenderer>();
            NetworkObject no = go.GetComponent<NetworkObject>();
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer) { no.Spawn(); no.ChangeOwnership(clientId); }
            return p;
        }

        static GameObject Part(Transform parent, string name, Vector3 at)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go;
        }

        /// <summary>
        /// The model's bones in their rest layout (no bone turned): spine, chest and head up the middle,
        /// and from each shoulder an arm (upper, lower, hand) hanging down.
        /// </summary>
        static Transform[] Skeleton(Transform model)
        {
            Transform spine = Part(model, "spine.001", new Vector3(0f, 1.1f, 0f)).transform;
            Transform chest = Part(spine, "spine.003", new Vector3(0f, 0.45f, 0f)).transform;
            var bones = new List<Transform> { spine, chest, Part(chest, "spine.004", new Vector3(0f, 0.45f, 0f)).transform };
            foreach (string side in new[] { "L", "R" })
            {
                Transform upper = Part(chest, "arm." + side + "_upper", new Vector3(side == "L" ? -0.22f : 0.22f, 0.3f, 0f)).transform;
                Transform lower = Part(upper, "arm." + side + "_lower", new Vector3(0f, -0.35f, 0f)).transform;
                bones.AddRange(new[] { upper, lower, Part(lower, "hand." + side, new Vector3(0f, -0.3f, 0f)).transform });
            }
            return bones.ToArray();
        }

        /// <summary>The body's animation: no clips play, so each frame the bones go back to the rest layout; poses set later in the frame land on top.</summary>
        void LateUpdate()
        {
            if (thisPlayerModel == null) return;
            foreach (Transform bone in thisPlayerModel.bones) if (bone != null) bone.localRotation = Quaternion.identity;
        }

        // ------------------------------------------------------------------ input

        static InputAction Act(string name)
        {
            IngamePlayerSettings s = IngamePlayerSettings.Instance;
            return s != null && s.playerInput != null && s.playerInput.actions != null ? s.playerInput.actions.FindAction(name, false) : null;
        }

        internal static bool Pressed(string action) => Act(action) is InputAction a && a.WasPressedThisFrame();

        /// <summary>Hooks the owner's handlers to the actions once they exist.</summary>
        void HookInput()
        {
            if (hooked || Act("Jump") == null) return;
            hooked = true;
            void On(string action, Action<InputAction.CallbackContext> handler)
            {
                if (Act(action) is InputAction a) a.performed += handler;
            }
            On("Jump", Jump_performed);
            On("Crouch", Crouch_performed);
            On("Interact", Interact_performed);
            On("Discard", Discard_performed);
            On("ActivateItem", ActivateItem_performed);
            On("ItemSecondaryUse", ItemSecondaryUse_performed);
            On("ItemTertiaryUse", ItemTertiaryUse_performed);
            On("SwitchItem", ScrollMouse_performed);
            if (Act("ActivateItem") is InputAction use) use.canceled += ActivateItem_canceled;
        }

        /// <summary>True while this is the live, controlled, local player free to act.</summary>
        bool CanAct() => this != null && IsOwner && isPlayerControlled && !isPlayerDead && !inTerminalMenu && !isTypingChat && !inSpecialMenu;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!CanAct() || inSpecialInteractAnimation || isJumping || isExhausted || isCrouching || thisController == null || !thisController.isGrounded) return;
            isJumping = true;
            sprintMeter = Mathf.Clamp01(sprintMeter - 0.08f);
            fallValue = fallValueUncapped = JumpSpeed;
        }

        void Crouch_performed(InputAction.CallbackContext context)
        {
            if (CanAct() && !inSpecialInteractAnimation && !isJumping) Crouch(!isCrouching);
        }

        void Interact_performed(InputAction.CallbackContext context)
        {
            if (!CanAct() || inSpecialInteractAnimation || isGrabbingObjectAnimation || gameplayCamera == null) return;
            // The nearest trigger that is an InteractTrigger, unless something solid is nearer.
            Transform cam = gameplayCamera.transform;
            InteractTrigger trigger = null;
            float nearest = float.MaxValue;
            foreach (RaycastHit hit in Physics.RaycastAll(cam.position, cam.forward, grabDistance, interactableObjectsMask, QueryTriggerInteraction.Collide))
            {
                InteractTrigger t = hit.collider.GetComponent<InteractTrigger>();
                if (hit.distance >= nearest || (t == null && hit.collider.isTrigger) || hit.collider.transform.IsChildOf(transform)) continue;
                nearest = hit.distance;
                trigger = t;
            }
            if (trigger != null) trigger.Interact(thisPlayerBody);
            else BeginGrabObject();
        }

        void Discard_performed(InputAction.CallbackContext context)
        {
            if (CanAct() && isHoldingObject && !isGrabbingObjectAnimation && !inSpecialInteractAnimation) DiscardHeldObject();
        }

        void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (CanAct() && currentlyHeldObjectServer != null && !isGrabbingObjectAnimation) currentlyHeldObjectServer.UseItemOnClient(true);
        }

        void ActivateItem_canceled(InputAction.CallbackContext context)
        {
            GrabbableObject held = currentlyHeldObjectServer;
            if (CanAct() && held != null && held.itemProperties != null && held.itemProperties.holdButtonUse) held.UseItemOnClient(false);
        }

        void ItemSecondaryUse_performed(InputAction.CallbackContext context) => ItemLeftRight(false);
        void ItemTertiaryUse_performed(InputAction.CallbackContext context) => ItemLeftRight(true);

        void ItemLeftRight(bool right)
        {
            if (CanAct() && equippedUsableItemQE && currentlyHeldObjectServer != null && !isGrabbingObjectAnimation)
                currentlyHeldObjectServer.ItemInteractLeftRight(right);
        }

        void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            float scroll = context.ReadValue<float>();
            if (scroll == 0f || !CanAct() || twoHanded || isGrabbingObjectAnimation || inSpecialInteractAnimation) return;
            int n = ItemSlots.Length;
            SwitchToItemSlot((currentItemSlot + (scroll > 0f ? n - 1 : 1)) % n);
        }

        // ------------------------------------------------------------------ frame

        public void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || thisController == null) return;
            HookInput();
            float dt = Time.deltaTime;
            InputAction move = Act("Move");
            if (move != null) moveInputVector = move.ReadValue<Vector2>();
            if (disableMoveInput || inSpecialInteractAnimation || inTerminalMenu || isTypingChat) moveInputVector = Vector2.zero;
            if (!inTerminalMenu && !isTypingChat) PlayerLookInput();
            SlotKeys();

            InputAction sprint = Act("Sprint");
            isSprinting = sprint != null && sprint.IsPressed() && moveInputVector.sqrMagnitude > 0.01f && !isExhausted && !isCrouching;
            sprintMeter = Mathf.Clamp01(sprintMeter + (isSprinting ? -dt / 10f : dt / 6f));
            if (sprintMeter < 0.05f) isExhausted = true;
            else if (isExhausted && sprintMeter > 0.2f) isExhausted = false;

            // The capsule's centre and height ease toward the standing or crouching stance.
            Vector3 c = thisController.center;
            c.y = Mathf.Lerp(c.y, isCrouching ? 0.72f : 1.28f, dt * 10f);
            thisController.center = c;
            thisController.height = Mathf.Lerp(thisController.height, isCrouching ? 1.5f : 2.5f, dt * 10f);

            float speed = WalkSpeed * (isSprinting ? 2.25f : 1f) * (isCrouching ? 0.5f : 1f) / Mathf.Max(1f, carryWeight);
            Vector3 walk = Vector3.ClampMagnitude(transform.right * moveInputVector.x + transform.forward * moveInputVector.y, 1f) * speed;
            if (inSpecialInteractAnimation || isClimbingLadder) fallValue = fallValueUncapped = 0f;
            else if (thisController.isGrounded && fallValue <= 0f)
            {
                if (takingFallDamage) TakeFallDamage();
                isJumping = false;
                fallValue = fallValueUncapped = -7f;
            }
            else
            {
                fallValue = Mathf.Max(fallValue - Gravity * dt, -MaxFall);
                fallValueUncapped -= Gravity * dt;
                if (fallValueUncapped < -HurtFall) takingFallDamage = true;
            }
            Vector3 velocity = walk + externalForces + externalForceAutoFade + Vector3.up * fallValue;
            externalForces = Vector3.zero;
            externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, Mathf.Clamp01(2f * dt));
            if (!inSpecialInteractAnimation && !isClimbingLadder && thisController.enabled) thisController.Move(velocity * dt);
            UpdateWhere();
        }

        void TakeFallDamage()
        {
            int damage = fallValueUncapped < -DeadlyFall ? 100 : 40;
            DamagePlayer(damage, true, true, CauseOfDeath.Gravity, 0, true);
            takingFallDamage = false;
        }

        /// <summary>Keys 1-4 pick an item slot.</summary>
        void SlotKeys()
        {
            Keyboard k = Keyboard.current;
            if (k == null || !CanAct() || twoHanded || isGrabbingObjectAnimation) return;
            for (int i = 0; i < ItemSlots.Length && i < 4; i++)
                if (k[Key.Digit1 + i].wasPressedThisFrame && i != currentItemSlot) SwitchToItemSlot(i);
        }

        /// <summary>Ship flags follow the ship's bounds.</summary>
        void UpdateWhere()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return;
            Vector3 middle = transform.position + Vector3.up;
            if (round.shipBounds != null) isInElevator = round.shipBounds.bounds.Contains(middle);
            if (round.shipInnerRoomBounds != null) isInHangarShipRoom = round.shipInnerRoomBounds.bounds.Contains(middle);
        }

        /// <summary>Mouse look: the body takes the yaw, the camera the pitch (cameraUp, down is positive),
        /// kept within a seat's vertical clamp while in one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayerLookInput()
        {
            InputAction look = Act("Look");
            Vector2 delta = look != null ? look.ReadValue<Vector2>() * 0.1f : Vector2.zero;
            if (delta.x != 0f) thisPlayerBody.Rotate(0f, delta.x, 0f);
            cameraUp = Mathf.Clamp(cameraUp - delta.y, -80f, 60f);
            InteractTrigger seat = currentTriggerInAnimationWith;
            if (seat != null && seat.clampLooking) cameraUp = Mathf.Clamp(cameraUp, seat.minVerticalClamp, seat.maxVerticalClamp);
            if (gameplayCamera != null) gameplayCamera.transform.localEulerAngles = new Vector3(cameraUp, 0f, 0f);
            previousYRot = thisPlayerBody.localEulerAngles.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Crouch(bool crouch) => isCrouching = crouch;

        // ------------------------------------------------------------------ items

        int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            return Array.IndexOf(ItemSlots, null);
        }

        /// <summary>E on an item: looks for a grabbable object in front and asks the server for it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BeginGrabObject()
        {
            if (!IsOwner || isPlayerDead || isGrabbingObjectAnimation || inSpecialInteractAnimation || twoHanded
                || inTerminalMenu || gameplayCamera == null) return;
            Transform cam = gameplayCamera.transform;
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, grabDistance, interactableObjectsMask, QueryTriggerInteraction.Ignore)) return;
            GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
            if (item == null || !item.grabbable || item.isHeld || item.isHeldByEnemy || item.deactivated
                || item.NetworkObject == null || !item.NetworkObject.IsSpawned || FirstEmptyItemSlot() < 0) return;
            currentlyGrabbingObject = item;
            isGrabbingObjectAnimation = true;
            StartCoroutine(GrabAnimation(item.itemProperties != null ? item.itemProperties.grabAnimationTime : 0f));
            GrabObjectServerRpc(item.NetworkObject);
        }

        IEnumerator GrabAnimation(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            isGrabbingObjectAnimation = false;
        }

        /// <summary>Server: a grab is granted unless the item is already held on the server.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            // In this stub this is a plain method, not a Netcode ServerRpc: it runs on whichever
            // peer calls it, here the grabbing owner from BeginGrabObject. It then calls
            // GrabObjectClientRpc directly on that same peer. A real ServerRpc would be sent to
            // the server and run there.
            GrabbableObject item = grabbedObject.TryGet(out NetworkObject no) ? no.GetComponentInChildren<GrabbableObject>() : null;
            bool granted = item != null && !item.heldByPlayerOnServer;
            if (granted)
            {
                item.heldByPlayerOnServer = true;
                no.ChangeOwnership(actualClientId);
            }
            GrabObjectClientRpc(granted, grabbedObject);
        }

        /// <summary>Everyone: the granted item goes into a free slot and into this player's hand.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            // This is also a plain method in this stub, reached only through the direct call from
            // GrabObjectServerRpc. So only the calling peer's copy of this player fills a slot and
            // takes the item in hand. A Netcode ClientRpc would run on every connected client.
            GrabbableObject item = grabbedObject.TryGet(out NetworkObject no) ? no.GetComponentInChildren<GrabbableObject>() : null;
            int slot = FirstEmptyItemSlot();
            if (!grabValidated || item == null || slot < 0)
            {
                isGrabbingObjectAnimation = false;
                currentlyGrabbingObject = null;
                return;
            }
            currentlyGrabbingObject = null;
            item.playerHeldBy = this;
            item.isHeld = true;
            item.heldByPlayerOnServer = true;
            item.hasHitGround = false;
            item.isInFactory = isInsideFactory;
            item.parentObject = localItemHolder;
            item.transform.SetParent(DropParent(), true);
            item.EnablePhysics(false);
            carryWeight += item.itemProperties != null ? Mathf.Max(0f, item.itemProperties.weight - 1f) : 0f;
            item.GrabItem();
            SwitchToItemSlot(slot, item);
            if (IsOwner && item.itemProperties != null && item.itemProperties.isScrap && !item.isInShipRoom
                && !item.scrapPersistedThroughRounds && !item.standInFound && HUDManager.Instance != null)
            {
                item.standInFound = true;
                HUDManager.Instance.AddNewScrapFoundToDisplay(item);
            }
        }

        /// <summary>Puts the item of a slot in hand (filling the slot first if asked); the one in hand goes into the pocket.</summary>
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot < 0 || slot >= ItemSlots.Length) return;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            GrabbableObject next = ItemSlots[slot];
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != next) currentlyHeldObjectServer.PocketItem();
            currentItemSlot = slot;
            currentlyHeldObjectServer = next;
            isHoldingObject = next != null;
            twoHanded = next != null && next.itemProperties != null && next.itemProperties.twoHanded;
            if (next != null) next.EquipItem();
            else if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
        }

        /// <summary>Where a dropped item lives: the ship while inside it, otherwise the props container.</summary>
        Transform DropParent()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null) return null;
            return isInElevator && round.elevatorTransform != null ? round.elevatorTransform : round.propsContainer;
        }

        static Vector3 LocalIn(Transform parent, Vector3 world) => parent != null ? parent.InverseTransformPoint(world) : world;

        /// <summary>Drops the held item to the floor below it, or places it at placePosition (local to parentObjectTo).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            Transform parent = placeObject && parentObjectTo != null ? parentObjectTo.transform : DropParent();
            Vector3 target = placeObject ? placePosition : LocalIn(parent, item.GetItemFloorPosition());
            LetGo(item, parent, target);
            if (placeObject && matchRotationOfParent) item.transform.localRotation = Quaternion.identity;
        }

        /// <summary>Takes the item out of its slot and this player's hand.</summary>
        void ClearSlot(GrabbableObject item)
        {
            int slot = Array.IndexOf(ItemSlots, item);
            if (slot >= 0) ItemSlots[slot] = null;
            if (currentlyHeldObjectServer == item)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = twoHanded = false;
            }
            if (item.itemProperties != null) carryWeight = Mathf.Max(1f, carryWeight - Mathf.Max(0f, item.itemProperties.weight - 1f));
            item.parentObject = null;
            item.isHeld = item.heldByPlayerOnServer = false;
        }

        void LetGo(GrabbableObject item, Transform parent, Vector3 localTarget)
        {
            ClearSlot(item);
            item.transform.SetParent(parent, true);
            item.startFallingPosition = LocalIn(parent, item.transform.position);
            item.targetFloorPosition = localTarget;
            item.fallTime = 0f;
            item.hasHitGround = item.reachedFloorTarget = false;
            item.EnablePhysics(true);
            SetItemInElevator(isInHangarShipRoom, isInElevator, item);
            item.DiscardItem();
        }

        /// <summary>Removes the held item from the game (used up).</summary>
        public void DespawnHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            ClearSlot(item);
            item.DiscardItem();
            if (IsServer && item.NetworkObject != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn();
            else Destroy(item.gameObject);
        }

        /// <summary>Every slot's item falls to the floor (death, leaving).</summary>
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            Transform parent = DropParent();
            foreach (GrabbableObject item in ItemSlots)
                if (item != null) LetGo(item, parent, LocalIn(parent, itemsFall ? item.GetItemFloorPosition() : item.transform.position));
            currentlyHeldObjectServer = null;
            isHoldingObject = twoHanded = false;
            carryWeight = 1f;
        }

        /// <summary>Marks where an item now is; scrap newly in the ship counts for the round.</summary>
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            if (gObject == null) return;
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            if (droppedInShipRoom && gObject.itemProperties != null && gObject.itemProperties.isScrap && !gObject.scrapPersistedThroughRounds
                && RoundManager.Instance != null && StartOfRound.Instance != null && !StartOfRound.Instance.inShipPhase)
                RoundManager.Instance.CollectNewScrapForThisRound(gObject);
        }

        // ------------------------------------------------------------------ health

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AllowPlayerDeath() => true;

        /// <summary>Lowers health on the owner; at 0 the player dies (KillPlayer).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        /// <summary>
        /// This is a plain method in this stub, not a Netcode ServerRpc: nothing is sent to the
        /// server. It calls DamagePlayer on the calling peer, and DamagePlayer returns at once
        /// unless that peer owns this player. So a hit made on another peer's copy of the player
        /// changes no health.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DamagePlayerFromOtherClientServerRpc(int damageAmount, Vector3 hitDirection, int playerWhoHit) =>
            DamagePlayer(damageAmount, true, true, CauseOfDeath.Bludgeoning, 0, false, hitDirection);

        public bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            DamagePlayerFromOtherClientServerRpc(force * 20, hitDirection, playerWhoHit != null ? (int)playerWhoHit.playerClientId : -1);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0,
            Vector3 positionOffset = default, bool setOverrideDropItems = false)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            if (currentTriggerInAnimationWith != null) currentTriggerInAnimationWith.StopSpecialAnimation();
            DropAllHeldItems();
            isPlayerDead = true;
            health = 0;
            this.causeOfDeath = causeOfDeath;
            isCrouching = isSprinting = isJumping = takingFallDamage = inSpecialInteractAnimation = false;
            if (thisController != null) thisController.enabled = false;
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(0, false);
        }

        // ------------------------------------------------------------------ placement

        /// <summary>Moves the player (optionally turning it); a special animation ends unless allowed.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TeleportPlayer(Vector3 pos, bool realignCamera = false, float horizontalRotation = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            if (currentTriggerInAnimationWith != null && !allowInteractTrigger) currentTriggerInAnimationWith.StopSpecialAnimation();
            if (thisController != null) thisController.enabled = false;
            transform.position = pos;
            if (realignCamera) transform.rotation = Quaternion.Euler(0f, horizontalRotation, 0f);
            if (thisController != null) thisController.enabled = enableController;
            ResetFallGravity();
            externalForceAutoFade = externalForces = Vector3.zero;
            UpdateWhere();
        }

        public void ResetFallGravity()
        {
            fallValue = fallValueUncapped = 0f;
            takingFallDamage = false;
        }

        /// <summary>Starts or ends a special animation (a seat, a ladder, a fitting), facing yVal while it lasts.</summary>
        public void UpdateSpecialAnimationValue(bool specialAnimation, short yVal = 0, float timed = 0f, bool climbingLadder = false)
        {
            inSpecialInteractAnimation = specialAnimation;
            isClimbingLadder = climbingLadder;
            if (specialAnimation) transform.rotation = Quaternion.Euler(0f, yVal, 0f);
        }
    }
}
