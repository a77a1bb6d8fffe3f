/*
 * Stand-in for the game's type emy (not the real game): a component slot of the crafting
 * window: its key (the blueprint's slot name) and the item put in it.
 */
public class emy : euz
{
    private readonly string key;
    private coh item;

    public emy(string key) { this.key = key; }

    /// <summary>The slot's key.</summary>
    public string d() { return key; }

    /// <summary>The item in the slot, or null.</summary>
    public coh x6() { return item; }

    /// <summary>Puts an item in the slot (null empties it).</summary>
    public void a(coh value) { item = value; }
}
