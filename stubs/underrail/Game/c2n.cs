/*
 * Stand-in for the game's type c2n (not the real game): how an owned thing may be used: only by
 * its owners, or also by anyone in good standing with the owning faction.
 */
public enum c2n
{
    OwnersOnly,
    AccessWithFactionStanding,
}
