/*
 * Stand-in for the game's type cd1 (not the real game): a weapon, a stack of an item an attack is
 * made with (Firearm is one).
 */
public class cd1 : coh
{
    public cd1(bk3 definition) : base(definition) { }
}
