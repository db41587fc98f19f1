// Stand-in for the CullFactory mod (present only where the host lists it): its config entries and the
// TeleportExtender methods that set the camera's far clip plane.
namespace CullFactory
{
    public static class Config
    {
        public static ConfigEntry<bool> CullDistanceEnabled;
        public static ConfigEntry<float> CullDistance;
        public static ConfigEntry<float> SurfaceCullDistance;
    }
}

namespace CullFactory.Extenders
{
    public static class TeleportExtender
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetInitialFarClipPlane()
        {
            foreach (var player in StartOfRound.Instance?.allPlayerScripts ?? new PlayerControllerB[0]) UpdateFarPlane(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UpdateFarPlane(PlayerControllerB player)
        {
            if (player?.gameplayCamera == null || Config.CullDistanceEnabled == null || !Config.CullDistanceEnabled.Value) return;
            player.gameplayCamera.farClipPlane = player.isInsideFactory ? Config.CullDistance.Value : Config.SurfaceCullDistance.Value;
        }
    }
}
