/*
 * Builds and manages effect materials that stand in for a renderer's original materials.
 * CopyOriginalMaterialProperties carries render state, tags, keywords, shared shader properties
 * and mapped base, normal and surface values from an original onto an effect material. It returns
 * the alpha clip threshold it settled on. IsCreatedEffectMaterial tells created materials from
 * originals by comparing each slot with the original array at the same index. DestroyMaterials and
 * SetFloatOnCreatedMaterials use that test, so a slot still holding its original material is
 * skipped. CopyFromFirstProperty copies one value from the first listed source property the source
 * material defines.
 */
using UnityEngine;

namespace TemporalStormWeather.Utils;

internal static class MaterialUtils
{
    /// <summary>
    /// Cached id of the alpha cutoff toggle. It is read to decide whether clipping is on, and it is
    /// cleared on the effect material when clipping is off.
    /// </summary>
    private static readonly int AlphaCutoffEnablePropertyId = Shader.PropertyToID("_AlphaCutoffEnable");
    /// <summary>
    /// Float properties copied id for id, but only when both materials define them; an id missing
    /// on either side is skipped.
    /// </summary>
    private static readonly int[] CopiedFloatPropertyIds =
    [
        Shader.PropertyToID("_SurfaceType"),
        Shader.PropertyToID("_BlendMode"),
        Shader.PropertyToID("_AlphaSrcBlend"),
        Shader.PropertyToID("_AlphaDstBlend"),
        Shader.PropertyToID("_SrcBlend"),
        Shader.PropertyToID("_DstBlend"),
        Shader.PropertyToID("_ZWrite"),
        Shader.PropertyToID("_TransparentZWrite"),
        Shader.PropertyToID("_ZTest"),
        Shader.PropertyToID("_ZTestDepthEqualForOpaque"),
        Shader.PropertyToID("_ZTestGBuffer"),
        Shader.PropertyToID("_ZTestTransparent"),
        Shader.PropertyToID("_CullMode"),
        Shader.PropertyToID("_CullModeForward"),
        Shader.PropertyToID("_TransparentCullMode"),
        Shader.PropertyToID("_AlphaCutoffEnable"),
        Shader.PropertyToID("_DoubleSidedEnable"),
        Shader.PropertyToID("_DoubleSidedNormalMode"),
        Shader.PropertyToID("_TransparentBackfaceEnable"),
        Shader.PropertyToID("_TransparentDepthPrepassEnable"),
        Shader.PropertyToID("_TransparentDepthPostpassEnable"),
        Shader.PropertyToID("_TransparentWritingMotionVec"),
        Shader.PropertyToID("_EnableFogOnTransparent"),
        Shader.PropertyToID("_ReceivesSSR"),
        Shader.PropertyToID("_ReceivesSSRTransparent"),
        Shader.PropertyToID("_TransparentSortPriority"),
        Shader.PropertyToID("_EnableBlendModePreserveSpecularLighting"),
        Shader.PropertyToID("_SpecularOcclusionMode"),
        Shader.PropertyToID("_ReceivesDecals"),
        Shader.PropertyToID("_GeometricSpecularAA"),
        Shader.PropertyToID("_UseShadowThreshold"),
        Shader.PropertyToID("_EmissiveIntensity"),
        Shader.PropertyToID("_EmissiveExposureWeight"),
        Shader.PropertyToID("_AlbedoAffectEmissive"),
        Shader.PropertyToID("_MetallicRemapMin"),
        Shader.PropertyToID("_MetallicRemapMax"),
        Shader.PropertyToID("_SmoothnessRemapMin"),
        Shader.PropertyToID("_SmoothnessRemapMax"),
        Shader.PropertyToID("_AORemapMin"),
        Shader.PropertyToID("_AORemapMax")
    ];
    /// <summary>
    /// Color properties copied id for id under the same rule: both materials must define the id.
    /// </summary>
    private static readonly int[] CopiedColorPropertyIds =
    [
        Shader.PropertyToID("_DoubleSidedConstants"),
        Shader.PropertyToID("_EmissiveColor")
    ];
    /// <summary>
    /// Texture slots copied together with their scale and offset. A null texture in the original
    /// leaves the effect's slot and tiling unchanged.
    /// </summary>
    private static readonly int[] CopiedTexturePropertyIds =
    [
        Shader.PropertyToID("_MaskMap"),
        Shader.PropertyToID("_BentNormalMap"),
        Shader.PropertyToID("_CoatMaskMap"),
        Shader.PropertyToID("_DetailMap"),
        Shader.PropertyToID("_EmissiveColorMap"),
        Shader.PropertyToID("_EmissionMap")
    ];
    /// <summary>
    /// Keywords are mirrored exactly: each one is enabled or disabled on the effect material to
    /// match the original, so a keyword the original lacks is switched off.
    /// </summary>
    private static readonly string[] CopiedMaterialKeywords =
    [
        "_ALPHATEST_ON",
        "_SURFACE_TYPE_TRANSPARENT",
        "_BLENDMODE_ALPHA",
        "_BLENDMODE_ADD",
        "_BLENDMODE_PRE_MULTIPLY",
        "_BLENDMODE_PRESERVE_SPECULAR_LIGHTING",
        "_ENABLE_FOG_ON_TRANSPARENT",
        "_ENABLE_SSR_TRANSPARENT",
        "_DOUBLESIDED_ON",
        "_NORMALMAP_TANGENT_SPACE",
        "_EMISSION",
        "_EMISSIVE_COLOR_MAP"
    ];

