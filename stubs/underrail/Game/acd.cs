/*
 * Stand-in for the game's type acd (not the real game): a character's gear: the helmet, armor,
 * belt, boots and shield slots, the two weapon slots and the quick slots. A piece going into or
 * out of a gear slot passes through b(coh) or a(coh), which keep the list of what is worn.
 */
using System.Collections.Generic;
using TimelapseVertigo.Rules.Characters;
using TimelapseVertigo.Rules.Items;

public class acd
{
    /// <summary>A quick slot: an item kept at hand; ph() says whether the slot can be used.</summary>
    public class QuickSlot : ItemSlot<coh>
    {
        private readonly bool usable;

        public QuickSlot(bool usable) { this.usable = usable; }

        public bool ph() { return usable; }

        /// <summary>What the slot holds.</summary>
        public object pp() { return a(); }
    }

    private readonly ItemSlot<coh> helmet = new ItemSlot<coh>();
    private readonly ItemSlot<coh> armor = new ItemSlot<coh>();
    private readonly ItemSlot<coh> belt = new ItemSlot<coh>();
    private readonly ItemSlot<coh> boots = new ItemSlot<coh>();
    private readonly ItemSlot<coh> shield = new ItemSlot<coh>();
    private readonly Dictionary<WeaponKey, ItemSlot<coh>> weapons = new Dictionary<WeaponKey, ItemSlot<coh>>();
    private readonly QuickSlot[] quick;
    private readonly List<coh> worn = new List<coh>();

    /// <summary>How many quick slots a gear has.</summary>
    private const int QuickSlots = 10;

    public acd()
    {
        weapons[WeaponKey.Primary] = new ItemSlot<coh>();
        weapons[WeaponKey.Secondary] = new ItemSlot<coh>();
        quick = new QuickSlot[QuickSlots];
        for (int k = 0; k < QuickSlots; k++) quick[k] = new QuickSlot(true);
        foreach (var slot in Slots()) slot.pm(Changed);
    }

    private IEnumerable<ItemSlot<coh>> Slots()
    {
        yield return helmet;
        yield return armor;
        yield return belt;
        yield return boots;
        yield return shield;
        foreach (var slot in weapons.Values) yield return slot;
    }

    private void Changed(object sender, c1 e)
    {
        var off = e.b() as coh;
        var on = e.a() as coh;
        if (off != null) a(off);
        if (on != null) b(on);
    }

    /// <summary>A piece came off.</summary>
    private void a(coh item) { worn.Remove(item); }

    /// <summary>A piece went on.</summary>
    private void b(coh item) { worn.Add(item); }

    public ItemSlot<coh> g() { return helmet; }

    public ItemSlot<coh> l() { return armor; }

    public ItemSlot<coh> e() { return belt; }

    public ItemSlot<coh> f() { return boots; }

    public ItemSlot<coh> h() { return shield; }

    /// <summary>The weapon slots.</summary>
    public Dictionary<WeaponKey, ItemSlot<coh>> j() { return weapons; }

    /// <summary>The quick slots.</summary>
    public QuickSlot[] d() { return quick; }

    /// <summary>What is worn, as a new list.</summary>
    public List<coh> i() { return new List<coh>(worn); }

    /// <summary>Takes a worn piece off (out of whichever gear slot holds it).</summary>
    public void c(coh item)
    {
        foreach (var slot in Slots())
        {
            if (slot.a() == item) slot.Item = null;
        }
    }
}
