/*
 * Stand-in for the game's type su (not the real game): the aspect of an entity that is under
 * another's control; l() lets go of it for a while and n() takes it up again.
 */
using Ouroboros.Common.Aspects;

public class su : Aspect<c5x>
{
    private bool held = true;

    public su(c5x owner) : base(owner) { }

    /// <summary>Lets go of the entity.</summary>
    public void l() { held = false; }

    /// <summary>Takes the entity up again.</summary>
    public void n() { held = true; }
}
