/*
 * Stand-in for the game's type cd0 (not the real game): the aspect of a solid thing on the map
 * (it blocks its tiles).
 */
using Ouroboros.Common.Aspects;

public class cd0 : Aspect<b0b>
{
    public cd0(b0b owner) : base(owner) { }
}
