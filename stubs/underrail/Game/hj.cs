/*
 * Stand-in for the game's type hj (not the real game): the step that runs the new game's rules
 * screen: a() opens it, a(sender, result) is called when it closes.
 */
public class hj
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
