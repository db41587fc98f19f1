/*
 * Swaps an item's mesh renderers between their original materials and per-item rust or temporal
 * effect copies built from template materials, and drives the effect's shader parameters. The
 * constructor snapshots each renderer's shared materials and marks which slots use HDRP/Lit.
 * PrebuildMaterials can then build both effect arrays over several frames, and Show builds any
 * that are still missing on demand. Show assigns the array for the requested mode and writes
 * amount, active and glow values only when they differ from what that renderer last received.
 * SetSeed and SetShipPaused push values into materials that already exist, and Dispose restores
 * the originals, destroys the copies and empties the renderer list.
 */
using System.Collections;
using System.Collections.Generic;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using UnityEngine;

namespace TemporalStormWeather.Items
{
    /// <summary>
    /// Each renderer entry caches its own effect arrays, so once built they are reused by every
    /// later call until Dispose clears the list.
    /// </summary>
    internal class ItemEffectVisuals
    {
        /// <summary>
        /// Property IDs read from the source HDRP/Lit material; several share a name with the
        /// effect-side IDs below but are kept as a separate set for the copy step.
        /// </summary>
        private static readonly int OriginalTexturePropertyId = Shader.PropertyToID("_BaseColorMap");
        private static readonly int OriginalColorPropertyId = Shader.PropertyToID("_BaseColor");
        private static readonly int OriginalAlphaClipThresholdPropertyId =
            Shader.PropertyToID("_AlphaCutoff");
        private static readonly int OriginalNormalTexturePropertyId =
            Shader.PropertyToID("_NormalMap");
        private static readonly int OriginalNormalScalePropertyId =
            Shader.PropertyToID("_NormalScale");
        private static readonly int OriginalSmoothnessPropertyId =
            Shader.PropertyToID("_Smoothness");
        private static readonly int OriginalMetallicPropertyId =
            Shader.PropertyToID("_Metallic");
        /// <summary>
        /// Property IDs written on the material copied from the template; base texture and tint use
        /// different names than the HDRP/Lit source, which is why two ID sets exist.
        /// </summary>
        private static readonly int BaseTexturePropertyId =
            Shader.PropertyToID("_BaseTexture");
        private static readonly int BaseColorTintPropertyId =
            Shader.PropertyToID("_BaseColorTint");
        private static readonly int AlphaClipThresholdPropertyId =
            Shader.PropertyToID("_AlphaCutoff");
        private static readonly int NormalTexturePropertyId =
            Shader.PropertyToID("_NormalMap");
        private static readonly int NormalScalePropertyId =
            Shader.PropertyToID("_NormalScale");
        private static readonly int SmoothnessPropertyId =
            Shader.PropertyToID("_Smoothness");
        private static readonly int MetallicPropertyId =
            Shader.PropertyToID("_Metallic");
        private static readonly int SurfaceTypePropertyId =
            Shader.PropertyToID("_SurfaceType");
        private static readonly int MaskMapPropertyId =
            Shader.PropertyToID("_MaskMap");
        private static readonly int EmissiveColorMapPropertyId =
            Shader.PropertyToID("_EmissiveColorMap");
        /// <summary>
        /// Packed tiling and offset vectors that CreateMaterials fills from each texture's scale
        /// and offset.
        /// </summary>
        private static readonly int BaseTextureSTPropertyId =
            Shader.PropertyToID("_BaseTexture_ST");
        private static readonly int MaskMapSTPropertyId =
            Shader.PropertyToID("_MaskMap_ST");
        private static readonly int EmissiveColorMapSTPropertyId =
            Shader.PropertyToID("_EmissiveColorMap_ST");
        /// <summary>
        /// Custom parameters read by the template shader; Show, SetSeed and SetShipPaused keep
        /// updating them after creation.
        /// </summary>
        private static readonly int SourceHasMaskMapPropertyId =
            Shader.PropertyToID("_TemporalSourceHasMaskMap");
        private static readonly int EffectModePropertyId =
            Shader.PropertyToID("_TemporalItemEffectMode");
        private static readonly int RustAmountPropertyId =
            Shader.PropertyToID("_TemporalRustAmount");
        private static readonly int RustColorPropertyId =
            Shader.PropertyToID("_TemporalRustColor");
        private static readonly int TemporalGlowStrengthPropertyId =
            Shader.PropertyToID("_TemporalGlowStrength");
        private static readonly int TemporalGlowColorPropertyId =
            Shader.PropertyToID("_TemporalGlowColor");
        private static readonly int VisualActivePropertyId =
            Shader.PropertyToID("_TemporalItemVisualActive");
        private static readonly int ItemSeedPropertyId =
            Shader.PropertyToID("_TemporalItemSeed");

