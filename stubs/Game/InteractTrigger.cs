// Stand-in for the game's InteractTrigger: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable;
    public InteractEvent onInteract;
    public Sprite disabledHoverIcon;
    public string disabledHoverTip;
}
