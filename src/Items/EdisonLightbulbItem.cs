/*
 * Drives a bulb item's lights, emission and hum from two inputs: the loudness of its own audio
 * source and the local client's temporal instability. Each frame Update turns the audio output
 * into a flicker multiplier and picks a colour. It then writes emission into a material property
 * block and scales both lights from the intensities captured in Start. Equipping, discarding and
 * pocketing all go through SetBulbState, which toggles both lights and the audio mute together.
 * Update also calls it when the lights drift out of step with the pocketed flag.
 */
using UnityEngine;

namespace TemporalStormWeather.Items;

public class EdisonLightbulbItem : GrabbableObject
{
    /// <summary>
    /// Base emission before flicker; a multiplier of 0.5 gives 500.
    /// </summary>
    private const float NormalEmissionIntensity = 1000f;
    /// <summary>
    /// Lower and upper bounds of the flicker multiplier: silence gives 0.12 and full audio energy
    /// gives 1.15.
    /// </summary>
    private const float MinimumFlickerMultiplier = 0.12f;
    private const float MaximumFlickerMultiplier = 1.15f;
    /// <summary>
    /// Gain applied to the average absolute sample before clamping, so any average of about 0.0714
    /// (1/14) or more already reaches the maximum multiplier.
    /// </summary>
    private const float AudioReactiveStrength = 14f;

    private static readonly int EmissiveColorPropertyId = Shader.PropertyToID("_EmissiveColor");
    private static readonly int EmissiveColorLdrPropertyId = Shader.PropertyToID("_EmissiveColorLDR");
    private static readonly int EmissiveIntensityPropertyId = Shader.PropertyToID("_EmissiveIntensity");
    private static readonly Color StableColor = new(0.30f, 1.00f, 0.48f, 1f);
    private static readonly Color UnstableColor = new(1.00f, 0.08f, 0.03f, 1f);
    private static readonly Color InactiveColor = new(1.00f, 0.72f, 0.08f, 1f);
    /// <summary>
    /// Reused each frame so sampling allocates nothing; its length of 64 sets the averaging window.
    /// </summary>
    private readonly float[] audioSamples = new float[64];

    [SerializeField]
    private Renderer emissiveRenderer = null!;

    [SerializeField]
    private Light outerLight = null!;

    [SerializeField]
    private Light coreLight = null!;

    [SerializeField]
    private AudioSource flickerAudioSource = null!;

    private MaterialPropertyBlock materialProperties = null!;
    private float normalOuterLightIntensity;
    private float normalCoreLightIntensity;

    public override void Start()
    {
        materialProperties = new MaterialPropertyBlock();
        base.Start();
        // Intensities are captured once, and Update always scales from these copies, so flicker
        // multipliers never compound from frame to frame.
        normalOuterLightIntensity = outerLight.intensity;
        normalCoreLightIntensity = coreLight.intensity;
        SetBulbState(!isPocketed);
    }

    public override void Update()
    {
        base.Update();
        var visible = !isPocketed;
        // The outer light's enabled flag stands for the whole bulb state, so both lights and the
        // mute flag are resynced whenever it disagrees with the pocketed flag.
        if (outerLight.enabled != visible)
        {
            SetBulbState(visible);
        }

        if (!visible)
        {
            return;
        }

        var flickerMultiplier = FlickerMultiplier();
        // Amber stays in use when no storm is active or no instability level can be read.
        var baseTemporalColor = InactiveColor;
        if (TemporalStormManagers.TemporalStorm.active &&
            API.TemporalInstabilityAPI.GetClientInstabilityLevel(out var instabilityLevel))
        {
            // Instability 0–100 is mapped to 0–1, so 50 gives the midpoint between green and red,
            // and anything above 100 clamps to pure red.
            baseTemporalColor = Color.Lerp(StableColor, UnstableColor, Mathf.Clamp01(instabilityLevel / 100f));
        }

        var emissionIntensity = NormalEmissionIntensity * flickerMultiplier;
        emissiveRenderer.GetPropertyBlock(materialProperties);
        materialProperties.SetColor(EmissiveColorLdrPropertyId, baseTemporalColor);
        materialProperties.SetFloat(EmissiveIntensityPropertyId, emissionIntensity);
        // The HDR slot gets the linear-space colour times the intensity, while the LDR slot keeps
        // the unscaled colour.
        materialProperties.SetColor(EmissiveColorPropertyId, baseTemporalColor.linear * emissionIntensity);
        emissiveRenderer.SetPropertyBlock(materialProperties);
        // An ItemEffect in Temporal or Rustic mode overrides only the light colour; the emission
        // written above keeps the instability colour.
        var displayedColor = TryGetComponent<ItemEffect>(out var itemEffect) &&
                             itemEffect.itemMode is TemporalStormItemMode.Temporal or TemporalStormItemMode.Rustic
            ? itemEffect.itemMode == TemporalStormItemMode.Temporal
                ? itemEffect.settings.TemporalGlowColor
                : itemEffect.settings.RustColor
            : baseTemporalColor;
        outerLight.color = displayedColor;
        outerLight.intensity = normalOuterLightIntensity * flickerMultiplier;
        coreLight.color = displayedColor;
        coreLight.intensity = normalCoreLightIntensity * flickerMultiplier;
    }

    public override void EquipItem()
    {
        base.EquipItem();
        SetBulbState(true);
    }

    public override void PocketItem()
    {
        base.PocketItem();
        SetBulbState(false);
    }

    public override void DiscardItem()
    {
        base.DiscardItem();
        SetBulbState(true);
    }

    private float FlickerMultiplier()
    {
        // Reads the newest output samples of channel 0 into the shared buffer.
        flickerAudioSource.GetOutputData(audioSamples, 0);
        var totalAmplitude = 0f;
        for (var i = 0; i < audioSamples.Length; i++)
        {
            totalAmplitude += Mathf.Abs(audioSamples[i]);
        }

        // For an average amplitude of 0.05, energy is 0.05 × 14 = 0.7, and the multiplier is 0.12
        // + 0.7 × 1.03 ≈ 0.84.
        var averageAmplitude = totalAmplitude / audioSamples.Length;
        var audioEnergy = Mathf.Clamp01(averageAmplitude * AudioReactiveStrength);
        return Mathf.Lerp(MinimumFlickerMultiplier, MaximumFlickerMultiplier, audioEnergy);
    }

    private void SetBulbState(bool visible)
    {
        outerLight.enabled = visible;
        coreLight.enabled = visible;
        // Only the mute flag changes, so playback keeps running silently while the bulb is hidden.
        flickerAudioSource.mute = !visible;
    }
}
