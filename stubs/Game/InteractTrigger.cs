// Stand-in for the game's InteractTrigger: the members the plug-in uses, with plain bodies doing what their names say.
[Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public bool interactable;
    public InteractEvent onInteract;
    public Sprite disabledHoverIcon;
    public string disabledHoverTip;
    public string hoverTip;

    /// <summary>The player uses the trigger: its onInteract event runs with that player, if it can be used.</summary>
    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        onInteract?.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }
}
