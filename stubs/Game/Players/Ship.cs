// Stand-in for the game's ship furniture: objects that ride along with the ship (AutoParentToShip),
// their placement handles (PlaceableShipObject), the build mode that moves them, and the
// interact triggers players press.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Keeps an object at its offset from the ship.
public class AutoParentToShip : NetworkBehaviour
{
    public bool overrideOffset;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public int unlockableID = -1;

    void Awake()
    {
        StartOfRound round = StartOfRound.Instance;
        if (overrideOffset || round == null || round.elevatorTransform == null) return;
        positionOffset = round.elevatorTransform.InverseTransformPoint(transform.position);
        rotationOffset = (Quaternion.Inverse(round.elevatorTransform.rotation) * transform.rotation).eulerAngles;
    }

    void LateUpdate() => MoveToOffset();

    public void MoveToOffset()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round == null || round.elevatorTransform == null) return;
        transform.rotation = round.elevatorTransform.rotation * Quaternion.Euler(rotationOffset);
        transform.position = round.elevatorTransform.TransformPoint(positionOffset);
    }
}

// The handle build mode moves a ship object by.
public class PlaceableShipObject : MonoBehaviour
{
    public AutoParentToShip parentObject;
    public Collider placeObjectCollider;
    public MeshFilter mainMesh;
    public AudioClip placeObjectSFX;
    public float yOffset;
    public bool AllowPlacementOnCounters;
    public bool AllowPlacementOnWalls;
    public int unlockableID = -1;
}

public class ShipBuildModeManager : NetworkBehaviour
{
    public static ShipBuildModeManager Instance { get; private set; }

    void Awake() => Instance = this;

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>
    /// This method has no Netcode ClientRpc attribute in this stub, so it runs only on the instance
    /// that calls it. A real ClientRpc is sent by the server to every client.
    /// </summary>
    public void PlaceShipObjectClientRpc(Vector3 newPosition, Vector3 newRotation, NetworkObject objectRef, int playerWhoMoved)
    {
        if (objectRef == null) return;
        PlaceableShipObject placeable = objectRef.GetComponentInChildren<PlaceableShipObject>(true);
        if (placeable != null) PlaceShipObject(newPosition, newRotation, placeable, true);
    }

    // Puts the object so that its placement handle is at the position, turned by the rotation,
    // and remembers it as moved.
    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        StartOfRound round = StartOfRound.Instance;
        if (placeableObject.unlockableID >= 0 && placeableObject.unlockableID < round.unlockablesList.unlockables.Count)
        {
            UnlockableItem u = round.unlockablesList.unlockables[placeableObject.unlockableID];
            u.placedPosition = placementPosition;
            u.placedRotation = placementRotation;
            u.hasBeenMoved = true;
        }
        AutoParentToShip parent = placeableObject.parentObject;
        if (parent != null)
        {
            Transform root = parent.transform;
            root.rotation = Quaternion.Euler(placementRotation);
            Vector3 handle = placeableObject.transform.position - root.position;
            root.position = placementPosition - handle;
            parent.positionOffset = round.elevatorTransform.InverseTransformPoint(root.position);
            parent.rotationOffset = (Quaternion.Inverse(round.elevatorTransform.rotation) * root.rotation).eulerAngles;
        }
        if (placementSFX && placeableObject.placeObjectSFX != null)
        {
            AudioSource source = placeableObject.GetComponent<AudioSource>();
            if (source != null) source.PlayOneShot(placeableObject.placeObjectSFX);
        }
    }
}

// What an interact trigger raises, with the player who used it.
[Serializable]
public class InteractEvent
{
    readonly List<Action<PlayerControllerB>> listeners = new List<Action<PlayerControllerB>>();

    public void AddListener(Action<PlayerControllerB> call) => listeners.Add(call);

    public void Invoke(PlayerControllerB player)
    {
        foreach (Action<PlayerControllerB> l in listeners.ToArray()) l(player);
    }
}

/// <summary>
/// This stub's class has no members, so holdingInteractEvent can neither take listeners nor be
/// raised. In the game it is a UnityEvent that carries a float.
/// </summary>
[Serializable]
public class InteractEventFloat { }

// Something a player looks at and presses [E] on.
public class InteractTrigger : MonoBehaviour
{
    public string hoverTip = "";
    public string disabledHoverTip = "";
    public Sprite hoverIcon;
    public bool interactable = true;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool holdInteraction;
    public float timeToHold = 0.5f;
    public float timeToHoldSpeedMultiplier = 1f;
    public bool interactCooldown = true;
    public float cooldownTime = 1f;
    public bool disableTriggerMesh = true;
    public InteractEvent onInteract = new InteractEvent();
    public InteractEvent onInteractEarly = new InteractEvent();
    public InteractEvent onInteractEarlyOtherClients = new InteractEvent();
    public InteractEvent onStopInteract = new InteractEvent();
    public InteractEvent onCancelAnimation = new InteractEvent();
    public InteractEventFloat holdingInteractEvent = new InteractEventFloat();

    float cooldownUntil = float.NegativeInfinity;

    // The player (by his transform) uses the trigger, unless it is off or cooling down.
    public void Interact(Transform playerTransform)
    {
        if (!interactable || Time.time < cooldownUntil) return;
        PlayerControllerB player = playerTransform != null ? playerTransform.GetComponent<PlayerControllerB>() : null;
        if (player == null) return;
        if (player.twoHanded && !twoHandedItemAllowed) return;
        if (player.isHoldingObject && !oneHandedItemAllowed) return;
        if (interactCooldown) cooldownUntil = Time.time + cooldownTime;
        onInteractEarly.Invoke(player);
        onInteract.Invoke(player);
    }
}
