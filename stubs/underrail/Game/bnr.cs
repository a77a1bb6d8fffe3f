/*
 * Stand-in for the game's type bnr (not the real game): a message box: a title, a text, buttons
 * (cpk) and whom it tells the tag of the button pressed (eyp). a(..) makes one, centred on the
 * parent given or on the screen shown, its buttons one a row (35 pixels each) at its foot: a press
 * tells the button's tag and closes the box. A box with a countdown tells the cancel tag and closes
 * when the game's time has run it out.
 */
using Microsoft.Xna.Framework;

public class bnr : euz
{
    private readonly string title;
    private readonly string text;
    private readonly string acceptTag;
    private readonly string cancelTag;
    private double countdown;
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

    /// <summary>Draws the box; its countdown runs with the game's time.</summary>
    public override void iv(e6d time, cp9 context)
    {
        base.iv(time, context);
        if (countdown <= 0) return;
        countdown -= time.a().ElapsedGameTime.TotalMilliseconds;
        if (countdown > 0 || ag() == null) return;
        ag().g(this);
        if (reply != null) reply.g0(cancelTag);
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
        var on = parent ?? (bjn.b() == null ? null : bjn.b().aau());
        for (int i = 0; i < (buttons == null ? 0 : buttons.Length); i++)
        {
            var pick = buttons[i];
            var button = new dak();
            button.g(pick.b());
            button.o(pick.c());
            button.d(new esj(size.c - 40, 30));
            button.Location = new Point(20, size.d - 10 - (buttons.Length - i) * 35);
            button.c((sender, e) =>
            {
                if (box.ag() != null) box.ag().g(box);
                if (reply != null) reply.g0(pick.a());
            });
            box.aox(button);
        }
        if (on != null)
        {
            box.Location = new Point((on.a3().c - size.c) / 2, (on.a3().d - size.d) / 2);
            on.aox(box);
        }
        return box;
    }
}
