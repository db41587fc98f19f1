// Stand-in for the game's LungProp: the members the plug-in uses, with plain bodies doing what their names say.
public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    /// <summary>The apparatus is pulled out of the machinery: it is no longer docked.</summary>
    public IEnumerator DisconnectFromMachinery() { isLungDocked = false; yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void EquipItem() { }
}
