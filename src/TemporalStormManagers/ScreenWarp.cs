/*
 * HDRP custom pass that distorts the local player's camera image as client temporal instability
 * rises and as warning warps occur. Setup allocates a full-resolution buffer and a material from
 * the shared shader. Each Execute computes a combined warp amount, derives pulse, sweep,
 * noise-time and jitter parameters, and sets them on the property block. It then copies the camera
 * color into the buffer with the ReadColor pass and draws back onto the camera with the WriteColor
 * pass. Cleanup releases both resources.
 */
using TemporalStormWeather.API;
using TemporalStormWeather.TemporalStormManagers.Helpers;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TemporalStormWeather.TemporalStormManagers;

internal class ScreenWarp : CustomPass
{
    private static readonly int screenWarpSourceId = Shader.PropertyToID("_TemporalScreenWarpSource");
    private static readonly int screenWarpBufferId = Shader.PropertyToID("_TemporalScreenWarpBuffer");
    private static readonly int warpAmountId = Shader.PropertyToID("_TemporalWarpAmount");
    private static readonly int warningWarpAmountId = Shader.PropertyToID("_TemporalWarningWarpAmount");
    private static readonly int splitPixelsId = Shader.PropertyToID("_TemporalSplitPixels");
    private static readonly int driftPixelsId = Shader.PropertyToID("_TemporalDriftPixels");
    private static readonly int pulseStepId = Shader.PropertyToID("_TemporalPulseStep");
    private static readonly int pulseId = Shader.PropertyToID("_TemporalPulse");
    private static readonly int sweepOffsetId = Shader.PropertyToID("_TemporalSweepOffset");
    private static readonly int slowNoiseTimeXId = Shader.PropertyToID("_TemporalSlowNoiseTimeX");
    private static readonly int slowNoiseTimeYId = Shader.PropertyToID("_TemporalSlowNoiseTimeY");
    private static readonly int lineJitterStepId = Shader.PropertyToID("_TemporalLineJitterStep");

    /// <summary>
    /// Static settings shared by every instance of the pass and read on each Execute; Setup logs an
    /// error and allocates nothing if the shader is null.
    /// </summary>
    internal static Shader? screenWarpShader;
    internal static float startInstability;
    internal static float fullInstability;
    internal static float maxWarpPixels;
    internal static float maxSplitPixels;
    internal static float warningWarpBoost;
    internal static float warpSpeed;
    internal static float splitPulseSpeed;
    internal static float lineJitterSpeed;

    private Material? screenWarpMaterial;
    private RTHandle? screenWarpBuffer;
    private int readColorPass;
    private int writeColorPass;

    protected override void Setup(ScriptableRenderContext renderContext, CommandBuffer cmd)
    {
        if (screenWarpShader == null)
        {
            Log.Error("Temporal screen warp shader is not assigned");
            return;
        }

        // A scale of Vector2.one with dynamic scale keeps the buffer at the camera's full
        // resolution, with one slice per XR eye.
        screenWarpBuffer = RTHandles.Alloc(
            Vector2.one,
            TextureXR.slices,
            dimension: TextureXR.dimension,
            colorFormat: UnityEngine.Experimental.Rendering.GraphicsFormat.B10G11R11_UFloatPack32,
            useDynamicScale: true,
            name: "Temporal Screen Warp Buffer");
        screenWarpMaterial = CoreUtils.CreateEngineMaterial(screenWarpShader);
        readColorPass = screenWarpMaterial.FindPass("ReadColor");
        writeColorPass = screenWarpMaterial.FindPass("WriteColor");
    }

