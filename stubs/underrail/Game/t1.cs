/*
 * Stand-in for the game's type t1 (not the real game): the options dialog. Its tab strip (u)
 * holds the pages; rows are laid on the current page (s) from its left edge (e) at the running y (r): a
 * label, then the control. Sliders are kept by key (a9). h() builds the dialog's own tabs (General, with the
 * resolution's drop-down over the display modes (efw), and Controls with the key binding panel); the
 * accept button (ac) takes the settings from the dialog (d()), has the game manager save and apply
 * them (cnk.arb) and closes it, cancel closes it. A tick box ticks and unticks as it is clicked.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class t1 : euz
{
    const int Top = 14;
    const int Gap = 6;
    const int LabelWidth = 250;

    dpg u = new dpg();
    euz s;
    int r;
    int e = 20;
    dak ac = new dak();
    dak cancel = new dak();
    Dictionary<string, oz> a9 = new Dictionary<string, oz>();
    aw9 resolution;

    public t1()
    {
        d(new esj(800, 600));
        u.d(new esj(800, 540));
        aox(u);
        ac.g("Accept");
        cancel.g("Cancel");
        ac.Location = new Point(500, 550);
        cancel.Location = new Point(650, 550);
        ac.d(new esj(120, 30));
        cancel.d(new esj(120, 30));
        ac.c(a);
        cancel.c(b);
        aox(ac);
        aox(cancel);
        h();
    }

    /// <summary>Builds the dialog's own tabs: the General page, then Controls, the key binding panel.</summary>
    void h()
    {
        var page = new cvh();
        page.g("General");
        u.n().Add(page);
        s = page;
        g();
        var settings = bpo.GetService<cnk>().aq1();
        resolution = new aw9(efw.a().ToArray(), efw.a(settings.g().a), null);
        a("Resolution", resolution, null, false, true, 0, false);
        var controls = new cvh();
        controls.g("Controls");
        var keys = new ar4();
        keys.Location = new Point(e, Top);
        keys.a(new esj(760, 480));
        controls.aox(keys);
        u.n().Add(controls);
        s = page;
    }

    /// <summary>Accepts: the settings are applied and the dialog closes.</summary>
    public void a(object sender, b25 args)
    {
        d();
        var game = bpo.GetService<cnk>();
        game.arb(game.aq1());
        Close();
    }

    /// <summary>Cancels: the dialog closes.</summary>
    public void b(object sender, b25 args)
    {
        Close();
    }

    /// <summary>Takes the settings the dialog shows: the resolution chosen.</summary>
    void d()
    {
        var mode = resolution.l() as egd;
        if (mode != null) bpo.GetService<cnk>().aq1().g().a = mode.d;
    }

    void Close()
    {
        var parent = ag();
        if (parent != null) parent.g(this);
    }

    /// <summary>Starts laying rows at the top of the page.</summary>
    void g()
    {
        r = Top;
    }

    /// <summary>Ends the page: it is made as tall as its rows.</summary>
    void f()
    {
        s.d(new esj(s.a3().c, r));
    }

    /// <summary>A heading row.</summary>
    void a(string title)
    {
        var heading = a(LabelWidth);
        heading.g(title);
        b(heading);
    }

    /// <summary>A separator: a gap before the next row.</summary>
    void a(bool line)
    {
        r += Gap;
    }

    /// <summary>A label of the given width, in the dialog's font.</summary>
    avo a(int width)
    {
        var label = new avo();
        var style = wj.a();
        if (style != null) label.a(style.hc);
        label.d(new esj(width, RowHeight()));
        return label;
    }

    /// <summary>Places a control on the page at the running y, which moves below it.</summary>
    void b(euz control)
    {
        control.Location = new Point(e, r);
        s.aox(control);
        r += Math.Max(control.a3().d, RowHeight()) + Gap;
    }

    /// <summary>
    /// A row: the label, then the control (and a second one after it), moved in by
    /// <paramref name="indent"/>. The game's other switches of a row (<paramref name="tick"/>,
    /// <paramref name="wide"/>, <paramref name="last"/>) change nothing here.
    /// </summary>
    void a(string label, euz control, euz second, bool tick, bool wide, int indent, bool last)
    {
        var text = a(LabelWidth);
        text.g(label);
        text.Location = new Point(e + indent, r);
        s.aox(text);
        var x = e + indent + LabelWidth;
        if (control != null)
        {
            control.Location = new Point(x, r);
            s.aox(control);
            x += control.a3().c;
        }
        if (second != null)
        {
            second.Location = new Point(x + Gap, r);
            s.aox(second);
        }
        r += RowHeight() + Gap;
    }

    /// <summary>
    /// A slider row; <paramref name="value"/> is a fraction the slider holds in hundredths. The
    /// slider is kept under its key.
    /// </summary>
    void a(string key, string label, float value, int min, int max, int step, int bigStep, bool percent, EventHandler<c1> changed, Func<int, string> show, bool last)
    {
        var slider = new oz();
        slider.b(min);
        slider.a(max);
        slider.c(step);
        slider.d(bigStep);
        slider.e((int)Math.Round(value * 100));
        if (changed != null) slider.f(changed);
        a9[key] = slider;
        a(label, slider, null, false, false, 0, last);
    }

    /// <summary>A tick box, ticked or not.</summary>
    cao b(bool value)
    {
        var box = new cao();
        box.h(value);
        box.d(new esj(RowHeight(), RowHeight()));
        box.c((sender, e) => box.h(!box.ae()));
        return box;
    }

    /// <summary>A combo box over the values of an enum, the given one chosen.</summary>
    aw9 CreateComboBoxFromEnum<T>(T chosen, Func<object, string> describe, string font) where T : struct
    {
        var box = new aw9(Enum.GetValues(typeof(T)), chosen, describe);
        if (font != null) box.a(font);
        return box;
    }

    /// <summary>Gives a button the dialog's look: its font and size.</summary>
    static void a(dak button, wj style)
    {
        if (style == null) return;
        button.b(style.hc);
        button.d(new esj(style.hp, style.hs));
    }

    int RowHeight()
    {
        var style = wj.a();
        return style == null ? 25 : style.hs;
    }
}
