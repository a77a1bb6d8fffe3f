/*
 * Finds every built-in blueprint type by reflection, caches them as Recipe entries sorted by name,
 * and filters them down to those the player knows. Plans runs each known built-in or mod recipe
 * through Plan, which matches slots against the crafter's inventory and skills without changing
 * anything. CraftAs takes the chosen items out of a player's inventory, asks the Attempting hook,
 * and runs the blueprint. It then puts back leftovers and outputs, or the original items on
 * failure, before firing Crafted. Mod recipes live in one shared list that AddRecipe fills and
 * that Plans and CraftAs both read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TimelapseVertigo.Rules.Crafting;
using UnderRailWorks.Internal;
using Ouroboros.Common.Data;

namespace UnderRailWorks
{
    /// <summary>What's craftable and what it's made of.</summary>
    public static class Crafting
    {
        /// <summary>A crafting bench has finished; <see cref="Crafted.Items"/> come out of it.</summary>
        public static readonly Hook<Action<Crafted>> Crafted = new Hook<Action<Crafted>>("Crafting.Crafted");

        /// <summary>A crafting attempt is about to start, with the components chosen. A handler may cancel it.</summary>
        public static readonly Hook<Action<CraftAttempt>> Attempting = new Hook<Action<CraftAttempt>>("Crafting.Attempting");

        /// <summary>The items a finished craft holds.</summary>
        private static readonly FieldInfo CfeItems = typeof(cfe).GetField("a");

        /// <summary>The skill requirements of a blueprint for a given set of components.</summary>
        private static readonly MethodInfo Requirements = typeof(cwp).GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "a" && m.ReturnType == typeof(Dictionary<string, int>)
                && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Dictionary<string, coh>));

        /// <summary>Every kind of thing there is to make.</summary>
        private static List<Recipe> all;

        /// <summary>Every kind of thing there is to make.</summary>
        internal static List<Recipe> GameRecipes
        {
            // Built on first read and cached in all for the rest of the run, so blueprint types or
            // names that change later are never picked up.
            get
            {
                if (all != null) return all;
                all = new List<Recipe>();
                // Only concrete cwp subclasses with a public parameterless constructor qualify,
                // since each is instantiated with Activator.CreateInstance to read its id, name
                // and category.
                foreach (Type t in typeof(cwp).Assembly.GetTypes().Where(t => typeof(cwp).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
                {
                    try
                    {
                        // A type whose constructor or calls throw is logged and left out, so one
                        // bad blueprint doesn't empty the whole list.
                        var b = (cwp)Activator.CreateInstance(t);
                        all.Add(new Recipe { Id = b.bu(), Name = b.a(), Category = b.bx().ToString(), Type = t });
                    }
                    catch (Exception ex) { Log.Warn("crafting: blueprint " + t.Name + ": " + ex.Message); }
                }
                // Sorting by Name means a FirstOrDefault lookup, as in Learn, lands on the
                // alphabetically first of any matches.
                all = all.OrderBy(b => b.Name).ToList();
                return all;
            }
        }

        /// <summary>
        /// Hands out a copy so callers can't add to or reorder the cached list; mod recipes are not
        /// in it.
        /// </summary>
        public static IList<Recipe> All => GameRecipes.ToList();

        /// <summary>The recipes the player has a blueprint for.</summary>
        public static IList<Recipe> Known
        {
            get
            {
                // With no player or no player data the result is an empty list rather than null.
                var p = World.Player == null ? null : World.Player.PlayerData;
                if (p == null) return new List<Recipe>();
                // Each of the player's entries is turned into an id through ao()?.bu(); entries
                // that yield null are dropped, and only built-in recipes whose Id is in that set
                // come back, still in name order.
                var known = new HashSet<string>(p.d().Select(r => r.ao()?.bu()).Where(n => n != null));
                return GameRecipes.Where(b => known.Contains(b.Id)).ToList();
            }
        }

        /// <summary>Teach the player a recipe, found by its id or its name.</summary>
        public static bool Learn(string idOrName)
        {
            var p = World.Player == null ? null : World.Player.PlayerData;
            // Id and name are both compared ignoring case, and only built-in recipes are searched,
            // so a mod recipe's id finds nothing here.
            var r = GameRecipes.FirstOrDefault(b => string.Equals(b.Id, idOrName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(b.Name, idOrName, StringComparison.OrdinalIgnoreCase));
            // Returns false and changes nothing when there's no player or no match.
            if (p == null || r == null) return false;
            p.b(r.Type);
            return true;
        }

        /// <summary>Everything it has a blueprint for, checked against what's about - including what
        /// a mod added. What's missing is what it wants that you haven't got; what it lacks is the
        /// skill it wants that you haven't got.</summary>
        public static IList<CraftPlan> Plans(Character crafter)
        {
            var plans = new List<CraftPlan>();
            // A null crafter gets an empty list.
            if (crafter == null) return plans;
            foreach (var r in Known)
            {
                // Each built-in recipe gets a fresh blueprint instance, while a mod recipe reuses
                // its stored Blueprint; either way a throw is logged and that recipe left out.
                try { plans.Add(Plan((cwp)Activator.CreateInstance(r.Type), r.Name, r.Category, false, crafter)); }
                catch (Exception ex) { Log.Warn("crafting: plan " + r.Id + ": " + ex.Message); }
            }
            // Mod recipes count only when marked Known and when their Blueprint is a cwp.
            foreach (var mr in ModRecipes.Where(r => r.Known && r.Blueprint is cwp))
            {
                try { plans.Add(Plan((cwp)mr.Blueprint, mr.Name, mr.Category, true, crafter)); }
                catch (Exception ex) { Log.Warn("crafting: plan " + mr.Id + ": " + ex.Message); }
            }
            // Built-in and mod plans end up in one list ordered by name.
            return plans.OrderBy(p => p.Name).ToList();
        }

        /// <summary>One blueprint against what's about: its components, matched against what's there
        /// (so the same thing twice needs two pieces), and its requirements against the skills.</summary>
        private static CraftPlan Plan(cwp bp, string name, string category, bool fromMod, Character crafter)
        {
            // Works on a snapshot of the inventory and changes nothing in it; used counts how much
            // of each item earlier slots have already claimed.
            var pool = crafter.Inventory.Items.Select(i => i.Game).ToList();
            var used = new Dictionary<coh, int>();
            var components = new Dictionary<string, coh>();
            var short_ = new List<string>();
            foreach (var kv in bp.b())
            {
                var need = kv.Value;
                // Example: two slots each needing 1 and one matching item whose agg() is 1; the
                // first slot claims it, leaving 1 - 1 = 0 for the second, which then finds
                // nothing.
                var have = pool.FirstOrDefault(i =>
                {
                    var taken = used.TryGetValue(i, out int u) ? u : 0;
                    // A slot's need.d counts as at least 1, and a slot whose need.a is null never
                    // matches.
                    return i.agg() - taken >= Math.Max(1, need.d) && need.a != null && need.a.ahb(i);
                });
                // An unmatched slot goes into Missing unless its need.b is set; either way it's
                // left out of components.
                if (have == null) { if (!need.b) short_.Add(kv.Key); continue; }
                used[have] = (used.TryGetValue(have, out int n) ? n : 0) + Math.Max(1, need.d);
                components[kv.Key] = have;
            }
            // Requirements come from only the components that matched, through the a overload that
            // takes a Dictionary<string, coh> and returns a Dictionary<string, int>; if that
            // overload wasn't found there are none.
            var needs = Requirements == null ? new Dictionary<string, int>() : (Dictionary<string, int>)Requirements.Invoke(bp, new object[] { components });
            var lacks = new Dictionary<string, int>();
            foreach (var kv in needs)
            {
                // The requirement's key is matched to one of the crafter's skill names ignoring
                // case, falling back to the key as given; a skill lookup that throws counts as 0.
                var skill = crafter.SkillNames.FirstOrDefault(n => string.Equals(n, kv.Key, StringComparison.OrdinalIgnoreCase)) ?? kv.Key;
                int have;
                try { have = crafter.Skill(skill); }
                catch { have = 0; }
                // Lacks records the level required, not the gap: needing 60 with 45 stores 60.
                if (have < kv.Value) lacks[skill] = kv.Value;
            }
            return new CraftPlan { Name = name, Category = category, FromMod = fromMod, Missing = short_, Needs = needs, Lacks = lacks };
        }

        /// <summary>Craft a recipe's item from the named components out of someone's pockets. The
        /// components are taken out first and put back if the craft fails; what's left of them after
        /// a successful craft goes back too. <paramref name="components"/> is slot-by-slot, by the
        /// items' own <see cref="ItemMoves.KeyOf"/> keys. Returns null on success, otherwise why not.</summary>
        public static string CraftAs(Character who, string recipeId, IDictionary<string, string> components)
        {
            // Returns the refusal text whenever Simulation.Refuses turns this call down, before
            // any lookup.
            if (Simulation.Refuses("Crafting.CraftAs")) return "not in a copy";
            // Only a character whose entity is a c5x with an amc aspect can craft; anything else
            // ends in "no such recipe".
            var player = who == null ? null : who.Entity as c5x;
            var container = player == null ? null : player.GetAspect<amc>();
            var pd = container == null ? null : container.aa();
            // A built-in recipe first, then a mod's blueprint by its id.
            var r = GameRecipes.FirstOrDefault(b => b.Id == recipeId);
            // Ids are compared exactly here, unlike Learn's case-insensitive match; a built-in
            // recipe gets a fresh blueprint, otherwise the mod blueprints are searched by bu().
            var bp = r == null || r.Type == null ? null : Activator.CreateInstance(r.Type) as cwp;
            if (bp == null)
                bp = ModRecipes.Select(m => m.Blueprint as cwp).FirstOrDefault(b => b != null && b.bu() == recipeId);
            if (pd == null || bp == null || components == null) return "no such recipe";
            var items = new Dictionary<string, coh>();
            var taken = new List<coh>();
            // Each slot's key is matched to an inventory item not already taken, so two slots with
            // the same key need two separate items; a miss returns before anything is moved.
            foreach (var kv in components)
            {
                var item = pd.m().z2().FirstOrDefault(i => !taken.Contains(i) && ItemMoves.KeyOf(new Item(i)) == kv.Value);
                if (item == null) return "a component isn't there any more";
                items[kv.Key] = item;
                taken.Add(item);
            }
            // With no handlers no attempt object is built; handlers run under Party.As for the
            // crafter, and a cancel returns before the inventory is touched.
            if (Attempting.Any)
            {
                var att = new CraftAttempt { Character = who, Recipe = Recipe.Of(bp), Components = items.ToDictionary(kv => kv.Key, kv => new Item(kv.Value)) };
                Party.As(who, () => Attempting.Run(h => h(att)));
                if (att.Cancelled) return "refused by " + (att.CancelledBy ?? "a mod") + " (Crafting.Attempting)";
            }
            // The components leave the inventory before the craft runs, so every failure path
            // below must put them back.
            foreach (var t in taken) pd.m().z5(t);
            cfe c = null;
            // A throwing blueprint is logged and then treated like a failed craft.
            try { c = bp.a(pd, items); }
            catch (Exception ex) { Log.Warn("crafting: " + ex.Message); }
            // Failure covers no result, c.d unset, c.a() null, or c.a(pd) false; in each case all
            // taken items go back with z3(t, false).
            if (c == null || !c.d || c.a() == null || !c.a(pd))
            {
                foreach (var t in taken) pd.m().z3(t, false);
                // Only a result with c.a() set that fails c.a(pd) gives "not enough skill"; every
                // other failure gives "those don't make it".
                return c != null && c.a() != null && !c.a(pd) ? "not enough skill" : "those don't make it";
            }
            // On success, entries in c.c with agg() above zero go back into the inventory.
            foreach (var kv in c.c)
                if (kv.Value != null && kv.Value.agg() > 0) pd.m().z3(kv.Value, false);
            // Copies the made list read through CfeItems, so later changes to the result don't
            // alter what's added and reported.
            var made = ((List<coh>)CfeItems.GetValue(c)).ToList();
            foreach (var mi in made)
            {
                // Made items go in with true as z3's second argument, unlike the false used for
                // returned components, and each is also passed to a7v.a.
                pd.m().z3(mi, true);
                a7v.a(new erv(new ap9(pd), mi));
            }
            if (Crafted.Any)
            {
                // Handlers get Item wrappers of the same made objects, run under Party.As for the
                // crafter.
                var done = new Crafted { Character = who, Recipe = Recipe.Of(bp), Items = made.Select(i => new Item(i)).ToList() };
                Party.As(who, () => Crafted.Run(h => h(done)));
            }
            // Null means success; every other return is a reason.
            return null;
        }

        /// <summary>Empty the open crafting window's input slots.</summary>
        public static void ClearSlots()
        {
            // Only the first open crafting window is handled; with none, or no control behind it,
            // nothing happens.
            var w = Windows.OpenWindows.FirstOrDefault(x => x.Kind == Window.Crafting);
            var root = w == null ? null : w.Element.Control;
            if (root == null) return;
            // Walks the whole control tree depth-first with an explicit stack; every emy whose
            // x6() is non-null gets a(null).
            var stack = new Stack<euz>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var c = stack.Pop();
                if (c is emy s && s.x6() != null) s.a((coh)null);
                foreach (var ch in c.al()) stack.Push(ch);
            }
        }

        /// <summary>Things a mod has added on top.</summary>
        internal static readonly List<ModRecipe> Recipes = new List<ModRecipe>();

        /// <summary>Things a mod has added on top.</summary>
        public static IList<ModRecipe> ModRecipes => Recipes.ToList();

        /// <summary>Add something to make, with the <see cref="RecipeSlot">components</see> it wants.
        /// The result's an item in hand when its bench's finished.</summary>
        public static ModRecipe AddRecipe(WorksMod mod, string id, string name, string category, string result, params RecipeSlot[] slots)
        {
            // r is declared first so the lambda can capture it; the lambda only runs at craft
            // time, by which point r and its Result are set.
            ModRecipe r = null;
            r = AddRecipe(mod, id, name, category, c =>
            {
                // A Count below 1 is raised to 1; Result is a code (or a path), made through its
                // path; an unknown Result is logged and null returned.
                var it = Items.Create(ContentPacks.ItemPath(r.Result) ?? r.Result, Math.Max(1, r.Count));
                if (it == null) Log.Write("recipes: " + r.Id + ": no item " + r.Result);
                return it;
            }, slots);
            // Result is set after registering, which works only because the lambda reads r.Result
            // when it runs.
            r.Result = result;
            return r;
        }

        /// <summary>Add something to make whose result the <paramref name="make"/> returns when its
        /// bench's finished. <paramref name="category"/> is one of
        /// <c>TimelapseVertigo.Rules.Crafting.BlueprintCategory</c>'s names, other than "All".</summary>
        public static ModRecipe AddRecipe(WorksMod mod, string id, string name, string category, Func<RecipeCraft, Item> make, params RecipeSlot[] slots)
        {
            // The category is trimmed and matched to a BlueprintCategory name ignoring case, with
            // All excluded; null counts as empty and so fails.
            string catName = Enum.GetNames(typeof(BlueprintCategory)).FirstOrDefault(n => n != "All"
                && string.Equals(n, (category ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (catName == null)
                throw new ArgumentException("unknown recipe category \"" + category + "\" (one of Weapons, Armor, Grenades, Ammo, Medicine, Traps, Devices, Processing)");
            var cat = (BlueprintCategory)Enum.Parse(typeof(BlueprintCategory), catName);
            // The category check throws first, so a bad category with a null make reports the
            // category.
            if (make == null) throw new ArgumentNullException("make");
            // The id is checked, then qualified with the mod's id to form the recipe's Id.
            ModIds.CheckContentId("recipe", id);
            var r = new ModRecipe { Owner = mod, Id = ModIds.Qualified(mod.Id, id), Name = name, Category = cat.ToString(), Make = make, Slots = slots ?? new RecipeSlot[0] };
            r.Blueprint = WorksBlueprint.Make(r, cat);
            // No duplicate check happens here; CraftAs takes the first blueprint with a given id.
            Recipes.Add(r);
            // The display name is stored in the ItemBlueprints text under the blueprint's bu()
            // value.
            Text.Set("ItemBlueprints", ((cwp)r.Blueprint).bu(), name);
            return r;
        }
    }

    /// <summary>
    /// Passed to Crafting.Crafted handlers once CraftAs has put its made items in the inventory.
    /// </summary>
    public sealed class Crafted
    {
        /// <summary>
        /// Internal so only this library creates instances; handlers just read them.
        /// </summary>
        internal Crafted() { }
        /// <summary>What was crafted.</summary>
        public Recipe Recipe { get; internal set; }
        /// <summary>Who was crafting.</summary>
        public Character Character { get; internal set; }
        /// <summary>What was made.</summary>
        public IList<Item> Items { get; internal set; }
    }

    /// <summary>Something's been taken.</summary>
    public sealed class Theft
    {
        /// <summary>
        /// Only this library builds these, and the setters are internal too.
        /// </summary>
        internal Theft() { }
        /// <summary>Who took it.</summary>
        public Character Thief { get; internal set; }
        /// <summary>Who had it.</summary>
        public Character Victim { get; internal set; }
        /// <summary>What was taken.</summary>
        public Item Item { get; internal set; }
    }

    /// <summary>How likely the theft is to be found out, as the game says it.</summary>
    public sealed class TheftSuspicion
    {
        /// <summary>
        /// Suspicion alone has a public setter, so handlers can change it but nothing else.
        /// </summary>
        internal TheftSuspicion() { }
        /// <summary>Who took it.</summary>
        public Character Thief { get; internal set; }
        /// <summary>Who had it.</summary>
        public Character Victim { get; internal set; }
        /// <summary>What was taken.</summary>
        public Item Item { get; internal set; }
        /// <summary>The game's figure; set it higher and the theft is likelier to be found out.</summary>
        public double Suspicion { get; set; }
    }
}
