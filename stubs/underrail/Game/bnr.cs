/*
 * Stand-in for the game's type bnr (not the real game): a message box: a title, a text, buttons
 * (cpk) and whom it tells the tag of the button pressed (eyp). a(..) makes one and puts it on
 * the parent given, or on the screen shown. A button pressed tells its tag and closes the box; a
 * box with a countdown tells the cancel tag and closes when it runs out.
 */
using System;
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
        g(title);
        for (int i = 0; buttons != null && i < buttons.Length; i++)
        {
            var button = new dak();
            var tag = buttons[i].a();
            button.g(buttons[i].b());
            button.o(buttons[i].c());
            button.d(new esj(120, 25));
            button.Location = new Point(20 + i * 140, 200);
            button.c((sender, e) => Answer(tag));
            aox(button);
        }
    }

    /// <summary>Tells the tag and closes the box.</summary>
    private void Answer(string tag)
    {
        var parent = ag();
        if (parent == null) return;
        parent.g(this);
        if (reply != null) reply.g0(tag);
    }

    /// <summary>Draws the box; a countdown runs with the game's time.</summary>
    public override void iv(e6d time, cp9 context)
    {
        base.iv(time, context);
        if (countdown <= 0) return;
        countdown -= time.a().ElapsedGameTime.TotalMilliseconds;
        if (countdown <= 0) Answer(cancelTag);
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
        if (on != null) on.aox(box);
        return box;
    }
}
