// Stand-in for ModelReplacementAPI (present only where the host lists it): a body replacement component that
// puts its replacement model on the player it belongs to.
namespace ModelReplacement;

public class BodyReplacementBase : MonoBehaviour
{
    public GameObject replacementModel;
    public PlayerControllerB controller;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { if (controller == null) controller = GetComponent<PlayerControllerB>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (replacementModel != null) Destroy(replacementModel); }
}
