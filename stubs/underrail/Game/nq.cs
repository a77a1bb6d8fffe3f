/*
 * Stand-in for the game's type nq (not the real game): a monitor reports that it started seeing
 * a character.
 */
using Ouroboros.Common.Aspects;

public class nq : epm
{
    public nq(c5x who, Aspect<c5x> monitor) : base(who, monitor) { }
}
