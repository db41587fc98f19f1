// Stand-in for the game's CaveDwellerAI: the members the plug-in uses, with plain bodies doing what their names say.
public class CaveDwellerAI : EnemyAI
{
    public bool inTransformingAnimation;
    public GameObject adultContainer;
    /// <summary>The baby Maneater grows into the adult.</summary>
    public void TransformIntoAdult() { if (adultContainer != null) adultContainer.SetActive(true); }
}
