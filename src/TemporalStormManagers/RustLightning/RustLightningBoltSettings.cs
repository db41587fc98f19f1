/*
 * Per-bolt parameters for colour, height, width, segment resolution, target angle and branching.
 * The defaults here apply only where an instance is left untouched. RustLightningManager builds a
 * new instance for each bolt and overwrites every field, scaling MinHeight, MaxHeight and Width by
 * the bolt's distance. It then passes that instance to bolt generation on a worker thread.
 */
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.RustLightning;

internal class RustLightningBoltSettings
{
    public Color BaseColor = new(0.28f, 0.09f, 0.025f, 1f);
    public Color EmissionColor = new(0.28f, 0.09f, 0.025f, 1f);
    public float EmissionIntensity = 1f;
    public float EdgeSoftness = 0.03f;
    public float MinHeight = 1f;
    public float MaxHeight = 8f;
    public int StackedSegmentCount = 20;
    public float Width = 0.035f;
    public int SegmentResolution = 6;
    public float TargetAngleMin = 0f;
    public float TargetAngleMax = 30f;
    public int BranchCount = 33;
    public float BranchLengthMultiplier = 1f;
    public float BranchWidthMultiplier = 1f;
    public float BranchAlphaMultiplier = 1f;
    public float BranchVisibilityLead = 0.25f;
    public float BranchContinuationChance = 0.886f;
    public int BranchContinuationDepth = 4;
    public float BranchContinuationScale = 1f;
    public float BranchAngleMin = 25f;
    public float BranchAngleMax = 70f;
    public int BranchGenerations = 6;
    public float Alpha = 1f;
    public Material LightningMaterial;
}
