/*
 * Stand-in for the game's PlayerHouseElement (not the real game): the parts of the player's house
 * whose state the game keeps (cc_ph_houseState).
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
    }
}
