/*
 * Gives mods access to the game's items: using an item on a character, another item or a tile,
 * looking up and creating items by path, registering new items and tooltip edits, listing paths,
 * and finding the hovered item. The three public use methods all lead into UseWith, which builds a
 * game action from the item's first listed use and reports whether it was dispatched. Path lookups
 * go through the game's loader, and RawDefinition caches successful lookups. Registration and
 * tooltip edits are passed to ItemHooks under the mod's Id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using Ouroboros.Common.Data;
using Ouroboros.Playfield.References;
using Point = Microsoft.Xna.Framework.Point;

namespace UnderRailWorks
{
    /// <summary>
    /// Event data for Using and Landing handlers. Its setters are internal, so only this assembly
    /// fills them in. Tile is optional.
    /// </summary>
    public sealed class ItemUse : Cancellable
    {
        internal ItemUse() { }
        public Character Character { get; internal set; }
        public Item Item { get; internal set; }
        public string Action { get; internal set; }
        public object Target { get; internal set; }
        public Point? Tile { get; internal set; }
    }

    /// <summary>
    /// The same data as ItemUse without Tile, given to Used handlers after the fact.
    /// </summary>
    public sealed class ItemUsed
    {
        internal ItemUsed() { }
        public Character Character { get; internal set; }
        public Item Item { get; internal set; }
        public string Action { get; internal set; }
        public object Target { get; internal set; }
    }

    public static class Items
    {
        public static readonly Hook<Action<ItemUse>> Using = new Hook<Action<ItemUse>>("Items.Using");
        public static readonly Hook<Action<ItemUsed>> Used = new Hook<Action<ItemUsed>>("Items.Used");

        static List<string> paths;
        /// <summary>
        /// Game item paths are collected once, on first access, by scanning the rules/items data
        /// folder for .item files. They are kept from then on.
        /// </summary>
        internal static List<string> GamePaths { get { return paths ?? (paths = DataFiles.Under(Path.Combine("rules", "items"), ".item")); } }

        public static readonly Hook<Action<ItemUse>> Landing = new Hook<Action<ItemUse>>("Items.Landing");
        public static readonly Hook<Action<ItemDrop>> Dropping = new Hook<Action<ItemDrop>>("Items.Dropping");

        /// <summary>
        /// A null target makes UseWith aim the item at the user itself.
        /// </summary>
        public static bool Use(Character user, Item item, Character target = null)
        { return UseWith(user, item, target == null ? null : target.Entity); }

        public static bool UseOn(Character user, Item item, Item target)
        { return UseWith(user, item, target == null ? null : target.Game); }

        public static bool UseAt(Character user, Item item, Point tile)
        {
            var area = user == null ? null : user.Area;
            // A user without an area, or coordinates outside it such as (-1,3) or X equal to the
            // width, gives no tile. UseAt then returns false before UseWith runs.
            var t = area == null || tile.X < 0 || tile.Y < 0 || tile.X >= area.Width || tile.Y >= area.Height ? null : Areas.Tile(area.Game, tile.X, tile.Y);
            return t != null && UseWith(user, item, t);
        }

        static bool UseWith(Character user, Item item, object target)
        {
            var entity = user == null ? null : user.Entity as c5x;
            var aspect = entity == null ? null : ((b0b)entity).GetAspect<amc>();
            if (aspect == null || item == null || item.Game.agj() == null) return false;
            var uses = item.Game.agj().a2();
            // Only the first entry of the item's use list is tried. A missing or empty list means
            // the item cannot be used here.
            var use = uses == null || uses.Count == 0 ? null : uses[0].d();
            if (use == null) return false;
            var action = ecf.a(use, new eru(new EntityAspectReference<amc, amc>(aspect)), item.Game) as eu7;
            // The action must pass its own check before dispatch, otherwise the result is false.
            if (action == null || !((av)action).yw()) return false;
            // A null target falls back to the user's entity. Success means the dispatch call
            // returned something non-null.
            return cp.b(action, entity, target ?? entity) != null;
        }

        public static string DebugKind(Item item) { return item == null ? string.Empty : item.DebugKind; }

        public static bool Exists(string path) { return RawDefinition(path) != null; }
        public static string Code(string path) { var d = RawDefinition(path); return d == null ? null : d.a5(); }
        public static string Name(string path) { var d = RawDefinition(path); return d == null ? null : d.az(); }

        static readonly Dictionary<string, bk3> cache = new Dictionary<string, bk3>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only successful lookups are cached, and the keys ignore case. A missing path is looked
        /// up again on every call, and a lookup that throws counts as missing.
        /// </summary>
        static bk3 RawDefinition(string path)
        {
            if (path == null) return null;
            bk3 d;
            if (!cache.TryGetValue(path, out d))
                try { d = ez2.b(path, false); if (d != null) cache[path] = d; } catch { d = null; }
            return d;
        }

        public static ItemDefinition Definition(string path)
        {
            // Looks up the path on every call, without the cache or the exception guard that
            // RawDefinition uses.
            var f = ez2.b(path);
            return f == null ? null : new ItemDefinition(f);
        }

        public static void EditDefinition(WorksMod mod, string path, Action<ItemDefinition> edit)
        { Internal.ItemHooks.Edit(mod.Id, path, edit); }

        /// <summary>
        /// ModIds checks the id first. ItemHooks then defines the item under the mod's Id with
        /// basePath and the edit.
        /// </summary>
        public static string Add(WorksMod mod, string id, string basePath, Action<ItemDefinition> edit)
        { return Internal.ItemHooks.Define(mod.Id, Internal.ModIds.CheckContentId("item", id), basePath, edit); }

        public static string CodeOf(WorksMod mod, string id)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            return Internal.ModIds.ItemCode(mod.Id, Internal.ModIds.CheckContentId("item", id));
        }
        public static string PathOf(WorksMod mod, string id)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            return Internal.ModIds.ItemPath(mod.Id, Internal.ModIds.CheckContentId("item", id));
        }

        public static Item Create(string path, int stacks = 1)
        {
            // A null path, a stack count below 1, or a path the loader does not find all give
            // null.
            if (path == null || stacks < 1) return null;
            var d = ez2.a(path);
            if (d == null) return null;
            d.agh(stacks);
            return new Item(d);
        }

        public static void EditTooltip(WorksMod mod, Action<ItemTooltip> edit)
        { Internal.ItemHooks.Tooltips.Add(mod, edit); }
        public static void RemoveTooltipEdit(WorksMod mod, Action<ItemTooltip> edit)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            // Removal matches the delegate itself, so the same instance given to EditTooltip must
            // be passed here.
            Internal.ItemHooks.Tooltips.Remove(edit);
        }

        // paths. kind filters by family; the default is everything.
        public static IList<string> All(ItemKind? kind = null)
        {
            // Game paths come first, then mod-added ones. With a kind, each path is loaded, and
            // paths that fail to load are left out.
            var paths = GamePaths.Concat(Internal.ItemHooks.Defined.Keys);
            return kind == null ? paths.ToList()
                : paths.Where(p => { bk3 f; try { f = ez2.b(p); } catch { f = null; } return f != null && Item.KindOf(f) == kind.Value; }).ToList();
        }

        // paths added by mods, as opposed to the game's own
        public static IList<string> Added { get { return Internal.ItemHooks.Defined.Keys.ToList(); } }

        public static Item Hovered
        {
            get
            {
                try
                {
                    var tt = bpo.GetService<bcm>();
                    var top = Find(tt == null ? null : tt.aau());
                    var stack = top == null ? null : ((ta)top).x6();
                    return stack == null ? null : new Item(stack);
                }
                catch (Exception e) { Internal.Log.Warn("items: hovered: " + e.Message); return null; }
            }
        }

        static euz Find(euz c)
        {
            if (c == null || !c.aw()) return null;
            // Children are searched last to first and depth first. A node is checked itself only
            // when none of its descendants matched, so the deepest match under the latest child
            // wins.
            foreach (var e in c.al().Cast<euz>().Reverse())
            { var f = Find(e); if (f != null) return f; }
            return c is ta && c.et() && ((ta)c).x6() != null ? c : null;
        }
    }
}
