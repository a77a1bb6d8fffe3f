/*
 * Stand-in for the game's type cb2 (not the real game): the CAU armour check: whether the player
 * wears CAU gear.
 */
public class cb2 : dth
{
    public override bool jh(object context)
    {
        return Wears("cau");
    }
}
