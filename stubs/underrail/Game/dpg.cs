/*
 * Stand-in for the game's type dpg (not the real game): a tab strip over pages (cvh): its pages
 * (n), the size of one tab (q, set with b) and how far neighbouring tabs overlap (p).
 */
using System.Collections.ObjectModel;

public class dpg : euz
{
    private readonly Collection<cvh> pages = new Collection<cvh>();
    private esj tabSize = new esj(150, 30);
    private esj overlap = new esj(20, 0);

    /// <summary>The pages, one tab each.</summary>
    public Collection<cvh> n()
    {
        return pages;
    }

    /// <summary>The size of one tab.</summary>
    public esj q()
    {
        return tabSize;
    }

    /// <summary>Sets the size of the tabs.</summary>
    public void b(esj value)
    {
        tabSize = value;
    }

    /// <summary>How far neighbouring tabs overlap.</summary>
    public esj p()
    {
        return overlap;
    }
}
