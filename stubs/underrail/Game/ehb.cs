/*
 * Stand-in for the game's type ehb (not the real game): the step of a zone change in which the
 * player arrives in the new zone; b4() runs it.
 */
public class ehb
{
    private bool arrived;

    public void b4()
    {
        arrived = true;
    }
}
