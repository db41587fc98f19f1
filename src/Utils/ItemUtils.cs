/*
 * Scrambles a 32-bit value with xor-shift and multiply steps, so nearby inputs give widely
 * scattered outputs; unsigned multiplication wraps modulo 2^32.
 */
namespace TemporalStormWeather.Utils;

internal static class ItemUtils
{
    public static uint Mix(uint value)
    {
        value ^= value >> 16;
        value *= 0x85ebca77;
        value ^= value >> 13;
        value *= 0xc2b2ae3d;
        value ^= value >> 16;
        return value;
    }
}
