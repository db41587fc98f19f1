// Stand-in for the game's ForceScanColorOnItem: the members the plug-in uses, with plain bodies doing what their names say.
public class ForceScanColorOnItem : MonoBehaviour
{
    public Color borderColor;
    public Color textColor;
    public GrabbableObject grabbableObject;
}
