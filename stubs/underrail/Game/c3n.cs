/*
 * Stand-in for the game's type c3n (not the real game): an ability, the kind of act a character
 * or an item can perform. Each ability is its own subclass, found by its type name.
 */
public class c3n
{
    /// <summary>The ability's name.</summary>
    public virtual string y8()
    {
        return GetType().Name;
    }
}
