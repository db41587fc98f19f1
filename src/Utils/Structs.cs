/*
 * Two immutable holders of integer shader property ids, one for an original material and one for
 * an effect material. Each primary-constructor parameter is copied into a readonly field of the
 * same meaning. Metallic is the only optional id and becomes -1 when the caller leaves it out.
 */
namespace TemporalStormWeather.Utils;


// original一旦创建，字段只读
internal readonly struct OriginalMaterialPropertyIds(int texture, int color, int alphaClipThreshold, int normalTexture, int normalScale, int smoothness, int metallic = -1)
{
    public readonly int Texture = texture;
    public readonly int Color = color;
    public readonly int AlphaClipThreshold = alphaClipThreshold;
    public readonly int NormalTexture = normalTexture;
    public readonly int NormalScale = normalScale;
    public readonly int Smoothness = smoothness;
    public readonly int Metallic = metallic;
}

/// <summary>
/// Same seven ids as OriginalMaterialPropertyIds, but the first two are named as the effect's base
/// texture and base colour tint.
/// </summary>
internal readonly struct EffectMaterialPropertyIds(int baseTexture, int baseColorTint, int alphaClipThreshold, int normalTexture, int normalScale, int smoothness, int metallic = -1)
{
    public readonly int BaseTexture = baseTexture;
    public readonly int BaseColorTint = baseColorTint;
    public readonly int AlphaClipThreshold = alphaClipThreshold;
    public readonly int NormalTexture = normalTexture;
    public readonly int NormalScale = normalScale;
    public readonly int Smoothness = smoothness;
    public readonly int Metallic = metallic;
}
