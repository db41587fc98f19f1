// Stand-in for the game's SandWormAI: the members the plug-in uses, with plain bodies doing what their names say.
public class SandWormAI : EnemyAI
{
    public bool emerged;
    public bool inEmergingState;
    /// <summary>The Earth Leviathan starts to emerge from the ground.</summary>
    public void StartEmergeAnimation() => inEmergingState = true;
}
