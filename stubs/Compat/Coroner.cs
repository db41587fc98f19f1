namespace Coroner;

public partial struct AdvancedCauseOfDeath
{
    public static AdvancedCauseOfDeath? Fetch(string key) { return default; }
}
public partial class API
{
    public static void Register(string key) { }
    public static void SetCauseOfDeath(PlayerControllerB player, AdvancedCauseOfDeath? causeOfDeath) { }
}
