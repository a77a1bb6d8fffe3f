/*
 * Event argument types for item removal and stack-count changes. Only this assembly can create or
 * fill them, so handlers receive them read-only.
 */
namespace UnderRailWorks {

    public sealed class ItemRemove {     // wiring lives in InventoryEventHooks
        internal ItemRemove() { }
        public Item Item { get; internal set; }
        public Character Character { get; internal set; }
    }

    public sealed class StackChange {
        internal StackChange() { }
        public Item Item { get; internal set; }
        public Character Character { get; internal set; }
        public int Before { get; internal set; }
        public int After { get; internal set; }
    }
}