        /// <summary>
        /// Paired by position with EffectMaterialIds: the n-th source ID corresponds to the n-th
        /// effect ID when CopyOriginalMaterialProperties copies values across.
        /// </summary>
        private static readonly OriginalMaterialPropertyIds OriginalMaterialIds =
            new OriginalMaterialPropertyIds(
                OriginalTexturePropertyId,
                OriginalColorPropertyId,
                OriginalAlphaClipThresholdPropertyId,
                OriginalNormalTexturePropertyId,
                OriginalNormalScalePropertyId,
                OriginalSmoothnessPropertyId,
                OriginalMetallicPropertyId);

        private static readonly EffectMaterialPropertyIds EffectMaterialIds =
            new EffectMaterialPropertyIds(
                BaseTexturePropertyId,
                BaseColorTintPropertyId,
                AlphaClipThresholdPropertyId,
                NormalTexturePropertyId,
                NormalScalePropertyId,
                SmoothnessPropertyId,
                MetallicPropertyId);

        /// <summary>
        /// Template materials, colors and glow strength shared by every material this instance
        /// creates.
        /// </summary>
        private readonly ItemEffectState settings;
        private readonly List<RendererState> renderers = new List<RendererState>();
        /// <summary>
        /// Read by ShaderSeed; arrays built after SetSeed take the new value at creation, while
        /// SetSeed updates the existing ones.
        /// </summary>
        private uint itemSeed;
        /// <summary>
        /// Controls only the rust materials; temporal materials are treated as active regardless of
        /// this flag.
        /// </summary>
        private bool rusticVisualActive;

        /// <summary>
        /// Renderers are collected once, inactive children included; renderers added to the item
        /// afterwards are not tracked.
        /// </summary>
        internal ItemEffectVisuals(
            GrabbableObject item,
            Transform scanNodeTransform,
            ItemEffectState itemEffectSettings,
            uint seed,
            bool rusticActive)
        {
            settings = itemEffectSettings;
            itemSeed = seed;
            rusticVisualActive = rusticActive;

            Renderer[] itemRenderers = item.GetComponentsInChildren<Renderer>(true);
            for (int index = 0; index < itemRenderers.Length; index++)
            {
                Renderer itemRenderer = itemRenderers[index];
                // Only mesh and skinned mesh renderers get material swaps; other renderer kinds
                // are left alone.
                if (itemRenderer is not MeshRenderer && itemRenderer is not SkinnedMeshRenderer)
                {
                    continue;
                }

                // Renderers on the scan node or anywhere below it are excluded, so they keep their
                // own materials.
                if (scanNodeTransform != null
                    && (itemRenderer.transform == scanNodeTransform
                        || itemRenderer.transform.IsChildOf(scanNodeTransform)))
                {
                    continue;
                }

                // sharedMaterials returns a new array, so this snapshot stays the restore target
                // after the renderer's materials are swapped.
                Material[] originalMaterials = itemRenderer.sharedMaterials;
                if (originalMaterials.Length == 0)
                {
                    continue;
                }

                // Slot flags are fixed from the original shaders here; for example, materials
                // [HDRP/Lit, Unlit, null] give [true, false, false].
                bool[] effectMaterialSlots = new bool[originalMaterials.Length];
                for (int materialIndex = 0; materialIndex < originalMaterials.Length; materialIndex++)
                {
                    Material originalMaterial = originalMaterials[materialIndex];
                    effectMaterialSlots[materialIndex] = originalMaterial != null
                        && originalMaterial.shader != null
                        && originalMaterial.shader.name == "HDRP/Lit";
                }

                renderers.Add(new RendererState
                {
                    Renderer = itemRenderer,
                    OriginalMaterials = originalMaterials,
                    EffectMaterialSlots = effectMaterialSlots
                });
            }
        }

