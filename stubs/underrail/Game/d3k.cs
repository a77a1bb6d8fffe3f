/*
 * Stand-in for the game's type d3k (not the real game): the reload ability. a(sheet, creature)
 * reloads the firearm in hand with the first stack of ammunition in the bag: the reload activity
 * (nh) moves the stack from the bag into the weapon. It answers the action; null when there is no
 * firearm in hand or no ammunition, or the reload did not happen.
 */
using System.Linq;

public class d3k : c3n
{
    public static ad5 a(efk sheet, amc creature)
    {
        var weapon = sheet.u().u() as Firearm;
        var ammo = sheet.m().z2().FirstOrDefault(x => x.agj() is AmmoDefinition);
        if (weapon == null || ammo == null) return null;
        var action = new ad5(new av(new d3k(), ammo), creature.a8(), weapon);
        return new nh(action, weapon, 0).b() == dc4.Success ? action : null;
    }
}
