/*
 * Starts a FacilityMeltdown meltdown under this mod's id string, but only if none has started yet.
 */
using FacilityMeltdown.API;

namespace TemporalStormWeather.Compat
{
    internal static class FacilityMeltdownCompat
    {
        internal static void StartMeltdown()
        {
            if (!MeltdownAPI.MeltdownStarted)
            {
                MeltdownAPI.StartMeltdown("LordaVex.TemporalStormWeather.Internals");
            }
        }
    }
}
