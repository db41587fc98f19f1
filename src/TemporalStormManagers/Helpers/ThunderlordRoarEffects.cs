/*
 * Defines combinable roar effects as bit flags: each member after None is a distinct power of two,
 * so values OR together.
 */
using System;

namespace TemporalStormWeather.TemporalStormManagers.Helpers;

[Flags]
internal enum ThunderlordRoarEffects
{
    None = 0,
    TimeBreak = 1,
    Landmines = 2,
    Turrets = 4,
    SteamValves = 8,
    LightFlicker = 16,
    Lightning = 32,
    Shockwave = 64,
    Apparatus = 128,
    EnemyStun = 256,
    LostSignal = 512,
    ShipLights = 1024,
    ItemEffects = 2048,
    ManeaterTransformation = 4096,
    EarthLeviathanEmergence = 8192
}
