/*
 * Stand-in for the game's type c5o (not the real game): the player's order to talk to someone (given on the one to talk to).
 */
public class c5o : bad
{
    public c5o(object argument) : base(argument) { }
}
