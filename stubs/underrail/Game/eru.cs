/*
 * Stand-in for the game's type eru (not the real game): who an ability is made ready for: a
 * reference to the acting creature's aspect.
 */
using Ouroboros.Playfield.References;

public class eru
{
    private readonly EntityAspectReference<amc, amc> actor;

    public eru(EntityAspectReference<amc, amc> actor) { this.actor = actor; }

    /// <summary>The acting creature.</summary>
    public amc a() { return actor == null ? null : actor.Aspect; }
}
