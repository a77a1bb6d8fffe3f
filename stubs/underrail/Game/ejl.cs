/*
 * Stand-in for the game's type ejl (not the real game): one answer row of the dialog window's
 * model (its 1-based number, its text, and what the row stands for).
 */
public class ejl
{
    private readonly int number;
    private readonly string text;
    private readonly int target;
    private readonly bool enabled;
    private readonly object tag;

    public ejl(int number, string text, int target, bool enabled, object tag)
    {
        this.number = number;
        this.text = text;
        this.target = target;
        this.enabled = enabled;
        this.tag = tag;
    }
}
