/*
 * Stand-in for the game's type ecf (not the real game): makes an ability ready for a character to
 * use, through an item or none: an eu7 of the ability and the item.
 */
public static class ecf
{
    public static av a(c3n ability, eru user, object item)
    {
        return ability == null ? null : new eu7(ability, item);
    }
}
