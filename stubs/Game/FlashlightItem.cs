// Stand-in for the game's FlashlightItem: the members the plug-in uses, with plain bodies doing what their names say.
public class FlashlightItem : GrabbableObject
{
    public AudioClip flashlightFlicker;
    public AudioSource flashlightAudio;
    public int flashlightInterferenceLevel;
    public int flashlightTypeID;
    public Light flashlightBulb;
    public static int globalFlashlightInterferenceLevel;
    float initialIntensity = -1f;
    /// <summary>Turns the bulb on or off; a pocketed flashlight lights its holder's helmet light instead.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchFlashlight(bool on)
    {
        isBeingUsed = on;
        if (flashlightBulb != null) flashlightBulb.enabled = on && !isPocketed;
        if (playerHeldBy == null || !isPocketed) return;
        if (on) playerHeldBy.pocketedFlashlight = this;
        playerHeldBy.ChangeHelmetLight(flashlightTypeID, on);
    }

    /// <summary>Interference (its own or the global level) makes the bulb flicker at 1 and go dark from 2.</summary>
    public override void Update()
    {
        if (flashlightBulb == null) return;
        if (initialIntensity < 0f) initialIntensity = flashlightBulb.intensity;
        int interference = Mathf.Max(flashlightInterferenceLevel, globalFlashlightInterferenceLevel);
        flashlightBulb.intensity = interference >= 2 ? 0f : interference == 1 ? Random.Range(0f, initialIntensity) : initialIntensity;
    }
}
