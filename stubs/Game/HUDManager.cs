// Stand-in for the game's HUDManager: the members the plug-in uses, with plain bodies doing what their names say.
public class HUDManager : NetworkBehaviour
{
    public int nextBoxIndex;
    public List<GrabbableObject> itemsToBeDisplayed;
    public ScrapItemBox[] ScrapItemBoxes;
    public static HUDManager Instance;
    public TextMeshProUGUI[] controlTipLines;
    [MethodImpl(MethodImplOptions.NoInlining)] public void AddTextToChatOnServer(string chatMessage, int playerId = -1) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void ChangeControlTipMultiple(string allLines, bool holdingItem = false, Item itemProperties = null) { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void DisplayNewScrapFound() { }
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1") { }
    public void ShakeCamera(ScreenShakeType shakeType) { }
}
