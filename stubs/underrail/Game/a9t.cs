/*
 * Stand-in for the game's type a9t (not the real game): a framed window with a title bar; f is its
 * frame, i the title bar's height.
 */
public class a9t : euz
{
    public object f;
    public int i = 22;
}
