/*
 * Stand-in for the game's PlayerGearItemSlotControl<T> (not the real game): a cell of the
 * character's gear screen, named after its slot, optionally with a cell size and an icon size.
 * e is the name, f the cell size and g the icon size; b is the slot's place in the gear screen's order, -1 for none.
 */
using TimelapseVertigo.Rules.Items;

namespace TimelapseVertigo.UI.Controls
{
    public class PlayerGearItemSlotControl<T> : FreeItemSlotControl<T> where T : class
    {
        protected int b;
        protected readonly string e;
        protected readonly esj f;
        protected readonly esj g;

        public PlayerGearItemSlotControl(ItemSlot<T> slot, string name) : base(slot)
        {
            e = name;
        }

        public PlayerGearItemSlotControl(ItemSlot<T> slot, string name, esj cellSize, esj iconSize) : this(slot, name)
        {
            f = cellSize;
            g = iconSize;
        }
    }
}