    /// <summary>
    /// A slot counts as created when it is non-null and one of three holds: there is no original
    /// array, the index runs past that array, or the slot holds a different object than the
    /// original at the same index. Example: with two originals, index 3 gives true for any non-null
    /// material.
    /// </summary>
    public static bool IsCreatedEffectMaterial(Material material, Material[]? originalMaterials, int materialIndex)
    {
        return material != null && (originalMaterials == null || materialIndex >= originalMaterials.Length || material != originalMaterials[materialIndex]);
    }

    /// <summary>
    /// The tint is reset to white first, so a null original still leaves a neutral tint. State,
    /// tags, keywords and the shared property lists are then copied before the mapped ids, so the
    /// mapped base texture, tint and threshold override any same-id values from the lists. Returns
    /// the threshold written to the effect material, or the default when none was written.
    /// </summary>
    public static float CopyOriginalMaterialProperties(
        Material originalMaterial,
        Material effectMaterial,
        OriginalMaterialPropertyIds originalIds,
        EffectMaterialPropertyIds effectIds,
        float defaultAlphaClipThreshold)
    {
        effectMaterial.SetColor(effectIds.BaseColorTint, Color.white);

        float alphaClipThreshold = defaultAlphaClipThreshold;
        if (originalMaterial == null)
        {
            return alphaClipThreshold;
        }

        // Render queue, GI flags and instancing are taken straight from the original, so the
        // effect draws in the same queue.
        effectMaterial.renderQueue = originalMaterial.renderQueue;
        effectMaterial.doubleSidedGI = originalMaterial.doubleSidedGI;
        effectMaterial.globalIlluminationFlags = originalMaterial.globalIlluminationFlags;
        effectMaterial.enableInstancing = originalMaterial.enableInstancing;

        // A tag is overridden only when the original defines it. The false argument skips shader
        // fallback lookup, and an empty result leaves the effect material's own tag in place.
        string renderType = originalMaterial.GetTag("RenderType", false, string.Empty);
        if (!string.IsNullOrEmpty(renderType))
        {
            effectMaterial.SetOverrideTag("RenderType", renderType);
        }

        string queue = originalMaterial.GetTag("Queue", false, string.Empty);
        if (!string.IsNullOrEmpty(queue))
        {
            effectMaterial.SetOverrideTag("Queue", queue);
        }

        for (int i = 0; i < CopiedMaterialKeywords.Length; i++)
        {
            string keyword = CopiedMaterialKeywords[i];
            if (originalMaterial.IsKeywordEnabled(keyword))
            {
                effectMaterial.EnableKeyword(keyword);
            }
            else
            {
                effectMaterial.DisableKeyword(keyword);
            }
        }

        CopyMatchingProperties(originalMaterial, effectMaterial, CopiedFloatPropertyIds, MaterialPropertyCopyKind.Float);
        CopyMatchingProperties(originalMaterial, effectMaterial, CopiedColorPropertyIds, MaterialPropertyCopyKind.Color);
        CopyMatchingProperties(originalMaterial, effectMaterial, CopiedTexturePropertyIds, MaterialPropertyCopyKind.Texture);
        // The TransparentBackface pass is switched on or off to match the original.
        effectMaterial.SetShaderPassEnabled("TransparentBackface", originalMaterial.GetShaderPassEnabled("TransparentBackface"));

        // The base texture falls back to Unity's white texture when the original lacks the
        // property or has no texture there. Nothing is written if the effect material lacks the
        // target property.
        CopyTextureProperties(originalMaterial, effectMaterial, originalIds.Texture, effectIds.BaseTexture, Texture2D.whiteTexture);
        // Clipping counts as on when the cutoff toggle exceeds 0.5, treating the float as a
        // boolean, or when the alpha test keyword is set. && binds tighter than ||, so either
        // condition alone is enough.
        bool alphaClippingEnabled = originalMaterial.HasProperty(AlphaCutoffEnablePropertyId) && originalMaterial.GetFloat(AlphaCutoffEnablePropertyId) > 0.5f ||
                                    originalMaterial.IsKeywordEnabled("_ALPHATEST_ON");

        Color originalColor = originalMaterial.HasProperty(originalIds.Color)
            ? originalMaterial.GetColor(originalIds.Color)
            : Color.white;
        effectMaterial.SetColor(effectIds.BaseColorTint, originalColor);

        // The threshold is the original's own value when both materials define it, or the default
        // when only the effect material does, and 0 in either case when clipping is off. Example:
        // clipping off and an original cutoff of 0.4 writes 0. If the effect material lacks the
        // property, nothing is written and the default is returned.
        if (originalMaterial.HasProperty(originalIds.AlphaClipThreshold) && effectMaterial.HasProperty(effectIds.AlphaClipThreshold))
        {
            alphaClipThreshold = alphaClippingEnabled
                ? originalMaterial.GetFloat(originalIds.AlphaClipThreshold)
                : 0f;
            effectMaterial.SetFloat(effectIds.AlphaClipThreshold, alphaClipThreshold);
        }
        else if (effectMaterial.HasProperty(effectIds.AlphaClipThreshold))
        {
            alphaClipThreshold = alphaClippingEnabled ? defaultAlphaClipThreshold : 0f;
            effectMaterial.SetFloat(effectIds.AlphaClipThreshold, alphaClipThreshold);
        }

        // Forces the toggle to exactly 0 and removes the keyword. This covers an effect material
        // that had them on where the original lacked the toggle property, so the list copy above
        // skipped it.
        if (!alphaClippingEnabled)
        {
            SetFloatIfPresent(effectMaterial, AlphaCutoffEnablePropertyId, 0f);
            effectMaterial.DisableKeyword("_ALPHATEST_ON");
        }

        // The normal map has no default, so without an original texture the effect's slot stays as
        // it was.
        CopyTextureProperties(originalMaterial, effectMaterial, originalIds.NormalTexture, effectIds.NormalTexture);
        if (originalMaterial.HasProperty(originalIds.NormalScale) && effectMaterial.HasProperty(effectIds.NormalScale))
        {
            effectMaterial.SetFloat(effectIds.NormalScale, originalMaterial.GetFloat(originalIds.NormalScale));
        }

        if (originalMaterial.HasProperty(originalIds.Smoothness) && effectMaterial.HasProperty(effectIds.Smoothness))
        {
            effectMaterial.SetFloat(effectIds.Smoothness, originalMaterial.GetFloat(originalIds.Smoothness));
        }

        // A negative metallic id on either side skips the copy before any HasProperty lookup.
        if (originalIds.Metallic >= 0 &&
            effectIds.Metallic >= 0 &&
            originalMaterial.HasProperty(originalIds.Metallic) &&
            effectMaterial.HasProperty(effectIds.Metallic))
        {
            effectMaterial.SetFloat(effectIds.Metallic, originalMaterial.GetFloat(originalIds.Metallic));
        }

        return alphaClipThreshold;
    }

