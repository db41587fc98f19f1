/*
 * Loads the mod's asset bundle once, from an Assets folder next to the DLL, and pulls two visual
 * effects and a network prefab out of it using the paths in Keys. The results are kept in static
 * fields. Until Load runs, or if a load fails, the accessors return null.
 */
namespace TemporalStormWeather.Utils;

using System.IO; // 提供读写文件和路径工具
using UnityEngine; // Unity 基础类型，如 AssetBundle、GameObject
using UnityEngine.VFX; // 负责处理和播放 VFX 的组件，可以让你在代码里控制和操作粒子

internal static class TemporalStormAssets
{
    private static AssetBundle? assetBundle; // 用当前程序集路径加 Assets/temporalstormotherassets
    private static VisualEffectAsset? thunderlordRoarAura; // 保存雷霆咆哮光环特效资源
    private static VisualEffectAsset? airborneRustParticles; // 保存悬浮生锈粒子资源
    internal static GameObject? temporalInstabilityNetworkPrefab; // 保存网络实例化预制体

    internal static void Load()
    {
        // Guard against loading the bundle twice; if LoadFromFile returned null, the next call
        // tries again.
        if (assetBundle != null)
        {
            return; // 已加载过
        }

        // 获取当前程序集的 DLL 文件路径
        string assemblyLocation = Path.GetDirectoryName(typeof(TemporalStormAssets).Assembly.Location)!;
        // For example, a DLL in plugins/Mod/ resolves to
        // plugins/Mod/Assets/temporalstormotherassets.
        string bundlePath = Path.Combine(assemblyLocation, "Assets", Keys.AssetBundleName);

        // 从文件加载 AssetBundle
        assetBundle = AssetBundle.LoadFromFile(bundlePath);

        // The null-conditional calls leave the fields null when the bundle failed to load, and the
        // checks below then log the missing effects.
        thunderlordRoarAura = assetBundle?.LoadAsset<VisualEffectAsset>(Keys.ThunderlordRoarAuraPath);
        airborneRustParticles = assetBundle?.LoadAsset<VisualEffectAsset>(Keys.AirborneRustParticlesPath);
        temporalInstabilityNetworkPrefab = assetBundle?.LoadAsset<GameObject>(Keys.TemporalInstabilityNetworkPrefabPath);

        // 检查资源是否成功加载
        if (thunderlordRoarAura == null)
        {
            Log.Error("Could not load the Thunderlord roar aura visual effect");
        }

        if (airborneRustParticles == null)
        {
            Log.Error("Could not load the Airborne Rust Particles visual effect");
        }
    }

    internal static VisualEffectAsset? ThunderlordRoarAura { get => thunderlordRoarAura; }
    internal static VisualEffectAsset? AirborneRustParticles { get => airborneRustParticles; }

}
