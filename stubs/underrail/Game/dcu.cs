/*
 * Stand-in for the game's type dcu (not the real game): a character's weapon sets: which of the
 * two is in hand (m_d, read by name), switching (a(key), k()), the weapon in hand (u(), from the
 * owner's gear) and the initiative the character acts with (ay()).
 */
using TimelapseVertigo.Rules.Characters;
using TimelapseVertigo.Rules.Items;

public class dcu
{
    private efk owner;
    private WeaponKey m_d = WeaponKey.Primary;

    public dcu(efk owner)
    {
        this.owner = owner;
    }

    /// <summary>Whose weapons these are.</summary>
    public efk a1() { return owner; }

    /// <summary>Takes the set of this key in hand.</summary>
    public void a(WeaponKey key) { m_d = key; }

    /// <summary>Switches to the other set.</summary>
    public void k() { a(m_d == WeaponKey.Primary ? WeaponKey.Secondary : WeaponKey.Primary); }

    /// <summary>The weapon in hand, or null.</summary>
    public cd1 u()
    {
        ItemSlot<coh> slot;
        if (owner == null || !owner.w().j().TryGetValue(m_d, out slot)) return null;
        return slot.a() as cd1;
    }

    /// <summary>The initiative: the owner's effective Agility plus Perception.</summary>
    public int ay()
    {
        if (owner == null) return 0;
        return owner.BaseAbilities.a("Agility").g() + owner.z();
    }
}
