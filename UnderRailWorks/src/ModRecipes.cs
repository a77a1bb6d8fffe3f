/*
 * Lets mods define crafting recipes from labelled slots and a result callback, and shows the known
 * ones in the game's crafting windows. WorksBlueprint.Make turns a ModRecipe into a game
 * blueprint, building once at first use a subclass whose name, technical name, quality and
 * category getters call back into the recipe. RecipeHooks patches the crafting window so that each
 * time it builds its lists, every known recipe's blueprint is inserted. On crafting, the
 * blueprint's override wraps the game's components as Items, runs the mod's callback and hands its
 * Item back to the game.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TimelapseVertigo.Rules.Crafting;
using GameBlueprint = cwp;
using GameItem = coh;
using GameCreature = efk;
using GameQuality = cr1;
using GameRecipeComponent = cgo;
using GameItemFilter = eh0;
using GameCraftingWindow = eed;
using GameRecipeRow = zt;

namespace UnderRailWorks
{
    using Internal;
    /// <summary>One slot in a <see cref="ModRecipe"/> -- an item by code or any of several codes, at a skill
    /// level -- each filled by however many of that one kind.</summary>
    public sealed class RecipeSlot
    {
        internal string Label;
        internal string[] Codes;          // what may fill it
        internal int Skill;
        internal int Count;
        internal bool Optional;

        internal RecipeSlot() { }

        /// <summary>An item by its code (see <code>UnderRailWorks-content.txt</code>'s [items]), at a skill level,
        /// <paramref name="count"/> of it.</summary>
        public static RecipeSlot Item(string label, string code, int skill = 0, int count = 1)
        {
            // Count is floored at 1, so count 0 or -3 still asks for one item.
            return new RecipeSlot { Label = label, Codes = new[] { code }, Skill = skill, Count = Math.Max(1, count) };
        }

        /// <summary>Any of several items (by code), at a skill level, <paramref name="count"/> of them.</summary>
        public static RecipeSlot AnyOf(string label, string[] codes, int skill = 0, int count = 1)
        {
            return new RecipeSlot { Label = label, Codes = codes, Skill = skill, Count = Math.Max(1, count) };
        }

        /// <summary>Makes the slot optional (the recipe crafts without one of it).</summary>
        public RecipeSlot AsOptional() { Optional = true; return this; }
    }

    /// <summary>A crafting recipe some <see cref="WorksMod"/> added to the game's tables -- what <see
    /// cref="Crafting.AddRecipe"/> returns. It shows in its category's window while you know it; <see
    /// cref="Known"/> is the per-game-file flag, <see cref="Learn"/> / <see cref="Forget"/> set it.</summary>
    public sealed class ModRecipe
    {
        internal WorksMod Owner;
        /// <summary>
        /// Called at craft time with a RecipeCraft; a null return crafts nothing.
        /// </summary>
        internal Func<RecipeCraft, Item> Make;
        internal RecipeSlot[] Slots;
        internal object Blueprint;        // the game's recipe object

        /// <summary>How many items the recipe makes.</summary>
        public int Count { get; set; } = 1;

        /// <summary>Whether the recipe is known while a game file says nothing about it.</summary>
        public bool KnownByDefault { get; set; } = true;

        internal ModRecipe() { }

        /// <summary>What was passed as <see cref="Crafting.AddRecipe"/>'s <c>id</c> -- the game knows the recipe as
        /// "works_" + this with its dots replaced by underscores.</summary>
        public string Id { get; internal set; }

        /// <summary>The name the window shows (<c>Crafting.AddRecipe</c>'s <c>name</c>).</summary>
        public string Name { get; internal set; }

        /// <summary>The window it appears in (<c>Crafting.AddRecipe</c>'s <c>category</c>).</summary>
        public string Category { get; internal set; }

        /// <summary>The item made, by code (<c>Crafting.AddRecipe</c>'s <c>result</c>).</summary>
        public string Result { get; internal set; }

        // whether the player knows the recipe, saved per game file under this key
        string Key { get { return "works_recipe_" + Id; } }

        /// <summary>Whether the player knows this recipe -- shows it in its window. Saved per game file; <see
        /// cref="KnownByDefault"/> while the file has no value.</summary>
        public bool Known
        {
            // Read as object so a missing entry (null) can be told from a stored false; only then
            // does KnownByDefault apply. The key keeps the Id's dots, unlike the technical name.
            get { object v = SaveData.Of(Owner).Get<object>(Key, null); return v == null ? KnownByDefault : Convert.ToBoolean(v); }
            set { SaveData.Of(Owner).SetOwn(Key, value); }
        }

        /// <summary>Makes the recipe known.</summary>
        public void Learn() { Known = true; }

        /// <summary>Stops the recipe being known.</summary>
        public void Forget() { Known = false; }
    }

    /// <summary>What a <see cref="ModRecipe.Make"/> callback receives when its recipe is crafted.</summary>
    public sealed class RecipeCraft
    {
        internal RecipeCraft() { }

        /// <summary>The recipe being crafted.</summary>
        public ModRecipe Recipe { get; internal set; }

        /// <summary>The character crafting, if there is one.</summary>
        public Character Crafter { get; internal set; }

        /// <summary>The components, by slot label.</summary>
        public IDictionary<string, Item> Components { get; internal set; }
    }
}

namespace UnderRailWorks.Internal
{
    // the recipe's blueprint, as the game's table needs it: a class generated at first use overrides the base's Name, TechnicalName, Quality
    // and Category getters with the Recipe* methods below, and the craft step runs the mod's callback against what the game found in the slots
    public abstract class WorksBlueprint : GameBlueprint
    {
        internal ModRecipe Recipe;
        internal BlueprintCategory Cat;

        protected WorksBlueprint() { }

        public string RecipeName() { return Recipe.Name; }

        // the id's dots replaced with underscores, the game files' rule ("works.test" is "works_test")
        public string RecipeTechnicalName() { return "works_" + Recipe.Id.Replace('.', '_'); }

        public GameQuality RecipeQuality() { return GameQuality.Common; }

        public BlueprintCategory RecipeCategory() { return Cat; }

        /// <summary>
        /// Returns the made game item, or null when the components fail the base check, the
        /// callback returns null or anything throws; error is always left null.
        /// </summary>
        protected override GameItem by(GameCreature crafter, Dictionary<string, GameItem> components, out string error)
        {
            error = null;
            if (!base.b(components)) return null;   // the game's own check of the components
            // Any exception from building the craft or running the callback is reported against
            // the owning mod and becomes a null result instead of reaching the game's caller.
            try
            {
                // Null component values are dropped and a null dictionary becomes an empty one, so
                // Components holds only filled slots, keyed by slot label.
                RecipeCraft craft = new RecipeCraft
                {
                    Recipe = Recipe,
                    Crafter = Combat.OfData(crafter),
                    Components = components == null ? new Dictionary<string, Item>() : components.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => new Item(kv.Value))
                };
                Item made = null;
                string mod = Recipe.Owner == null ? null : Recipe.Owner.Id;
                // The callback runs through ModScope.As under the owning mod's id, null for a
                // recipe with no owner; the closure stores its result in made.
                ModScope.As(mod, Recipe.Make, () => made = Recipe.Make(craft));
                return made == null ? null : made.Game;
            }
            catch (Exception e) { ModErrors.Report(Recipe.Owner == null ? null : Recipe.Owner.Id, "recipe " + Recipe.Id + "'s result", e, true); return null; }
        }

        // the one class (generated at first use) every ModRecipe's blueprint instance is made from
        static Type impl;

        internal static object Make(ModRecipe r, BlueprintCategory cat)
        {
            // The type is built on the first call and cached in impl; later calls only instantiate
            // it.
            if (impl == null)
            {
                AssemblyBuilder ab = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("UnderRailWorks.Recipes"), AssemblyBuilderAccess.Run);
                ModuleBuilder module = ab.DefineDynamicModule("UnderRailWorks.Recipes");
                TypeBuilder tb = module.DefineType("WorksBlueprintImpl", TypeAttributes.Public | TypeAttributes.Class | TypeAttributes.Sealed, typeof(WorksBlueprint));
                // prop overrides one public getter of GameBlueprint: it defines a method with the
                // getter's name and return type whose body loads this, calls the named
                // WorksBlueprint helper and returns, then binds it to the base getter with
                // DefineMethodOverride so calls through GameBlueprint reach it.
                Action<string, string> prop = (property, helper) =>
                {
                    MethodInfo baseGetter = typeof(GameBlueprint).GetProperty(property, BindingFlags.Public | BindingFlags.Instance).GetGetMethod();
                    MethodBuilder mb = tb.DefineMethod(baseGetter.Name, MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final | MethodAttributes.HideBySig, baseGetter.ReturnType, Type.EmptyTypes);
                    ILGenerator il = mb.GetILGenerator();
                    il.Emit(OpCodes.Ldarg_0);
                    il.Emit(OpCodes.Call, typeof(WorksBlueprint).GetMethod(helper));
                    il.Emit(OpCodes.Ret);
                    tb.DefineMethodOverride(mb, baseGetter);
                };
                prop("Name", "RecipeName");
                prop("TechnicalName", "RecipeTechnicalName");
                prop("Quality", "RecipeQuality");
                prop("Category", "RecipeCategory");
                // Activator.CreateInstance below needs this public parameterless constructor.
                tb.DefineDefaultConstructor(MethodAttributes.Public);
                impl = tb.CreateType();
            }
            // Every recipe gets its own instance; recipe, category and slots are set after
            // construction.
            WorksBlueprint bp = (WorksBlueprint)Activator.CreateInstance(impl);
            bp.Recipe = r;
            bp.Cat = cat;
            // Slots are stored under their label in the dictionary bp.b() returns, so two slots
            // with the same label leave only the later one.
            foreach (RecipeSlot slot in r.Slots)
                bp.b()[slot.Label] = new GameRecipeComponent(new GameItemFilter(slot.Codes, slot.Skill), slot.Label, slot.Optional,
                    slot.Count, 0.1f, false, false, null);
            return bp;
        }
    }

    // adds the known mod recipes to the crafting window's lists (all, craftable, rows) each time the window builds them, in technical-name order
    static class RecipeHooks
    {
        /// <summary>
        /// Looked up once by name and signature for every window.
        /// </summary>
        static readonly FieldInfo All = typeof(GameCraftingWindow).GetField("i", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo Craftable = typeof(GameCraftingWindow).GetField("j", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo Rows = typeof(GameCraftingWindow).GetField("k", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly MethodInfo CanCraft = typeof(GameCraftingWindow).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(GameBlueprint) }, null);
        static readonly MethodInfo Row = typeof(GameCraftingWindow).GetMethod("c", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(GameBlueprint) }, null);
        internal static void Install(Harmony harmony)
        {
            // Built is a postfix on the window's parameterless c, so it runs after every call of
            // it.
            harmony.Patch(typeof(GameCraftingWindow).GetMethod("c", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null), null, new HarmonyMethod(typeof(RecipeHooks).GetMethod("Built", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        // after the window built its lists
        static void Built(GameCraftingWindow __instance)
        {
            // With no mod recipes at all the window's lists stay untouched.
            if (Crafting.Recipes.Count == 0) return;
            // A failure is logged as a warning and keeps whatever was inserted before it.
            try
            {
                List<GameBlueprint> all = (List<GameBlueprint>)All.GetValue(__instance);
                List<GameBlueprint> craftable = (List<GameBlueprint>)Craftable.GetValue(__instance);
                Dictionary<GameBlueprint, GameRecipeRow> rows = (Dictionary<GameBlueprint, GameRecipeRow>)Rows.GetValue(__instance);
                // Only currently known recipes are added; one learned later shows the next time
                // the window builds its lists.
                foreach (ModRecipe recipe in Crafting.Recipes.Where(x => x.Known).OrderBy(x => x.Name, StringComparer.Ordinal))
                {
                    GameBlueprint bp = (GameBlueprint)recipe.Blueprint;
                    if (all.Contains(bp)) continue;                                    // already listed
                    // The blueprint goes before the first entry whose bt() compares ordinally
                    // greater, or at the end when none does: with "alpha" and "works_z" listed,
                    // "works_b" lands at index 1.
                    int at = all.FindIndex(x => string.CompareOrdinal(x.bt(), bp.bt()) > 0);
                    all.Insert(at < 0 ? all.Count : at, bp);
                    // The craftable list gets it appended only when the window's own check passes;
                    // the row is stored through the indexer.
                    if ((bool)CanCraft.Invoke(__instance, new object[] { bp })) craftable.Add(bp);
                    rows[bp] = (GameRecipeRow)Row.Invoke(__instance, new object[] { bp });
                }
            }
            catch (Exception e) { Log.Warn("recipes: " + e.Message); }
        }
        const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    }
}
