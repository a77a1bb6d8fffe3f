/*
 * Stand-in for the game's type ax8 (not the real game): one side of a dialog (the speaker), by
 * the id of the character.
 */
public class ax8
{
    private readonly string id;

    public ax8(string id) { this.id = id; }
}
