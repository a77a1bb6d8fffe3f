/*
 * Stand-in for the game's FreeItemSlotControl<T> (not the real game): an interface cell showing
 * the item of an ItemSlot<T>, which a dragged item can be dropped on. b is where the item's icon
 * is drawn and c where its count is.
 */
using Microsoft.Xna.Framework;
using TimelapseVertigo.Rules.Items;

namespace TimelapseVertigo.UI.Controls
{
    public class FreeItemSlotControl<T> : cqy where T : class
    {
        protected readonly ItemSlot<T> a;
        protected Rectangle b;
        protected Rectangle c;

        public FreeItemSlotControl(ItemSlot<T> slot)
        {
            a = slot;
        }

        /// <summary>Whether the dragged thing can be dropped here.</summary>
        public virtual bool iq(e08 A_0) => A_0 != null;

        /// <summary>Whether this cell takes the item.</summary>
        protected virtual bool aek(T A_0) => true;
    }
}
