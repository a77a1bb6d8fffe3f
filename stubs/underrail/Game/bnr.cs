/*
 * Stand-in for the game's type bnr (not the real game): a message box: a title, a text, buttons
 * (cpk) and whom it tells the tag of the button pressed (eyp). a(..) makes one and puts it on
 * the parent given, or on the screen shown, its buttons stacked along its bottom (35 a button); a
 * click on one takes the box down and tells the tag.
 */
public class bnr : euz
{
    private readonly string title;
    private readonly string text;
    private readonly string acceptTag;
    private readonly string cancelTag;
    private readonly int countdown;
    private readonly cpk[] buttons;
    private readonly eyp reply;

    public bnr(string title, string text, string acceptTag, string cancelTag, int countdown, cpk[] buttons, eyp reply)
    {
        this.title = title;
        this.text = text;
        this.acceptTag = acceptTag;
        this.cancelTag = cancelTag;
        this.countdown = countdown;
        this.buttons = buttons;
        this.reply = reply;
    }

    /// <summary>Shows a message box: its size, whom it answers, title and text ({0} the seconds
    /// left), the tags of Enter and Escape (and of the countdown's end), its picture and font
    /// (null for none and the default), the countdown in milliseconds (0 for none), the buttons,
    /// the control it belongs to and the parent it is put on (null for the screen shown).</summary>
    public static bnr a(esj size, eyp reply, string title, string text, string acceptTag, string cancelTag,
        string picture, string font, int countdown, cpk[] buttons, euz owner, euz parent)
    {
        var box = new bnr(title, text, acceptTag, cancelTag, countdown, buttons, reply);
        box.d(size);
        for (int i = 0; i < buttons.Length; i++)
        {
            var choice = buttons[i];
            var button = new zt();
            button.g(choice.b());
            button.ze(choice.c());
            button.d(new esj(size.c - 20, 30));
            button.Location = new Microsoft.Xna.Framework.Point(10, size.d - 18 - (buttons.Length - i) * 35);
            button.c((sender, click) =>
            {
                if (box.ag() != null) box.ag().g(box);
                if (reply != null) reply.g0(choice.a());
            });
            box.aox(button);
        }
        var on = parent ?? (bjn.b() == null ? null : bjn.b().aau());
        if (on != null) on.aox(box);
        return box;
    }
}