    /// <summary>
    /// Destroys only the slots IsCreatedEffectMaterial accepts, so a slot holding the original at
    /// the same index survives. A null array does nothing. Unity's Object.Destroy takes effect at
    /// the end of the frame, not immediately.
    /// </summary>
    public static void DestroyMaterials(Material[]? materials, Material[]? originalMaterials = null)
    {
        if (materials == null)
        {
            return;
        }

        for (int i = 0; i < materials.Length; i++)
        {
            Material material = materials[i];
            if (IsCreatedEffectMaterial(material, originalMaterials, i))
            {
                UnityEngine.Object.Destroy(material);
            }
        }
    }

    /// <summary>
    /// Uses the same slot test as DestroyMaterials, so the value reaches created materials only and
    /// the original materials keep theirs. A null array does nothing.
    /// </summary>
    public static void SetFloatOnCreatedMaterials(Material[]? materials, Material[]? originalMaterials, int propertyId, float value)
    {
        if (materials == null)
        {
            return;
        }

        for (int i = 0; i < materials.Length; i++)
        {
            Material material = materials[i];
            if (IsCreatedEffectMaterial(material, originalMaterials, i))
            {
                material.SetFloat(propertyId, value);
            }
        }
    }
    /// <summary>
    /// Tries the source ids in order and copies from the first one the source material defines. For
    /// floats and colors that first match ends the search. For textures, a null texture falls
    /// through to the next id. If nothing is copied, textures fall back to defaultTexture when one
    /// is given, while floats and colors leave the target unchanged. Nothing happens if the target
    /// lacks the property.
    /// </summary>
    public static void CopyFromFirstProperty(
        Material? sourceMaterial,
        Material targetMaterial,
        int[] sourcePropertyIds,
        int targetPropertyId,
        MaterialPropertyCopyKind propertyKind,
        Texture? defaultTexture = null)
    {
        if (!targetMaterial.HasProperty(targetPropertyId))
        {
            return;
        }

        if (sourceMaterial != null)
        {
            for (int i = 0; i < sourcePropertyIds.Length; i++)
            {
                int sourcePropertyId = sourcePropertyIds[i];
                if (!sourceMaterial.HasProperty(sourcePropertyId))
                {
                    continue;
                }

                switch (propertyKind)
                {
                    case MaterialPropertyCopyKind.Float:
                        targetMaterial.SetFloat(targetPropertyId, sourceMaterial.GetFloat(sourcePropertyId));
                        return;
                    case MaterialPropertyCopyKind.Color:
                        targetMaterial.SetColor(targetPropertyId, sourceMaterial.GetColor(sourcePropertyId));
                        return;
                    case MaterialPropertyCopyKind.Texture:
                    {
                        Texture? sourceTexture = sourceMaterial.GetTexture(sourcePropertyId);
                        if (sourceTexture != null)
                        {
                            targetMaterial.SetTexture(targetPropertyId, sourceTexture);
                            targetMaterial.SetTextureScale(targetPropertyId, sourceMaterial.GetTextureScale(sourcePropertyId));
                            targetMaterial.SetTextureOffset(targetPropertyId, sourceMaterial.GetTextureOffset(sourcePropertyId));
                            return;
                        }

                        break;
                    }
                }
            }
        }

        if (propertyKind == MaterialPropertyCopyKind.Texture && defaultTexture != null)
        {
            targetMaterial.SetTexture(targetPropertyId, defaultTexture);
        }
    }

