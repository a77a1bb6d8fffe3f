/*
 * Reads and edits a merchant's stock through the IMerchant aspect of a character's entity, and
 * describes trades for handlers. Every Merchant property looks the aspect up anew, so it follows
 * the character's current state. It falls back to null, an empty list, 1 or false when the entity
 * is not a Mind or has no such aspect. TradeDeal, being Cancellable, goes to handlers before a
 * deal is committed; TradeDealt only reports one that went through.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using IMerchant = global::dvp;
using Bag = global::dbi;
using ITrader = global::amc;
using Mind = global::c5x;

namespace UnderRailWorks
{
    /// <summary>
    /// The shopkeeper behind a character: their stock, and what they mark it at.
    /// </summary>
    public sealed class Merchant
    {
        /// <summary>
        /// Only the framework creates these; each holds nothing but the character.
        /// </summary>
        internal Merchant(Character character) { Character = character; }

        /// <summary>the character this one concerns</summary>
        public Character Character { get; private set; }

        IMerchant Aspect
        {
            get { var m = Character.Entity as Mind; return m == null ? null : m.GetAspect<IMerchant>(); }
        }

        Bag StockBag { get { var a = Aspect; return a == null ? null : a.ap7(); } }

        /// <summary>the shop's name</summary>
        public string StoreName { get { var a = Aspect; return a == null ? null : a.g(); } }

        /// <summary>
        /// the items in stock, in the order the shop's bag holds them
        /// </summary>
        public IList<Item> Stock
        {
            // A fresh list of new Item wrappers on each call, so editing it does not change the
            // shop; SetStock, AddToStock and RemoveFromStock do.
            get { var bag = StockBag; return bag == null ? new List<Item>() : bag.z2().Select(i => new Item(i)).ToList(); }
        }

        /// <summary>what this shop charges the player over an item's base price; 1 when there is no shop or no player</summary>
        public float Markup
        {
            // Needs both the shop and the player's trader binding from aa(); with either missing
            // the result stays 1.
            get { var a = Aspect; var player = World.Player; var bind = player == null ? null : ((Mind)player.Entity).GetAspect<ITrader>().aa();
                return a == null || bind == null ? 1f : a.aqd(bind); }
        }

        /// <summary>empties the stock and puts the given items in its place</summary>
        public bool SetStock(IEnumerable<Item> items)
        {
            var bag = StockBag;
            // Null items leave the stock untouched and return false; an empty sequence empties the
            // stock and returns true.
            if (bag == null || items == null) return false;
            // ToList copies the items first, so the loop does not walk the bag it is emptying.
            foreach (var i in bag.z2().ToList()) bag.z5(i);
            foreach (var item in items) bag.z3(item.Game, true);
            return true;
        }

        /// <summary>takes one item out of stock</summary>
        public bool RemoveFromStock(Item item)
        { var bag = StockBag; return bag != null && item != null && bag.z5(item.Game); }

        /// <summary>puts an item into stock</summary>
        public bool AddToStock(Item item)
        { var bag = StockBag; if (bag == null || item == null) return false;
            bag.z3(item.Game, false); return true; }
    }

    /// <summary>
    /// A deal that is about to be committed; cancellable.
    /// </summary>
    public sealed class TradeDeal : Cancellable
    {
        internal TradeDeal() { }
        /// <summary>who the deal is with</summary>
        public Character Merchant { get; internal set; }
        /// <summary>what goes to the player's side</summary>
        public IList<Item> Buying { get; internal set; }
        /// <summary>what comes from the merchant's side</summary>
        public IList<Item> Selling { get; internal set; }
    }

    /// <summary>
    /// A deal that went through (both directions may be empty), for writing a log from.
    /// </summary>
    public sealed class TradeDealt
    {
        internal TradeDealt() { }
        /// <summary>who the deal was with</summary>
        public Character Merchant { get; internal set; }
        /// <summary>what went to the player's side</summary>
        public IList<Item> Buying { get; internal set; }
        /// <summary>what came from the merchant's side</summary>
        public IList<Item> Selling { get; internal set; }
    }
}
