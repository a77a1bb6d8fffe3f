/*
 * Stand-in for the game's type c6x (not the real game): a requirement that the character has
 * reached a level.
 */
public class c6x : brl
{
    private readonly int level;

    public c6x(int level)
    {
        this.level = level;
    }

    public override bool MetBy(efk character) { return character.q() >= level; }

    public override string ToString() { return "level " + level; }
}
