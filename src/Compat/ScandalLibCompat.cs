/*
 * Vehicle checks against ScandalLib types. A player counts as seated when their physics parent
 * carries a VehicleManager. A player counts as in a vehicle when seated, or when they implement
 * IPlayerManager and their current zone reports playerInZone.
 */
using GameNetcodeStuff;
using ScandalLib.Interfaces;
using ScandalLib.Scripts;
using System.Runtime.CompilerServices;

namespace TemporalStormWeather.Compat
{
    internal static class ScandalLibCompat
    {
        /// <summary>
        /// NoInlining keeps these ScandalLib references inside their own method bodies instead of
        /// copying them into callers.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPlayerSeatedInVehicle(PlayerControllerB player)
        {
            return player.overridePhysicsParent != null && player.overridePhysicsParent.GetComponent<VehicleManager>() != null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsPlayerInVehicle(PlayerControllerB player)
        {
            if (player.overridePhysicsParent != null && player.overridePhysicsParent.GetComponent<VehicleManager>() != null)
            {
                return true;
            }

            // A player object that does not implement IPlayerManager is treated as not in a
            // vehicle.
            if (player is not IPlayerManager playerManager)
            {
                return false;
            }

            return playerManager.CurrentPlayerZone != null && playerManager.CurrentPlayerZone.playerInZone;
        }
    }
}
