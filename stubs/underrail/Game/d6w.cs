/*
 * Stand-in for the game's type d6w (not the real game): one shipment in a store's shipment book:
 * its name, its fixed items, an optional random pick, whether it comes once, whether it clears
 * the stock, and an optional delivery condition.
 */
public class d6w
{
    private string name;
    private dcw items;
    private c9y random;
    private bool once;
    private bool clears;
    private dnh condition;

    /// <summary>The name.</summary>
    public string d() { return name; }

    public void a(string value) { name = value; }

    /// <summary>The fixed items, or null.</summary>
    public dcw i() { return items; }

    public void a(dcw value) { items = value; }

    /// <summary>The random pick, or null.</summary>
    public c9y g() { return random; }

    public void a(c9y value) { random = value; }

    /// <summary>Whether the shipment is delivered once.</summary>
    public bool a() { return once; }

    public void a(bool value) { once = value; }

    /// <summary>Whether the shipment clears the stock.</summary>
    public bool b() { return clears; }

    /// <summary>The delivery condition, or null.</summary>
    public dnh h() { return condition; }
}
