/*
 * Shows a ground decal "tear" that stays hidden until revealed. Once opened, it fades the tear in
 * over a timed sequence tied to the network server clock, then raises a spinning gear model out of
 * the ground. Awake caches the authored transforms of the gear and the clearance box, measures the
 * gear's diameter and gives the projector its own material copy. SetSize scales the projector and
 * the clearance box together, and GetSpawnClearance predicts the world-space box for a given width
 * and pose. Open starts the OpenTear coroutine, ActivateGear restarts it with no delay, and
 * OnDestroy stops it.
 */
using System.Collections;
using HatLib.Tools;
using TemporalStormWeather.Utils;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace TemporalStormWeather.Hazards;

internal class SpatialTear : MonoBehaviour
{
    private const float OpenSeconds = 3f;
    private const float GearRiseSeconds = 1f;
    /// <summary>
    /// Gear diameter as a fraction of projector width: a width of 10 gives a gear 3.24 wide.
    /// </summary>
    private const float GearWidthRatio = 0.324f;
    /// <summary>
    /// Fraction of the gear diameter that the gear starts below its authored position: 3.24 * 0.65
    /// = 2.106 under ground for width 10.
    /// </summary>
    private const float GearUndergroundDepthRatio = 0.65f;
    /// <summary>
    /// Lower bound on widths and measured diameters, so the scale ratios never divide by zero or
    /// flip sign.
    /// </summary>
    private const float MinimumProjectorWidth = 0.01f;
    private const int DrawOrder = 50;

    private static readonly int DrawOrderPropertyId = Shader.PropertyToID("_DrawOrder");
    private static readonly int TearColorPropertyId = Shader.PropertyToID("_TearColor");

    [SerializeField]
    private DecalProjector decalProjector;

    [SerializeField]
    private Transform gearCenterTransform;

    [SerializeField]
    private BoxCollider spawnClearanceCollider;

    [SerializeField]
    private AudioSource openAudioSource;

    private Vector3 gearStartingPosition;
    private Quaternion gearStartingRotation;
    private Vector3 gearStartingScale;
    private Vector3 spawnClearanceStartingScale;
    private Color tearColor;
    private Material decalMaterial;
    private Coroutine openCoroutine;
    /// <summary>
    /// Gear span at authored scale, measured once here; every later gear and clearance scale
    /// divides by it.
    /// </summary>
    private float authoredGearDiameter;
    /// <summary>
    /// RevealClosed does nothing once either flag is set. Open runs only once unless ActivateGear
    /// clears opened.
    /// </summary>
    private bool revealed;
    private bool opened;
    internal AudioClip OpenAudioClip => openAudioSource.clip;

    private void Awake()
    {
        gearStartingPosition = gearCenterTransform.localPosition;
        gearStartingRotation = gearCenterTransform.localRotation;
        gearStartingScale = gearCenterTransform.localScale;
        spawnClearanceStartingScale = spawnClearanceCollider.transform.localScale;
        authoredGearDiameter = MeasureGearDiameter();
        // The copy keeps SetColor calls off the shared asset. OnDestroy destroys it.
        decalMaterial = new Material(decalProjector.material);
        // Alpha starts at 0, so the tear is invisible until OpenTear raises it.
        tearColor = new Color(0.26f, 0.08f, 0.018f, 0f);
        decalMaterial.SetColor(TearColorPropertyId, tearColor);
        decalMaterial.SetFloat(DrawOrderPropertyId, DrawOrder);
        decalMaterial.SetFloat("_DecalBlend", 1f);
        decalMaterial.SetFloat("_AffectAlbedo", 1f);
        decalMaterial.SetFloat("_AffectNormal", 1f);
        decalMaterial.SetFloat("_AffectMetal", 1f);
        decalMaterial.SetFloat("_AffectAO", 0f);
        decalMaterial.SetFloat("_AffectSmoothness", 1f);
        decalMaterial.SetFloat("_AffectEmission", 1f);
        decalMaterial.SetFloat("_DecalColorMask0", 15f);
        decalMaterial.SetFloat("_DecalColorMask1", 15f);
        HDMaterial.ValidateMaterial(decalMaterial);
        decalProjector.material = decalMaterial;
        // The projector and gear stay hidden until RevealClosed or Open turns them on.
        decalProjector.enabled = false;
        decalProjector.fadeFactor = 0f;
        decalProjector.uvScale = Vector2.one;
        decalProjector.uvBias = Vector2.zero;
        decalProjector.drawDistance = 1000f;
        decalProjector.startAngleFade = 60f;
        decalProjector.endAngleFade = 85f;
        decalProjector.affectsTransparency = false;
        decalProjector.decalLayerMask = DecalLayerEnum.Everything;
        gearCenterTransform.gameObject.SetActive(false);
        openAudioSource.playOnAwake = false;
        openAudioSource.Stop();
    }

