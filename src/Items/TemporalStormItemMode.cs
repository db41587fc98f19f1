/*
 * Declares three item modes; None is the enum's default zero value.
 */
namespace TemporalStormWeather.Items;

internal enum TemporalStormItemMode
{
    None,
    Rustic,
    Temporal
}
