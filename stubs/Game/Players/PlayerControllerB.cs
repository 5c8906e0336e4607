// Stand-in for the game's player: movement values, stamina, health and death, sanity, the four item
// slots (grab, pocket, drop, despawn), footsteps, jumps and landings. The owner's Update walks the
// player by moveInputVector and applies gravity and jumps; LateUpdate drains or refills stamina.
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Blast,
    Strangulation,
    Suffocation,
    Mauling,
    Gunshots,
    Crushing,
    Drowning,
    Abandoned,
    Electrocution,
    Kicking,
    Burning,
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        // ---- identity and parts ----
        public ulong playerClientId;
        public string playerUsername = "Player";
        public ulong playerSteamId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public CharacterController thisController;
        public Camera gameplayCamera;
        public Light nightVision;
        public Transform playerGlobalHead;
        public Transform localItemHolder;
        public Transform serverItemHolder;
        public Animator playerBodyAnimator;
        public AudioSource movementAudio;
        public AudioSource itemAudio;
        public AudioSource currentVoiceChatAudioSource;
        public Image sprintMeterUI;
        public QuickMenuManager quickMenuManager;
        public DeadBodyInfo deadBody;

        // ---- movement ----
        public float movementSpeed = 4.6f;
        public float jumpForce = 13f;
        public float climbSpeed = 4f;
        public float carryWeight = 1f;
        public float sprintMeter = 1f;
        public float sprintTime = 11f;
        public bool isSprinting;
        public bool isExhausted;
        public bool isCrouching;
        public bool isWalking;
        public bool isClimbingLadder;
        public int isMovementHindered;
        public bool isUnderwater;
        public bool isSinking;
        public float fallValue;
        public float fallValueUncapped;
        public bool takingFallDamage = true;
        private bool isJumping;
        private float jumpTime;
        // The jump asked for by input; Update gives the push with the jump force of that frame.
        private bool jumpQueued;
        private bool wasGrounded = true;
        private float stepDistance;
        // Stand-in: the walking input (x sideways, y forward), as the move action would give it.
        public Vector2 moveInputVector;
        public float poison;
        public float drunkness;
        public float drunknessInertia;
        public int currentFootstepSurfaceIndex;

        // ---- where ----
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public bool isInElevator;

        // ---- condition ----
        public int health = 100;
        public bool criticallyInjured;
        public bool hasBeenCriticallyInjured;
        public bool bleedingHeavily;
        public float insanityLevel;
        public float maxInsanityLevel = 50f;
        public float insanitySpeedMultiplier = 1f;

        // ---- state ----
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public bool playingQuickSpecialAnimation;
        public float specialAnimationWeight;
        public bool activatingItem;
        public bool twoHanded;
        public bool twoHandedAnimation;
        public EnemyAI inAnimationWithEnemy;
        public EnemyAI enemyWaitingForBodyRagdoll;
        public bool snapToServerPosition;
        public bool disableSyncInAnimation;
        public bool disableLookInput;

        // ---- items ----
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;

        private Coroutine quickSpecialAnimationCoroutine;

        // ---- frame ----

        void Update()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                isInHangarShipRoom = StartOfRound.Inside(round.shipInnerRoomBounds, transform.position);
                isInElevator = StartOfRound.Inside(round.shipBounds, transform.position);
            }
            if (jumpQueued)
            {
                jumpQueued = false;
                fallValue = jumpForce;
                fallValueUncapped = jumpForce;
            }
            else if (isJumping && Time.time - jumpTime >= 0.1f) isJumping = false;

            // Walking: speed is divided by the weight carried.
            Vector3 move = Vector3.zero;
            bool canMove = !inSpecialInteractAnimation && !isTypingChat && !inTerminalMenu && inAnimationWithEnemy == null;
            isWalking = canMove && moveInputVector.sqrMagnitude > 0.0001f;
            if (isWalking)
            {
                float speed = movementSpeed / Mathf.Max(1f, carryWeight);
                if (isSprinting && !isExhausted) speed *= 2.25f;
                else if (isCrouching) speed *= 0.5f;
                Vector2 input = moveInputVector;
                // Poison slows the player and makes him drift sideways as he walks.
                if (poison > 0f)
                {
                    speed *= 0.75f;
                    input.x += Mathf.Sin(Time.time * 2.5f) * Mathf.Clamp01(poison);
                }
                move = (transform.right * input.x + transform.forward * input.y) * speed;
            }

            // Gravity, and the jump's upward push.
            bool grounded = thisController == null || thisController.isGrounded;
            if (!grounded || isJumping)
            {
                fallValue = Mathf.Clamp(fallValue - 38f * Time.deltaTime, -150f, jumpForce);
                fallValueUncapped -= 38f * Time.deltaTime;
            }
            Vector3 step = (move + Vector3.up * fallValue) * Time.deltaTime;
            if (thisController != null) thisController.Move(step);
            else transform.position += new Vector3(step.x, 0f, step.z);

            grounded = thisController == null || thisController.isGrounded;
            if (grounded && !wasGrounded && !isJumping) PlayerHitGroundEffects();
            if (grounded && !isJumping)
            {
                fallValue = -7f;
                fallValueUncapped = -7f;
            }
            wasGrounded = grounded;

            if (grounded && isWalking)
            {
                stepDistance += new Vector3(step.x, 0f, step.z).magnitude;
                if (stepDistance >= 1.8f)
                {
                    stepDistance = 0f;
                    PlayFootstepLocal();
                }
            }

            // Holding the interact key on a hold trigger fills it until it is used.
            if (isHoldingInteract)
            {
                SetHoverTipAndCurrentInteractTrigger();
                if (hoveringOverTrigger == null || !hoveringOverTrigger.holdInteraction) isHoldingInteract = false;
                else if (HUDManager.Instance.HoldInteractionFill(hoveringOverTrigger.timeToHold, hoveringOverTrigger.timeToHoldSpeedMultiplier))
                {
                    isHoldingInteract = false;
                    hoveringOverTrigger.Interact(transform);
                }
            }

            SetPlayerSanityLevel();
        }

        void LateUpdate()
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            // Sprinting drains stamina, the more so with weight; resting refills it.
            if (isSprinting && !isExhausted && isWalking)
                sprintMeter = Mathf.Clamp(sprintMeter - Time.deltaTime / sprintTime * carryWeight, 0f, 1f);
            else
                sprintMeter = Mathf.Clamp(sprintMeter + Time.deltaTime / (sprintTime + (isWalking ? 9f : 4f)), 0f, 1f);
            if (sprintMeter <= 0f) isExhausted = true;
            else if (isExhausted && sprintMeter > 0.2f) isExhausted = false;
            if (sprintMeterUI != null) sprintMeterUI.fillAmount = sprintMeter;
        }

        // ---- health ----

        public bool AllowPlayerDeath()
        {
            // The ship in orbit is safe.
            return StartOfRound.Instance == null || !StartOfRound.Instance.inShipPhase;
        }

        /// <summary>
        /// Here hasDamageSFX, callRPC and fallDamage change nothing, and force matters only as the
        /// body velocity handed to KillPlayer; in the game's player, callRPC sends the new health
        /// to the other clients through a server RPC, and hasDamageSFX plays a hurt sound.
        /// </summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            health = Mathf.Clamp(health - damageNumber, 0, 100);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(health, true);
            if (health <= 0)
            {
                KillPlayer(force, true, causeOfDeath, deathAnimation);
                return;
            }
            if (health < 20 && !criticallyInjured) MakeCriticallyInjured(true);
            if (playerBodyAnimator != null) playerBodyAnimator.SetTrigger("Damage");
        }

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
            if (enable) hasBeenCriticallyInjured = true;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Limp", enable);
        }

        /// <summary>
        /// Here bodyVelocity and deathAnimation are ignored, and nothing is sent to the other
        /// machines. In the game's player, the kill goes out through a server RPC so that the other
        /// clients run KillPlayerClientRpc, the ragdoll is launched with bodyVelocity, and
        /// deathAnimation picks which body variant is spawned.
        /// </summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (!IsOwner || isPlayerDead || !AllowPlayerDeath()) return;
            Die(spawnBody, causeOfDeath, positionOffset);
            if (HUDManager.Instance != null) HUDManager.Instance.UpdateHealthUI(0, false);
        }

        // The owner's death as the other machines learn of it.
        public void KillPlayerClientRpc(int playerId, bool spawnBody, Vector3 bodyVelocity, int causeOfDeath, int deathAnimation, Vector3 positionOffset)
        {
            // Here this is a plain method with no ClientRpc attribute, so calling it runs only on
            // the calling machine, and bodyVelocity and deathAnimation go unused. In the game it
            // is a client RPC that the server sends to every client.
            if (IsOwner || isPlayerDead || playerId != (int)playerClientId) return;
            Die(spawnBody, (CauseOfDeath)causeOfDeath, positionOffset);
        }

        void Die(bool spawnBody, CauseOfDeath causeOfDeath, Vector3 positionOffset)
        {
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            criticallyInjured = false;
            bleedingHeavily = false;
            isSprinting = false;
            DropAllHeldItems();
            if (spawnBody)
            {
                // Here the body is a bare GameObject with components added to it, so it has no
                // mesh, rigidbody or joints. The game instantiates a ragdoll prefab instead.
                var body = new GameObject("PlayerRagdoll" + playerClientId);
                body.transform.position = transform.position + positionOffset;
                deadBody = body.AddComponent<DeadBodyInfo>();
                deadBody.playerScript = this;
                deadBody.playerObjectId = (int)playerClientId;
                deadBody.causeOfDeath = causeOfDeath;
                deadBody.isInShip = isInHangarShipRoom;
                // The body can be carried like a two-handed item.
                body.AddComponent<NetworkObject>();
                var grab = body.AddComponent<RagdollGrabbableObject>();
                grab.itemProperties = ScriptableObject.CreateInstance<Item>();
                grab.itemProperties.itemName = "Body";
                grab.itemProperties.twoHanded = true;
                grab.ragdoll = deadBody;
                grab.bodyID = (int)playerClientId;
                deadBody.grabBodyObject = grab;
                if (IsServer) grab.NetworkObject.Spawn();
            }
            StartOfRound round = StartOfRound.Instance;
            if (round != null)
            {
                round.livingPlayers = Mathf.Max(0, round.livingPlayers - 1);
                if (round.livingPlayers == 0) round.allPlayersDead = true;
            }
        }

        // True when the player stands where quicksand can take him.
        public bool CheckConditionsForSinkingInQuicksand()
        {
            if (thisController == null || !thisController.isGrounded) return false;
            if (isPlayerDead || inSpecialInteractAnimation || isClimbingLadder || inAnimationWithEnemy != null) return false;
            return !isInHangarShipRoom;
        }

        public void SetPlayerSanityLevel()
        {
            if (isPlayerDead) { insanityLevel = 0f; return; }
            // Alone in the facility the fear rises; with crew near, or outside, it settles.
            bool alone = true;
            StartOfRound round = StartOfRound.Instance;
            if (round != null && round.allPlayerScripts != null)
                foreach (PlayerControllerB p in round.allPlayerScripts)
                    if (p != null && p != this && p.isPlayerControlled && !p.isPlayerDead
                        && Vector3.Distance(p.transform.position, transform.position) < 15f)
                    { alone = false; break; }
            if (isInsideFactory && alone)
                insanityLevel = Mathf.MoveTowards(insanityLevel, maxInsanityLevel, Time.deltaTime * 0.3f * insanitySpeedMultiplier);
            else
                insanityLevel = Mathf.MoveTowards(insanityLevel, 0f, Time.deltaTime * 0.5f);
        }

        // ---- sounds ----

        bool NoiseInsideClosedShip => isInHangarShipRoom && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed;

        // Another player's footstep, heard here.
        public void PlayFootstepServer()
        {
            if (isClimbingLadder || inSpecialInteractAnimation || IsOwner || !isPlayerControlled) return;
            FootstepNoise();
            PlayFootstepSound();
        }

        // The local player's own footstep.
        public void PlayFootstepLocal()
        {
            if (isClimbingLadder || inSpecialInteractAnimation || !IsOwner || !isPlayerControlled) return;
            FootstepNoise();
            PlayFootstepSound();
        }

        void FootstepNoise()
        {
            if (RoundManager.Instance == null) return;
            if (isSprinting) RoundManager.Instance.PlayAudibleNoise(transform.position, 22f, 0.6f, 0, NoiseInsideClosedShip, 6);
            else RoundManager.Instance.PlayAudibleNoise(transform.position, isCrouching ? 7f : 17f, 0.4f, 0, NoiseInsideClosedShip, 6);
        }

        public void PlayFootstepSound()
        {
            AudioClip clip = FootstepClip();
            if (movementAudio == null || clip == null) return;
            movementAudio.PlayOneShot(clip, Random.Range(0.93f, 1f));
            WalkieTalkie.TransmitOneShotAudio(movementAudio, clip, 1f);
        }

        AudioClip FootstepClip()
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.footstepSurfaces == null || round.footstepSurfaces.Length == 0) return null;
            FootstepSurface s = round.footstepSurfaces[Mathf.Clamp(currentFootstepSurfaceIndex, 0, round.footstepSurfaces.Length - 1)];
            return s.clips != null && s.clips.Length > 0 ? s.clips[Random.Range(0, s.clips.Length)] : null;
        }

        // Landing: a thud, a noise, and damage after a long fall.
        public void PlayerHitGroundEffects()
        {
            StartOfRound round = StartOfRound.Instance;
            if (fallValue < -9f && movementAudio != null && round != null)
            {
                AudioClip clip = fallValue < -16f ? round.playerHitGroundHard : round.playerHitGroundSoft;
                if (clip != null)
                {
                    movementAudio.PlayOneShot(clip, 1f);
                    WalkieTalkie.TransmitOneShotAudio(movementAudio, clip, 1f);
                }
            }
            if (fallValue < -9f && IsOwner && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, fallValue < -16f ? 18f : 7f, 0.5f, 0, NoiseInsideClosedShip, 0);
            if (takingFallDamage && IsOwner && fallValueUncapped < -38f)
            {
                int damage = fallValueUncapped < -48.5f ? 100 : fallValueUncapped < -45f ? 80 : fallValueUncapped < -40f ? 50 : 30;
                DamagePlayer(damage, true, true, CauseOfDeath.Gravity, 0, true);
            }
        }

        // ---- input ----

        public void Jump_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            if (quickMenuManager != null && quickMenuManager.isMenuOpen) return;
            if (inSpecialInteractAnimation || isTypingChat || inTerminalMenu || isClimbingLadder || isExhausted || isCrouching) return;
            if (isJumping || (thisController != null && !thisController.isGrounded)) return;
            if (isMovementHindered > 0 && !isUnderwater) return;
            sprintMeter = Mathf.Clamp01(sprintMeter - 0.08f);
            isJumping = true;
            jumpTime = Time.time;
            jumpQueued = true;
            if (playerBodyAnimator != null) playerBodyAnimator.SetBool("Jumping", true);
        }

        public void ActivateItem_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || isTypingChat || inTerminalMenu) return;
            if (quickMenuManager != null && quickMenuManager.isMenuOpen) return;
            if (currentlyHeldObjectServer == null || inSpecialInteractAnimation) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        public void PlayQuickSpecialAnimation(float animTime)
        {
            if (quickSpecialAnimationCoroutine != null) StopCoroutine(quickSpecialAnimationCoroutine);
            quickSpecialAnimationCoroutine = StartCoroutine(QuickSpecialAnimation(animTime));
        }

        IEnumerator QuickSpecialAnimation(float animTime)
        {
            playingQuickSpecialAnimation = true;
            yield return new WaitForSeconds(animTime);
            playingQuickSpecialAnimation = false;
        }

        // ---- interacting with what the player looks at ----
        public InteractTrigger hoveringOverTrigger;
        public bool isHoldingInteract;
        public float grabDistance = 3f;
        public float grabObjectAnimationTime = 0.4f;
        public bool isGrabbingObjectAnimation;

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!IsOwner || !isPlayerControlled || isPlayerDead || isTypingChat || inTerminalMenu) return;
            SetHoverTipAndCurrentInteractTrigger();
            if (hoveringOverTrigger == null) BeginGrabObject();
            else if (hoveringOverTrigger.holdInteraction) isHoldingInteract = true;
            else hoveringOverTrigger.Interact(transform);
        }

        public void Interact_canceled(InputAction.CallbackContext context)
        {
            isHoldingInteract = false;
            if (HUDManager.Instance != null) HUDManager.Instance.holdFillAmount = 0f;
        }

        RaycastHit? LookedAt()
        {
            int mask = LayerMask.GetMask("Props", "InteractableObject", "Room");
            var ray = new Ray(gameplayCamera.transform.position, gameplayCamera.transform.forward);
            return Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, grabDistance, mask, QueryTriggerInteraction.Collide) ? hit : null;
        }

        public void SetHoverTipAndCurrentInteractTrigger()
        {
            RaycastHit? hit = LookedAt();
            hoveringOverTrigger = hit.HasValue ? hit.Value.collider.GetComponent<InteractTrigger>() : null;
        }

        // Reaches for the item looked at; it is in hand once the grab animation has played.
        public void BeginGrabObject()
        {
            RaycastHit? hit = LookedAt();
            GrabbableObject item = hit.HasValue ? hit.Value.collider.GetComponent<GrabbableObject>() : null;
            if (isGrabbingObjectAnimation || item == null || !item.grabbable || item.isHeld) return;
            isGrabbingObjectAnimation = true;
            StartCoroutine(GrabObject(item, grabObjectAnimationTime));
        }

        IEnumerator GrabObject(GrabbableObject item, float animationTime)
        {
            yield return new WaitForSeconds(animationTime);
            isGrabbingObjectAnimation = false;
            Hold(item);
        }

        // ---- items ----

        public int FirstEmptyItemSlot()
        {
            if (ItemSlots[currentItemSlot] == null) return currentItemSlot;
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null) return i;
            return -1;
        }

        // Stand-in: picks the item up as the game's grab does: into a free slot, in hand.
        public bool Hold(GrabbableObject item)
        {
            if (item == null || !item.grabbable || item.isHeld || isPlayerDead || twoHanded) return false;
            int slot = FirstEmptyItemSlot();
            if (slot < 0) return false;
            // The holder's machine owns what he holds.
            NetworkObject no = item.NetworkObject;
            if (IsServer && no != null && no.IsSpawned && no.OwnerClientId != OwnerClientId) no.ChangeOwnership(OwnerClientId);
            item.parentObject = IsOwner ? localItemHolder : serverItemHolder;
            item.isHeld = true;
            item.isPocketed = false;
            item.hasHitGround = false;
            item.fallTime = 1f;
            item.reachedFloorTarget = true;
            item.playerHeldBy = this;
            carryWeight = Mathf.Clamp(carryWeight + Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            item.GrabItemOnClient();
            SwitchToItemSlot(slot, item);
            return true;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (slot < 0 || slot >= ItemSlots.Length) return;
            GrabbableObject previous = currentlyHeldObjectServer;
            currentItemSlot = slot;
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            GrabbableObject now = ItemSlots[slot];
            if (previous != null && previous != now && System.Array.IndexOf(ItemSlots, previous) >= 0)
            {
                previous.playerHeldBy = this;
                previous.PocketItem();
            }
            if (now != null)
            {
                now.playerHeldBy = this;
                currentlyHeldObjectServer = now;
                isHoldingObject = true;
                twoHanded = now.itemProperties.twoHanded;
                twoHandedAnimation = now.itemProperties.twoHandedAnimation;
                now.EquipItem();
            }
            else
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
                twoHandedAnimation = false;
                if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
            }
        }

        // Drops the held item where the player stands; it falls to the floor below.
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null,
            Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            StartOfRound round = StartOfRound.Instance;
            if (placeObject && parentObjectTo != null)
            {
                // Put on something: placePosition is in its space.
                SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, placePosition, item);
                item.transform.SetParent(parentObjectTo.transform, true);
                item.startFallingPosition = item.transform.localPosition;
            }
            else
            {
                Transform parent = round == null ? null : isInElevator ? round.elevatorTransform : round.propsContainer;
                Vector3 floor = item.GetItemFloorPosition(item.transform.position);
                SetObjectAsNoLongerHeld(isInElevator, isInHangarShipRoom, parent != null ? parent.InverseTransformPoint(floor) : floor, item);
            }
            item.DiscardItemOnClient();
        }

        public void SetObjectAsNoLongerHeld(bool droppedInElevator, bool droppedInShipRoom, Vector3 targetFloorPosition,
            GrabbableObject dropObject, int floorYRot = -1)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == dropObject) ItemSlots[i] = null;
            StartOfRound round = StartOfRound.Instance;
            dropObject.parentObject = null;
            if (round != null) dropObject.transform.SetParent(droppedInElevator ? round.elevatorTransform : round.propsContainer, true);
            SetItemInElevator(droppedInShipRoom, droppedInElevator, dropObject);
            dropObject.EnableItemMeshes(true);
            dropObject.isHeld = false;
            dropObject.isPocketed = false;
            dropObject.fallTime = 0f;
            dropObject.hasHitGround = false;
            dropObject.startFallingPosition = dropObject.transform.localPosition;
            dropObject.targetFloorPosition = targetFloorPosition;
            dropObject.floorYRot = floorYRot;
            carryWeight = Mathf.Clamp(carryWeight - Mathf.Clamp(dropObject.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            if (currentlyHeldObjectServer == dropObject)
            {
                currentlyHeldObjectServer = null;
                isHoldingObject = false;
                twoHanded = false;
                twoHandedAnimation = false;
            }
        }

        // Marks where a dropped item is; scrap brought into the ship counts for the round.
        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            if (gObject.isInShipRoom == droppedInShipRoom) return;
            gObject.isInShipRoom = droppedInShipRoom;
            if (gObject.scrapPersistedThroughRounds || RoundManager.Instance == null) return;
            if (droppedInShipRoom)
            {
                RoundManager.Instance.scrapCollectedInLevel += gObject.scrapValue;
                RoundManager.Instance.CollectNewScrapForThisRound(gObject);
            }
            else
            {
                RoundManager.Instance.scrapCollectedInLevel -= gObject.scrapValue;
            }
        }

        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false)
        {
            StartOfRound round = StartOfRound.Instance;
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                if (item == null) continue;
                ItemSlots[i] = null;
                item.parentObject = null;
                item.isHeld = false;
                item.isPocketed = false;
                item.EnableItemMeshes(true);
                if (round != null) item.transform.SetParent(isInElevator ? round.elevatorTransform : round.propsContainer, true);
                SetItemInElevator(isInHangarShipRoom, isInElevator, item);
                if (itemsFall)
                {
                    item.startFallingPosition = item.transform.localPosition;
                    item.FallToGround();
                }
                item.DiscardItemOnClient();
            }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            twoHandedAnimation = false;
            activatingItem = false;
            carryWeight = 1f;
        }

        // Removes the held item from its slot and from the game.
        public void DespawnHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            SetItemInElevator(false, false, item);
            ItemSlots[currentItemSlot] = null;
            carryWeight = Mathf.Clamp(carryWeight - Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f), 1f, 10f);
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            twoHandedAnimation = false;
            activatingItem = false;
            item.isHeld = false;
            item.playerHeldBy = null;
            NetworkObject no = item.GetComponent<NetworkObject>();
            if (no != null && no.IsSpawned && IsServer) no.Despawn();
            else Destroy(item.gameObject);
        }
    }
}
