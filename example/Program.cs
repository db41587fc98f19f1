// The example: BepInEx loads the plug-in, then the game plays one Temporal Storm day as host, with the player
// inside the facility for part of it, and leaves. The plug-in's log lines print as they come, the storm's warnings
// as they sound, and once every in-game hour the server and client instability, the storm loop playing and the
// ship hum's pitch; the Thunderlord roars when the level reaches 100.
using System;
using System.Linq;
using Example;
using TemporalStormWeather.API;

var round = GameHost.StartShip(daysSpent: 25);
Console.WriteLine($"Landing on {round.Moon.PlanetName} (day {round.StartOfRound.gameStats.daysSpent}) under a Temporal Storm");
GameHost.Land(round);
UnityEngine.AudioSource Sound(string path) => round.Weather.transform.Find(path).GetComponent<UnityEngine.AudioSource>();
if (Sound("LandingStinger").isPlaying) Console.WriteLine("-- The landing stinger plays");
var warning = Sound("Warnings/WarningSource");
UnityEngine.AudioClip lastWarning = null;
int lastHour = -1;
bool roared = false, playerDead = false;
float dayLength = round.TimeOfDay.totalTime / round.Moon.DaySpeedMultiplier;
GameHost.Run(dayLength, t =>
{
    // The player goes into the facility for the middle third of the day.
    bool inside = t > dayLength / 3f && t < dayLength * 2f / 3f;
    if (inside != round.LocalPlayer.isInsideFactory)
    {
        GameHost.SetPlayerInside(round, inside);
        Console.WriteLine(inside ? "-- The player enters the facility" : "-- The player leaves the facility");
        if (inside)
        {
            // The facility's apparatus, docked in its machinery: the player takes it.
            var apparatus = new UnityEngine.GameObject("LungApparatus").AddComponent<LungProp>();
            apparatus.transform.SetParent(round.RoundManager.mapPropsContainer.transform, false);
            apparatus.itemProperties = UnityEngine.ScriptableObject.CreateInstance<Item>();
            apparatus.itemProperties.itemName = "Apparatus";
            apparatus.isLungDocked = true;
            apparatus.EquipItem();
            Console.WriteLine("-- The player pulls the apparatus");
        }
    }
    if (!playerDead && round.LocalPlayer.isPlayerDead)
    {
        playerDead = true;
        Console.WriteLine($"-- The player dies ({round.LocalPlayer.causeOfDeath})");
    }
    // The Thunderlord's roar puts the player's fear to full.
    if (!roared && round.StartOfRound.fearLevel >= 1f)
    {
        roared = true;
        Console.WriteLine("-- The Thunderlord roars");
    }
    if (warning.isPlaying && warning.clip != lastWarning)
        Console.WriteLine($"-- Warning {(lastWarning = warning.clip).name} sounds at volume {warning.volume:0.00}");
    HazardLog.Frame(round);
    if (round.TimeOfDay.hour == lastHour) return;
    lastHour = round.TimeOfDay.hour;
    TemporalInstabilityAPI.GetServerInstabilityLevel(out var server);
    TemporalInstabilityAPI.GetClientInstabilityLevel(out var client);
    var loop = new[] { "Low", "Medium", "High", "Extreme" }.Select(n => Sound(n + "InstabilityLoop")).FirstOrDefault(l => l.isPlaying);
    Console.WriteLine($"{6 + lastHour,2}:00  server instability {server,6:0.0}  client instability {client,6:0.0}" +
                      $"  loop {loop?.name ?? "-",-22} {loop?.volume ?? 0f:0.00}  ship hum pitch {round.ShipAmbience.pitch:0.00}");
});
var sound = round.SoundManager;
Console.WriteLine($"Storm ambience played {sound.localAmbienceAudio.oneShots.Count} times, the game's own {sound.ambienceAudio.oneShots.Count}; " +
                  $"outside music playing: {sound.musicSource.isPlaying}, time-of-day music playing: {round.TimeOfDay.TimeOfDayMusic.isPlaying}");
GameHost.Leave(round);
TemporalInstabilityAPI.GetServerInstabilityLevel(out var endServer);
TemporalInstabilityAPI.GetClientInstabilityLevel(out var endClient);
Console.WriteLine($"The ship has left: server instability {endServer:0.0}, client instability {endClient:0.0}, ship hum pitch {round.ShipAmbience.pitch:0.00}");
GameHost.Quit(round);
