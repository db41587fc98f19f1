// Stand-in for the game's GrabbableObject: the members the plug-in uses, with plain bodies doing what their names say.
public class GrabbableObject : NetworkBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)] public virtual void OnBroughtToShip() { }
    public bool hasBeenHeld;
    public bool isBeingUsed;
    public bool isHeld;
    public bool isHeldByEnemy;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isPocketed;
    public bool itemUsedUp;
    public int scrapValue;
    public Item itemProperties;
    public PlayerControllerB playerHeldBy;
    public Transform radarIcon;
    public virtual void DiscardItem() { }
    public virtual void EquipItem() { }
    public virtual void GrabItem() { }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    /// <summary>Put away into the holder's inventory.</summary>
    public virtual void PocketItem() { isPocketed = true; }
    /// <summary>Shows the item's tool tips on the HUD's control tip lines.</summary>
    public virtual void SetControlTipsForItem() => HUDManager.Instance.ChangeControlTipMultiple(itemProperties.toolTips, true, itemProperties);

    /// <summary>The value, also shown on the item's scan node.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var scanNode = GetComponentInChildren<ScanNodeProperties>();
        if (scanNode != null) scanNode.subText = $"Value: ${setValueTo}";
    }

    /// <summary>Scrap gets its icon on the ship's radar map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (itemProperties != null && itemProperties.isScrap && RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null)
        {
            radarIcon = new GameObject("ItemRadarIcon").transform;
            radarIcon.SetParent(RoundManager.Instance.mapPropsContainer.transform, false);
        }
    }
    public virtual void Update() { }
    public void PlayDropSFX() { }
}
