namespace ModelReplacement;

public partial class BodyReplacementBase
{
    public GameObject replacementModel;
    public PlayerControllerB controller;
}
