// Stand-in for the game's Turret: the members the plug-in uses, with plain bodies doing what their names say.
public enum TurretMode { Detection, Charging, Firing, Berserk }

public class Turret : NetworkBehaviour
{
    public TurretMode turretMode;
    /// <summary>Every client puts the turret in that mode (3: berserk).</summary>
    public void SetToModeClientRpc(int mode) => SwitchTurretMode(mode);
    public void SwitchTurretMode(int mode) => turretMode = (TurretMode)mode;
}
