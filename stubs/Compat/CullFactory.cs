namespace CullFactory;

public partial class Config
{
    public static ConfigEntry<bool> CullDistanceEnabled;
    public static ConfigEntry<float> CullDistance;
    public static ConfigEntry<float> SurfaceCullDistance;
}
