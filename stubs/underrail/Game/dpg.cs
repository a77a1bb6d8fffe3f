/*
 * Stand-in for the game's type dpg (not the real game): a tab strip over pages (cvh): its pages
 * (n), the size of one tab (q, set with b) and how far neighbouring tabs overlap (p). Each page
 * has a tab, a button across the top that selects it; a page added is placed below the tabs and
 * sized to the rest of the strip, and the selected one (the first until a tab is clicked) is
 * shown there as a child control.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Xna.Framework;

public class dpg : euz
{
    private readonly ObservableCollection<cvh> pages = new ObservableCollection<cvh>();
    private readonly List<dak> tabs = new List<dak>();
    private cvh selected;
    private esj tabSize = new esj(150, 30);
    private esj overlap = new esj(20, 0);

    public dpg()
    {
        pages.CollectionChanged += (sender, e) =>
        {
            if (e.NewItems != null)
                foreach (cvh page in e.NewItems)
                {
                    page.Location = new Point(0, tabSize.d);
                    page.d(new esj(a3().c, Math.Max(0, a3().d - tabSize.d)));
                }
            Lay();
        };
    }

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
        Lay();
    }

    /// <summary>How far neighbouring tabs overlap.</summary>
    public esj p()
    {
        return overlap;
    }

    /// <summary>Lays a tab a page across the top, each over the last by the overlap, and shows the selected page.</summary>
    void Lay()
    {
        foreach (var tab in tabs) g(tab);
        tabs.Clear();
        for (var i = 0; i < pages.Count; i++)
        {
            var page = pages[i];
            var tab = new dak();
            tab.g(page.ai());
            tab.Location = new Point(i * (tabSize.c - overlap.c), 0);
            tab.d(tabSize);
            tab.c((sender, e) => Select(page));
            aox(tab);
            tabs.Add(tab);
        }
        Select(pages.Contains(selected) ? selected : pages.FirstOrDefault());
    }

    /// <summary>Shows a page in place of the one shown.</summary>
    void Select(cvh page)
    {
        if (selected != null && selected != page) g(selected);
        selected = page;
        if (page != null) aox(page);
    }
}
