using UnityEngine;

namespace TemporalStormWeather.Utils
{
    // Identifies the material property type.
    internal enum MaterialPropertyCopyKind
    {
        /// <summary>
        /// Float is 0, so an unset copy kind reads as Float.
        /// </summary>
        Float,
        Color,
        Texture
    }
}
