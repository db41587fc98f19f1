// Stand-in for the game's MeteorShowers: the members the plug-in uses, with plain bodies doing what their names say.
public class MeteorShowers : NetworkBehaviour
{
    /// <summary>Schedules tonight's meteor shower at a normalized time of day.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetStartMeteorShower()
    {
        if (TimeOfDay.Instance != null) TimeOfDay.Instance.meteorShowerAtTime = Random.Range(0.25f, 0.75f);
    }
}
