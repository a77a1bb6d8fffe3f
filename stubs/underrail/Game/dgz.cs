/*
 * Stand-in for the game's type dgz (not the real game): the game-over screen; cr(f8) is what the
 * player's death calls to bring it up (dgz(death) does).
 */
public class dgz : euz
{
    private bool over;

    public dgz() { }

    public dgz(f8 death)
    {
        cr(death);
    }

    /// <summary>The player died: the game is over.</summary>
    private void cr(f8 death)
    {
        over = true;
    }
}
