// Stand-in for the game's HUDManager: chat, control tips, tips, the scrap-collected boxes and camera shake. The
// texts are kept as the HUD would show them.
public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;
    public int nextBoxIndex;
    public List<GrabbableObject> itemsToBeDisplayed = new List<GrabbableObject>();
    public ScrapItemBox[] ScrapItemBoxes = new ScrapItemBox[0];
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];
    public List<string> ChatMessageHistory = new List<string>();
    public TextMeshProUGUI tipsPanelHeader;
    public TextMeshProUGUI tipsPanelBody;
    public List<ScreenShakeType> cameraShakes = new List<ScreenShakeType>();

    void Awake() => Instance = this;

    /// <summary>Scrap queued as collected is shown in the boxes, one a frame.</summary>
    void Update()
    {
        if (itemsToBeDisplayed.Count > 0) DisplayNewScrapFound();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddTextToChatOnServer(string chatMessage, int playerId = -1) => ChatMessageHistory.Add(chatMessage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeControlTipMultiple(string[] allLines, bool holdingItem = false, Item itemProperties = null)
    {
        // A held item's first line is how to drop it.
        int first = holdingItem && itemProperties != null && controlTipLines.Length > 0 ? 1 : 0;
        if (first == 1) controlTipLines[0].text = "Drop " + itemProperties.itemName + " : [G]";
        for (int i = first; i < controlTipLines.Length; i++)
            controlTipLines[i].text = allLines != null && i - first < allLines.Length ? allLines[i - first] : "";
    }

    /// <summary>Shows the next queued item in the next scrap box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DisplayNewScrapFound()
    {
        if (itemsToBeDisplayed.Count == 0 || ScrapItemBoxes.Length == 0) return;
        var item = itemsToBeDisplayed[0];
        itemsToBeDisplayed.RemoveAt(0);
        var box = ScrapItemBoxes[nextBoxIndex];
        if (box.headerText != null && item != null) box.headerText.text = item.itemProperties.itemName + " collected!";
        nextBoxIndex = (nextBoxIndex + 1) % ScrapItemBoxes.Length;
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
    {
        if (tipsPanelHeader != null) tipsPanelHeader.text = headerText;
        if (tipsPanelBody != null) tipsPanelBody.text = bodyText;
    }

    public void ShakeCamera(ScreenShakeType shakeType) => cameraShakes.Add(shakeType);
}
