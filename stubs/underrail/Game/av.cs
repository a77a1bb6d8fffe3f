/*
 * Stand-in for the game's type av (not the real game): an ability made ready for one actor, with
 * the item it is used through (or none). The concrete kinds derive from it.
 */
public class av
{
    readonly c3n ability;
    readonly object item;

    public av(c3n ability, object item)
    {
        this.ability = ability;
        this.item = item;
    }

    /// <summary>The item the ability is used through; null without one.</summary>
    public object b9()
    {
        return item;
    }

    public c3n p()
    {
        return ability;
    }

    /// <summary>Whether it can be used now.</summary>
    public virtual bool yw()
    {
        return ability != null;
    }
}
