// Stand-in for the Coroner mod (present only where the host lists it): causes of death registered by key, and
// the cause set on a dead player.
namespace Coroner;

public struct AdvancedCauseOfDeath
{
    /// <summary>The registered causes by key (public for the stand-in only: tests clear what they registered).</summary>
    public static readonly Dictionary<string, AdvancedCauseOfDeath> Registry = new Dictionary<string, AdvancedCauseOfDeath>();
    public string LanguageKey { get; private set; }
    internal AdvancedCauseOfDeath(string key) { LanguageKey = key; }

    /// <summary>The registered cause with that key, or null when none was registered.</summary>
    public static AdvancedCauseOfDeath? Fetch(string key) =>
        key != null && Registry.TryGetValue(key, out var cause) ? cause : (AdvancedCauseOfDeath?)null;
}

public static class API
{
    static readonly Dictionary<PlayerControllerB, AdvancedCauseOfDeath> causes = new Dictionary<PlayerControllerB, AdvancedCauseOfDeath>();

    public static void Register(string key) => AdvancedCauseOfDeath.Registry[key] = new AdvancedCauseOfDeath(key);

    public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath? causeOfDeath)
    {
        if (causeOfDeath.HasValue) causes[player] = causeOfDeath.Value;
        else causes.Remove(player);
    }

    public static AdvancedCauseOfDeath? GetCauseOfDeath(PlayerControllerB player) =>
        player != null && causes.TryGetValue(player, out var cause) ? cause : (AdvancedCauseOfDeath?)null;
}
