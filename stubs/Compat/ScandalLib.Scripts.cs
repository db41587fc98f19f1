namespace ScandalLib.Scripts;

public partial class VehicleManager
{
}
public class PlayerZone : MonoBehaviour
{
    public bool playerInZone;
}
