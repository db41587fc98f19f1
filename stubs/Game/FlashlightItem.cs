// Stand-in for the game's FlashlightItem: the members the plug-in uses, with plain bodies doing what their names say.
public class FlashlightItem : GrabbableObject
{
    public AudioClip flashlightFlicker;
    public AudioSource flashlightAudio;
    public int flashlightInterferenceLevel;
    public int flashlightTypeID;
    public Light flashlightBulb;
    public static int globalFlashlightInterferenceLevel;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SwitchFlashlight(bool on) { }
}
