/*
 * Declares three ambience categories, valued from zero: Inside, Outside, then Ship.
 */
namespace TemporalStormWeather.TemporalStormManagers.Helpers;

internal enum TemporalStormAmbienceCategory
{
    Inside,
    Outside,
    Ship
}
