/*
 * Lets mods start, inspect and drive a trade through the open barter window, a b6o found through
 * Windows.OpenWindows. The window's fields and methods are resolved once by reflection and used on
 * each call; a missing one turns the dependent members into no-ops or false results. RaiseDealing
 * and RaiseDealt work as a pair around a confirmed deal. The first builds a TradeDeal, runs
 * Dealing and stores the deal in a static field; the second consumes that deal and raises Dealt.
 * Offer and TestBuy move items onto the window's lists and then call its recount method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnderRailWorks
{
#if false // also in Cancellable.cs, which derives Cancellable
        /// <summary>Raised when the player starts talking to a merchant.</summary>
        public sealed class TradeStart
        {
                internal TradeStart() { }

                /// <summary>The merchant.</summary>
                public Character Merchant { get; internal set; }
        }
#endif

        /// <summary>Raised when the barter window opens on a merchant.</summary>
        public sealed class TradeOpened
        {
                internal TradeOpened() { }

                /// <summary>The merchant traded with.</summary>
                public Character Merchant { get; internal set; }
        }

        /// <summary>Reads merchants and reacts when the player starts talking to one.</summary>
        public static class Trade
        {
                /// <summary>Raised before the dialogue with a merchant begins. Cancelling refuses the trade.</summary>
                public static readonly Hook<Action<TradeStart>> Opening = new Hook<Action<TradeStart>>("Trade.Opening");

                /// <summary>Raised after the barter window opens. The non-cancelling counterpart of Opening.</summary>
                public static readonly Hook<Action<TradeOpened>> Opened = new Hook<Action<TradeOpened>>("Trade.Opened");

                /// <summary>Starts a trade with a merchant, as talking to one does. Returns whether it could start.</summary>
                /// <param name="merchant">The merchant, from World.Merchants.</param>
                public static bool Open(Character merchant)
                {
                        var screen = bpo.GetService<ps>();
                        var player = World.Player;
                        // Fails when the ps service or the player is missing, or when the
                        // character given has no Merchant. Otherwise the result is whatever amw
                        // returns for the player's and merchant's entities.
                        if (screen == null || player == null || merchant?.Merchant == null) return false;
                        return screen.amw(player.Entity, merchant.Entity);
                }

                /// <summary>The barter window when it is open.</summary>
                private static b6o OpenWindow
                {
                        get
                        {
                                // Reads the whole open-window list on every access and takes the
                                // first Barter entry.
                                var window = Windows.OpenWindows.FirstOrDefault(o => o.Kind == UnderRailWorks.Window.Barter);
                                return window == null ? null : window.Element.Control as b6o;
                        }
                }

                /// <summary>Whether the barter window is open.</summary>
                public static bool IsOpen { get { return OpenWindow != null; } }

                /// <summary>Raised before a confirmed trade goes through. Cancelling it calls the trade off.</summary>
                public static readonly Hook<Action<TradeDeal>> Dealing = new Hook<Action<TradeDeal>>("Trade.Dealing");

                /// <summary>Raised after a confirmed trade has gone through.</summary>
                public static readonly Hook<Action<TradeDealt>> Dealt = new Hook<Action<TradeDealt>>("Trade.Dealt");

                /// <summary>
                /// Carries the accepted deal from RaiseDealing to RaiseDealt; null means there is
                /// nothing to report.
                /// </summary>
                private static TradeDeal dealt;

                /// <summary>Called when the deal goes through. Returns whether to let it stand.</summary>
                internal static bool RaiseDealing(b6o w)
                {
                        // Cleared first, so a deal from an earlier call that never reached
                        // RaiseDealt is not reported by a later one.
                        dealt = null;
                        // With neither hook subscribed, or with no window, the deal stands and
                        // dealt stays null, so RaiseDealt raises nothing.
                        if (!Dealing.Any && !Dealt.Any || w == null) return true;
                        // A window whose merchant field holds null also lets the deal stand
                        // without running hooks. When the field itself was not found, this check
                        // is skipped.
                        if (MerchantField != null && MerchantField.GetValue(w) == null) return true;
                        var offer = MerchantOffer == null ? null : MerchantOffer.GetValue(w) as b3w;
                        var selling = OfferGrid == null ? null : OfferGrid.GetValue(w) as b3w;
                        // Buying holds the items in the list field f and Selling the items in the
                        // grid field g, each wrapped in Item. A missing list gives an empty list,
                        // never null. Merchant is read through the currently open window rather
                        // than from w.
                        var deal = new TradeDeal
                        {
                                Merchant = Merchant,
                                Buying = offer == null ? new List<Item>() : offer.x().z2().Select(i => new Item(i)).ToList(),
                                Selling = selling == null ? new List<Item>() : selling.x().z2().Select(i => new Item(i)).ToList(),
                        };
                        // All handlers receive the same deal, so any one that sets Cancelled
                        // decides the outcome for all of them.
                        if (Dealing.Any) Dealing.Run(h => h(deal));
                        // A cancelled deal returns false and leaves dealt null, so Dealt is never
                        // raised for it.
                        if (deal.Cancelled) return false;
                        dealt = deal;
                        return true;
                }

                /// <summary>Called after the deal has gone through.</summary>
                internal static void RaiseDealt()
                {
                        // The deal is taken and cleared before the handlers run, so it is reported
                        // once even if RaiseDealt is called again.
                        var deal = dealt;
                        dealt = null;
                        if (deal == null || !Dealt.Any) return;
                        // Dealt receives the very lists the Dealing handlers saw, so any changes
                        // they made carry over.
                        var args = new TradeDealt { Merchant = deal.Merchant, Buying = deal.Buying, Selling = deal.Selling };
                        Dealt.Run(h => h(args));
                }

                /// <summary>The merchant the open barter window is on.</summary>
                public static Character Merchant
                {
                        get
                        {
                                var w = OpenWindow;
                                // Null when no barter window is open, the merchant field was not
                                // found, or its value is not a dvp.
                                var m = w == null || MerchantField == null ? null : MerchantField.GetValue(w) as dvp;
                                return m == null ? null : Character.Of(((Ouroboros.Common.Aspects.Aspect<c5x>)m).a8());
                        }
                }

                /// <summary>Clears what the player has put up to sell. Returns whether a window was open.</summary>
                public static bool ClearMerchantOffer()
                {
                        var w = OpenWindow;
                        // Returns false without a window or without the f list. Otherwise it
                        // empties that list through z7() and then invokes the window's g method,
                        // as the other editing members do.
                        var offer = w == null || MerchantOffer == null ? null : MerchantOffer.GetValue(w) as b3w;
                        if (offer == null) return false;
                        offer.x().z7();
                        if (Recount != null) Recount.Invoke(w, null);
                        return true;
                }

                /// <summary>Closes the barter window, as the game does it. Refusing to deal cancels the trade.</summary>
                public static bool Close()
                {
                        var screen = bpo.GetService<ps>();
                        // Requires the ps service to be a dka and a barter window to be open. The
                        // window is then closed by calling ad() on the HUD, not on the window.
                        if (!(screen is dka hud) || OpenWindow == null) return false;
                        hud.ad();
                        return true;
                }

                /// <summary>A list field of the barter window, under its own name or with an m_ prefix.</summary>
                private static FieldInfo ListField(string name)
                {
                        var f = typeof(b6o).GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        // Tries the exact name first and keeps it only if it is typed b3w.
                        // Otherwise it returns the m_ variant without a type check, or null;
                        // ListField("e"), for example, tries e and then m_e.
                        return f != null && f.FieldType == typeof(b3w) ? f : typeof(b6o).GetField("m_" + name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                }

                /// <summary>The field holding the merchant being traded with.</summary>
                private static readonly FieldInfo MerchantField = typeof(b6o).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).FirstOrDefault(f => f.FieldType != typeof(object) && f.FieldType.IsAssignableFrom(typeof(dvp)));

                /// <summary>
                /// StockList and MerchantOffer come through ListField, while OfferGrid and the two
                /// methods are found by fixed names. Any of them may be null, and each use checks
                /// for that.
                /// </summary>
                private static readonly FieldInfo StockList = ListField("e");
                private static readonly FieldInfo MerchantOffer = ListField("f");
                private static readonly FieldInfo OfferGrid = typeof(b6o).GetField("g", BindingFlags.Public | BindingFlags.Instance);
                private static readonly MethodInfo Recount = typeof(b6o).GetMethod("g", BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                /// <summary>
                /// TradeButton is the h overload taking an object and a b25. TestAccept invokes it
                /// with both arguments null.
                /// </summary>
                private static readonly MethodInfo TradeButton = typeof(b6o).GetMethod("h", BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(object), typeof(b25) }, null);

                /// <summary>
                /// Buys from the open barter window: takes the stock and puts it on the
                /// merchant's side. The Trade button does the swap.
                /// </summary>
                /// <param name="code">The item's game code.</param>
                internal static string TestBuy(string code, int stacks)
                {
                        // Any exception is logged in full and turned into a failed message, so the
                        // caller always gets text back.
                        try { return TestBuyIn(code, stacks); }
                        catch (Exception e) { Internal.Log.Warn("tradebuy: " + e); return "failed: " + e.Message; }
                }

                private static string TestBuyIn(string code, int stacks)
                {
                        var w = OpenWindow;
                        // Before anything is moved, logs which of the window, its two lists and
                        // the stock list's x() value were found, and how many barter windows are
                        // open.
                        Internal.Log.Write("tradebuy: window " + (w != null)
                                + ", stock list " + (StockList != null && w != null && StockList.GetValue(w) != null)
                                + ", merchant offer " + (MerchantOffer != null && w != null && MerchantOffer.GetValue(w) != null)
                                + ", stock bag " + (w != null && StockList != null && StockList.GetValue(w) is b3w s && s.x() != null)
                                + ", windows open " + Windows.OpenWindows.Count(o => o.Kind == UnderRailWorks.Window.Barter));
                        var stock = w == null || StockList == null ? null : StockList.GetValue(w) as b3w;
                        var offer = w == null || MerchantOffer == null ? null : MerchantOffer.GetValue(w) as b3w;
                        if (stock == null || offer == null) return "no barter window";
                        // Takes the first stock item whose agj() is not null. The code "*" matches
                        // any item whose a5() does not start with currency, ignoring case, with a
                        // null a5() counting as empty. Any other code must equal a5() exactly.
                        var item = stock.x().z2().FirstOrDefault(i => i.agj() != null && (code == "*" ? !((i.agj().a5() ?? string.Empty)).StartsWith("currency", StringComparison.OrdinalIgnoreCase) : i.agj().a5() == code));
                        if (item == null) return "the merchant has no " + code;
                        // Zero, a negative count, or a count at or above agg() buys the whole
                        // item. With agg() at 10, stacks 3 gives 3, and stacks 0 or 12 gives 10.
                        var bought = stacks <= 0 || stacks >= item.agg() ? item.agg() : stacks;
                        if (bought == item.agg())
                        {
                                // The whole item leaves the stock through z5 and is added to the
                                // offer list.
                                stock.x().z5(item);
                                offer.x().z3(item, true);
                        }
                        else
                        {
                                // To split, a copy from fy() is set to the bought count and the
                                // original keeps the rest; 10 and 3 leave 7 in stock and put 3 in
                                // the offer.
                                var part = item.fy();
                                part.agh(bought);
                                item.agh(item.agg() - bought);
                                offer.x().z3(part, true);
                        }
                        if (Recount != null) Recount.Invoke(w, null);
                        return "buying " + bought + " " + code;
                }

                /// <summary>Presses the Trade button, as the merchant's window does.</summary>
                internal static string TestAccept()
                {
                        var w = OpenWindow;
                        if (w == null || TradeButton == null) return "no barter window";
                        // MethodInfo.Invoke wraps the method's own exception in a
                        // TargetInvocationException, so the inner exception is the one logged and
                        // reported when present.
                        try { TradeButton.Invoke(w, new object[2]); return "traded"; }
                        catch (Exception e) { Internal.Log.Warn("tradeaccept: " + (e.InnerException ?? e)); return "failed: " + (e.InnerException ?? e).Message; }
                }

                /// <summary>The barter window, while it is open.</summary>
                public static UiElement Window { get { var w = OpenWindow; return w == null ? null : UiElement.Of(w); } }

                /// <summary>Whether the open window's merchant will buy an item.</summary>
                public static bool WillBuy(Item item)
                {
                        var w = OpenWindow;
                        if (w == null || item == null) return false;
                        // Delegates to the window's aeg with the game object behind the Item.
                        return w.aeg(item.Game);
                }

                /// <summary>
                /// Moves an item from the player's inventory to the offer grid, as
                /// dragging it there does. Returns whether it could.
                /// </summary>
                /// <param name="item">The item, from the player's inventory.</param>
                /// <param name="stacks">How many of it. Zero for all of them.</param>
                public static bool Offer(Item item, int stacks = 0)
                {
                        var w = OpenWindow;
                        var player = World.Player;
                        if (w == null || player == null || item == null || OfferGrid == null) return false;
                        // The source is the list that m() returns on the player's inventory owner.
                        // The item must be in that list as the same game object, so an Item from
                        // anywhere else is refused.
                        var bag = player.Inventory.Owner.m();
                        var game = item.Game;
                        if (!bag.z2().Contains(game)) return false;
                        if (!(OfferGrid.GetValue(w) is b3w grid)) return false;
                        // Counts work as in TestBuyIn. Zero, or a count at least agg(), moves the
                        // whole item out of the bag; a smaller count splits a copy off with fy()
                        // and leaves the rest in the bag.
                        var offered = stacks <= 0 || stacks >= game.agg() ? game.agg() : stacks;
                        if (offered == game.agg())
                        {
                                bag.z5(game);
                                // The grid's list is reached through l() here, whereas the other
                                // lists use x().
                                grid.l().z3(game, true);
                        }
                        else
                        {
                                var part = game.fy();
                                part.agh(offered);
                                game.agh(game.agg() - offered);
                                grid.l().z3(part, true);
                        }
                        if (Recount != null) Recount.Invoke(w, null);
                        return true;
                }
        }
}
