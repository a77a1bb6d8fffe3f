/*
 * Stand-in for the game's ItemSlot<T> (not the real game): one place that holds a single item,
 * such as a gear slot. c(item) says whether the slot takes an item; every change of the item is
 * told to the handlers added with pm, with the old item (b()) and the new one (a()).
 */
using System;

namespace TimelapseVertigo.Rules.Items
{
    public class ItemSlot<T> where T : class
    {
        T item;
        EventHandler<c1> changed;

        /// <summary>The item held, or null; setting it tells the handlers.</summary>
        public T Item
        {
            get => item;
            set
            {
                var old = item;
                item = value;
                if (!ReferenceEquals(old, value)) changed?.Invoke(this, new c1(old, value));
            }
        }

        /// <summary>Whether the slot takes the item (null, emptying it, always).</summary>
        public virtual bool c(T A_0) => true;

        /// <summary>The item held, or null.</summary>
        public T a() => item;

        /// <summary>Puts the item in when the slot takes it.</summary>
        public void a(T A_0) => a(A_0, false);

        /// <summary>Puts the item in; <paramref name="force"/> skips the check of c.</summary>
        public void a(T A_0, bool force)
        {
            if (force || c(A_0)) Item = A_0;
        }

        /// <summary>Adds a handler told of every change.</summary>
        public void pm(EventHandler<c1> handler) => changed += handler;
    }
}
