/*
 * Central constants for the mod: the asset bundle's file name, the paths of assets inside it, and
 * namespaced keys. Each key joins the shared "temporalstorm" namespace with a const id string
 * through NamespacedKey.From. Keys for the weather effect, items and enemies carry their Dawn info
 * type. The three save-data keys are untyped.
 */
namespace TemporalStormWeather.Utils;

using Dawn;

internal static class Keys
{
    public const string DuskGUID = "LordaVex.TemporalStormWeather";

    /// <summary>
    /// File name that TemporalStormAssets.Load looks for in an "Assets" folder beside the plugin
    /// DLL.
    /// </summary>
    public const string AssetBundleName = "temporalstormotherassets";

    /// <summary>
    /// Asset paths are passed unchanged to AssetBundle.LoadAsset, so each must match the asset's
    /// path inside the bundle exactly or the load returns null.
    /// </summary>
    public const string ThunderlordRoarAuraPath = "Assets/LethalCompany/Mods/plugins/TemporalStormWeather/Content/Temporal Storm/VFX/ThunderlordRoarAura/ThunderlordRoarAura.vfx";

    public const string AirborneRustParticlesPath = "Assets/LethalCompany/Mods/plugins/TemporalStormWeather/Content/Temporal Storm/VFX/AirborneRustParticles/AirborneRustParticles.vfx"; // Temporal Storm/VFX/AirborneRustParticles/AirborneRustParticles.vfx路径
    
    public const string TemporalInstabilityNetworkPrefabPath = "Assets/LethalCompany/Mods/plugins/TemporalStormWeather/Content/Temporal Storm/TemporalInstabilityNetwork.prefab";
    
    /// <summary>
    /// Prefix for every key below, so changing it changes the identity of all of them at once.
    /// </summary>
    public const string Namespace = "temporalstorm";

    public const string TemporalStorm = "temporal_storm";
    /// <summary>
    /// Static readonly keys are built once, when the class is first used, from the const ids
    /// declared beside them.
    /// </summary>
    public static readonly NamespacedKey<DawnWeatherEffectInfo> TemporalStormWeather = NamespacedKey<DawnWeatherEffectInfo>.From(Namespace, TemporalStorm);

    public const string ItemEffects = "item_effects";
    /// <summary>
    /// Untyped NamespacedKey, unlike the typed keys used for weather, items and enemies.
    /// </summary>
    public static readonly NamespacedKey ItemEffectsSaveData = NamespacedKey.From(Namespace, ItemEffects);

    public const string ResonatorCylinder = "resonator_cylinder";
    public static readonly NamespacedKey ResonatorCylinderSaveData = NamespacedKey.From(Namespace, ResonatorCylinder);

    public const string ScalesOfJustice = "scales_of_justice";
    public static readonly NamespacedKey ScalesOfJusticeSaveData = NamespacedKey.From(Namespace, ScalesOfJustice);

    public const string TemporalGear = "temporal_gear";
    public static readonly NamespacedKey<DawnItemInfo> TemporalGearItem = NamespacedKey<DawnItemInfo>.From(Namespace, TemporalGear);

    public const string MadnessGear = "madness_gear";
    public static readonly NamespacedKey<DawnItemInfo> MadnessGearItem = NamespacedKey<DawnItemInfo>.From(Namespace, MadnessGear);

    public const string LocustEnemy = "locustenemy";
    public static readonly NamespacedKey<DawnEnemyInfo> LocustEnemyInfo = NamespacedKey<DawnEnemyInfo>.From(Namespace, LocustEnemy);

    public const string SawbladeLocustEnemy = "sawbladelocustenemy";
    public static readonly NamespacedKey<DawnEnemyInfo> SawbladeLocustEnemyInfo = NamespacedKey<DawnEnemyInfo>.From(Namespace, SawbladeLocustEnemy);

    public const string CorruptLocustEnemy = "corruptlocustenemy";
    public static readonly NamespacedKey<DawnEnemyInfo> CorruptLocustEnemyInfo = NamespacedKey<DawnEnemyInfo>.From(Namespace, CorruptLocustEnemy);
}
