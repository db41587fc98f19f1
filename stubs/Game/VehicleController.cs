// Stand-in for the game's VehicleController: the members the plug-in uses, with plain bodies doing what their names say.
public class VehicleController : NetworkBehaviour
{
    public bool magnetedToShip;
    public Rigidbody mainRigidbody;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnDisable() { }
    [MethodImpl(MethodImplOptions.NoInlining)] public void Start() { }
}
