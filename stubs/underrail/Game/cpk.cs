/*
 * Stand-in for the game's type cpk (not the real game): one button of a message box: the tag
 * handed back when it is pressed, its text, and whether it can be pressed.
 */
public class cpk
{
    private readonly string tag;
    private readonly string text;
    private readonly bool enabled;

    public cpk(string tag, string text, bool enabled)
    {
        this.tag = tag;
        this.text = text;
        this.enabled = enabled;
    }

    /// <summary>The tag handed back when the button is pressed.</summary>
    public string a() { return tag; }

    /// <summary>The button's text.</summary>
    public string b() { return text; }

    /// <summary>Whether the button can be pressed.</summary>
    public bool c() { return enabled; }
}
