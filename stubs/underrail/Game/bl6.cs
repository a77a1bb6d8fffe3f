/*
 * Stand-in for the game's type bl6 (not the real game): an ability made ready that is used on its
 * user alone (it ignores any target), such as a charge of an item.
 */
public class bl6 : eu7
{
    public bl6(c3n ability, object item) : base(ability, item) { }
}
