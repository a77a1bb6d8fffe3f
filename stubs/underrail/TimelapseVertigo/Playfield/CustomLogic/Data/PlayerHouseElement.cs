/*
 * Stand-in for the game's PlayerHouseElement (not the real game): the parts of the player's house
 * whose state the game keeps (cc_ph_houseState), the debris on each floor among them.
 */
namespace TimelapseVertigo.Playfield.CustomLogic.Data
{
    public enum PlayerHouseElement
    {
        Bed,
        Workbench,
        Storage,
        Lights,
        Door,
        MainFloorDebris,
        UpperFloorDebris,
        LowerFloorDebris,
    }
}
