/*
 * The outlines the game draws around creatures. Asks keeps mods' requests for them (a callback per
 * mod, asked each time the game reads its highlight keys; run as a hook, so a request that keeps
 * throwing is switched off and a mod's requests go when it does). Outlined notes each layer set the
 * game's outline builder gave an outline layer (WorldDrawHooks.Add passes them on), which Has then
 * answers for as long as the set lives.
 */
using System;
using System.Runtime.CompilerServices;

namespace UnderRailWorks
{
    internal static class Outlines
    {
        static readonly ConditionalWeakTable<bym, a2f> outlined = new ConditionalWeakTable<bym, a2f>();

        internal static void Outlined(bym set, a2f layer)
        {
            if (set != null) outlined.AddOrUpdate(set, layer);
        }

        internal static bool Has(bym set)
        {
            return set != null && outlined.TryGetValue(set, out _);
        }

        /// <summary>Mods' requests, each a callback that says whether it wants the outlines now.</summary>
        internal sealed class Asks
        {
            readonly Hook<Func<bool>> asks;

            internal Asks(string name)
            {
                asks = new Hook<Func<bool>>(name);
            }

            internal void Add(WorksMod mod, Func<bool> wanted) { asks.Add(mod, wanted); }
            internal void Remove(WorksMod mod, Func<bool> wanted) { asks.Remove(wanted); }

            /// <summary>Whether any mod wants them now.</summary>
            internal bool Any() { return asks.RunUntil(f => f()); }
        }
    }
}
