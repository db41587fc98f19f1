// Stand-in for the FacilityMeltdown mod (present only where the host lists it): its meltdown API.
namespace FacilityMeltdown.API;

public static class MeltdownAPI
{
    public static bool MeltdownStarted;
    /// <summary>Stand-in only: the plug-ins that started a meltdown, in order.</summary>
    public static readonly List<string> StartedBy = new List<string>();

    public static void StartMeltdown(string pluginGUID)
    {
        MeltdownStarted = true;
        StartedBy.Add(pluginGUID);
    }
}
