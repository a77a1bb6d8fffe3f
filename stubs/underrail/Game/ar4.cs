/*
 * Stand-in for the game's type ar4 (not the real game): the key binding panel of the options:
 * its rows (b, one hotkey a row), laid out for the panel's size by a(esj): the hotkey's label
 * (d1o.c) and a button with its key (d1o.a) that opens the rebind dialog (cbx) for it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using TimelapseVertigo.Common.Settings;

public class ar4 : euz
{
    const int RowHeight = 30;

    private readonly List<Hotkey> b = new List<Hotkey>((Hotkey[])Enum.GetValues(typeof(Hotkey)));
    private readonly List<Hotkey> shown = new List<Hotkey>();
    private esj size;

    /// <summary>Lays the rows out for the panel's size.</summary>
    public void a(esj value)
    {
        size = value;
        d(value);
        shown.Clear();
        shown.AddRange(b);
        foreach (var old in al().ToArray()) g(old);
        var y = 0;
        foreach (var hotkey in shown)
        {
            var label = new avo();
            label.g(d1o.c(hotkey));
            label.Location = new Point(0, y);
            label.d(new esj(250, RowHeight));
            aox(label);
            var key = new dak();
            key.g(d1o.a(hotkey).ToString());
            key.Location = new Point(260, y);
            key.d(new esj(150, RowHeight));
            var slot = hotkey;
            key.c((sender, e) => new cbx(slot).Show());
            aox(key);
            y += RowHeight;
        }
    }
}
