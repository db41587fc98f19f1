// Stand-in for ModelReplacementAPI (present only where the host lists it): a body replacement component that
// puts its replacement model on the player it belongs to.
namespace ModelReplacement;

public class BodyReplacementBase : MonoBehaviour
{
    public GameObject replacementModel;
    public PlayerControllerB controller;

    /// <summary>The model a replacement mod supplies (its subclass loads it from its assets).</summary>
    protected virtual GameObject LoadAssetsAndReturnModel() => null;

    /// <summary>Puts a copy of the supplied model on the player this component sits on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (controller == null) controller = GetComponent<PlayerControllerB>();
        var model = LoadAssetsAndReturnModel();
        if (model != null && controller != null) replacementModel = Instantiate(model, controller.transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy() { if (replacementModel != null) Destroy(replacementModel); }
}
