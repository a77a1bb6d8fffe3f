/*
 * Stand-in for the game's type t3 (not the real game): a text entry box. A click gives it the
 * keyboard focus (the input service, d1a); while it has it, the keys going down type into it:
 * letters, digits and space, Back taking the last one away.
 */
using Microsoft.Xna.Framework.Input;

public class t3 : euz
{
    /// <summary>A click focuses the box.</summary>
    protected override void Click(b25 args)
    {
        base.Click(args);
        var input = bpo.GetService<d1a>();
        if (input != null) input.aa4(this);
    }

    /// <summary>A key went down while the box has the focus.</summary>
    internal void Typed(Keys key, bool shift)
    {
        var text = ai() ?? string.Empty;
        if (key == Keys.Back) { if (text.Length > 0) g(text.Substring(0, text.Length - 1)); }
        else if (key >= Keys.A && key <= Keys.Z) g(text + (char)((shift ? 'A' : 'a') + (key - Keys.A)));
        else if (key >= Keys.D0 && key <= Keys.D9) g(text + (char)('0' + (key - Keys.D0)));
        else if (key == Keys.Space) g(text + ' ');
    }
}
