/*
 * Stand-in for the game's type h1 (not the real game): the step that runs character creation:
 * a() opens the creation screen, a(sender, result) is called when the screen closes.
 */
public class h1
{
    private bool open;

    public void a()
    {
        open = true;
    }

    public void a(object sender, el5 result)
    {
        open = false;
    }
}
