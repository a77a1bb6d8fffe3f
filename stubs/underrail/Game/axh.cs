/*
 * Stand-in for the game's type axh (not the real game): the aspect of a machine entity (a
 * generator, a control panel), something used that works rather than holds.
 */
using Ouroboros.Common.Aspects;

public class axh : Aspect<b0b>
{
    public axh(b0b owner) : base(owner) { }
}
