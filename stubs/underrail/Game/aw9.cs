/*
 * Stand-in for the game's type aw9 (not the real game): a drop-down box. Its header (a dak) shows
 * the value chosen; a() opens the list of values (one zt row each, its tag the value) below the
 * header, b() closes it again. The closed size (its one esj field) and the gap between header and
 * rows (its one int field) are what Works reads by type. A click on the header opens or closes the
 * list; a click on a row chooses its value and closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class aw9 : euz
{
    private esj closedSize;
    private int textOffset = 2;
    private dak header = new dak();
    private readonly List<zt> rows = new List<zt>();
    private Func<object, string> describe;
    private object chosen;
    private string font;
    private axy align;
    private bool open;

    public aw9(Array values, object chosen, Func<object, string> describe)
    {
        d(new esj(200, 25));
        header.d(a3());
        header.c((sender, e) => { if (open) b(); else a(); });
        aox(header);
        a(values, describe);
        if (chosen != null) b(chosen);
    }

    /// <summary>The font of the header and rows, by its resource name.</summary>
    public void a(string fontName)
    {
        font = fontName;
    }

    /// <summary>How the texts are aligned.</summary>
    public void a(axy value)
    {
        align = value;
    }

    /// <summary>Puts the values in the list, each shown by describe (or its own text).</summary>
    public void a(IEnumerable values, Func<object, string> describeWith)
    {
        if (open) b();
        describe = describeWith;
        rows.Clear();
        foreach (object value in values)
        {
            var row = new zt();
            row.g(Text(value));
            row.bm(value);
            row.c((sender, e) => { b(row.bl()); b(); });
            rows.Add(row);
        }
    }

    private string Text(object value)
    {
        return describe != null ? describe(value) : value == null ? string.Empty : value.ToString();
    }

    /// <summary>The value chosen.</summary>
    public object l()
    {
        return chosen;
    }

    /// <summary>Chooses a value; the header shows it.</summary>
    public void b(object value)
    {
        chosen = value;
        header.g(Text(value));
    }

    /// <summary>Opens the list: the rows stand below the header and the box grows to hold them.</summary>
    private void a()
    {
        if (open) return;
        open = true;
        closedSize = a3();
        int h = closedSize.d;
        int w = closedSize.c;
        for (int i = 0; i < rows.Count; i++)
        {
            rows[i].Location = new Point(0, h + textOffset + i * h);
            rows[i].d(new esj(w, h));
            aox(rows[i]);
        }
        d(new esj(w, h + textOffset + rows.Count * h));
    }

    /// <summary>Closes the list: the rows go and the box takes its closed size again.</summary>
    private void b()
    {
        if (!open) return;
        open = false;
        foreach (zt row in rows) g(row);
        d(closedSize);
    }
}
