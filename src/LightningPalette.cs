/*
 * Declares two lightning palettes; Classic is the enum's default zero value.
 */
namespace TemporalStormWeather;

internal enum LightningPalette
{
    Classic,
    Vibrant
}
