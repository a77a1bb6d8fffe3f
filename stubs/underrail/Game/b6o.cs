/*
 * Stand-in for the game's type b6o (not the real game): the barter window. a(merchant, bag) binds
 * it to a merchant (dvp) and the player's bag. Its lists: e the merchant's stock, f what the
 * player takes from it, g (public) what the player offers; the recount (g(), declared under
 * another name as the field g shares it, renamed after the build) works out the deal's balance;
 * h, the Trade button, swaps the two offers when the player can pay, and closing gives them back
 * (Closing). d() is what the merchant pays of an item's value (the inverse of its markup);
 * aeg(item) tells whether it will buy an item (anything but what the window was told not to take).
 * It is a framed window (a9t).
 */
using System.Collections.Generic;
using System.Linq;

public class b6o : a9t
{
    private readonly HashSet<coh> refused = new HashSet<coh>();
    private dvp merchant;
    private dbi customer;
    private b3w e = new b3w(new dbi());
    private b3w f = new b3w(new dbi());
    public b3w g = new b3w(new dbi());
    private int balance;

    /// <summary>Binds the window to the merchant and the player's bag: the stock shown is the merchant's.</summary>
    public void a(dvp trader, dbi bag)
    {
        merchant = trader;
        customer = bag;
        e = new b3w(trader.ap7());
        aox(e);
        aox(f);
        aox(g);
    }

    /// <summary>What the merchant pays of an item's value.</summary>
    public float d()
    {
        return merchant == null ? 1f : 1f / merchant.aqd(null);
    }

    /// <summary>Whether the merchant will buy the item.</summary>
    public bool aeg(coh item) { return item != null && !refused.Contains(item); }

    /// <summary>Tells the window the merchant will not take an item.</summary>
    public void a(coh item) { if (item != null) refused.Add(item); }

    /// <summary>The deal's balance: what the player offers (at the merchant's price) less what the player takes (with the markup).</summary>
    [GameName("g")]
    private void Recount()
    {
        float markup = merchant == null ? 1f : merchant.aqd(null);
        balance = (int)(g.x().z2().Sum(i => i.Price()) * d()) - (int)(f.x().z2().Sum(i => i.Price()) * markup);
    }

    /// <summary>The Trade button: when the offer pays for what is taken, the taken items go into
    /// the player's bag and the offered ones into the merchant's stock.</summary>
    private void h(object sender, b25 args)
    {
        Recount();
        if (merchant == null || customer == null || balance < 0) return;
        Hand(f, g);
        balance = 0;
    }

    /// <summary>The window closes: the offers go back, what the player offered to the player's bag
    /// and what was taken from the stock to the merchant's.</summary>
    public void Closing()
    {
        if (merchant != null && customer != null) Hand(g, f);
    }

    /// <summary>One list's items into the player's bag, the other's into the merchant's stock; both emptied.</summary>
    private void Hand(b3w toPlayer, b3w toMerchant)
    {
        foreach (var item in toPlayer.x().z2().ToList()) customer.z3(item, true);
        foreach (var item in toMerchant.x().z2().ToList()) merchant.ap7().z3(item, true);
        f.x().z7();
        g.x().z7();
    }
}
