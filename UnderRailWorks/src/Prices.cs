/*
 * Lets hooks rewrite the multipliers the game applies to shop prices. Buy takes a merchant's
 * markup and Sell a sale's factor; each runs through its hook and is clamped before being
 * returned.
 */
using System;

using UnderRailWorks.Internal;

namespace UnderRailWorks
{
        /// <summary>What is being paid when a price is worked out.</summary>
        public sealed class BuyPrice
        {
                internal BuyPrice() { }

                /// <summary>The merchant, whose markup it is.</summary>
                public Character Merchant { get; internal set; }

                /// <summary>The multiplier about to be applied.</summary>
                public float Markup { get; set; }
        }

        /// <summary>What is being paid when a sale is worked out.</summary>
        public sealed class SellPrice
        {
                internal SellPrice() { }

                /// <summary>The multiplier about to be applied.</summary>
                public float Factor { get; set; }
        }

        /// <summary>Puts a hook on the game's shop prices.</summary>
        public static class Prices
        {
                /// <summary>Passes a merchant's markup through the hooks. Never lower than 0.01.</summary>
                internal static float Buy(dvp merchant, float markup)
                {
                        // Without handlers the markup is returned untouched and no Character is
                        // built.
                        if (!ModifyBuying.Any) return markup;
                        // The c5x behind the dvp, taken from a8(), is wrapped as the BuyPrice's
                        // Merchant.
                        var p = new BuyPrice { Merchant = Character.Of(((Ouroboros.Common.Aspects.Aspect<c5x>)merchant).a8()), Markup = markup };
                        // Every handler gets the same BuyPrice, so each one sees the markup left
                        // by the ones before it.
                        ModifyBuying.Run(h => h(p));
                        // A handler that sets -2 gives 0.01, and one that sets 1.5 gives 1.5.
                        return Math.Max(0.01f, p.Markup);
                }

                /// <summary>Passes a sale's factor through the hooks. Never below zero.</summary>
                internal static float Sell(float factor)
                {
                        if (!ModifySelling.Any) return factor;
                        var p = new SellPrice { Factor = factor };
                        ModifySelling.Run(h => h(p));
                        // A factor of -0.5 becomes 0, and 0.3 stays 0.3.
                        return Math.Max(0f, p.Factor);
                }

                /// <summary>Raised whenever a merchant's price is worked out.</summary>
                public static readonly Hook<Action<BuyPrice>> ModifyBuying = new Hook<Action<BuyPrice>>("Prices.ModifyBuying");

                /// <summary>Raised whenever a sale's value is worked out.</summary>
                public static readonly Hook<Action<SellPrice>> ModifySelling = new Hook<Action<SellPrice>>("Prices.ModifySelling");
        }
}
