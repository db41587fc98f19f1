// Stand-in for the game's StormyWeather: the members the plug-in uses, with plain bodies doing what their names say.
public class StormyWeather : MonoBehaviour
{
    public AudioSource targetedStrikeAudio;
    public LightningBoltPrefabScript targetedThunder;
    public ParticleSystem explosionEffectParticle;
}