        /// <summary>
        /// Spreads creation across frames: one yield up front, then a yield after each rust array
        /// and each temporal array, so N renderers take 2N+1 yields. Any exception ends the whole
        /// coroutine, and the remaining renderers are left for Show to build lazily.
        /// </summary>
        internal IEnumerator PrebuildMaterials()
        {
            yield return null;

            for (int index = 0; index < renderers.Count; index++)
            {
                RendererState renderer = renderers[index];
                // Arrays already built, for instance by an earlier Show call, are kept rather than
                // rebuilt.
                if (renderer.RustMaterials == null)
                {
                    try
                    {
                        renderer.RustMaterials = CreateMaterials(
                            renderer.OriginalMaterials,
                            TemporalStormItemMode.Rustic,
                            renderer.EffectMaterialSlots);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error($"Could not create rust item materials: {ex}");
                        yield break;
                    }
                }

                // Kept outside the try block because C# does not allow yield return inside a try
                // that has a catch clause.
                yield return null;

                if (renderer.TemporalMaterials == null)
                {
                    try
                    {
                        renderer.TemporalMaterials = CreateMaterials(
                            renderer.OriginalMaterials,
                            TemporalStormItemMode.Temporal,
                            renderer.EffectMaterialSlots);
                    }
                    catch (System.Exception ex)
                    {
                        Log.Error($"Could not create temporal item materials: {ex}");
                        yield break;
                    }
                }

                yield return null;
            }
        }

        internal void Show(TemporalStormItemMode mode, float effectAmount)
        {
            // Negative glow settings become 0, so the value compared and written below is never
            // negative.
            float glowStrength = Mathf.Max(0f, settings.TemporalGlowStrength);
            // Temporal is always visually active, rust only while rusticVisualActive is set;
            // Rustic with the ship paused gives 0.
            float desiredVisualActive = mode == TemporalStormItemMode.Temporal
                || rusticVisualActive ? 1f : 0f;
            for (int index = 0; index < renderers.Count; index++)
            {
                RendererState renderer = renderers[index];
                // Arrays built here get no slot flags, so CreateMaterials falls back to checking
                // each original's shader name.
                Material[] materials = mode switch
                {
                    TemporalStormItemMode.Rustic =>
                        renderer.RustMaterials
                            ?? (renderer.RustMaterials = CreateMaterials(
                                renderer.OriginalMaterials,
                                mode)),
                    TemporalStormItemMode.Temporal =>
                        renderer.TemporalMaterials
                            ?? (renderer.TemporalMaterials = CreateMaterials(
                                renderer.OriginalMaterials,
                                mode)),
                    _ => renderer.OriginalMaterials,
                };

                // Materials are reassigned only on a mode change; ShownMode's -1 start value makes
                // the first call assign.
                if (renderer.ShownMode != mode)
                {
                    renderer.Renderer.sharedMaterials = materials;
                    renderer.ShownMode = mode;
                }

                // None only restores the originals; there are no effect parameters to write.
                if (mode == TemporalStormItemMode.None)
                {
                    continue;
                }

                // Rust and temporal amounts are cached separately, so returning to a mode compares
                // against the last amount shown in that mode, while ShownVisualActive is shared by
                // both.
                bool sameEffect = mode switch
                {
                    TemporalStormItemMode.Rustic =>
                        Mathf.Approximately(renderer.ShownRustAmount, effectAmount),
                    _ =>
                        Mathf.Approximately(renderer.ShownTemporalAmount, effectAmount)
                        && Mathf.Approximately(
                            renderer.ShownGlowStrength,
                            glowStrength),
                };
                // For example, Show(Rustic, 0.4) twice: the second call finds 0.4 cached and the
                // same active value, so no material is touched.
                if (sameEffect
                    && Mathf.Approximately(
                        renderer.ShownVisualActive,
                        desiredVisualActive))
                {
                    continue;
                }

                for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                {
                    Material material = materials[materialIndex];
                    // CreateMaterials leaves null and non-replaced slots as the original entries;
                    // the helper is given the originals and the slot index, and slots it rejects
                    // receive no effect parameters.
                    if (!MaterialUtils.IsCreatedEffectMaterial(
                            material,
                            renderer.OriginalMaterials,
                            materialIndex))
                    {
                        continue;
                    }

                    // Both modes write their amount into the rust amount property; the two arrays
                    // differ by the effect mode value set in CreateMaterials.
                    material.SetFloat(RustAmountPropertyId, effectAmount);
                    material.SetFloat(
                        VisualActivePropertyId,
                        desiredVisualActive);
                    if (mode == TemporalStormItemMode.Temporal)
                    {
                        material.SetFloat(
                            TemporalGlowStrengthPropertyId,
                            glowStrength);
                    }
                }

                // The cache is updated only for the mode just shown, after all of its materials
                // were written.
                if (mode == TemporalStormItemMode.Temporal)
                {
                    renderer.ShownTemporalAmount = effectAmount;
                    renderer.ShownGlowStrength = glowStrength;
                }
                else
                {
                    renderer.ShownRustAmount = effectAmount;
                }

                renderer.ShownVisualActive = desiredVisualActive;
            }
        }

