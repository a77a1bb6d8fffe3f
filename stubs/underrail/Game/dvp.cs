/*
 * Stand-in for the game's type dvp (not the real game): the merchant aspect of a character: the
 * store it keeps, its stock bag, and the markup it asks of a buyer.
 */
public class dvp : Ouroboros.Common.Aspects.Aspect<c5x>
{
    readonly dbi stock = new dbi();
    string store;
    bool restocks = true;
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

    /// <summary>Whether the stock is refilled from the store's list.</summary>
    public void aqc(bool refill)
    {
        restocks = refill;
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
