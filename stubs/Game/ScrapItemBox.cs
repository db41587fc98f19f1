// Stand-in for the game's ScrapItemBox: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class ScrapItemBox
{
    public TextMeshProUGUI headerText;
}
