// Stand-in for the game's items: GrabbableObject (a prop that can be held, pocketed, dropped and
// used), its Item data, the item list, scan nodes, dead bodies and the few item kinds the plugin
// reads sounds from.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// What an item is: name, value range, weight, tips, sounds and prefab.
public class Item : ScriptableObject
{
    public string itemName = "";
    public int itemId;
    public int minValue;
    public int maxValue;
    public bool isScrap;
    public int creditsWorth;
    public float weight = 1f;
    public string[] toolTips = new string[0];
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public AudioClip grabSFX;
    public AudioClip dropSFX;
    public AudioClip pocketSFX;
    public bool holdButtonUse;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public bool requiresBattery;
    public bool itemSpawnsOnGround = true;
    public float verticalOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
}

// Every item the game knows; an item is saved as its index here.
public class AllItemsList : ScriptableObject
{
    public List<Item> itemsList = new List<Item>();
}

public class Battery
{
    public bool empty;
    public float charge = 1f;

    public Battery(bool isEmpty, float newCharge)
    {
        empty = isEmpty;
        charge = newCharge;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isPocketed;
    public bool deactivated;
    public bool itemUsedUp;
    public bool hasBeenHeld;
    public PlayerControllerB playerHeldBy;
    public Transform parentObject;

    public bool isInShipRoom;
    public bool isInElevator;
    public bool isInFactory = true;
    public bool scrapPersistedThroughRounds;
    public int scrapValue;
    public Battery insertedBattery;

    public MeshRenderer mainObjectRenderer;

    // Falling to the floor after a drop (positions are local to the parent).
    public float fallTime = 1f;
    public bool hasHitGround;
    public bool reachedFloorTarget = true;
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    public int floorYRot = -1;

    public virtual void Start()
    {
        if (mainObjectRenderer == null) mainObjectRenderer = GetComponent<MeshRenderer>();
        if (!isHeld && !hasHitGround && itemProperties != null && itemProperties.itemSpawnsOnGround)
        {
            startFallingPosition = transform.localPosition;
            FallToGround();
        }
        else if (!isHeld)
        {
            fallTime = 1f;
            hasHitGround = true;
            reachedFloorTarget = true;
            targetFloorPosition = transform.localPosition;
        }
    }

    public virtual void Update()
    {
        if (isHeld || parentObject != null) return;
        if (fallTime < 1f)
        {
            reachedFloorTarget = false;
            float distance = Mathf.Max(0.1f, Vector3.Distance(startFallingPosition, targetFloorPosition));
            fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 12f / distance);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f && !hasHitGround)
            {
                PlayDropSFX();
                OnHitGround();
            }
            return;
        }
        if (!reachedFloorTarget)
        {
            reachedFloorTarget = true;
            transform.localPosition = targetFloorPosition;
            if (floorYRot != -1) transform.localEulerAngles = new Vector3(transform.localEulerAngles.x, floorYRot, transform.localEulerAngles.z);
        }
    }

    // A held item follows the hand it is held in.
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        Vector3 rotationOffset = itemProperties != null ? itemProperties.rotationOffset : Vector3.zero;
        Vector3 positionOffset = itemProperties != null ? itemProperties.positionOffset : Vector3.zero;
        transform.rotation = parentObject.rotation * Quaternion.Euler(rotationOffset);
        transform.position = parentObject.position + parentObject.rotation * positionOffset;
    }

    // Where the item lands when let go here: straight down onto what is below, in parent space.
    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        Vector3 floor = startPosition;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : ~0;
        if (Physics.Raycast(startPosition, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore))
            floor = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        return floor;
    }

    /// <summary>
    /// randomizePosition is ignored in this stub, so the item always lands straight below its
    /// start; in the game it scatters the landing point a little.
    /// </summary>
    public void FallToGround(bool randomizePosition = false)
    {
        fallTime = 0f;
        hasHitGround = false;
        Vector3 floor = GetItemFloorPosition();
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(floor) : floor;
    }

    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }

    /// <summary>
    /// This stub calls ItemActivate on this machine only and has no use cooldown, unlike the game,
    /// which also sends the use over the network for items that sync their use.
    /// </summary>
    public void UseItemOnClient(bool buttonDown = true)
    {
        if (!IsOwner || itemProperties == null || deactivated) return;
        if (!buttonDown && !itemProperties.holdButtonUse) return;
        if (itemProperties.requiresBattery && (insertedBattery == null || insertedBattery.empty)) return;
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true) { }

    public virtual void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, holdingItem: true, itemProperties);
    }

    public virtual void GrabItem() { }

    public void GrabItemOnClient()
    {
        GrabItem();
        if (IsOwner && itemProperties != null && itemProperties.grabSFX != null && playerHeldBy != null && playerHeldBy.itemAudio != null)
            playerHeldBy.itemAudio.PlayOneShot(itemProperties.grabSFX, 1f);
    }

    public virtual void EquipItem()
    {
        if (IsOwner && HUDManager.Instance != null)
        {
            HUDManager.Instance.ClearControlTips();
            SetControlTipsForItem();
        }
        EnableItemMeshes(true);
        isPocketed = false;
        hasBeenHeld = true;
    }

    public virtual void PocketItem()
    {
        if (IsOwner && playerHeldBy != null && itemProperties != null && itemProperties.pocketSFX != null && playerHeldBy.itemAudio != null)
            playerHeldBy.itemAudio.PlayOneShot(itemProperties.pocketSFX, 1f);
        isPocketed = true;
        EnableItemMeshes(false);
    }

    public virtual void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.activatingItem = false;
        playerHeldBy = null;
    }

    public void DiscardItemOnClient()
    {
        DiscardItem();
        if (IsOwner && HUDManager.Instance != null) HUDManager.Instance.ClearControlTips();
    }

    public virtual void OnHitGround() { }

    public void PlayDropSFX()
    {
        if (itemProperties != null && itemProperties.dropSFX != null)
        {
            AudioSource source = GetComponent<AudioSource>();
            if (source != null)
            {
                source.PlayOneShot(itemProperties.dropSFX);
                WalkieTalkie.TransmitOneShotAudio(source, itemProperties.dropSFX);
            }
            if (IsOwner && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.5f, 0,
                    isInElevator && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed, 941);
        }
        hasHitGround = true;
    }

    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            if (!r.CompareTag("DoNotSet") && !r.CompareTag("InteractTrigger")) r.enabled = enable;
    }
}

