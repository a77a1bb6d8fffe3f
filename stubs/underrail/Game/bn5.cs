/*
 * Stand-in for the game's type bn5 (not the real game): the talk aspect of a character made in
 * the world, whose conversation is set after it is made (b(name)).
 */
public class bn5 : j7
{
    public bn5(c5x entity) : base(entity, entity.qe().ToString(), null) { }

    /// <summary>Sets the conversation it has of its own.</summary>
    public void b(string name) { dialog = name; }
}
