/*
 * Stand-in for the game's type e7c (not the real game): the "not Gray Army" armour check: the
 * player wears no Gray Army item.
 */
public class e7c : dth
{
    public override bool jh(object context)
    {
        return !Wears("grayarmy");
    }
}
