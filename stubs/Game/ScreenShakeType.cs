// Stand-in for the game's ScreenShakeType: the members the plug-in uses, with plain bodies doing what their names say.
public enum ScreenShakeType
{
    Small, Big, Long, VeryStrong,
}