    /// <summary>
    /// Copies one texture between differing ids. The default is used when the original lacks the
    /// property or holds a null texture. Scale and offset are copied whenever the original defines
    /// the property, even if the default texture was the one written.
    /// </summary>
    private static void CopyTextureProperties(
        Material originalMaterial,
        Material effectMaterial,
        int originalPropertyId,
        int effectPropertyId,
        Texture? defaultTexture = null)
    {
        if (!effectMaterial.HasProperty(effectPropertyId))
        {
            return;
        }

        Texture originalTexture = originalMaterial.HasProperty(originalPropertyId) ? originalMaterial.GetTexture(originalPropertyId) : null;
        if (originalTexture == null && defaultTexture == null)
        {
            return;
        }

        if (originalTexture != null)
        {
            effectMaterial.SetTexture(effectPropertyId, originalTexture);
        }
        else
        {
            effectMaterial.SetTexture(effectPropertyId, defaultTexture);
        }

        if (!originalMaterial.HasProperty(originalPropertyId))
        {
            return;
        }

        effectMaterial.SetTextureScale(effectPropertyId, originalMaterial.GetTextureScale(originalPropertyId));
        effectMaterial.SetTextureOffset(effectPropertyId, originalMaterial.GetTextureOffset(originalPropertyId));
    }

    private static void SetFloatIfPresent(Material material, int propertyId, float value)
    {
        if (material.HasProperty(propertyId))
        {
            material.SetFloat(propertyId, value);
        }
    }

    /// <summary>
    /// Copies same-id properties present on both materials. For textures, a null original texture
    /// skips that id, leaving the effect's texture and tiling untouched.
    /// </summary>
    private static void CopyMatchingProperties(
        Material originalMaterial,
        Material effectMaterial,
        int[] propertyIds,
        MaterialPropertyCopyKind propertyKind)
    {
        for (int i = 0; i < propertyIds.Length; i++)
        {
            int propertyId = propertyIds[i];
            if (!originalMaterial.HasProperty(propertyId) || !effectMaterial.HasProperty(propertyId))
            {
                continue;
            }

            switch (propertyKind)
            {
                case MaterialPropertyCopyKind.Float:
                    effectMaterial.SetFloat(propertyId, originalMaterial.GetFloat(propertyId));
                    break;
                case MaterialPropertyCopyKind.Color:
                    effectMaterial.SetColor(propertyId, originalMaterial.GetColor(propertyId));
                    break;
                case MaterialPropertyCopyKind.Texture:
                {
                    Texture? texture = originalMaterial.GetTexture(propertyId);
                    if (texture == null)
                    {
                        continue;
                    }

                    effectMaterial.SetTexture(propertyId, texture);
                    effectMaterial.SetTextureScale(propertyId, originalMaterial.GetTextureScale(propertyId));
                    effectMaterial.SetTextureOffset(propertyId, originalMaterial.GetTextureOffset(propertyId));
                    break;
                }
            }
        }
    }
}
