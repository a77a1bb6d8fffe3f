/*
 * Stand-in for the game's type d3k (not the real game): the reload ability. a(sheet, creature)
 * reloads the firearm in hand with the first stack of ammunition in the bag (the stack leaves the
 * bag for the weapon) and answers the action; null when there is no firearm in hand or no
 * ammunition.
 */
using System.Linq;

public class d3k : c3n
{
    public static ad5 a(efk sheet, amc creature)
    {
        var weapon = sheet.u().u() as Firearm;
        var ammo = sheet.m().z2().FirstOrDefault(x => x.agj() is AmmoDefinition);
        if (weapon == null || ammo == null) return null;
        sheet.m().z5(ammo);
        weapon.Ammunition.Add(ammo);
        return new ad5(new av(new d3k(), weapon), creature.a8(), weapon);
    }
}
