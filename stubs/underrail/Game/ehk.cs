/*
 * Stand-in for the game's type ehk (not the real game): a monitor reports that it stopped seeing
 * a character.
 */
using Ouroboros.Common.Aspects;

public class ehk : epm
{
    public ehk(c5x who, Aspect<c5x> monitor) : base(who, monitor) { }
}
