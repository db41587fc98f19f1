// Stand-in for the game's UnlockablesList: the members the plug-in uses, with plain bodies doing what their names say.
public class UnlockablesList : ScriptableObject
{
    public List<UnlockableItem> unlockables;
}