    protected override void Execute(CustomPassContext ctx)
    {
        // A failed Setup leaves the material and buffer null, and the pass then does nothing.
        if (screenWarpMaterial == null || screenWarpBuffer == null || RoundManager.Instance == null)
        {
            return;
        }

        var playerCamera = Utility.PlayerCamera();

        // Other HDRP cameras also run this pass; only the local player's camera is warped.
        if (playerCamera == null || ctx.hdCamera.camera != playerCamera)
        {
            return;
        }

        if (!TemporalInstabilityAPI.GetClientInstabilityLevel(out var instability))
        {
            return;
        }

        // SmoothStep eases the instability progress so the warp starts and ends gently instead of
        // linearly.
        var warpStrength = Mathf.SmoothStep(0f, 1f, Utility.InstabilityProgress(instability, startInstability, fullInstability));
        var warningWarpStrength = Mathf.Clamp01(ScreenEffectsHelpers.ScreenWarpAmount);
        // Warning warp adds on top of instability. For example, strength 0.5, warning 0.4 and
        // boost 1 give clamp(0.5 + 0.4) = 0.9.
        var warpAmount = Mathf.Clamp01(warpStrength + warningWarpStrength * warningWarpBoost);
        // With no instability warp and no warning, both shader passes are skipped.
        if (warpAmount <= 0f && warningWarpStrength <= 0f)
        {
            return;
        }

        var time = Time.time;
        var warpTime = time * warpSpeed;
        // splitTime grows by 3 × splitPulseSpeed per second; its integer part selects the pulse
        // step and its fraction is the phase within that step.
        var splitTime = time * splitPulseSpeed * 3f;

        var pulseStep = Mathf.Floor(splitTime);
        var pulsePhase = splitTime - pulseStep;
        // Builds a repeatable pseudo-random value per pulse step from fractional parts, so every
        // frame in one step gets the same pulseChance in [0, 1).
        var pulseSeed = pulseStep * 123.34f;
        var secondPulseSeed = 8836.788f;
        pulseSeed -= Mathf.Floor(pulseSeed);
        secondPulseSeed -= Mathf.Floor(secondPulseSeed);
        var pulseNoiseOffset = pulseSeed * (pulseSeed + 45.32f) + secondPulseSeed * (secondPulseSeed + 45.32f);
        pulseSeed += pulseNoiseOffset;
        secondPulseSeed += pulseNoiseOffset;
        var pulseChance = pulseSeed * secondPulseSeed;
        pulseChance -= Mathf.Floor(pulseChance);
        // Stronger warp lowers the bar for a pulse: with both amounts at 0 the threshold is 0.965,
        // and with both at 1 it is 0.965 − 0.2 − 0.15 = 0.615.
        var pulseThreshold = 0.965f - warpAmount * 0.2f - warningWarpStrength * 0.15f;
        // A firing pulse follows half a sine wave across its step, rising from 0 to 1 and back to
        // 0.
        var pulse = pulseChance >= pulseThreshold ? Mathf.Sin(pulsePhase * Mathf.PI) : 0f;
        var sweepPhase = warpTime * 0.32f;
        // Wrapped into [0, 1), so the sweep offset set below cycles through [−18, 12).
        sweepPhase -= Mathf.Floor(sweepPhase);

        ctx.propertyBlock.SetTexture(screenWarpSourceId, ctx.cameraColorBuffer);
        ctx.propertyBlock.SetFloat(warpAmountId, warpAmount);
        ctx.propertyBlock.SetFloat(warningWarpAmountId, warningWarpStrength);
        ctx.propertyBlock.SetFloat(splitPixelsId, Mathf.Max(0f, maxSplitPixels));
        // Drift grows with the square of warpAmount. For example, warpAmount 0.5, no warning and
        // maxWarpPixels 10 give 0.25 × 0.65 × 10 = 1.625 pixels.
        ctx.propertyBlock.SetFloat(driftPixelsId, (warpAmount * warpAmount * 0.65f + warningWarpStrength * 0.2f) * Mathf.Max(0f, maxWarpPixels));
        ctx.propertyBlock.SetFloat(pulseStepId, pulseStep);
        ctx.propertyBlock.SetFloat(pulseId, pulse);
        ctx.propertyBlock.SetFloat(sweepOffsetId, sweepPhase * 30f - 18f);
        ctx.propertyBlock.SetFloat(slowNoiseTimeXId, warpTime / 6f);
        ctx.propertyBlock.SetFloat(slowNoiseTimeYId, warpTime / 10f);
        ctx.propertyBlock.SetFloat(lineJitterStepId, Mathf.Floor(time * lineJitterSpeed * 18f));

        // The camera color is first copied into the separate buffer, so the WriteColor pass
        // samples a copy rather than the target it draws into.
        CoreUtils.SetRenderTarget(ctx.cmd, screenWarpBuffer);
        CoreUtils.DrawFullScreen(ctx.cmd, screenWarpMaterial, ctx.propertyBlock, readColorPass);

        ctx.propertyBlock.SetTexture(screenWarpBufferId, screenWarpBuffer);
        CoreUtils.SetRenderTarget(ctx.cmd, ctx.cameraColorBuffer);
        CoreUtils.DrawFullScreen(ctx.cmd, screenWarpMaterial, ctx.propertyBlock, writeColorPass);
    }

    protected override void Cleanup()
    {
        // Nulling the fields afterwards makes later Execute calls stop at their guard.
        CoreUtils.Destroy(screenWarpMaterial);
        screenWarpBuffer?.Release();
        screenWarpMaterial = null;
        screenWarpBuffer = null;
    }
}
