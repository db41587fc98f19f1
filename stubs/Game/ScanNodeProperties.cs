// Stand-in for the game's ScanNodeProperties: the members the plug-in uses, with plain bodies doing what their names say.
public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
}
