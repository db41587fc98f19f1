// Stand-in for the game's EndOfGameStats: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class EndOfGameStats
{
    public int daysSpent;
}
