/*
 * Stand-in for the game's WeaponKey (not the real game): a character's two weapon sets.
 */
namespace TimelapseVertigo.Rules.Characters
{
    public enum WeaponKey
    {
        Primary,
        Secondary,
    }
}
