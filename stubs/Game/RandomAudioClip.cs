// Stand-in for the game's RandomAudioClip: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class RandomAudioClip
{
    public AudioClip audioClip;
    public int chance;
}
