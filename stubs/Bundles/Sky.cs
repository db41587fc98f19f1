// Stand-in for the sky parts of the Temporal Storm weather effect object in the mod's bundle: the storm sky
// (SkyboxManager), the screen warp custom pass volume and the rust lightning ring (its manager, bolt prefab
// and material). Blank art: the bolts' meshes are built at run time.
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.TemporalStormManagers.RustLightning;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Bundles
{
    public static class Sky
    {
        /// <summary>Adds the sky parts under the weather object and hands TemporalStorm its rust lightning settings.</summary>
        internal static void Build(GameObject root, TemporalStorm storm)
        {
            Weather.Child(root, "TemporalSky").AddComponent<SkyboxManager>();
            var warp = Weather.Child(root, "ScreenWarp").AddComponent<CustomPassVolume>();
            warp.injectionPoint = CustomPassInjectionPoint.AfterPostProcess;
            warp.customPasses.Add(new ScreenWarp { name = "TemporalScreenWarp" });

            var lightning = Weather.Constraint(root, "RustLightning");
            lightning.gameObject.AddComponent<RustLightningManager>();
            var bolt = GameObject.CreateAsset("RustLightningBolt");
            bolt.AddComponent<MeshFilter>();
            bolt.AddComponent<MeshRenderer>();
            storm.Set("rustLightning", new TemporalStorm.RustLightningSettings
            {
                PositionConstraint = lightning,
                BoltPrefab = bolt.AddComponent<RustLightningBolt>(),
                Material = new Material(new Shader { name = "TemporalStorm/RustLightning" }) { name = "RustLightning" },
            });
        }
    }
}
