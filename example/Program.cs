// The example: BepInEx loads the plug-in, then the game plays one Temporal Storm day as host, with the player
// inside the facility for part of it, and leaves. The plug-in's log lines print as they come, and the server
// and client instability once every in-game hour.
using System;
using Example;
using TemporalStormWeather.API;

var round = GameHost.StartShip(daysSpent: 3);
Console.WriteLine($"Landing on {round.Moon.PlanetName} (day {round.StartOfRound.gameStats.daysSpent}) under a Temporal Storm");
GameHost.Land(round);
int lastHour = -1;
float dayLength = round.TimeOfDay.totalTime / round.Moon.DaySpeedMultiplier;
GameHost.Run(dayLength, t =>
{
    // The player goes into the facility for the middle third of the day.
    bool inside = t > dayLength / 3f && t < dayLength * 2f / 3f;
    if (inside != round.LocalPlayer.isInsideFactory)
    {
        GameHost.SetPlayerInside(round, inside);
        Console.WriteLine(inside ? "-- The player enters the facility" : "-- The player leaves the facility");
    }
    HazardLog.Frame(round);
    if (round.TimeOfDay.hour == lastHour) return;
    lastHour = round.TimeOfDay.hour;
    TemporalInstabilityAPI.GetServerInstabilityLevel(out var server);
    TemporalInstabilityAPI.GetClientInstabilityLevel(out var client);
    Console.WriteLine($"{6 + lastHour,2}:00  server instability {server,6:0.0}  client instability {client,6:0.0}");
});
GameHost.Leave(round);
TemporalInstabilityAPI.GetServerInstabilityLevel(out var endServer);
TemporalInstabilityAPI.GetClientInstabilityLevel(out var endClient);
Console.WriteLine($"The ship has left: server instability {endServer:0.0}, client instability {endClient:0.0}");
GameHost.Quit(round);