// What the scanner shows for an object.
public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 13;
    public int minRange = 1;
    public bool requiresLineOfSight = true;
    public string headerText = "";
    public string subText = "";
    public int scrapValue;
    // 0 = general, 1 = danger, 2 = scrap.
    public int nodeType;
}

// A player's body after death.
public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public int playerObjectId;
    public Transform[] bodyParts = new Transform[0];
    public GrabbableObject grabBodyObject;
    public bool isInShip;
    public bool deactivated;
    public CauseOfDeath causeOfDeath;
}

// The carryable side of a dead body.
public class RagdollGrabbableObject : GrabbableObject
{
    public DeadBodyInfo ragdoll;
    public int bodyID;
}

public class WalkieTalkie : GrabbableObject
{
    public bool isBeingUsed;
    public static readonly List<WalkieTalkie> allWalkieTalkies = new List<WalkieTalkie>();

    public override void Start()
    {
        base.Start();
        if (!allWalkieTalkies.Contains(this)) allWalkieTalkies.Add(this);
    }

    void OnDestroy() => allWalkieTalkies.Remove(this);

    // A sound played near a walkie-talkie in use is heard through the other walkie-talkies in use.
    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        if (audioSource == null || clip == null) return;
        allWalkieTalkies.RemoveAll(w => w == null);
        WalkieTalkie near = null;
        foreach (WalkieTalkie w in allWalkieTalkies)
            if (w.isBeingUsed && Vector3.Distance(w.transform.position, audioSource.transform.position) < 5f) { near = w; break; }
        if (near == null) return;
        foreach (WalkieTalkie w in allWalkieTalkies)
        {
            if (w == near || !w.isBeingUsed) continue;
            AudioSource speaker = w.GetComponent<AudioSource>();
            if (speaker != null) speaker.PlayOneShot(clip, vol * 0.5f);
        }
    }
}

public class WhoopieCushionItem : GrabbableObject
{
    public AudioClip[] fartAudios = new AudioClip[0];
}

public class NoisemakerProp : GrabbableObject
{
    public AudioClip[] noiseSFX = new AudioClip[0];
}