        /// <summary>
        /// Updates the seed on arrays that already exist; arrays built later read the new itemSeed
        /// through ShaderSeed.
        /// </summary>
        internal void SetSeed(uint seed)
        {
            itemSeed = seed;
            float shaderSeed = ShaderSeed();
            for (int index = 0; index < renderers.Count; index++)
            {
                RendererState renderer = renderers[index];
                MaterialUtils.SetFloatOnCreatedMaterials(
                    renderer.RustMaterials,
                    renderer.OriginalMaterials,
                    ItemSeedPropertyId,
                    shaderSeed);
                MaterialUtils.SetFloatOnCreatedMaterials(
                    renderer.TemporalMaterials,
                    renderer.OriginalMaterials,
                    ItemSeedPropertyId,
                    shaderSeed);
            }
        }

        /// <summary>
        /// Pausing switches only the rust materials off; temporal materials are held at 1, matching
        /// the rule in Show.
        /// </summary>
        internal void SetShipPaused(bool paused)
        {
            rusticVisualActive = !paused;
            float activeValue = rusticVisualActive ? 1f : 0f;
            for (int index = 0; index < renderers.Count; index++)
            {
                RendererState renderer = renderers[index];
                MaterialUtils.SetFloatOnCreatedMaterials(
                    renderer.RustMaterials,
                    renderer.OriginalMaterials,
                    VisualActivePropertyId,
                    activeValue);
                MaterialUtils.SetFloatOnCreatedMaterials(
                    renderer.TemporalMaterials,
                    renderer.OriginalMaterials,
                    VisualActivePropertyId,
                    1f);
                // Resetting the cache forces the next Show to rewrite amount and active values
                // instead of treating them as already shown.
                renderer.ShownVisualActive = -1f;
            }
        }

        /// <summary>
        /// Originals are put back before the copies are destroyed, so a live renderer is not left
        /// pointing at destroyed materials. After the list is cleared, Show, SetSeed and
        /// SetShipPaused have nothing to iterate.
        /// </summary>
        internal void Dispose()
        {
            for (int index = 0; index < renderers.Count; index++)
            {
                RendererState renderer = renderers[index];
                // Unity's overloaded null check also catches a renderer whose object was already
                // destroyed.
                if (renderer.Renderer != null)
                {
                    renderer.Renderer.sharedMaterials = renderer.OriginalMaterials;
                }

                // Created arrays still hold original materials in slots that were not replaced, so
                // the originals are passed along with them.
                MaterialUtils.DestroyMaterials(
                    renderer.RustMaterials,
                    renderer.OriginalMaterials);
                MaterialUtils.DestroyMaterials(
                    renderer.TemporalMaterials,
                    renderer.OriginalMaterials);
            }

            renderers.Clear();
        }

