// Stands in for the game's weapon members that 013's reload plan reaches by reflection: the weapon's reload timers (set
// in 100 ns ticks) and its mode (reloading while its clip is being filled, else ready or its spin's).
public partial class cn
{
    public void set_ReloadTime(int value) { ReloadTime = value; }
    public void set_ReloadSingleTime(int value) { ReloadSingleTime = value; }
    public WeaponState2 get_WeaponMode() { return Filling ? WeaponState2.Reloading : Mode; }
}
