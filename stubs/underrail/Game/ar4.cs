/*
 * Stand-in for the game's type ar4 (not the real game): the key binding panel of the options:
 * its rows (b, one hotkey a row), laid out for the panel's size by a(esj).
 */
using System;
using System.Collections.Generic;
using TimelapseVertigo.Common.Settings;

public class ar4
{
    private readonly List<Hotkey> b = new List<Hotkey>((Hotkey[])Enum.GetValues(typeof(Hotkey)));
    private readonly List<Hotkey> shown = new List<Hotkey>();
    private esj size;

    /// <summary>Lays the rows out for the panel's size.</summary>
    public void a(esj value)
    {
        size = value;
        shown.Clear();
        shown.AddRange(b);
    }
}
