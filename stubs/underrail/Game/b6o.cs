/*
 * Stand-in for the game's type b6o (not the real game): the barter window; aeg(item) tells
 * whether the merchant will buy an item (anything but what the window was told not to take).
 */
using System.Collections.Generic;

public class b6o : euz
{
    private readonly HashSet<coh> refused = new HashSet<coh>();

    /// <summary>Whether the merchant will buy the item.</summary>
    public bool aeg(coh item) { return item != null && !refused.Contains(item); }

    /// <summary>Tells the window the merchant will not take an item.</summary>
    public void a(coh item) { if (item != null) refused.Add(item); }
}
