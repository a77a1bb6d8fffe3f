/*
 * Stand-in for the game's type akr (not the real game): the aspect of a security monitor or
 * terminal entity, the thing whose view a monitor window shows.
 */
public class akr : bim
{
    public akr() { }

    public akr(c5x owner) : base(owner) { }
}