        /// <summary>
        /// Returns an array as long as the originals: each replaced slot holds a new material
        /// instance, and every other slot holds the original entry, null included.
        /// </summary>
        private Material[] CreateMaterials(
            Material[] originalMaterials,
            TemporalStormItemMode mode,
            bool[] effectMaterialSlots = null)
        {
            Material[] materials = new Material[originalMaterials.Length];
            // Slot flags are used only when their length matches the originals; otherwise each
            // slot is decided by the original's shader name.
            bool useEffectMaterialSlots = effectMaterialSlots != null
                && effectMaterialSlots.Length == originalMaterials.Length;
            for (int index = 0; index < originalMaterials.Length; index++)
            {
                Material originalMaterial = originalMaterials[index];
                if (originalMaterial == null)
                {
                    materials[index] = null;
                    continue;
                }

                bool replaceMaterial = useEffectMaterialSlots
                    ? effectMaterialSlots[index]
                    : originalMaterial.shader != null
                        && originalMaterial.shader.name == "HDRP/Lit";
                if (!replaceMaterial)
                {
                    materials[index] = originalMaterial;
                    continue;
                }

                // An original counts as transparent by keyword or by a _SurfaceType above 0.5,
                // since HDRP stores opaque as 0 and transparent as 1.
                bool transparent = originalMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
                    || (originalMaterial.HasProperty(SurfaceTypePropertyId)
                        && originalMaterial.GetFloat(SurfaceTypePropertyId) > 0.5f);
                Material templateMaterial = transparent
                    ? settings.TransparentItemMaterial
                    : settings.OpaqueItemMaterial;
                // Copying the template gives each slot its own instance, so the writes below never
                // change the template itself.
                Material effectMaterial = new Material(templateMaterial);

                MaterialUtils.CopyOriginalMaterialProperties(
                    originalMaterial,
                    effectMaterial,
                    OriginalMaterialIds,
                    EffectMaterialIds,
                    0f);
                // Scale and offset are read back from the copy after the property transfer and
                // packed as (scale.x, scale.y, offset.x, offset.y); tiling (2, 2) with offset
                // (0.5, 0) gives (2, 2, 0.5, 0).
                Vector2 scale = effectMaterial.GetTextureScale(BaseTexturePropertyId);
                Vector2 offset = effectMaterial.GetTextureOffset(BaseTexturePropertyId);
                effectMaterial.SetVector(
                    BaseTextureSTPropertyId,
                    new Vector4(scale.x, scale.y, offset.x, offset.y));
                scale = effectMaterial.GetTextureScale(MaskMapPropertyId);
                offset = effectMaterial.GetTextureOffset(MaskMapPropertyId);
                effectMaterial.SetVector(
                    MaskMapSTPropertyId,
                    new Vector4(scale.x, scale.y, offset.x, offset.y));
                scale = effectMaterial.GetTextureScale(EmissiveColorMapPropertyId);
                offset = effectMaterial.GetTextureOffset(EmissiveColorMapPropertyId);
                effectMaterial.SetVector(
                    EmissiveColorMapSTPropertyId,
                    new Vector4(scale.x, scale.y, offset.x, offset.y));

                // The keyword and _SurfaceType are both set so the copy's surface type follows the
                // original, whatever the template had.
                if (transparent)
                {
                    effectMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                }
                else
                {
                    effectMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                }
                if (effectMaterial.HasProperty(SurfaceTypePropertyId))
                {
                    effectMaterial.SetFloat(
                        SurfaceTypePropertyId,
                        transparent ? 1f : 0f);
                }

                // Checked on the original, so the flag reflects whether the source actually had a
                // mask texture assigned.
                bool hasMaskMap = originalMaterial.HasProperty(MaskMapPropertyId)
                    && originalMaterial.GetTexture(MaskMapPropertyId) != null;
                effectMaterial.SetFloat(
                    SourceHasMaskMapPropertyId,
                    hasMaskMap ? 1f : 0f);
                effectMaterial.SetFloat(
                    EffectModePropertyId,
                    mode == TemporalStormItemMode.Temporal ? 1f : 0f);
                effectMaterial.SetColor(
                    RustColorPropertyId,
                    settings.RustColor);
                effectMaterial.SetColor(
                    TemporalGlowColorPropertyId,
                    settings.TemporalGlowColor);
                // Stamped at creation so arrays built after SetSeed carry the current seed.
                effectMaterial.SetFloat(ItemSeedPropertyId, ShaderSeed());
                effectMaterial.SetFloat(
                    VisualActivePropertyId,
                    mode == TemporalStormItemMode.Temporal
                        || rusticVisualActive ? 1f : 0f);
                // Rust copies start with amount 0 until Show writes the current amount.
                if (mode == TemporalStormItemMode.Temporal)
                {
                    effectMaterial.SetFloat(
                        TemporalGlowStrengthPropertyId,
                        settings.TemporalGlowStrength);
                }
                else
                {
                    effectMaterial.SetFloat(RustAmountPropertyId, 0f);
                }
                materials[index] = effectMaterial;
            }

            return materials;
        }

        /// <summary>
        /// Mixes the seed, keeps its low 20 bits (0 to 1048575) and divides by 1024, giving 0 to
        /// about 1023.999 in steps of 1/1024; every such value is exact in a float. A bounded value
        /// of 5120 gives 5.0.
        /// </summary>
        private float ShaderSeed()
        {
            uint mixed = ItemUtils.Mix(itemSeed);
            uint bounded = mixed & 0xfffffu;
            return bounded / 1024f;
        }

        /// <summary>
        /// Per-renderer cache holding the original snapshot, the lazily built effect arrays and the
        /// last values Show wrote.
        /// </summary>
        private class RendererState
        {
            public Renderer Renderer;
            public Material[] OriginalMaterials;
            public bool[] EffectMaterialSlots;
            public Material[] RustMaterials;
            public Material[] TemporalMaterials;
            /// <summary>
            /// The -1 start values make the first Show assign materials and write parameters unless
            /// the caller passes -1 itself; glow is clamped to 0 or above and active is 0 or 1, so
            /// those two always differ at first.
            /// </summary>
            public TemporalStormItemMode ShownMode =
                (TemporalStormItemMode)(-1);
            public float ShownRustAmount = -1f;
            public float ShownTemporalAmount = -1f;
            public float ShownGlowStrength = -1f;
            public float ShownVisualActive = -1f;
        }
    }
}
