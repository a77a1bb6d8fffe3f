/*
 * Stand-in for the game's type aiq (not the real game): the controller of the loot window: the
 * object whose contents it shows, if any.
 */
public class aiq
{
    private bim shown;

    /// <summary>Whether the window shows an object.</summary>
    public bool j() { return shown != null; }

    /// <summary>The object shown.</summary>
    public bim a() { return shown; }

    /// <summary>Shows the object (null closes the window).</summary>
    public void a(bim value) { shown = value; }
}
