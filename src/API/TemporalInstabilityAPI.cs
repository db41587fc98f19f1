using TemporalStormWeather.TemporalStormManagers;

namespace TemporalStormWeather.API;

/// <summary>
/// Chooses which level a registered receiver is fed: the server-side instability or the client-side
/// instability.
/// </summary>
public enum TemporalInstabilityFeed
{
    Server,
    Client
}


/// <summary>
/// Implemented by other mods to be handed instability levels after registering with a feed.
/// </summary>
public interface ITemporalInstability
{
    void SetTemporalInstabilityLevel(float temporalInstabilityLevel);
}



/// <summary>
/// Public entry point for other mods. Every member forwards its arguments unchanged to
/// TemporalInstabilityManager, so ranges, null handling, duplicates and any server-only checks are
/// decided there, not here.
/// </summary>
public static class TemporalInstabilityAPI
{
    // Registers an implementation for live instability updates.
    public static void Register(ITemporalInstability receiver, TemporalInstabilityFeed feed)
    {
        TemporalInstabilityManager.Register(receiver, feed);
    }

    // Removes a previously registered instability receiver.
    public static void Unregister(ITemporalInstability receiver)
    {
        TemporalInstabilityManager.Unregister(receiver);
    }

    // Sets the server instability level.
    public static void SetServerInstabilityLevel(float temporalInstabilityLevel)
    {
        TemporalInstabilityManager.SetServerInstabilityLevel(temporalInstabilityLevel);
    }

    // Reduces the server instability level.
    public static void ReduceServerInstability(float amount)
    {
        TemporalInstabilityManager.ReduceServerInstability(amount);
    }

    // Increases the server instability level.
    public static void IncreaseServerInstability(float amount)
    {
        TemporalInstabilityManager.IncreaseServerInstability(amount);
    }

    // Sets a client-side instability contribution for the given source.
    public static void SetClientInstabilityAddition(object source, float temporalInstabilityAddition)
    {
        TemporalInstabilityManager.SetClientInstabilityAddition(source, temporalInstabilityAddition);
    }

    // Removes a client-side instability contribution.
    public static void ClearClientInstabilityAddition(object source)
    {
        TemporalInstabilityManager.ClearClientInstabilityAddition(source);
    }

    // Marks the storm round as active or inactive.
    public static void SetTemporalStormRoundActive(bool active)
    {
        TemporalInstabilityManager.SetTemporalStormRoundActive(active);
    }

    // Adds one apparatus instability contribution.
    public static void AddApparatusInstability()
    {
        TemporalInstabilityManager.AddApparatusInstability();
    }

    // Gets the client instability level.
    public static bool GetClientInstabilityLevel(out float temporalInstabilityLevel)
    {
        return TemporalInstabilityManager.GetClientInstabilityLevel(out temporalInstabilityLevel);
    }

    // Gets the server instability level.
    public static bool GetServerInstabilityLevel(out float temporalInstabilityLevel)
    {
        return TemporalInstabilityManager.GetServerInstabilityLevel(out temporalInstabilityLevel);
    }

    // Sends a temporal ambience clip.
    public static bool SendTemporalAmbience(int category, int clipIndex, float volume)
    {
        return TemporalInstabilityManager.SendTemporalAmbience(category, clipIndex, volume);
    }
    // Resets the instability levels.
    public static void ResetTemporalInstabilityLevels()
    {
        TemporalInstabilityManager.ResetTemporalInstabilityLevels();
    }
}
