/*
 * Stand-in for the game's LockType (not the real game): a mechanical lock is picked, an
 * electronic one hacked.
 */
namespace TimelapseVertigo.Playfield.Locale
{
    public enum LockType
    {
        Lockpick,
        Hack,
    }
}
