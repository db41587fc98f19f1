/*
 * Small shared helpers. They repoint a position constraint, clamp an instability value to 0–100
 * and map it to 0–1, find the local player's active camera and whether they are inside, and draw a
 * float from a System.Random. When the local player is dead, the camera and inside checks follow
 * the spectating view where one exists.
 */
namespace TemporalStormWeather.Utils;

using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Animations;

internal static class Utility
{
    public static void BindPositionConstraint(PositionConstraint positionConstraint, Transform sourceTransform)
    {
        // 如果 constraint 没有 source，直接返回
        if (positionConstraint.sourceCount <= 0)
        {
            return;
        }

        // 读取第一个 source 的信息
        ConstraintSource source = positionConstraint.GetSource(0);
        // When the constraint already follows this transform, it returns early and skips the
        // SetSource write.
        if (source.sourceTransform == sourceTransform)
        {
            return;
        }

        // 把 constraint 的参考对象改成想跟随的那个 transform
        source.sourceTransform = sourceTransform;  // 注意：这是改结构体里的字段，不会自动写回!
        // 把修改后的 source 写回 constraint
        positionConstraint.SetSource(0, source);  // 注意：写回到组件上
    }

    public static float ClampInstability(float value)
    {
        // Instability is kept on a 0 to 100 scale.
        return Mathf.Clamp(value, 0f, 100f);
    }


    /// <param name="startLevel">“开始受影响”的阈值</param>
    /// <param name="fullLevel">“进度达到1”的阈值</param>
    public static float InstabilityProgress(float temporalInstabilityLevel, float startLevel, float fullLevel)
    {
        // Example: with startLevel 20 and fullLevel 60, a level of 40 gives 0.5, a level of 10
        // gives 0 and a level of 80 gives 1. Unity returns 0 when the two thresholds are equal.
        return Mathf.InverseLerp(startLevel, fullLevel, temporalInstabilityLevel); // 当前不稳定度映射到 0~1，但还会被 Clamp 限制在 0~1
    }

    public static Camera? PlayerCamera()
    {
        GameNetworkManager networkManager = GameNetworkManager.Instance;
        // Returns null before a local player exists, for example outside a session.
        if (networkManager == null || networkManager.localPlayerController == null)
        {
            return null;
        }

        PlayerControllerB localPlayer = networkManager.localPlayerController;
        StartOfRound round = StartOfRound.Instance;
        // A dead player sees through the spectate camera when one exists; otherwise the gameplay
        // camera is still returned.
        if (localPlayer.isPlayerDead && round != null && round.spectateCamera != null)
        {
            return round.spectateCamera;
        }

        return localPlayer.gameplayCamera;
    }

    public static bool IsInsideFactory()
    {
        GameNetworkManager networkManager = GameNetworkManager.Instance;
        if (networkManager == null || networkManager.localPlayerController == null)
        {
            return false;
        }

        PlayerControllerB localPlayer = networkManager.localPlayerController;
        // While dead, the player's inside state follows the spectated player; with no spectated
        // player, it falls back to the local player's own flag.
        if (localPlayer.isPlayerDead && localPlayer.spectatedPlayerScript != null)
        {
            return localPlayer.spectatedPlayerScript.isInsideFactory;
        }

        return localPlayer.isInsideFactory;
    }

    public static float RandomRange(System.Random random, float minimum, float maximum)
    {
        // NextDouble gives t in [0, 1), so results run from minimum toward maximum; for example, t
        // = 0.25 with 2 and 10 gives 4. Draws come from the passed generator rather than
        // UnityEngine.Random.
        return Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
    }
}
