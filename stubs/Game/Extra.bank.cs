// Stands in for the game's classes: the members 006 (UI safety) looks up by reflection that the game stand-in does not
// have in that shape: the options popup's visibility as the getter method, and an ability's id and level getters.
public static partial class OptionPopup
{
    public static bool get_Show() { return Show; }
}

public partial class p
{
    public int AbilityID;
    public int get_AbilityID() { return AbilityID; }
    public int get_Level() { return Level; }
}
