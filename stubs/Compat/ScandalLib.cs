// Stand-in for ScandalLib (present only where the host lists it): the vehicle seat a player is parented to and
// the player's vehicle zone.
using ScandalLib.Scripts;

namespace ScandalLib.Scripts
{
    /// <summary>A vehicle; a seated player's physics parent carries it.</summary>
    public class VehicleManager : MonoBehaviour { }

    public class PlayerZone : MonoBehaviour
    {
        public bool playerInZone;
    }
}

namespace ScandalLib.Interfaces
{
    public interface IPlayerManager
    {
        PlayerZone CurrentPlayerZone { get; }
    }
}
