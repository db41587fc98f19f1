/*
 * While enabled on a valid round, makes the storm sky elements visible and keeps the player
 * camera's far clip at 2000 outside or at the interior value inside. On disable, restores the far
 * clip it saved and hides those elements again. A static set of active instances lets the
 * camera-switch listener and CheckFarClip update every active manager from static code. LateUpdate
 * re-applies the outside far clip at most once per second.
 */
using System.Collections.Generic;
using TemporalStormWeather.Compat;
using TemporalStormWeather.TemporalStormManagers.RustLightning;
using TemporalStormWeather.TemporalStormManagers.Runtime;
using TemporalStormWeather.Utils;
using UnityEngine;
using UnityUtility = TemporalStormWeather.Utils.Utility;

namespace TemporalStormWeather.TemporalStormManagers;

internal class SkyboxManager : MonoBehaviour
{
    private const float FarClipRefreshSeconds = 1f;
    private const float VanillaInsideFarClipPlane = 400f;
    private const float OutsideFarClipPlane = 2000f;

    /// <summary>
    /// Registry of enabled managers, shared with the static far clip methods.
    /// </summary>
    private static readonly HashSet<SkyboxManager> activeSkyboxManagers = new();

    private Camera? localViewCamera;
    private float savedFarClipPlane;
    private float nextFarClipRefreshTime;
    private bool hasSavedFarClipPlane;
    private bool skyboxActive;

    private void OnEnable()
    {
        // An early return leaves skyboxActive false, so the matching OnDisable also does nothing.
        if (RoundManager.Instance == null)
        {
            return;
        }

        var viewCamera = UnityUtility.PlayerCamera();

        if (viewCamera == null)
        {
            return;
        }

        skyboxActive = true;
        activeSkyboxManagers.Add(this);
        StartOfRound.Instance.CameraSwitchEvent.AddListener(SetFarClipForLocalPlayer);

        localViewCamera = viewCamera;

        // The pre-storm far clip is saved once per enable cycle; RestoreSavedFarClipPlane clears
        // the flag, so the next enable saves again.
        if (!hasSavedFarClipPlane)
        {
            savedFarClipPlane = localViewCamera.farClipPlane;
            hasSavedFarClipPlane = true;
        }

        ThunderlordManager.SetThunderlordMeshesVisible(true);
        SkyGearState.SetTemporarySkyVisible(true);
        RustLightningManager.SetTemporarySkyVisible(true);
        SetFarClipForLocalPlayer();
    }

    private void OnDisable()
    {
        if (!skyboxActive)
        {
            return;
        }

        skyboxActive = false;
        activeSkyboxManagers.Remove(this);
        StartOfRound.Instance.CameraSwitchEvent.RemoveListener(SetFarClipForLocalPlayer);

        RestoreSavedFarClipPlane();
        ThunderlordManager.SetThunderlordMeshesVisible(false);
        SkyGearState.SetTemporarySkyVisible(false);
        RustLightningManager.SetTemporarySkyVisible(false);
        // This manager is already out of the set, so this call only re-applies far clips for other
        // managers that are still active.
        SetFarClipForLocalPlayer();
    }

    private void OnDestroy()
    {
        activeSkyboxManagers.Remove(this);
        // Remove does nothing if OnDisable has already removed this instance.
        StartOfRound.Instance.CameraSwitchEvent.RemoveListener(SetFarClipForLocalPlayer);

        localViewCamera = null;
        savedFarClipPlane = 0f;
        hasSavedFarClipPlane = false;
    }

    internal static void SetFarClipForLocalPlayer()
    {
        SyncFarClipForLocalPlayer(true);
    }

    private static void SyncFarClipForLocalPlayer(bool logChange)
    {
        var playerCamera = UnityUtility.PlayerCamera();

        if (playerCamera == null)
        {
            return;
        }

        // Each active manager re-targets the current player camera, because a camera switch can
        // change which camera that is.
        foreach (var skyboxManager in activeSkyboxManagers)
        {
            if (!skyboxManager.skyboxActive || !skyboxManager.hasSavedFarClipPlane)
            {
                continue;
            }

            skyboxManager.localViewCamera = playerCamera;
            skyboxManager.SetLocalViewFarClipPlane(
                skyboxManager.DesiredFarClipPlane(),
                logChange);
        }
    }

    /// <summary>
    /// Inside the factory, the given far clip replaces each manager's saved value and becomes what
    /// is restored later. Outside, it is ignored. Either way, the desired far clip is then
    /// re-applied.
    /// </summary>
    internal static void CheckFarClip(float farClipPlane)
    {
        var isInsideFactory = UnityUtility.IsInsideFactory();

        foreach (var skyboxManager in activeSkyboxManagers)
        {
            if (skyboxManager == null)
            {
                continue;
            }

            if (isInsideFactory)
            {
                skyboxManager.savedFarClipPlane = farClipPlane;
                skyboxManager.hasSavedFarClipPlane = true;
            }
        }

        SetFarClipForLocalPlayer();
    }

    private void LateUpdate()
    {
        // While the storm sky is active, the outside far clip is re-applied at most once per
        // second to override other code that changes it.
        if (!skyboxActive || Time.time < nextFarClipRefreshTime)
        {
            return;
        }

        nextFarClipRefreshTime = Time.time + FarClipRefreshSeconds;

        if (UnityUtility.IsInsideFactory())
        {
            return;
        }

        var playerCamera = UnityUtility.PlayerCamera();

        // Approximately skips the write when the value is already at the outside far clip.
        if (playerCamera != null && !Mathf.Approximately(playerCamera.farClipPlane, OutsideFarClipPlane))
        {
            playerCamera.farClipPlane = OutsideFarClipPlane;
        }
    }

    private void RestoreSavedFarClipPlane()
    {
        if (!hasSavedFarClipPlane)
        {
            return;
        }

        var restoreFarClipPlane = savedFarClipPlane;

        // When CullFactory's cull distance is enabled, its interior or surface far clip for the
        // current location is restored instead of the saved value.
        if (Plugin.hasCullFactory && CullFactoryCompat.CullDistanceEnabled())
        {
            restoreFarClipPlane = UnityUtility.IsInsideFactory()
                ? CullFactoryCompat.InteriorFarClipPlane()
                : CullFactoryCompat.SurfaceFarClipPlane();
        }

        SetLocalViewFarClipPlane(restoreFarClipPlane);
        localViewCamera = null;
        savedFarClipPlane = 0f;
        hasSavedFarClipPlane = false;
    }

    private float DesiredFarClipPlane()
    {
        if (UnityUtility.IsInsideFactory())
        {
            // For example, inside the factory without CullFactory's cull distance, the far clip is
            // 400.
            if (!Plugin.hasCullFactory || !CullFactoryCompat.CullDistanceEnabled())
            {
                return VanillaInsideFarClipPlane;
            }

            return CullFactoryCompat.InteriorFarClipPlane();
        }

        return OutsideFarClipPlane;
    }

    private void SetLocalViewFarClipPlane(float farClipPlane, bool logChange = true)
    {
        if (localViewCamera == null)
        {
            return;
        }

        // An unchanged value is neither written nor logged.
        if (Mathf.Approximately(localViewCamera.farClipPlane, farClipPlane))
        {
            return;
        }

        localViewCamera.farClipPlane = farClipPlane;
        if (logChange)
        {
            Log.Debug($"Player camera far clip set to {farClipPlane}");
        }
    }
}
