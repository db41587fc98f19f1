/*
 * Thin wrappers over the BasedItemSaving placeable-surface registry. One call registers two
 * surface types under a shared id string. The others pass a grabbable item straight through to the
 * registry's ignore, allow and ignored-query calls.
 */
using BasedItemSaving.API;
using TemporalStormWeather.Unlockables;

namespace TemporalStormWeather.Compat
{
    internal static class BasedItemSavingCompat
    {
        internal static void RegisterSurfaceExtensions()
        {
            // Both surfaces use allowCreatorToLandWherever off and the same id string that the
            // meltdown start call in this document passes.
            PlaceableObjectsSurfaceRegistry.Register<ResonatorSurface>("LordaVex.TemporalStormWeather.Internals", allowCreatorToLandWherever: false);
            PlaceableObjectsSurfaceRegistry.Register<ScalesOfJustice>("LordaVex.TemporalStormWeather.Internals", allowCreatorToLandWherever: false);
        }

        internal static void Ignore(GrabbableObject item)
        {
            PlaceableObjectsSurfaceRegistry.Ignore(item);
        }

        internal static void Allow(GrabbableObject item)
        {
            PlaceableObjectsSurfaceRegistry.Allow(item);
        }

        internal static bool IsIgnored(GrabbableObject item)
        {
            return PlaceableObjectsSurfaceRegistry.IsIgnored(item);
        }
    }
}
