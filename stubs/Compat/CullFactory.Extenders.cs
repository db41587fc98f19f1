namespace CullFactory.Extenders;

public partial class TeleportExtender
{
}