    internal void SetSize(float width)
    {
        if (decalProjector == null)
            return;
        var size = decalProjector.size;
        size.x = Mathf.Max(MinimumProjectorWidth, width);
        // The projector is kept square, so size.x alone describes it.
        size.y = size.x;
        decalProjector.size = size;
        // Scales from the cached starting scale so repeated calls don't compound. For example,
        // width 10 and authored diameter 1.62 give 3.24 / 1.62 = twice the starting scale.
        spawnClearanceCollider.transform.localScale = spawnClearanceStartingScale * (size.x * GearWidthRatio / authoredGearDiameter);
    }

    internal void GetSpawnClearance(float width, Vector3 position, Quaternion rotation, out Vector3 center, out Vector3 halfExtents, out Quaternion clearanceRotation)
    {
        var clearanceTransform = spawnClearanceCollider.transform;
        // Measures the diameter fresh instead of using the cached value, and multiplies the
        // collider's current local scale.
        var scaleRatio = Mathf.Max(MinimumProjectorWidth, width) * GearWidthRatio / MeasureGearDiameter();
        var scale = clearanceTransform.localScale * scaleRatio;
        // Position of the scaled collider center in the tear's local space, rotated and offset by
        // the collider transform.
        var localCenter = clearanceTransform.localPosition + clearanceTransform.localRotation * Vector3.Scale(spawnClearanceCollider.center, scale);
        var localHalfExtents = Vector3.Scale(spawnClearanceCollider.size, scale);
        // Places the box as if the tear stood at the given position and rotation.
        center = position + rotation * localCenter;
        // BoxCollider.size holds full lengths, so the result is halved. Abs keeps extents positive
        // if an axis scale is negative.
        halfExtents = new Vector3(Mathf.Abs(localHalfExtents.x), Mathf.Abs(localHalfExtents.y), Mathf.Abs(localHalfExtents.z)) * 0.5f;
        clearanceRotation = rotation * clearanceTransform.localRotation;
    }

    internal void RevealClosed()
    {
        if (revealed || opened || decalProjector == null || decalMaterial == null || gearCenterTransform == null)
            return;
        revealed = true;
        tearColor.a = 0f;
        decalMaterial.SetColor(TearColorPropertyId, tearColor);
        decalProjector.enabled = true;
        decalProjector.fadeFactor = 1f;
        gearCenterTransform.gameObject.SetActive(false);
    }

    internal void Open(float delaySeconds, double startNetworkTime)
    {
        if (opened || decalProjector == null || decalMaterial == null || gearCenterTransform == null)
            return;
        opened = true;
        revealed = true;
        decalProjector.enabled = true;
        decalProjector.fadeFactor = 1f;
        tearColor.a = 0f;
        decalMaterial.SetColor(TearColorPropertyId, tearColor);
        gearCenterTransform.gameObject.SetActive(false);
        // The delay and start time let a late joiner resume the sequence where it stands.
        this.Start(ref openCoroutine, OpenTear(delaySeconds, startNetworkTime));
    }

    internal void ActivateGear(double startNetworkTime)
    {
        // Stops any running sequence and clears opened so the guard in Open passes again,
        // restarting at zero delay.
        this.Stop(ref openCoroutine);
        opened = false;
        Open(0f, startNetworkTime);
    }

