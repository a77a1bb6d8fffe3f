/*
 * Stand-in for the game's Popups (not the real game): the banners the game shows over the world
 * ("received", "lost"), queued in order for the HUD to show.
 */
using System.Collections.Generic;

public static class Popups
{
    /// <summary>The banners waiting to be shown, oldest first.</summary>
    public static readonly List<Popup> Pending = new List<Popup>();

    public static void Add(Popup popup) => Pending.Add(popup);
}

/// <summary>A banner with its text.</summary>
public abstract class Popup
{
    protected Popup(string text) { Text = text; }

    public string Text { get; }

    /// <summary>"3 x Stygian Coin" or the plain name for one.</summary>
    protected static string Describe(coh item)
    {
        var name = item.Definition == null ? "?" : item.Definition.Name;
        return item.Stacks > 1 ? item.Stacks + " x " + name : name;
    }
}

/// <summary>"Received ...".</summary>
public class AddedItemPopup : Popup
{
    public AddedItemPopup(coh item) : base("Received " + Describe(item)) { }
}

/// <summary>"Lost ...".</summary>
public class LostItemPopup : Popup
{
    public LostItemPopup(coh item) : base("Lost " + Describe(item)) { }
}
