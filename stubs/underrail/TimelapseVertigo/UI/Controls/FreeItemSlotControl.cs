/*
 * Stand-in for the game's FreeItemSlotControl<T> (not the real game): an interface cell showing
 * the item of an ItemSlot<T>, which a dragged item can be dropped on when the cell takes it (aek).
 * b is where the item's icon is drawn and c where its count is (declared under other names,
 * renamed after the build: [GameName]); a(source) gives it where the item picked in the bag comes
 * from. The cell shows the slot's item, and an item put in the cell goes into the slot.
 */
using System;
using Microsoft.Xna.Framework;
using TimelapseVertigo.Rules.Items;

namespace TimelapseVertigo.UI.Controls
{
    public class FreeItemSlotControl<T> : cqy where T : class
    {
        protected readonly ItemSlot<T> slot;
        [GameName("b")] protected Rectangle iconArea;
        [GameName("c")] protected Rectangle countArea;
        Func<T> picked;

        public FreeItemSlotControl(ItemSlot<T> slot)
        {
            this.slot = slot;
            item = slot.a() as coh;
        }

        /// <summary>Puts the item in the cell and its slot.</summary>
        internal override void a(coh value)
        {
            base.a(value);
            slot.Item = value as T;
        }

        /// <summary>Where the item picked in the bag comes from.</summary>
        public void a(Func<T> source)
        {
            picked = source;
        }

        /// <summary>Whether the dragged thing can be dropped here: an item the slot and this cell take.</summary>
        public virtual bool iq(e08 A_0)
        {
            var item = A_0 == null ? null : A_0.c() as T;
            return item != null && slot.c(item) && aek(item);
        }

        /// <summary>Whether this cell takes the item.</summary>
        protected virtual bool aek(T A_0) => true;
    }
}
