/*
 * Stand-in for the game's type dha (not the real game): the aspect of a solid object that can be
 * walked through (one that does not block its tile).
 */
using Ouroboros.Common.Aspects;

public class dha : Aspect<c5x>
{
    public dha(c5x owner) : base(owner) { }
}
