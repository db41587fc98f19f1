using ScandalLib.Scripts;
namespace ScandalLib.Interfaces;

public partial interface IPlayerManager
{
    PlayerZone CurrentPlayerZone { get; }
}
