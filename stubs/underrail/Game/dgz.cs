/*
 * Stand-in for the game's type dgz (not the real game): the game-over screen; cr(f8) is what the
 * player's death calls to bring it up.
 */
public class dgz : euz
{
    private bool over;

    /// <summary>The player died: the game is over.</summary>
    private void cr(f8 death)
    {
        over = true;
    }
}
