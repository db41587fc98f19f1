/*
 * Writes the temporal glow and rust values into a renderer's property block, reading the block
 * first so overrides already set on that renderer are kept.
 */
using UnityEngine;

namespace TemporalStormWeather.Utils;

internal static class TemporalMaterialUtils
{
    public static void SetTemporalState(Renderer renderer, MaterialPropertyBlock propertyBlock, float glowStrength, float rustAmount)
    {
        renderer.GetPropertyBlock(propertyBlock);
        propertyBlock.SetFloat("_TemporalGlowStrength", glowStrength);
        propertyBlock.SetFloat("_TemporalRustAmount", rustAmount);
        renderer.SetPropertyBlock(propertyBlock);
    }
}
