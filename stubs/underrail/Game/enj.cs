/*
 * Stand-in for the game's type enj (not the real game): the Tchortist armour check: the player
 * wears a Tchortist item.
 */
public class enj : dth
{
    public override bool jh(object context)
    {
        return Wears("tchortist");
    }
}
