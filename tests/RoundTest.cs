using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Example;
using TemporalStormWeather.API;

namespace TemporalStormWeather.Tests;

/// <summary>Helper: a test that plays a host round the way the example does, and ends the session after it.
/// Config values a test changes are put back.</summary>
public abstract class RoundTest : IDisposable
{
    readonly List<Action> restore = new();
    protected Round round;

    // The plug-in is loaded first, so config entries exist for Configure before StartShip.
    protected RoundTest() => GameHost.LoadPlugin();

    // Each round draws from the same random state, so a test sees the same map seed whatever ran before it.
    protected Round StartShip(int daysSpent = 0)
    {
        UnityEngine.Random.InitState(1234);
        return round = GameHost.StartShip(daysSpent);
    }

    protected void Configure<T>(ConfigEntry<T> entry, T value)
    {
        var old = entry.Value;
        restore.Add(() => entry.Value = old);
        entry.Value = value;
    }

    /// <summary>Runs once the session has ended (before config values are put back).</summary>
    protected void AfterTest(Action action) => restore.Insert(0, action);

    protected static float Server() { TemporalInstabilityAPI.GetServerInstabilityLevel(out var v); return v; }
    protected static float Client() { TemporalInstabilityAPI.GetClientInstabilityLevel(out var v); return v; }

    public void Dispose()
    {
        if (round != null)
        {
            if (round.Weather.activeSelf) GameHost.Leave(round);
            GameHost.Quit(round);
        }
        foreach (var undo in restore) undo();
    }
}
