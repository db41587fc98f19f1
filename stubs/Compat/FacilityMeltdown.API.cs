namespace FacilityMeltdown.API;

public partial class MeltdownAPI
{
    public static bool MeltdownStarted;
    public static void StartMeltdown(string pluginGUID) { }
}
