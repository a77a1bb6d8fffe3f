/*
 * Stand-in for the game's type dvp (not the real game): the merchant aspect of a character: the
 * store it keeps, its stock bag, and the markup it asks of a buyer. The stock is filled from the
 * store's shipments (c8j) when barter opens and it is not stocked yet (a new merchant, or aqc(false)).
 */
public class dvp : Ouroboros.Common.Aspects.Aspect<c5x>
{
    readonly dbi stock = new dbi();
    string store;
    bool stocked;
    float markup = 1f;

    public dvp(c5x owner) : base(owner)
    {
    }

    /// <summary>The store's name.</summary>
    public string g()
    {
        return store;
    }

    public void b(string name)
    {
        store = name;
    }

    /// <summary>Sets whether the stock is filled from the store already (false: it is filled when barter next opens).</summary>
    public void aqc(bool value)
    {
        stocked = value;
    }

    /// <summary>Fills the stock from the store when it is not stocked yet: every shipment's items go in.</summary>
    public void Restock()
    {
        if (stocked) return;
        stocked = true;
        var book = c8j.a(store);
        if (book == null) return;
        foreach (var shipment in book.b())
        {
            if (shipment.i() == null) continue;
            foreach (var item in shipment.i().z2().ToArray()) stock.z3(item, true);
        }
    }

    /// <summary>The bag holding the stock.</summary>
    public dbi ap7()
    {
        return stock;
    }

    /// <summary>What a buyer pays over an item's value.</summary>
    public float aqd(efk buyer)
    {
        return markup;
    }
}
