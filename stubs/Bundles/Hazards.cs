// Stand-in for the weather's hazard library in the mod's bundle (TemporalStormHazardLibrary).
using TemporalStormWeather.ScriptableObjects;
using UnityEngine;

namespace Bundles
{
    public static class Hazards
    {
        static TemporalStormHazardLibrary library;

        public static TemporalStormHazardLibrary Library()
        {
            if (library != null) return library;
            library = ScriptableObject.CreateInstance<TemporalStormHazardLibrary>();
            library.GearsPileSpawnCount = 0;
            return library;
        }
    }
}
