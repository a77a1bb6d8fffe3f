/*
 * Stand-in for the game's type to (not the real game): one of a character sheet's base
 * abilities, a Stat<int>: its name d(), base value f() that the creation and level-up steppers
 * read and set with a(int).
 */
using TimelapseVertigo.Rules.Characters;

public class to : Stat<int>
{
    public to(string name, int value) : base(name, value) { }
}
