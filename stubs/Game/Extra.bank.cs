// Stands in for the game's classes: the members 006 (UI safety) looks up by reflection that the game stand-in does not
// have in that shape: an ability's id and level getters.
public partial class p
{
    public int AbilityID;
    public int get_AbilityID() { return AbilityID; }
    public int get_Level() { return Level; }
}
