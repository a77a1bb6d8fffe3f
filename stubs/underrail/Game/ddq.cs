/*
 * Stand-in for the game's type ddq (not the real game): the keys an NPC's memory (bm6.y6()) keeps
 * its entries under; an is where it was last sent to look.
 */
public static class ddq
{
    public const string an = "InvestigateLocation";
}
