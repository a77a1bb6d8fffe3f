/*
 * Stand-in for the game's BlueprintCategory (not the real game): the crafting window's recipe
 * tabs; All shows every one.
 */
namespace TimelapseVertigo.Rules.Crafting
{
    public enum BlueprintCategory
    {
        All,
        Weapons,
        Armor,
        Grenades,
        Ammo,
        Medicine,
        Traps,
        Devices,
        Processing,
    }
}
