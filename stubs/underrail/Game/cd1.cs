/*
 * Stand-in for the game's type cd1 (not the real game): a weapon, a stack of an item an attack is
 * made with (Firearm is one); fu() is its weapon definition, a() the round loaded.
 */
public class cd1 : coh
{
    public cd1(bk3 definition) : base(definition) { }

    /// <summary>The weapon's definition, or null when the item is no weapon.</summary>
    public bke fu() => agj() as bke;

    /// <summary>The round loaded in the weapon; null when none (a weapon that takes none).</summary>
    public virtual coh a() => null;
}
