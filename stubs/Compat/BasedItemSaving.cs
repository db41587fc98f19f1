// Stand-in for the BasedItemSaving mod (present only where the host lists it): surfaces registered as placeable
// object surfaces, and items it is told to leave out of its own saving.
namespace BasedItemSaving.API;

public static class PlaceableObjectsSurfaceRegistry
{
    static readonly HashSet<GrabbableObject> ignored = new HashSet<GrabbableObject>();
    /// <summary>Stand-in only: the registered surface types with their owner and landing rule.</summary>
    public static readonly Dictionary<Type, (string ownerId, bool allowCreatorToLandWherever)> Surfaces = new Dictionary<Type, (string, bool)>();

    public static void Register<T>(string ownerId, bool allowCreatorToLandWherever = true) =>
        Surfaces[typeof(T)] = (ownerId, allowCreatorToLandWherever);
    public static void Ignore(GrabbableObject item) { if (item != null) ignored.Add(item); }
    public static void Allow(GrabbableObject item) { if (item != null) ignored.Remove(item); }
    public static bool IsIgnored(GrabbableObject item) => item != null && ignored.Contains(item);
}
