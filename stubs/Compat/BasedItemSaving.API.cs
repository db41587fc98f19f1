namespace BasedItemSaving.API;

public partial class PlaceableObjectsSurfaceRegistry
{
    public static bool IsIgnored(GrabbableObject item) { return default; }
    public static void Allow(GrabbableObject item) { }
    public static void Ignore(GrabbableObject item) { }
    public static void Register<T>(string ownerId, bool allowCreatorToLandWherever = true) { }
}
