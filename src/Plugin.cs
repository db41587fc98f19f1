/*
 * Loads the mod when the plug-in starts. Awake keeps the logger, binds the config, records which
 * optional mods are in the chainloader's list, and registers the Coroner and item-saving hooks
 * when those mods are present. It then applies every [HarmonyPatch] class in the Patches
 * namespace, and after each one PatchStackedTargets adds the targets of methods that carry several
 * [HarmonyPatch] attributes. The CullFactory and ModelReplacementAPI patch classes are applied
 * only when those mods are in the list. Round events, the item-effect save and the assets are set
 * up last, after all patching is done.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using TemporalStormWeather.Compat;
using TemporalStormWeather.Patches;
using TemporalStormWeather.TemporalStormManagers;
using TemporalStormWeather.Utils;

namespace TemporalStormWeather
{
    /// <summary>
    /// Soft dependencies make BepInEx load these mods first when they are installed, without
    /// requiring them, so the presence checks in Awake can see them.
    /// </summary>
    [BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
    [BepInDependency(CoronerGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(BasedItemSavingGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(CullFactoryGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(FacilityMeltdownGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ModelReplacementApiGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(ScandalLibGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency(StarlancerAIFixGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PLUGIN_GUID = MyPluginInfo.PLUGIN_GUID;
        internal const string CoronerGuid = "com.elitemastereric.coroner";
        internal const string BasedItemSavingGuid = "BasedItemSaving";
        internal const string CullFactoryGuid = "com.fumiko.CullFactory";
        internal const string FacilityMeltdownGuid = "me.loaforc.facilitymeltdown";
        internal const string ModelReplacementApiGuid = "meow.ModelReplacementAPI";
        internal const string ScandalLibGuid = "ScandalLib";
        internal const string StarlancerAIFixGuid = "AudioKnight.StarlancerAIFix";

        internal static ManualLogSource mls;
        internal static bool hasCoroner;
        internal static bool hasBasedItemSaving;
        internal static bool hasCullFactory;
        internal static bool hasFacilityMeltdown;
        internal static bool hasScandalLib;
        internal static bool hasStarlancerAIFix;

        private readonly Harmony harmony = new(PLUGIN_GUID);

        private void Awake()
        {
            mls = Logger;
            ConfigManager.BindConfigs();

            // Each flag is read once, here, so a mod added to the plug-in list after Awake is not
            // seen.
            hasCoroner = Chainloader.PluginInfos.ContainsKey(CoronerGuid);
            hasBasedItemSaving = Chainloader.PluginInfos.ContainsKey(BasedItemSavingGuid);
            hasCullFactory = Chainloader.PluginInfos.ContainsKey(CullFactoryGuid);
            hasFacilityMeltdown = Chainloader.PluginInfos.ContainsKey(FacilityMeltdownGuid);
            hasScandalLib = Chainloader.PluginInfos.ContainsKey(ScandalLibGuid);
            hasStarlancerAIFix = Chainloader.PluginInfos.ContainsKey(StarlancerAIFixGuid);

            if (hasCoroner) CoronerCompat.Register();
            if (hasBasedItemSaving) BasedItemSavingCompat.RegisterSurfaceExtensions();

            // The Patches/ classes; the compat patches bind to their mods' types, so only where those are present.
            foreach (Type type in typeof(Plugin).Assembly.GetTypes()
                         .Where(t => t.Namespace == typeof(StartOfRoundEvents).Namespace && t.IsDefined(typeof(HarmonyPatch), false)))
            {
                harmony.CreateClassProcessor(type).Patch();
                // The class processor runs first, so the check in PatchStackedTargets finds the
                // target it already patched and skips it.
                PatchStackedTargets(type);
            }
            if (hasCullFactory) harmony.CreateClassProcessor(typeof(CullFactoryCompat)).Patch();
            if (Chainloader.PluginInfos.ContainsKey(ModelReplacementApiGuid)) harmony.CreateClassProcessor(typeof(ModelReplacementAPICompat)).Patch();

            StartOfRoundEvents.Register();
            DawnSaveManager.InitItemEffectSave();
            TemporalStormAssets.Load();
            mls.LogInfo($"{MyPluginInfo.PLUGIN_NAME} {MyPluginInfo.PLUGIN_VERSION} loaded");
        }

        /// <summary>BepInEx's HarmonyX patches every method that stacked [HarmonyPatch] attributes on one patch method
        /// name; Lib.Harmony merges them into one target, so the others are patched here.</summary>
        private void PatchStackedTargets(Type patchType)
        {
            // Every stacked target is looked up on the type named by the class-level
            // [HarmonyPatch], so a type named in a method's own attribute plays no part in the
            // lookup.
            var targetType = patchType.GetCustomAttribute<HarmonyPatch>().info.declaringType;
            foreach (var method in AccessTools.GetDeclaredMethods(patchType))
            {
                var targets = method.GetCustomAttributes<HarmonyPatch>().ToList();
                // A method with one [HarmonyPatch] or none is left entirely to the class
                // processor.
                if (targets.Count < 2) continue;
                foreach (var target in targets)
                {
                    var original = AccessTools.Method(targetType, target.info.methodName, target.info.argumentTypes);
                    var patches = Harmony.GetPatchInfo(original);
                    // A target that already has this method as its prefix or postfix is skipped,
                    // which keeps the target the class processor patched from being patched twice.
                    if (patches != null && patches.Prefixes.Concat(patches.Postfixes).Any(patch => patch.PatchMethod == method)) continue;
                    // The patch's role comes only from the method's [HarmonyPrefix] or
                    // [HarmonyPostfix] attribute, not from its name, and a method marked with both
                    // is applied as both.
                    harmony.Patch(original,
                        prefix: method.IsDefined(typeof(HarmonyPrefix)) ? new HarmonyMethod(method) : null,
                        postfix: method.IsDefined(typeof(HarmonyPostfix)) ? new HarmonyMethod(method) : null);
                }
            }
        }
    }
}
