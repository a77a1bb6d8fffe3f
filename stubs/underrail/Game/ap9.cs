/*
 * Stand-in for the game's type ap9 (not the real game): who did something, as messages and
 * attacks name it: a the character's name, d its unique id.
 */
using System;

public class ap9
{
    public string a;
    public Guid d;

    public ap9(efk character)
    {
        a = character.a0();
        d = character.be();
    }
}
