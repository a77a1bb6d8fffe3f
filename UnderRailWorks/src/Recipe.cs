/*
 * Recipe describes a crafting recipe for mods. Of returns the entry in Crafting.GameRecipes with
 * the same Id, and builds a new Recipe from the game object only when none matches.
 */
using System;

namespace UnderRailWorks
{
    public sealed class Recipe
    {
        internal Type Type;
        internal Recipe() { }
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Category { get; internal set; }

        internal static Recipe Of(cwp r)
        {
            if (r == null) return null;
            var hit = System.Linq.Enumerable.FirstOrDefault(Crafting.GameRecipes, x => x.Id == r.bu());
            return hit ?? new Recipe { Id = r.bu(), Name = r.a(), Category = r.bx().ToString() };
        }
    }
}
