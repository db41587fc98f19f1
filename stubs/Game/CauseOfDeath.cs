// Stand-in for the game's CauseOfDeath: the members the plug-in uses, with plain bodies doing what their names say.
public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned,
    Electrocution, Kicking, Burning, Stabbing, Fan, Inertia, Snipped,
}
