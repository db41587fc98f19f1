/*
 * Declares two rift spawn locations; Inside is the enum's default zero value.
 */
namespace TemporalStormWeather.TemporalStormManagers.Runtime;

internal enum TemporalRiftSpawnLocation
{
    Inside,
    Outside
}
