/*
 * Replaces the HDRP/Lit materials on spawned enemies and on other players' bodies with copies of
 * two glitch template materials, and drives each copy's strength and flicker from the temporal
 * instability level. Entities enter through SetTemporalInstabilityLevel or the static spawn and
 * model-replacement hooks. QueueGlitchBuild marks them pending, BuildGlitchAsync runs the data
 * step on a worker task, and TrackGlitchBuild then creates the materials, swaps them in and
 * records the entity as tracked. While anything is tracked, a coroutine on coroutineOwner jitters
 * and pushes strength every frame. The static hooks only reach the instance in activeState, and
 * incrementing glitchVersion makes builds still in flight get discarded.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using HatLib.Tools;
using TemporalStormWeather.Utils;
using UnityEngine;

namespace TemporalStormWeather.TemporalStormManagers.Runtime;

/// <summary>
/// The internal template materials, thresholds and coroutineOwner are read here but never assigned
/// in this class, so they must be set before levels are pushed; tracking is skipped while either
/// template is null.
/// </summary>
internal class EntityGlitchState
{
    /// <summary>
    /// Perlin noise is sampled at Time.time times this value, so the jitter changes quickly from
    /// frame to frame.
    /// </summary>
    private const float FullGlitchPulseFrequency = 18f;
    /// <summary>
    /// This is the largest swing the pulse adds around the target strength, scaled by that
    /// strength; at strength 0.5 the range is 0.5 ± 0.06.
    /// </summary>
    private const float FullGlitchStrengthPulse = 0.12f;
    /// <summary>
    /// Property ids are cached once so per-frame SetFloat calls skip string lookups; the original
    /// ids are read from the source material and the effect ids are written into the glitch copy,
    /// and several pairs resolve to the same shader property.
    /// </summary>
    private static readonly int alphaCutoffEnablePropertyId = Shader.PropertyToID("_AlphaCutoffEnable");
    private static readonly int originalTexturePropertyId = Shader.PropertyToID("_BaseColorMap");
    private static readonly int originalColorPropertyId = Shader.PropertyToID("_BaseColor");
    private static readonly int originalAlphaClipThresholdPropertyId = Shader.PropertyToID("_AlphaCutoff");
    private static readonly int originalNormalTexturePropertyId = Shader.PropertyToID("_NormalMap");
    private static readonly int originalNormalScalePropertyId = Shader.PropertyToID("_NormalScale");
    private static readonly int originalSmoothnessPropertyId = Shader.PropertyToID("_Smoothness");
    private static readonly int originalMetallicPropertyId = Shader.PropertyToID("_Metallic");
    private static readonly int baseTexturePropertyId = Shader.PropertyToID("_BaseTexture");
    private static readonly int baseColorTintPropertyId = Shader.PropertyToID("_BaseColorTint");
    internal static readonly int alphaClipThresholdPropertyId = Shader.PropertyToID("_TemporalAlphaClipThreshold");
    private static readonly int normalTexturePropertyId = Shader.PropertyToID("_NormalMap");
    private static readonly int normalScalePropertyId = Shader.PropertyToID("_NormalScale");
    private static readonly int smoothnessPropertyId = Shader.PropertyToID("_Smoothness");
    private static readonly int metallicPropertyId = Shader.PropertyToID("_Metallic");
    private static readonly int maskMapPropertyId = Shader.PropertyToID("_MaskMap");
    private static readonly int emissiveColorMapPropertyId = Shader.PropertyToID("_EmissiveColorMap");
    private static readonly int baseTextureSTPropertyId = Shader.PropertyToID("_BaseTexture_ST");
    private static readonly int maskMapSTPropertyId = Shader.PropertyToID("_MaskMap_ST");
    private static readonly int emissiveColorMapSTPropertyId = Shader.PropertyToID("_EmissiveColorMap_ST");
    private static readonly int sourceHasMaskMapPropertyId = Shader.PropertyToID("_TemporalSourceHasMaskMap");
    private static readonly int glitchStrengthPropertyId = Shader.PropertyToID("_TemporalGlitchStrength");
    private static readonly int glitchFlickerPropertyId = Shader.PropertyToID("_TemporalGlitchFlicker");
    private static readonly int entitySeedPropertyId = Shader.PropertyToID("_TemporalEntitySeed");
    private static readonly int surfaceTypePropertyId = Shader.PropertyToID("_SurfaceType");
    /// <summary>
    /// Alternative property names a source shader may use for one input, passed in this order to
    /// MaterialUtils.CopyFromFirstProperty, so HDRP, URP-style and legacy naming all feed the same
    /// effect property.
    /// </summary>
    private static readonly int[] baseTextureSourcePropertyIds =
    [
        Shader.PropertyToID("_BaseColorMap"),
        Shader.PropertyToID("_BaseMap"),
        Shader.PropertyToID("_MainTex")
    ];
    private static readonly int[] baseColorSourcePropertyIds =
    [
        Shader.PropertyToID("_BaseColor"),
        Shader.PropertyToID("_Color")
    ];
    private static readonly int[] normalTextureSourcePropertyIds =
    [
        Shader.PropertyToID("_NormalMap"),
        Shader.PropertyToID("_BumpMap")
    ];
    private static readonly int[] normalScaleSourcePropertyIds =
    [
        Shader.PropertyToID("_NormalScale"),
        Shader.PropertyToID("_BumpScale")
    ];
    private static readonly int[] smoothnessSourcePropertyIds =
    [
        Shader.PropertyToID("_Smoothness"),
        Shader.PropertyToID("_Glossiness")
    ];
    /// <summary>
    /// Bundles the source-side ids for CopyOriginalMaterialProperties; each position pairs with the
    /// same position in effectMaterialPropertyIds below.
    /// </summary>
    private static readonly OriginalMaterialPropertyIds originalMaterialPropertyIds = new(
        originalTexturePropertyId,
        originalColorPropertyId,
        originalAlphaClipThresholdPropertyId,
        originalNormalTexturePropertyId,
        originalNormalScalePropertyId,
        originalSmoothnessPropertyId,
        originalMetallicPropertyId
    );
    private static readonly EffectMaterialPropertyIds effectMaterialPropertyIds = new(
        baseTexturePropertyId,
        baseColorTintPropertyId,
        alphaClipThresholdPropertyId,
        normalTexturePropertyId,
        normalScalePropertyId,
        smoothnessPropertyId,
        metallicPropertyId
    );
    /// <summary>
    /// Static, so a replacement body reported while no state is active is still known when
    /// glitching later starts; each player maps to the last model reported for them.
    /// </summary>
    private static readonly Dictionary<PlayerControllerB, GameObject> modelReplacementBodies = [];
    /// <summary>
    /// An enemy is a key here only after its renderers actually carry glitch materials; the value
    /// holds what is needed to swap them back.
    /// </summary>
    private readonly Dictionary<EnemyAI, TrackedEntity> trackedEnemies = [];
    private readonly Dictionary<PlayerControllerB, TrackedEntity> trackedPlayers = [];
    /// <summary>
    /// Entities with a build queued but not yet applied; this blocks double queuing, and clearing
    /// an entry makes the finished build get rejected.
    /// </summary>
    private readonly HashSet<EnemyAI> pendingEnemies = [];
    private readonly HashSet<PlayerControllerB> pendingPlayers = [];
    /// <summary>
    /// Records which body a pending player build targets, where null means the player's own
    /// renderers; only a build for the matching model is accepted.
    /// </summary>
    private readonly Dictionary<PlayerControllerB, GameObject> pendingPlayerModels = [];
    /// <summary>
    /// A reused scratch list, because dead enemies cannot be removed from trackedEnemies while it
    /// is being enumerated.
    /// </summary>
    private readonly List<EnemyAI> removedEnemies = [];
    internal Material entityGlitchOpaqueMaterial;
    internal Material entityGlitchTransparentMaterial;
    /// <summary>
    /// GlitchStrength maps temporalInstabilityLevel between these two thresholds, then scales the
    /// result by maximumGlitchStrength.
    /// </summary>
    internal float glitchStartInstability;
    internal float fullGlitchInstability;
    internal float maximumGlitchStrength;
    internal float glitchFlicker;
    /// <summary>
    /// The single instance that the static hooks route to; every tracking check compares against
    /// it, so a replaced state stops accepting builds.
    /// </summary>
    internal static EntityGlitchState activeState;
    internal float temporalInstabilityLevel;
    /// <summary>
    /// Null when no pulse is running; PulseGlitch sets it back to null when its loop ends, which
    /// lets StartGlitchPulse start a new one.
    /// </summary>
    internal Coroutine glitchPulseCoroutine;
    /// <summary>
    /// Copied into each build request; RestoreAllTrackedRenderers increments it, so builds
    /// requested before a restore are discarded when they finish.
    /// </summary>
    internal int glitchVersion;
    /// <summary>
    /// The alpha clip threshold that alpha-clipped materials approach at full strength, unless
    /// their own threshold is already higher.
    /// </summary>
    internal float glitchAlphaClipThreshold;
    internal MonoBehaviour coroutineOwner;
    private enum TrackedEntityKind
    {
        Enemy,
        Player
    }
    /// <summary>
    /// RadMech is filled only for RadMechAI enemies, whose material fields the game swaps onto the
    /// renderer itself.
    /// </summary>
    private class TrackedEntity
    {
        public TrackedRadMech RadMech;
        public GameObject PlayerModel;
        public List<TrackedRenderer> Renderers = [];
    }

    /// <summary>
    /// Index 0 holds defaultMat and index 1 holds spotlightMat, in every array.
    /// </summary>
    private class TrackedRadMech
    {
        public RadMechAI Enemy;
        public Material[] OriginalMaterials;
        public Material[] GlitchMaterials;
        public float[] OriginalAlphaClipThresholds;
        public bool[] AlphaClipMaterials;
    }

    /// <summary>
    /// Parallel arrays the length of OriginalMaterials; glitch slots for non-Lit materials hold the
    /// original itself, and slots for null materials hold null.
    /// </summary>
    private class TrackedRenderer
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
        public Material[] GlitchMaterials;
        public float[] OriginalAlphaClipThresholds;
        public bool[] AlphaClipMaterials;
    }
    /// <summary>
    /// Snapshot taken on the main thread so the worker task does not need to call the Renderer.
    /// </summary>
    private class RendererGlitchInput
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
    }
    private class RendererGlitchBuild
    {
        public Renderer Renderer;
        public Material[] OriginalMaterials;
        public float[] MaterialSeeds;
    }
    /// <summary>
    /// Carries the glitchVersion from queue time, plus the entity and model, so the result can be
    /// matched against current state when it arrives.
    /// </summary>
    private class EntityGlitchBuildRequest
    {
        public int Version;
        public TrackedEntityKind Kind;
        public EnemyAI Enemy;
        public PlayerControllerB Player;
        public GameObject PlayerModel;
        public RendererGlitchInput[] Renderers;
        public float EntitySeed;
    }

    private class EntityGlitchBuild
    {
        public int Version;
        public TrackedEntityKind Kind;
        public EnemyAI Enemy;
        public PlayerControllerB Player;
        public GameObject PlayerModel;
        public RendererGlitchBuild[] Renderers;
    }
    /// <summary>
    /// Ignored unless a state is active and visibly glitching; tracking then runs one frame later.
    /// </summary>
    internal static void EnemySpawned(EnemyAI enemy)
    {
        if (activeState == null) return;
        if (activeState.GlitchStrength() <= 0.001f) return;
        activeState.coroutineOwner.StartCoroutine(activeState.TrackSpawnedEnemy(enemy));
    }
    private IEnumerator TrackSpawnedEnemy(EnemyAI enemy)
    {
        // Waits a frame, then re-tests everything, since the state may have been replaced or the
        // enemy killed during that frame.
        yield return null;
        if (activeState != this || enemy == null || enemy.isEnemyDead) yield break;
        TrackEnemy(enemy);
        StartGlitchPulse();
    }
    /// <summary>
    /// Restores and untracks the enemy and also cancels any pending build for it.
    /// </summary>
    internal static void EnemyRemoved(EnemyAI enemy)
    {
        activeState?.RemoveTrackedEnemy(enemy);
    }
    /// <summary>
    /// The model is recorded before any filtering so that GlitchExistingPlayers can use it later;
    /// the local player, dead or uncontrolled players, or glitching being off or disabled by config
    /// only skip the immediate tracking.
    /// </summary>
    internal static void PlayerModelReplacementAdded(PlayerControllerB player, GameObject replacementModel)
    {
        if (player == null || replacementModel == null) return;
        modelReplacementBodies[player] = replacementModel;
        if (activeState == null
            || !ConfigManager.EntityGlitchPlayerModels.Value
            || activeState.GlitchStrength() <= 0.001f
            || player == GameNetworkManager.Instance.localPlayerController
            || !player.isPlayerControlled
            || player.isPlayerDead) return;
        activeState.TrackPlayer(
            player,
            replacementModel.GetComponentsInChildren<Renderer>(true),
            replacementModel
        );
    }
    /// <summary>
    /// Acts only when the removed model is the one recorded for the player. It cancels a pending
    /// build for that model and restores a tracked one, but does not glitch the vanilla body; that
    /// happens on the next GlitchExistingPlayers pass.
    /// </summary>
    internal static void PlayerModelReplacementRemoved(PlayerControllerB player, GameObject replacementModel)
    {
        if (player == null || replacementModel == null || !modelReplacementBodies.TryGetValue(player, out GameObject model) || model != replacementModel) return;
        modelReplacementBodies.Remove(player);
        if (activeState == null) return;
        if (activeState.pendingPlayerModels.TryGetValue(player, out GameObject pendingModel) && pendingModel == replacementModel)
        {
            activeState.pendingPlayers.Remove(player);
            activeState.pendingPlayerModels.Remove(player);
        }
        if (!activeState.trackedPlayers.TryGetValue(player, out TrackedEntity trackedPlayer) || trackedPlayer.PlayerModel != replacementModel) return;
        RestoreTrackedEntity(trackedPlayer);
        activeState.trackedPlayers.Remove(player);
        // This stops the pulse if nothing is left to animate.
        activeState.StartGlitchPulse();
    }
    /// <summary>
    /// Existing enemies are scanned only when strength rises from off to on, because enemies
    /// spawned after that arrive through EnemySpawned; players are rescanned on every call, so
    /// model changes are picked up.
    /// </summary>
    public void SetTemporalInstabilityLevel(float value)
    {
        float oldGlitchStrength = GlitchStrength();
        temporalInstabilityLevel = Utility.ClampInstability(value);
        float newGlitchStrength = GlitchStrength();
        // At or below 0.001 the effect counts as off, so every swap is undone and pending builds
        // are invalidated.
        if (newGlitchStrength <= 0.001f)
        {
            RestoreAllTrackedRenderers();
            return;
        }
        // If the player option was turned off while glitching continues, only the player swaps are
        // undone.
        if (!ConfigManager.EntityGlitchPlayerModels.Value) RestoreTrackedPlayers();
        if (oldGlitchStrength <= 0.001f) GlitchExistingEnemies();
        GlitchExistingPlayers();
        // Pushes the new values at once instead of waiting for the next pulse frame.
        UpdateGlitchMaterials(newGlitchStrength, GlitchFlicker(newGlitchStrength));
        StartGlitchPulse();
    }
    private void GlitchExistingEnemies()
    {
        if (RoundManager.Instance == null) return;
        List<EnemyAI> enemies = RoundManager.Instance.SpawnedEnemies;
        for (int i = 0; i < enemies.Count; i++)
        {
            TrackEnemy(enemies[i]);
        }
    }
    /// <summary>
    /// Prefers a recorded replacement body; an entry whose model has been destroyed is dropped, and
    /// the player's own renderers are used instead.
    /// </summary>
    private void GlitchExistingPlayers()
    {
        if (!ConfigManager.EntityGlitchPlayerModels.Value || StartOfRound.Instance == null) return;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player == GameNetworkManager.Instance.localPlayerController || !player.isPlayerControlled || player.isPlayerDead || trackedPlayers.ContainsKey(player)) continue;
            if (modelReplacementBodies.TryGetValue(player, out GameObject replacementModel))
            {
                if (replacementModel != null)
                {
                    TrackPlayer(player, replacementModel.GetComponentsInChildren<Renderer>(true), replacementModel);
                    continue;
                }
                modelReplacementBodies.Remove(player);
            }
            TrackPlayer(player, player.GetComponentsInChildren<Renderer>(true), null);
        }
    }
    /// <summary>
    /// The conditions short-circuit in order, so QueueEnemy runs only after every check passes; it
    /// returns false when the enemy has no usable renderer.
    /// </summary>
    private bool TrackEnemy(EnemyAI enemy)
    {
        return !enemy.isEnemyDead
            && entityGlitchOpaqueMaterial != null
            && entityGlitchTransparentMaterial != null
            && !trackedEnemies.ContainsKey(enemy)
            && !pendingEnemies.Contains(enemy)
            && !IsEnemyBlacklisted(enemy)
            && QueueEnemy(enemy);
    }
    private bool QueueEnemy(EnemyAI enemy)
    {
        // For example, a map seed of 123456 gives 3456 + 69 = 3525; enemies and players both use
        // this same seed.
        float entitySeed = StartOfRound.Instance.randomMapSeed % 10000 + 69f;
        return QueueGlitchBuild(TrackedEntityKind.Enemy, enemy, null, null, enemy.GetComponentsInChildren<Renderer>(true), entitySeed, false);
    }
    private void TrackPlayer(PlayerControllerB player, Renderer[] renderers, GameObject playerModel)
    {
        if (entityGlitchOpaqueMaterial == null || entityGlitchTransparentMaterial == null) return;
        // A player tracked with the same body is left as is; a different body is restored first,
        // so only one set of glitch materials exists per player.
        if (trackedPlayers.TryGetValue(player, out TrackedEntity trackedPlayer))
        {
            if (trackedPlayer.PlayerModel == playerModel) return;
            RestoreTrackedEntity(trackedPlayer);
            trackedPlayers.Remove(player);
        }
        // The same rule applies to a pending build: one for the same model stands, and one for
        // another model is dropped, so that its result fails CanTrackGlitchBuild.
        if (pendingPlayers.Contains(player))
        {
            if (pendingPlayerModels.TryGetValue(player, out GameObject pendingModel) && pendingModel == playerModel) return;
            pendingPlayers.Remove(player);
            pendingPlayerModels.Remove(player);
        }
        float entitySeed = StartOfRound.Instance.randomMapSeed % 10000 + 69f;
        QueueGlitchBuild(TrackedEntityKind.Player, null, player, playerModel, renderers, entitySeed, true);
    }
    /// <summary>
    /// When no renderer qualifies, nothing is marked pending and false is returned; otherwise the
    /// build is started and true is returned.
    /// </summary>
    private bool QueueGlitchBuild(TrackedEntityKind kind, EnemyAI enemy, PlayerControllerB player, GameObject playerModel, Renderer[] renderers, float entitySeed, bool isPlayer)
    {
        RendererGlitchInput[] renderersToBuild = ReadGlitchRenderers(renderers, isPlayer);
        if (renderersToBuild.Length == 0) return false;
        EntityGlitchBuildRequest request = new()
        {
            Version = glitchVersion,
            Kind = kind,
            Enemy = enemy,
            Player = player,
            PlayerModel = playerModel,
            Renderers = renderersToBuild,
            EntitySeed = entitySeed
        };
        // Marked pending before the build starts: a build that finishes at once is applied before this returns.
        if (isPlayer) { pendingPlayers.Add(player); pendingPlayerModels[player] = playerModel; }
        else pendingEnemies.Add(enemy);
        BuildGlitchAsync(request);
        return true;
    }
    /// <summary>
    /// Keeps only mesh and skinned mesh renderers that have at least one HDRP/Lit material. For
    /// enemies it also skips renderers under a GrabbableObject, so items an enemy carries are not
    /// swapped. The material array is captured now and restored exactly on undo.
    /// </summary>
    private static RendererGlitchInput[] ReadGlitchRenderers(Renderer[] renderers, bool isPlayer)
    {
        List<RendererGlitchInput> renderersToBuild = [];
        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            if (renderer is not MeshRenderer and not SkinnedMeshRenderer) continue;
            if (!isPlayer && renderer.GetComponentInParent<GrabbableObject>(true) != null) continue;
            Material[] originalMaterials = renderer.sharedMaterials;
            if (originalMaterials.Length == 0) continue;
            bool hasLitMaterial = false;
            for (int i = 0; i < originalMaterials.Length; i++)
            {
                Material material = originalMaterials[i];
                if (material != null && material.shader != null && material.shader.name == "HDRP/Lit")
                {
                    hasLitMaterial = true;
                    break;
                }
            }
            if (!hasLitMaterial) continue;
            renderersToBuild.Add(new RendererGlitchInput
            {
                Renderer = renderer,
                OriginalMaterials = originalMaterials
            });
        }
        return [.. renderersToBuild];
    }
    /// <summary>
    /// Runs on a worker task and only copies arrays and references, with no Unity API calls; every
    /// material slot receives the entity seed.
    /// </summary>
    private static EntityGlitchBuild BuildGlitch(EntityGlitchBuildRequest request)
    {
        List<RendererGlitchBuild> renderersToBuild = [];
        for (int rendererIndex = 0; rendererIndex < request.Renderers.Length; rendererIndex++)
        {
            RendererGlitchInput renderer = request.Renderers[rendererIndex];
            float[] materialSeeds = new float[renderer.OriginalMaterials.Length];
            for (int i = 0; i < materialSeeds.Length; i++)
            {
                materialSeeds[i] = request.EntitySeed;
            }
            renderersToBuild.Add(new RendererGlitchBuild
            {
                Renderer = renderer.Renderer,
                OriginalMaterials = renderer.OriginalMaterials,
                MaterialSeeds = materialSeeds
            });
        }
        return new EntityGlitchBuild
        {
            Version = request.Version,
            Kind = request.Kind,
            Enemy = request.Enemy,
            Player = request.Player,
            PlayerModel = request.PlayerModel,
            Renderers = [.. renderersToBuild]
        };
    }
    /// <summary>
    /// Failures are logged, and the pending mark is cleared only if no restore has happened since
    /// the request, because a restore has already cleared all pending entries.
    /// </summary>
    private async void BuildGlitchAsync(EntityGlitchBuildRequest request)
    {
        EntityGlitchBuild build;
        try
        {
            build = await Task.Run(() => BuildGlitch(request));
        }
        catch (System.Exception exception)
        {
            if (this != null && request.Version == glitchVersion) RemovePendingEntity(request.Kind, request.Enemy, request.Player, request.PlayerModel);
            Log.Error($"Failed to build entity glitch data: {exception}");
            return;
        }
        if (this == null) return;
        // After applying the build, the current strength is pushed and the pulse is started, so
        // the new materials match the others straight away.
        TrackGlitchBuild(build);
        float glitchStrength = GlitchStrength();
        UpdateGlitchMaterials(glitchStrength, GlitchFlicker(glitchStrength));
        StartGlitchPulse();
    }
    /// <summary>
    /// Validity is re-checked before each renderer. If the state changes partway through, the
    /// renderers already swapped are restored, so no half-glitched entity is left behind.
    /// </summary>
    private void TrackGlitchBuild(EntityGlitchBuild build)
    {
        if (!CanTrackGlitchBuild(build))
        {
            RemovePendingEntity(build);
            return;
        }
        TrackedEntity trackedEntity = new() { PlayerModel = build.PlayerModel };
        for (int i = 0; i < build.Renderers.Length; i++)
        {
            if (!CanTrackGlitchBuild(build))
            {
                RestoreTrackedEntity(trackedEntity);
                RemovePendingEntity(build);
                return;
            }
            TrackRenderer(build.Renderers[i], trackedEntity.Renderers);
        }
        // A RadMech's two material fields get their own glitch copies using the first renderer's
        // first seed; this happens only when at least one renderer was swapped, so there is always
        // a tracked entity to hold them.
        if (trackedEntity.Renderers.Count > 0 && build.Enemy is RadMechAI radMech)
        {
            Material[] originalMaterials = [radMech.defaultMat, radMech.spotlightMat];
            Material[] glitchMaterials = new Material[originalMaterials.Length];
            float[] originalClipThresholds = new float[originalMaterials.Length];
            bool[] alphaClipMaterials = new bool[originalMaterials.Length];
            float glitchStrength = GlitchStrength();
            for (int i = 0; i < originalMaterials.Length; i++)
            {
                Material originalMaterial = originalMaterials[i];
                if (originalMaterial == null || originalMaterial.shader == null || originalMaterial.shader.name != "HDRP/Lit")
                {
                    glitchMaterials[i] = originalMaterial;
                    continue;
                }
                glitchMaterials[i] = CreateGlitchMaterial(
                    originalMaterial,
                    build.Renderers[0].MaterialSeeds[0],
                    glitchStrength,
                    out float originalClipThreshold,
                    out bool alphaClipped
                );
                originalClipThresholds[i] = originalClipThreshold;
                alphaClipMaterials[i] = alphaClipped;
            }
            // Writing the copies into the fields means the game's later swaps between the default
            // and spotlight materials pick glitch versions.
            radMech.defaultMat = glitchMaterials[0];
            radMech.spotlightMat = glitchMaterials[1];
            trackedEntity.RadMech = new TrackedRadMech
            {
                Enemy = radMech,
                OriginalMaterials = originalMaterials,
                GlitchMaterials = glitchMaterials,
                OriginalAlphaClipThresholds = originalClipThresholds,
                AlphaClipMaterials = alphaClipMaterials
            };
        }
        // Pending is cleared in every case. An entity with no swapped renderers is dropped without
        // restore, since nothing was changed and the RadMech block did not run.
        RemovePendingEntity(build);
        if (trackedEntity.Renderers.Count == 0) return;
        if (build.Kind == TrackedEntityKind.Enemy && build.Enemy != null && !trackedEnemies.ContainsKey(build.Enemy))
        {
            trackedEnemies.Add(build.Enemy, trackedEntity);
            return;
        }
        if (build.Kind == TrackedEntityKind.Player && build.Player != null && !trackedPlayers.ContainsKey(build.Player))
        {
            trackedPlayers.Add(build.Player, trackedEntity);
            return;
        }
        // Reached when the key is null or already tracked, so the new swap is undone and only the
        // existing entry remains.
        RestoreTrackedEntity(trackedEntity);
    }
    /// <summary>
    /// Fails on a replaced state, missing templates or an old version. For players it also requires
    /// that the pending and recorded bodies still match the built one: a vanilla-body build is
    /// valid only while no replacement is recorded.
    /// </summary>
    private bool CanTrackGlitchBuild(EntityGlitchBuild build)
    {
        if (activeState != this
            || entityGlitchOpaqueMaterial == null
            || entityGlitchTransparentMaterial == null
            || build.Version != glitchVersion) return false;
        if (build.Kind == TrackedEntityKind.Enemy)
        {
            return build.Enemy != null
                && !build.Enemy.isEnemyDead
                && pendingEnemies.Contains(build.Enemy)
                && !trackedEnemies.ContainsKey(build.Enemy);
        }
        return build.Player != null
            && ConfigManager.EntityGlitchPlayerModels.Value
            && pendingPlayers.Contains(build.Player)
            && pendingPlayerModels.TryGetValue(build.Player, out GameObject pendingModel)
            && pendingModel == build.PlayerModel
            && !trackedPlayers.ContainsKey(build.Player)
            && build.Player.isPlayerControlled
            && !build.Player.isPlayerDead
            && build.Player != GameNetworkManager.Instance.localPlayerController
            && (build.PlayerModel == null
                ? !modelReplacementBodies.ContainsKey(build.Player)
                : modelReplacementBodies.TryGetValue(build.Player, out GameObject model) && model == build.PlayerModel);
    }
    private void RemovePendingEntity(EntityGlitchBuild build)
    {
        RemovePendingEntity(build.Kind, build.Enemy, build.Player, build.PlayerModel);
    }

    /// <summary>
    /// An enemy's pending entry is always cleared. A player's entry is cleared only when it still
    /// names this model, so a newer request for another body keeps its mark.
    /// </summary>
    private void RemovePendingEntity(TrackedEntityKind kind, EnemyAI enemy, PlayerControllerB player, GameObject playerModel)
    {
        if (kind == TrackedEntityKind.Enemy && enemy != null)
        {
            pendingEnemies.Remove(enemy);
            return;
        }
        if (player != null && pendingPlayerModels.TryGetValue(player, out GameObject expectedModel) && expectedModel == playerModel)
        {
            pendingPlayers.Remove(player);
            pendingPlayerModels.Remove(player);
        }
    }

    /// <summary>
    /// The blacklist string is parsed from config on every call; an enemy with no enemyType or no
    /// Dawn info is never treated as blacklisted.
    /// </summary>
    private static bool IsEnemyBlacklisted(EnemyAI enemy)
    {
        if (enemy.enemyType == null) return false;
        HashSet<Dawn.NamespacedKey<Dawn.DawnEnemyInfo>> blacklist = Utils.DawnConfigUtils.ParseNamespacedKeySet<Dawn.DawnEnemyInfo>(ConfigManager.EntityGlitchEnemyBlacklist.Value);
        Dawn.DawnEnemyInfo enemyInfo = enemy.enemyType.GetDawnInfo();
        return enemyInfo != null && blacklist.Contains(enemyInfo.TypedKey);
    }

    /// <summary>
    /// A renderer with no HDRP/Lit material is left untouched and untracked. Otherwise the whole
    /// array is assigned at once, keeping null and non-Lit slots in place.
    /// </summary>
    private void TrackRenderer(RendererGlitchBuild build, List<TrackedRenderer> trackedRenderers)
    {
        if (build.Renderer == null) return;
        Material[] glitchMaterials = new Material[build.OriginalMaterials.Length];
        float[] originalClipThresholds = new float[build.OriginalMaterials.Length];
        bool[] alphaClipMaterials = new bool[build.OriginalMaterials.Length];
        float glitchStrength = GlitchStrength();
        bool replacedAnyMaterial = false;
        for (int i = 0; i < build.OriginalMaterials.Length; i++)
        {
            Material originalMaterial = build.OriginalMaterials[i];
            if (originalMaterial == null)
            {
                glitchMaterials[i] = null;
                continue;
            }
            if (originalMaterial.shader == null || originalMaterial.shader.name != "HDRP/Lit")
            {
                glitchMaterials[i] = originalMaterial;
                continue;
            }
            Material glitchMaterial = CreateGlitchMaterial(
                originalMaterial,
                build.MaterialSeeds[i],
                glitchStrength,
                out float originalClipThreshold,
                out bool alphaClipped
            );
            glitchMaterials[i] = glitchMaterial;
            originalClipThresholds[i] = originalClipThreshold;
            alphaClipMaterials[i] = alphaClipped;
            replacedAnyMaterial = true;
        }
        if (!replacedAnyMaterial) return;
        build.Renderer.sharedMaterials = glitchMaterials;
        trackedRenderers.Add(new TrackedRenderer
        {
            Renderer = build.Renderer,
            OriginalMaterials = build.OriginalMaterials,
            GlitchMaterials = glitchMaterials,
            OriginalAlphaClipThresholds = originalClipThresholds,
            AlphaClipMaterials = alphaClipMaterials
        });
    }
    /// <summary>
    /// The template is chosen by transparency, which is set either by the keyword or by a
    /// _SurfaceType above 0.5. The source's textures, colours and surface values are then copied
    /// in, and the original clip threshold is returned for later lerping.
    /// </summary>
    private Material CreateGlitchMaterial(Material originalMaterial, float materialSeed, float glitchStrength, out float originalAlphaClipThreshold, out bool alphaClipMaterial)
    {
        bool transparentSource = originalMaterial.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")
            || (originalMaterial.HasProperty(surfaceTypePropertyId) && originalMaterial.GetFloat(surfaceTypePropertyId) > 0.5f);
        bool alphaClipSource = originalMaterial.IsKeywordEnabled("_ALPHATEST_ON")
            || (originalMaterial.HasProperty(alphaCutoffEnablePropertyId) && originalMaterial.GetFloat(alphaCutoffEnablePropertyId) > 0.5f);
        Material template = transparentSource
            ? entityGlitchTransparentMaterial
            : entityGlitchOpaqueMaterial;
        Material glitchMaterial = new(template);
        originalAlphaClipThreshold = MaterialUtils.CopyOriginalMaterialProperties(
            originalMaterial,
            glitchMaterial,
            originalMaterialPropertyIds,
            effectMaterialPropertyIds,
            glitchAlphaClipThreshold
        );
        MaterialUtils.CopyFromFirstProperty(
            originalMaterial,
            glitchMaterial,
            baseTextureSourcePropertyIds,
            baseTexturePropertyId,
            MaterialPropertyCopyKind.Texture,
            Texture2D.whiteTexture
        );
        MaterialUtils.CopyFromFirstProperty(
            originalMaterial,
            glitchMaterial,
            baseColorSourcePropertyIds,
            baseColorTintPropertyId,
            MaterialPropertyCopyKind.Color
        );
        MaterialUtils.CopyFromFirstProperty(
            originalMaterial,
            glitchMaterial,
            normalTextureSourcePropertyIds,
            normalTexturePropertyId,
            MaterialPropertyCopyKind.Texture
        );
        MaterialUtils.CopyFromFirstProperty(
            originalMaterial,
            glitchMaterial,
            normalScaleSourcePropertyIds,
            normalScalePropertyId,
            MaterialPropertyCopyKind.Float
        );
        MaterialUtils.CopyFromFirstProperty(
            originalMaterial,
            glitchMaterial,
            smoothnessSourcePropertyIds,
            smoothnessPropertyId,
            MaterialPropertyCopyKind.Float
        );
        // Stores scale in xy and offset in zw, following Unity's _ST convention; scale (2,2) with
        // offset (0.5,0) becomes (2,2,0.5,0).
        Vector2 textureScale = glitchMaterial.GetTextureScale(baseTexturePropertyId);
        Vector2 textureOffset = glitchMaterial.GetTextureOffset(baseTexturePropertyId);
        glitchMaterial.SetVector(baseTextureSTPropertyId, new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y));
        textureScale = glitchMaterial.GetTextureScale(maskMapPropertyId);
        textureOffset = glitchMaterial.GetTextureOffset(maskMapPropertyId);
        glitchMaterial.SetVector(maskMapSTPropertyId, new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y));
        textureScale = glitchMaterial.GetTextureScale(emissiveColorMapPropertyId);
        textureOffset = glitchMaterial.GetTextureOffset(emissiveColorMapPropertyId);
        glitchMaterial.SetVector(emissiveColorMapSTPropertyId, new Vector4(textureScale.x, textureScale.y, textureOffset.x, textureOffset.y));
        // Transparency takes precedence over alpha clipping, and the keywords and
        // _AlphaCutoffEnable are set to match the chosen surface mode on the template copy.
        if (transparentSource)
        {
            glitchMaterial.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            glitchMaterial.DisableKeyword("_ALPHATEST_ON");
            if (glitchMaterial.HasProperty(alphaCutoffEnablePropertyId))
            {
                glitchMaterial.SetFloat(alphaCutoffEnablePropertyId, 0f);
            }
        }
        else if (alphaClipSource)
        {
            glitchMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            glitchMaterial.EnableKeyword("_ALPHATEST_ON");
            if (glitchMaterial.HasProperty(alphaCutoffEnablePropertyId))
            {
                glitchMaterial.SetFloat(alphaCutoffEnablePropertyId, 1f);
            }
        }
        else
        {
            glitchMaterial.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            glitchMaterial.DisableKeyword("_ALPHATEST_ON");
            if (glitchMaterial.HasProperty(alphaCutoffEnablePropertyId))
            {
                glitchMaterial.SetFloat(alphaCutoffEnablePropertyId, 0f);
            }
        }
        if (glitchMaterial.HasProperty(surfaceTypePropertyId))
        {
            glitchMaterial.SetFloat(surfaceTypePropertyId, transparentSource ? 1f : 0f);
        }
        // Lets the shader know whether a real mask map was copied from the source material.
        bool sourceHasMaskMap = originalMaterial.HasProperty(maskMapPropertyId)
            && originalMaterial.GetTexture(maskMapPropertyId) != null;
        glitchMaterial.SetFloat(sourceHasMaskMapPropertyId, sourceHasMaskMap ? 1f : 0f);
        glitchMaterial.SetFloat(glitchStrengthPropertyId, glitchStrength);
        glitchMaterial.SetFloat(glitchFlickerPropertyId, GlitchFlicker(glitchStrength));
        glitchMaterial.SetFloat(entitySeedPropertyId, materialSeed);
        // Only opaque clipped materials get the glitch threshold, and PushGlitchToEntity updates
        // them from the same flag.
        alphaClipMaterial = !transparentSource && alphaClipSource;
        if (alphaClipMaterial)
        {
            glitchMaterial.SetFloat(alphaClipThresholdPropertyId, AlphaClipThreshold(originalAlphaClipThreshold, glitchStrength));
        }
        return glitchMaterial;
    }
    /// <summary>
    /// Applies the glitch copy that matches the spotlight state, index 1 when it is on, to the
    /// first skinned renderer, so the glitch look survives the game's material switch.
    /// </summary>
    internal static void RadMechMaterialChanged(RadMechAI enemy)
    {
        if (activeState == null || !activeState.trackedEnemies.TryGetValue(enemy, out TrackedEntity trackedEntity) || trackedEntity.RadMech == null) return;
        TrackedRadMech trackedEnemy = trackedEntity.RadMech;
        int materialIndex = enemy.spotlight.activeSelf ? 1 : 0;
        if (enemy.skinnedMeshRenderers.Length > 0 && trackedEnemy.GlitchMaterials[materialIndex] != null)
        {
            enemy.skinnedMeshRenderers[0].sharedMaterial = trackedEnemy.GlitchMaterials[materialIndex];
        }
    }

    /// <summary>
    /// Clearing the pending entry first means a build still in flight for this enemy fails
    /// CanTrackGlitchBuild.
    /// </summary>
    private void RemoveTrackedEnemy(EnemyAI enemy)
    {
        if (enemy == null) return;
        pendingEnemies.Remove(enemy);
        if (!trackedEnemies.TryGetValue(enemy, out TrackedEntity trackedEnemy)) return;
        RestoreTrackedEntity(trackedEnemy);
        trackedEnemies.Remove(enemy);
        StartGlitchPulse();
    }
    /// <summary>
    /// Stops any running pulse once nothing qualifies, and starts one only when none is running, so
    /// there is never more than one pulse loop.
    /// </summary>
    private void StartGlitchPulse()
    {
        if (!GlitchPulseReady())
        {
            CoroutineTools.Stop(coroutineOwner, ref glitchPulseCoroutine);
            return;
        }
        if (glitchPulseCoroutine == null) CoroutineTools.Restart(coroutineOwner, ref glitchPulseCoroutine, PulseGlitch());
    }
    /// <summary>
    /// With target 0.6, a Perlin sample of 0.75 and glitchFlicker 0.5: the centered value is 0.5,
    /// so strength is 0.6 + 0.5 × 0.12 × 0.6 = 0.636, and flicker is lerp(0.3, 0.75, 0.6) = 0.57.
    /// </summary>
    private IEnumerator PulseGlitch()
    {
        while (GlitchPulseReady())
        {
            float targetGlitchStrength = GlitchStrength();
            float fullGlitchWeight = targetGlitchStrength;
            float sourcePulse = Mathf.PerlinNoise(Time.time * FullGlitchPulseFrequency, 0.37f);
            float centeredPulse = (sourcePulse - 0.5f) * 2f;
            float glitchStrength = Mathf.Clamp01(targetGlitchStrength + centeredPulse * FullGlitchStrengthPulse * fullGlitchWeight);
            float flicker = Mathf.Lerp(GlitchFlicker(targetGlitchStrength), sourcePulse, fullGlitchWeight);
            UpdateGlitchMaterials(glitchStrength, flicker);
            yield return null;
        }
        glitchPulseCoroutine = null;
    }
    /// <summary>
    /// Tracked players count only while the player option is on, matching UpdateGlitchMaterials
    /// skipping them when it is off.
    /// </summary>
    private bool GlitchPulseReady()
    {
        bool hasTrackedEntities = trackedEnemies.Count > 0 || (ConfigManager.EntityGlitchPlayerModels.Value && trackedPlayers.Count > 0);
        return activeState == this
               && hasTrackedEntities
               && GlitchStrength() > 0.001f;
    }
    /// <summary>
    /// Dead enemies are restored during the loop and removed afterwards from the scratch list,
    /// since the dictionary cannot change during foreach.
    /// </summary>
    private void UpdateGlitchMaterials(float glitchStrength, float flicker)
    {
        removedEnemies.Clear();
        foreach (KeyValuePair<EnemyAI, TrackedEntity> pair in trackedEnemies)
        {
            if (pair.Key.isEnemyDead)
            {
                RestoreTrackedEntity(pair.Value);
                removedEnemies.Add(pair.Key);
                continue;
            }
            PushGlitchToEntity(pair.Value, glitchStrength, flicker);
        }
        for (int i = 0; i < removedEnemies.Count; i++)
        {
            trackedEnemies.Remove(removedEnemies[i]);
        }
        if (!ConfigManager.EntityGlitchPlayerModels.Value) return;
        foreach (TrackedEntity trackedPlayer in trackedPlayers.Values)
        {
            PushGlitchToEntity(trackedPlayer, glitchStrength, flicker);
        }
    }
    /// <summary>
    /// MaterialUtils.IsCreatedEffectMaterial, given the originals and the slot index, decides which
    /// slots receive values, and thresholds are updated only for slots flagged as alpha-clipped.
    /// </summary>
    private void PushGlitchToEntity(TrackedEntity trackedEntity, float glitchStrength, float flicker)
    {
        for (int rendererIndex = 0; rendererIndex < trackedEntity.Renderers.Count; rendererIndex++)
        {
            TrackedRenderer trackedRenderer = trackedEntity.Renderers[rendererIndex];
            for (int materialIndex = 0; materialIndex < trackedRenderer.GlitchMaterials.Length; materialIndex++)
            {
                Material glitchMaterial = trackedRenderer.GlitchMaterials[materialIndex];
                if (!MaterialUtils.IsCreatedEffectMaterial(glitchMaterial, trackedRenderer.OriginalMaterials, materialIndex)) continue;
                glitchMaterial.SetFloat(glitchStrengthPropertyId, glitchStrength);
                glitchMaterial.SetFloat(glitchFlickerPropertyId, flicker);
                if (trackedRenderer.AlphaClipMaterials[materialIndex])
                {
                    float originalClipThreshold = trackedRenderer.OriginalAlphaClipThresholds[materialIndex];
                    glitchMaterial.SetFloat(
                        alphaClipThresholdPropertyId,
                        AlphaClipThreshold(originalClipThreshold, glitchStrength)
                    );
                }
            }
        }
        if (trackedEntity.RadMech == null) return;
        for (int i = 0; i < trackedEntity.RadMech.GlitchMaterials.Length; i++)
        {
            Material glitchMaterial = trackedEntity.RadMech.GlitchMaterials[i];
            if (!MaterialUtils.IsCreatedEffectMaterial(glitchMaterial, trackedEntity.RadMech.OriginalMaterials, i)) continue;
            glitchMaterial.SetFloat(glitchStrengthPropertyId, glitchStrength);
            glitchMaterial.SetFloat(glitchFlickerPropertyId, flicker);
            if (trackedEntity.RadMech.AlphaClipMaterials[i])
            {
                glitchMaterial.SetFloat(
                    alphaClipThresholdPropertyId,
                    AlphaClipThreshold(trackedEntity.RadMech.OriginalAlphaClipThresholds[i], glitchStrength)
                );
            }
        }
    }

    /// <summary>
    /// With an original of 0.5, glitchAlphaClipThreshold 0.8 and strength 0.25, the result is 0.5 +
    /// 0.3 × 0.25 = 0.575; an original above 0.8 stays constant.
    /// </summary>
    private float AlphaClipThreshold(float originalAlphaClipThreshold, float glitchStrength)
    {
        float fullStrengthThreshold = Mathf.Max(originalAlphaClipThreshold, glitchAlphaClipThreshold);
        return Mathf.Lerp(originalAlphaClipThreshold, fullStrengthThreshold, glitchStrength);
    }

    /// <summary>
    /// Takes Utility.InstabilityProgress for the level between the start and full thresholds, then
    /// scales by maximumGlitchStrength; a progress of 0.5 with a maximum of 0.8 gives 0.4.
    /// </summary>
    private float GlitchStrength()
    {
        float normalizedInstability = Utility.InstabilityProgress(
            temporalInstabilityLevel,
            glitchStartInstability,
            fullGlitchInstability
        );
        return Mathf.Clamp01(normalizedInstability * maximumGlitchStrength);
    }

    private float GlitchFlicker(float glitchStrength)
    {
        return Mathf.Clamp01(glitchFlicker * glitchStrength);
    }
    /// <summary>
    /// Incrementing the version and clearing pending entries first makes every build still running
    /// be discarded when it completes.
    /// </summary>
    internal void RestoreAllTrackedRenderers()
    {
        CoroutineTools.Stop(coroutineOwner, ref glitchPulseCoroutine);
        glitchVersion++;
        pendingEnemies.Clear();
        pendingPlayers.Clear();
        pendingPlayerModels.Clear();
        foreach (TrackedEntity trackedEnemy in trackedEnemies.Values)
        {
            RestoreTrackedEntity(trackedEnemy);
        }
        trackedEnemies.Clear();
        RestoreTrackedPlayers();
    }
    private void RestoreTrackedPlayers()
    {
        pendingPlayers.Clear();
        pendingPlayerModels.Clear();
        foreach (TrackedEntity trackedPlayer in trackedPlayers.Values)
        {
            RestoreTrackedEntity(trackedPlayer);
        }
        trackedPlayers.Clear();
    }
    /// <summary>
    /// Originals are put back before the copies are destroyed, and destroyed renderers are skipped.
    /// The list is cleared and RadMech is nulled so a second call does nothing; for a RadMech, the
    /// fields and the currently shown material are reset.
    /// </summary>
    private static void RestoreTrackedEntity(TrackedEntity trackedEntity)
    {
        for (int rendererIndex = 0; rendererIndex < trackedEntity.Renderers.Count; rendererIndex++)
        {
            TrackedRenderer trackedRenderer = trackedEntity.Renderers[rendererIndex];
            if (trackedRenderer.Renderer != null) trackedRenderer.Renderer.sharedMaterials = trackedRenderer.OriginalMaterials;
            MaterialUtils.DestroyMaterials(trackedRenderer.GlitchMaterials, trackedRenderer.OriginalMaterials);
        }
        trackedEntity.Renderers.Clear();
        if (trackedEntity.RadMech == null) return;
        TrackedRadMech trackedEnemy = trackedEntity.RadMech;
        if (trackedEnemy.Enemy != null)
        {
            trackedEnemy.Enemy.defaultMat = trackedEnemy.OriginalMaterials[0];
            trackedEnemy.Enemy.spotlightMat = trackedEnemy.OriginalMaterials[1];
            trackedEnemy.Enemy.skinnedMeshRenderers[0].sharedMaterial = trackedEnemy.Enemy.spotlight.activeSelf
                ? trackedEnemy.OriginalMaterials[1]
                : trackedEnemy.OriginalMaterials[0];
        }
        MaterialUtils.DestroyMaterials(trackedEnemy.GlitchMaterials, trackedEnemy.OriginalMaterials);
        trackedEntity.RadMech = null;
    }
}
