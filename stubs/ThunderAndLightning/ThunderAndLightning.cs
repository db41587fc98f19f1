// Stand-in for Digital Ruby's Lightning Bolts (ThunderAndLightning): the prefab script keeps its settings and
// counts the bolts it is asked to create; nothing is drawn.
namespace DigitalRuby.ThunderAndLightning;

public struct RangeOfFloats
{
    public float Minimum;
    public float Maximum;
}

[Serializable]
public class LightningLightParameters
{
    public Color LightColor = Color.white;
}

public class LightningBoltScript : MonoBehaviour
{
    public Camera Camera;
    public bool MultiThreaded;
    public Color LightningTintColor = Color.white;
    public Color MainTrunkTintColor = Color.white;
    public Color GlowTintColor = Color.white;
    public float GlowWidthMultiplier = 4f;
}

public class LightningBoltPrefabScriptBase : LightningBoltScript
{
    public float AutomaticModeSeconds;
    public int Generations = 6;
    public int MaximumLightsPerBatch = 8;
    public LightningLightParameters LightParameters = new LightningLightParameters();
    public RangeOfFloats DurationRange = new RangeOfFloats { Minimum = 0.6f, Maximum = 1.2f };
    public RangeOfFloats TrunkWidthRange = new RangeOfFloats { Minimum = 0.1f, Maximum = 0.2f };
    /// <summary>Stand-in only: how many times bolts were created.</summary>
    public int BoltsCreated { get; private set; }
    public void CreateLightningBoltsNow() => BoltsCreated++;
}

public class LightningBoltPrefabScript : LightningBoltPrefabScriptBase
{
    public GameObject Source;
    public GameObject Destination;
}
