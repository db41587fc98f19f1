// Stand-in for the game's PlayerControllerB: the members the plug-in uses, with plain bodies doing what their names say.
namespace GameNetcodeStuff;

public class PlayerControllerB : NetworkBehaviour
{
    public Animator playerBodyAnimator;
    public AudioSource currentVoiceChatAudioSource;
    public bool equippedUsableItemQE;
    /// <summary>Whether the point lies within range and within width degrees of the player's view (or within
    /// proximityAwareness), with nothing on the layer mask (the room and colliders by default) in between.</summary>
    public bool HasLineOfSightToPosition(Vector3 pos, float width = 45, int range = 60, float proximityAwareness = -1, int layerMask = -1)
    {
        if (layerMask == -1) layerMask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        var view = gameplayCamera.transform;
        float distance = Vector3.Distance(transform.position, pos);
        float angle = Mathf.Acos(Mathf.Clamp(Vector3.Dot(view.forward, (pos - view.position).normalized), -1f, 1f)) * Mathf.Rad2Deg;
        return distance < range && (angle < width || distance < proximityAwareness)
            && !Physics.Raycast(view.position, pos - view.position, out _, Vector3.Distance(view.position, pos), layerMask, QueryTriggerInteraction.Ignore);
    }
    public bool holdingWalkieTalkie;
    public bool inVehicleAnimation;
    public bool isCrouching;
    public bool isGrabbingObjectAnimation;
    public bool isHoldingObject;
    public bool isInHangarShipRoom;
    public bool isInsideFactory;
    public bool isPlayerControlled;
    public bool isPlayerDead;
    public bool speakingToWalkieTalkie;
    public Camera gameplayCamera;
    public float insanityLevel;
    public float movementSpeed;
    public float sinkingValue;
    public GrabbableObject currentlyHeldObjectServer;
    public GrabbableObject pocketedFlashlight;
    public GrabbableObject[] ItemSlots;
    public Image cursorIcon;
    public int currentItemSlot;
    public int shipTeleporterId;
    public InteractTrigger hoveringOverTrigger;
    public InteractTrigger previousHoveringOverTrigger;
    public Light helmetLight;
    public Light[] allHelmetLights;
    public PlayerControllerB spectatedPlayerScript;
    public TextMeshProUGUI cursorTip;
    public Transform overridePhysicsParent;
    public Transform playerGlobalHead;
    public ulong playerClientId;
    public Vector3 externalForceAutoFade;
    /// <summary>Lights the helmet light of that flashlight type (the others go off).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeHelmetLight(int lightNumber, bool enable = true)
    {
        foreach (var light in allHelmetLights) light.enabled = false;
        helmetLight = allHelmetLights[lightNumber];
        helmetLight.enabled = enable;
    }
    public int health = 100;
    public CauseOfDeath causeOfDeath;

    /// <summary>Takes health; at 0 the player dies with that cause.</summary>
    public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false, Vector3 force = default(Vector3))
    {
        if (isPlayerDead || !isPlayerControlled) return;
        health = Mathf.Max(0, health - damageNumber);
        if (health > 0) return;
        isPlayerDead = true;
        isPlayerControlled = false;
        this.causeOfDeath = causeOfDeath;
    }
    /// <summary>The held item is destroyed (used up): its slot empties and its network object despawns.</summary>
    public void DespawnHeldObject()
    {
        var item = currentlyHeldObjectServer;
        if (item == null) return;
        SetObjectAsNoLongerHeld(item);
        item.NetworkObject.Despawn();
    }
    /// <summary>Drops the held item at the player's feet, or places it under a parent at a local position; it is in the
    /// ship room where the player is.</summary>
    public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default(Vector3), bool matchRotationOfParent = true)
    {
        var item = currentlyHeldObjectServer;
        if (item == null) return;
        item.DiscardItem();
        SetObjectAsNoLongerHeld(item);
        if (placeObject && parentObjectTo != null)
        {
            item.transform.SetParent(parentObjectTo.transform, false);
            item.transform.localPosition = placePosition;
            if (matchRotationOfParent) item.transform.localRotation = Quaternion.identity;
        }
        else item.transform.position = transform.position;
        SetItemInElevator(isInHangarShipRoom, isInHangarShipRoom, item);
    }
    void SetObjectAsNoLongerHeld(GrabbableObject item)
    {
        item.isHeld = false;
        item.isPocketed = false;
        item.playerHeldBy = null;
        ItemSlots[currentItemSlot] = null;
        currentlyHeldObjectServer = null;
        isHoldingObject = false;
    }
    /// <summary>A grab the server has allowed: the item goes into the first free slot, which becomes the held one.</summary>
    public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
    {
        if (!grabValidated || !grabbedObject.TryGet(out var networkObject) || !networkObject.TryGetComponent(out GrabbableObject item)) return;
        int slot = Array.IndexOf(ItemSlots, null);
        if (slot < 0) return;
        item.playerHeldBy = this;
        item.isHeld = true;
        item.hasBeenHeld = true;
        item.GrabItem();
        SwitchToItemSlot(slot, item);
    }
    /// <summary>Changes the held slot: the item held before is pocketed, the slot's item is equipped.</summary>
    public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
    {
        if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
        if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot]) currentlyHeldObjectServer.PocketItem();
        currentItemSlot = slot;
        currentlyHeldObjectServer = ItemSlots[slot];
        isHoldingObject = currentlyHeldObjectServer != null;
        if (currentlyHeldObjectServer == null) return;
        currentlyHeldObjectServer.isPocketed = false;
        currentlyHeldObjectServer.EquipItem();
    }
    public void JumpToFearLevel(float targetFearLevel, bool onlyGoUp = true)
    {
        var round = StartOfRound.Instance;
        if (round != null && (!onlyGoUp || targetFearLevel > round.fearLevel)) round.fearLevel = targetFearLevel;
    }
    public float grabDistance = 3f;
    /// <summary>The look ray from the camera: an InteractTrigger within reach becomes the hovered one and the cursor
    /// shows its hover tip, or its disabled tip where it can't be used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHoverTipAndCurrentInteractTrigger()
    {
        previousHoveringOverTrigger = hoveringOverTrigger;
        hoveringOverTrigger = null;
        var view = gameplayCamera.transform;
        if (Physics.Raycast(view.position, view.forward, out var hit, grabDistance, LayerMask.GetMask("InteractableObject"), QueryTriggerInteraction.Collide))
            hoveringOverTrigger = hit.collider.GetComponent<InteractTrigger>();
        if (cursorTip != null) cursorTip.text = hoveringOverTrigger == null ? "" : hoveringOverTrigger.interactable ? hoveringOverTrigger.hoverTip : hoveringOverTrigger.disabledHoverTip;
    }
    /// <summary>An item dropped in or carried out of the ship room: scrap brought in is shown as collected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
    {
        if (gObject.isInShipRoom == droppedInShipRoom) return;
        gObject.isInShipRoom = droppedInShipRoom;
        if (!droppedInShipRoom) return;
        gObject.OnBroughtToShip();
        if (gObject.itemProperties.isScrap && HUDManager.Instance != null) HUDManager.Instance.itemsToBeDisplayed.Add(gObject);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetSpectatedPlayerEffects(bool allowDeath = false) { }
}
