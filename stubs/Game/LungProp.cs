// Stand-in for the game's LungProp: the members the plug-in uses, with plain bodies doing what their names say.
public class LungProp : GrabbableObject
{
    public bool isLungDocked;
    public IEnumerator DisconnectFromMachinery() { yield break; }
    [MethodImpl(MethodImplOptions.NoInlining)] public override void EquipItem() { }
}
