/*
 * Stand-in for the game's type bn (not the real game): automatic equipping. a(who, item, mode,
 * ref replaced) puts an item on where it belongs: a weapon (cd1) in the weapon set the mode names,
 * a shield in the shield slot; what held that place goes back to the bag (counted in replaced).
 * SwapIn puts an item in a slot and gives what it held to a bag.
 */
using TimelapseVertigo.Generators.Items;
using TimelapseVertigo.Rules.Characters;
using TimelapseVertigo.Rules.Items;

public static class bn
{
    /// <summary>Equips the item on the character; false when it has no place the stand-in knows of or the place refuses it.</summary>
    public static bool a(efk who, coh item, AutoEquipMode mode, ref int replaced)
    {
        ItemSlot<coh> slot = null;
        if (item is cd1) slot = who.w().j()[mode == AutoEquipMode.WeaponSecondary ? WeaponKey.Secondary : WeaponKey.Primary];
        else if (item.agj() is ShieldDefinition) slot = who.w().h();
        if (slot == null || !slot.c(item)) return false;
        if (slot.a() != null) replaced++;
        SwapIn<coh>(slot, who.m(), item);
        return true;
    }

    /// <summary>Puts the item in the slot; what the slot held goes into the bag.</summary>
    public static void SwapIn<T>(ItemSlot<T> slot, dbi bag, T item) where T : coh
    {
        var old = slot.a();
        slot.a(item, true);
        if (old != null) bag.z3(old, false);
    }
}
