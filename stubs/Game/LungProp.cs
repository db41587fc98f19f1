// Stand-in for the game's LungProp: the members the plug-in uses, with plain bodies doing what their names say.
public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    /// <summary>The apparatus is pulled out of the machinery: it is no longer docked.</summary>
    public IEnumerator DisconnectFromMachinery() { isLungDocked = false; yield break; }
    /// <summary>Taken by a player: a docked apparatus is pulled from the machinery.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void EquipItem()
    {
        base.EquipItem();
        if (!isLungDocked) return;
        isLungDocked = false;
        StartCoroutine(DisconnectFromMachinery());
    }
}