    private IEnumerator OpenTear(float delaySeconds, double startNetworkTime)
    {
        if (decalProjector == null || decalMaterial == null || gearCenterTransform == null)
            yield break;
        // Time since the sequence started on the server clock, or 0 without a NetworkManager. With
        // server time 105.5, start 104 and delay 2, sequenceElapsed is -0.5, so the loop below
        // waits half a second.
        var spawnOffset = NetworkManager.Singleton == null ? 0d : NetworkManager.Singleton.ServerTime.Time - startNetworkTime;
        var sequenceElapsed = (float)spawnOffset - delaySeconds;
        while (sequenceElapsed < 0f)
        {
            sequenceElapsed += Time.deltaTime;
            yield return null;
        }

        // The sound plays once as the fade begins, even if the fade is already partly past.
        AudioTools.PlayOneShot(openAudioSource, OpenAudioClip);
        while (sequenceElapsed < OpenSeconds)
        {
            sequenceElapsed += Time.deltaTime;
            // Eases alpha in. At 1.5 s of 3, progress is 0.5.
            var progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sequenceElapsed / OpenSeconds));
            tearColor.a = progress;
            decalMaterial.SetColor(TearColorPropertyId, tearColor);
            yield return null;
        }
        // Forces full alpha, because the loop body never runs when the sequence is already past
        // OpenSeconds.
        tearColor.a = 1f;
        decalMaterial.SetColor(TearColorPropertyId, tearColor);

        var projectorWidth = Mathf.Max(MinimumProjectorWidth, decalProjector.size.x);
        var gearDiameter = projectorWidth * GearWidthRatio;
        var undergroundOffset = gearDiameter * GearUndergroundDepthRatio;
        // The gear is sunk below ground before activation so it never shows at the surface for a
        // frame.
        gearCenterTransform.SetLocalPositionAndRotation(gearStartingPosition - undergroundOffset * Vector3.up, gearStartingRotation);
        gearCenterTransform.localScale = gearStartingScale * (gearDiameter / authoredGearDiameter);
        gearCenterTransform.gameObject.SetActive(true);
        // Seeding from the map seed plus a fixed offset gives every client the same spin speed and
        // direction.
        var startRandom = new System.Random(StartOfRound.Instance.randomMapSeed + 696969);
        // A random draw bounded by 80 and 180, scaled by 10 / width so wider tears spin slower
        // (width 20 halves it), with a random sign.
        var spinSpeed = Utility.RandomRange(startRandom, 80f, 180f) * (10f / projectorWidth) * (startRandom.Next(0, 2) == 0 ? -1f : 1f);

        // Runs until stopped or destroyed. It rereads the projector size each frame so a later
        // SetSize rescales the gear. The angle is spinSpeed times elapsed time, not an accumulated
        // sum.
        while (true)
        {
            var gearElapsed = sequenceElapsed - OpenSeconds;
            var progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(gearElapsed / GearRiseSeconds));
            var clampedProjectorWidth = Mathf.Max(MinimumProjectorWidth, decalProjector.size.x);
            var clampedGearDiameter = clampedProjectorWidth * GearWidthRatio;
            var scaleRatio = clampedGearDiameter / authoredGearDiameter;
            // Rises from 65% of a diameter below to the authored height over GearRiseSeconds, then
            // holds.
            var yOffset = Mathf.Lerp(-clampedGearDiameter * GearUndergroundDepthRatio, 0f, progress);
            gearCenterTransform.SetLocalPositionAndRotation(gearStartingPosition + yOffset * Vector3.up, gearStartingRotation * Quaternion.AngleAxis(spinSpeed * gearElapsed, Vector3.forward));
            gearCenterTransform.localScale = gearStartingScale * scaleRatio;
            sequenceElapsed += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Transforms all eight bounds corners of every child renderer into gear-center space and
    /// returns the larger of the X and Y spans. Inactive children are included because the gear
    /// object is usually inactive. Returns 1 when there are no renderers.
    /// </summary>
    private float MeasureGearDiameter()
    {
        var renderers = gearCenterTransform.GetComponentsInChildren<Renderer>(true);
        if (renderers.Length == 0)
            return 1f;

        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        for (var i = 0; i < renderers.Length; i++)
        {
            var renderer = renderers[i];
            var localBounds = renderer.localBounds;
            var toGearCenter = gearCenterTransform.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (var cornerIndex = 0; cornerIndex < 8; cornerIndex++)
            {
                // Bits 0, 1 and 2 of cornerIndex choose the sign on x, y and z: index 0 is (-,-,-)
                // and index 7 is (+,+,+).
                var corner = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3((cornerIndex & 1) == 0 ? -1f : 1f, (cornerIndex & 2) == 0 ? -1f : 1f, (cornerIndex & 4) == 0 ? -1f : 1f));
                var gearCenterSpace = toGearCenter.MultiplyPoint3x4(corner);
                minX = Mathf.Min(minX, gearCenterSpace.x);
                maxX = Mathf.Max(maxX, gearCenterSpace.x);
                minY = Mathf.Min(minY, gearCenterSpace.y);
                maxY = Mathf.Max(maxY, gearCenterSpace.y);
            }
        }
        return Mathf.Max(MinimumProjectorWidth, Mathf.Max(maxX - minX, maxY - minY));
    }

    private void OnDestroy()
    {
        // Stops the sequence before destroying the material it keeps writing to.
        this.Stop(ref openCoroutine);
        if (decalMaterial != null)
            Destroy(decalMaterial);
        Log.Debug("Spatial Tear destroyed!");
    }
}
