/*
 * Stand-in for the game's AutoEquipMode (not the real game): where an automatic equip puts a
 * weapon: the usual place or the secondary weapon set.
 */
namespace TimelapseVertigo.Generators.Items
{
    public enum AutoEquipMode
    {
        Normal,
        WeaponSecondary,
    }
}
