/*
 * Stand-in for the game's PlayerGearItemSlotControl<T> (not the real game): a cell of the
 * character's gear screen, named after its slot, optionally with a cell size and an icon size; it
 * is as big as its cell (64 by 64 without one) until it is placed.
 * e is the name, f the cell size and g the icon size; b is the slot's place in the gear screen's order, -1 for none.
 * They are declared under other names and get those names after the build ([GameName]), as the
 * controls also have methods of those names.
 */
using TimelapseVertigo.Rules.Items;

namespace TimelapseVertigo.UI.Controls
{
    public class PlayerGearItemSlotControl<T> : FreeItemSlotControl<T> where T : class
    {
        [GameName("b")] protected int order;
        [GameName("e")] protected readonly string name;
        [GameName("f")] protected readonly esj cellSize;
        [GameName("g")] protected readonly esj iconSize;

        public PlayerGearItemSlotControl(ItemSlot<T> slot, string name) : base(slot)
        {
            this.name = name;
            d(new esj(64, 64));
        }

        public PlayerGearItemSlotControl(ItemSlot<T> slot, string name, esj cellSize, esj iconSize) : this(slot, name)
        {
            this.cellSize = cellSize;
            this.iconSize = iconSize;
            d(cellSize);
        }
    }
}
