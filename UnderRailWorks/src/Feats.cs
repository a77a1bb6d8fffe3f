/*
 * Lets mods define feats and change any feat's requirements, stat bonuses, icon and description.
 * Feats.Add records a ModFeat in All, and FeatRegistry.Register emits a WorksFeat subclass named
 * by its key and puts one instance into the dictionary held in Registry. Each WorksFeat finds its
 * def again through All by its type. Requirements and bonuses set on any feat are kept per key and
 * applied by Harmony postfixes on the nearest declaring j0 or cy, queued until Install supplies
 * the Harmony instance. Gain hooks that fire before the character is known wait in FeatsWaiting
 * until Tick finds the player.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // What a mod asks of a feat: ability and skill minima (by the game's names), and a minimum character level.
    public sealed class FeatRequirements
    {
        public Dictionary<string, int> Abilities { get; private set; }
        public Dictionary<string, int> Skills { get; private set; }
        /// <summary>
        /// Both dictionaries ignore case, so setting "X" and then "x" keeps one minimum, the last
        /// one set.
        /// </summary>
        public FeatRequirements() { Abilities = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); Skills = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }
        /// <summary>
        /// Build adds a level requirement only when Level is above zero, so zero or a negative
        /// value means none.
        /// </summary>
        public int Level { get; set; }
    }

    // A feat gained or lost: the feat, and its character.
    public sealed class FeatChange
    {
        internal FeatChange() { }
        public ModFeat Feat { get; internal set; }
        public Character Character { get; internal set; }
    }

    // A mod-made feat: its name, description, requirements and stat bonuses, with hooks for when a character gains or loses it.
    public sealed class ModFeat
    {
        /// <summary>
        /// Both hooks are created on first access to Gained or Lost; until then RaiseGained and
        /// RaiseLost do nothing.
        /// </summary>
        private Hook<Action<FeatChange>> gained, lost;
        /// <summary>
        /// Set by FeatRegistry.Register to the emitted type, or copied from an earlier def with the
        /// same key.
        /// </summary>
        internal Type Type;
        internal ModFeat() { }
        public string Mod { get; internal set; }       // the owning mod's id
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        // The feat's key: made from the mod's id and the feat's id.
        public string Key { get { return ModIds.FeatKey(Mod, Id); } }
        public FeatRequirements Requires { get; internal set; }
        public StatBonus[] Bonuses { get; internal set; }
        public Hook<Action<FeatChange>> Gained { get { return gained ?? (gained = new Hook<Action<FeatChange>>("ModFeat.Gained (" + Id + ")", Mod, true)); } }
        public Hook<Action<FeatChange>> Lost { get { return lost ?? (lost = new Hook<Action<FeatChange>>("ModFeat.Lost (" + Id + ")", Mod, true)); } }

        /// <summary>
        /// The FeatChange is made once and the same object goes to every handler; nothing is built
        /// when no handler is attached.
        /// </summary>
        internal void RaiseGained(Character c) { if (gained != null && gained.Any) { var e = new FeatChange { Feat = this, Character = c }; gained.Run(h => h(e)); } }
        internal void RaiseLost(Character c) { if (lost != null && lost.Any) { var e = new FeatChange { Feat = this, Character = c }; lost.Run(h => h(e)); } }
    }

    // Feats: mod-made ones, and the requirements, bonuses, icons and descriptions of any feat.
    public static class Feats
    {
        /// <summary>
        /// Keys are compared ignoring case, which is how Add finds a clash between ids that differ
        /// only in case.
        /// </summary>
        internal static readonly Dictionary<string, ModFeat> All = new Dictionary<string, ModFeat>(StringComparer.OrdinalIgnoreCase); // key to def
        // Requirements set by mods, per feat key:
        internal static readonly OwnedStack<FeatRequirements> Requirements = Stacks.Make<FeatRequirements>("feat requirements");
        // Added stat bonuses, per feat key:
        internal static readonly Dictionary<string, List<StatBonus>> Bonuses = new Dictionary<string, List<StatBonus>>(StringComparer.OrdinalIgnoreCase);
        // Each mod's own added bonuses with their feat key, so they can be taken out when the mod goes:
        private static readonly Dictionary<string, List<KeyValuePair<string, StatBonus>>> bonusesBy = new Dictionary<string, List<KeyValuePair<string, StatBonus>>>(StringComparer.OrdinalIgnoreCase);

        // Adds a feat with the given stats; requirements and icon optional. Null when its key is taken by another feat.
        public static ModFeat Add(WorksMod mod, string id, string name, string description, FeatRequirements requires = null, string icon = null, StatBonus[] bonuses = null)
        {
            ModIds.CheckContentId("feat", id);
            ModScope.Leaves(mod.Id, "feats");
            // Missing requirements and bonuses become empty ones, so WorksFeat never meets a null
            // Requires or Bonuses.
            var def = new ModFeat { Mod = mod.Id, Id = id, Name = name, Description = description, Requires = requires ?? new FeatRequirements(), Bonuses = bonuses ?? new StatBonus[0] };
            ModFeat t;
            if (All.TryGetValue(def.Key, out t))
            {
                // The same mod re-adding the same id is allowed; any other match is a clash.
                // Example: a mod adds "Tough" and later "tough": the lookup finds the first, the
                // ids differ under ordinal comparison, and an error is reported and null returned.
                if (!string.Equals(t.Mod, def.Mod, StringComparison.OrdinalIgnoreCase) || !string.Equals(t.Id, def.Id, StringComparison.Ordinal))
                {
                    ModProblems.ContentError(mod.Id, "feat " + id + " not added: its key " + def.Key + " is also " + t.Mod + "'s feat " + t.Id + " (feat ids are compared ignoring case: give it another id)", true);
                    return null;
                }
            }
            // A def already in All with a type keeps that type and only the def is replaced, since
            // Register would define a second type with the same name in the dynamic module, which
            // ModuleBuilder rejects.
            if (t != null && t.Type != null) { def.Type = t.Type; All[def.Key] = def; if (icon != null) SetIcon(mod, def.Key, icon); return def; } // added before: its type is reused
            All[def.Key] = def;
            FeatRegistry.Register(def);
            // The icon is set only after Register, because SetIcon looks the feat up by key and
            // returns false while that lookup gives null.
            if (icon != null) SetIcon(mod, def.Key, icon);
            return def;
        }
        // Sets the feat's icon from a file of the mod's.
        public static bool SetIcon(WorksMod mod, string key, string file)
        {
            var a = ModFiles.Resolve(mod, file, "feat icon " + key);
            var f = ck.a(key);
            if (f == null) { Log.Write("feats: " + mod.Id + ": no feat " + key + " for an icon"); return false; }
            // The alias is named "Feat." plus what ck.a returns for the feat's type, under the
            // calling mod's id.
            AssetStore.IconAlias(mod.Id, "Feat." + ck.a(f.GetType()), a);
            return true;
        }
        // Replaces the feat's requirements (ability/skill minima, a character level).
        public static void SetRequirements(WorksMod mod, string key, FeatRequirements requires)
        {
            // A null set is stored as an empty one, so the feat then answers with no requirements
            // at all rather than its own.
            Requirements.Set(mod.Id, key, requires ?? new FeatRequirements());
            // Before Install this only queues the key; afterwards an unknown key makes Ensure
            // return false, which is not checked here.
            FeatRegistry.Ensure(key, true);
        }
        // Adds stats the feat provides.
        public static void AddBonuses(WorksMod mod, string key, params StatBonus[] bonuses)
        {
            List<StatBonus> l;
            // Each call only appends, so giving the same bonus twice provides it twice; the feat's
            // own stats are kept by BonusesOf.
            if (!Bonuses.TryGetValue(key, out l)) Bonuses[key] = l = new List<StatBonus>();
            List<KeyValuePair<string, StatBonus>> mine;
            if (!bonusesBy.TryGetValue(mod.Id, out mine)) bonusesBy[mod.Id] = mine = new List<KeyValuePair<string, StatBonus>>();
            foreach (var b in bonuses ?? new StatBonus[0]) { l.Add(b); mine.Add(new KeyValuePair<string, StatBonus>(key, b)); }
            FeatRegistry.Ensure(key, false);
        }
        // Sets the feat's description text.
        public static bool SetDescription(WorksMod mod, string key, string text)
        {
            var f = ck.a(key);
            if (f == null) return false;
            // The text goes under "Feats" with the key from f.wn(), the same key Register uses for
            // a mod feat's first description.
            Text.Set(mod.Id, "Feats", f.wn(), text);
            return true;
        }

        // A mod left: its requirements and bonuses are taken out.
        internal static void Forget(string mod)
        {
            // Requirements.Forget takes out the mod's requirements; bonuses are removed entry by
            // entry using bonusesBy.
            Requirements.Forget(mod);
            List<KeyValuePair<string, StatBonus>> mine;
            if (!bonusesBy.TryGetValue(mod, out mine)) return;
            bonusesBy.Remove(mod);
            foreach (var kv in mine)
            {
                List<StatBonus> l;
                if (!Bonuses.TryGetValue(kv.Key, out l)) continue;
                l.Remove(kv.Value);
                // An emptied key is dropped, so once no bonuses remain, Bonuses.Count is zero and
                // BonusesOf returns early.
                if (l.Count == 0) Bonuses.Remove(kv.Key);
            }
        }

        // The feat's name as the game shows it; null for an unknown key.
        public static string NameOf(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // Any exception from the lookup or the name call gives null, the same answer as an
            // unknown key.
            try { var f = ck.a(key); return f == null ? null : f.f(); } catch (Exception) { return null; }
        }
        // Gives the feat to the character; false for an unknown key or a character without game data.
        public static bool Give(Character who, string key)
        {
            var f = ck.a(key);
            var c = DataOf(who);
            if (f == null || c == null) return false;
            // No eligibility check is made here; CanTake does that. GiveTo adds the feat's type
            // and then calls bl() on the data.
            GiveTo(c, f);
            return true;
        }
        // Takes the feat off the character; false when the key is unknown, the character has no game data, or the feat wasn't there.
        public static bool Remove(Character who, string key)
        {
            var def = ck.a(key);
            var c = DataOf(who);
            if (def == null || c == null || !c.aj().b(def.GetType())) return false;
            c.bl();
            return true;
        }
        // Could the character pick this feat now; why tells why not.
        public static bool CanTake(Character who, string key)
        {
            return CanTake(who, key, out _);
        }
        public static bool CanTake(Character who, string key, out string why)
        {
            var f = ck.a(key);
            var c = DataOf(who);
            // The checks run in order: missing game data first, then an unknown key, then WhyNot.
            // Example: a null character gives "not a character" whatever the key.
            why = c == null ? "not a character" : f == null ? "no feat " + key : WhyNot(c, f);
            return why == null;
        }
        // A character's game data; null when it has none.
        private static efk DataOf(Character who)
        {
            // Only an entity of type c5x with an amc aspect gives data; any other entity, a
            // missing aspect or a null character gives null.
            var l = who == null ? null : who.Entity as c5x;
            var a = l == null ? null : l.GetAspect<amc>();
            return a == null ? null : a.aa();
        }
        // Why the character can't pick the feat; null when it can.
        internal static string WhyNot(efk c, ai8 f)
        {
            // Each check returns at the first failure, so the reason names only the earliest one
            // that fails.
            if (c.aj().a(f)) return "has it already";
            if (!f.ae6() || !f.c() || !f.aq()) return "not offered on the level-up screen";
            // Example: when sq() is true and c.q() is at or below aiy.bk, the feat is refused and
            // the message names aiy.bk.
            if (f.sq() && c.q() <= aiy.bk) return "a veteran feat (after level " + aiy.bk + ")";
            if (f.au() != null && !dk2.b(f.au())) return "needs the expansion " + f.au();
            if (!f.ap() && c.b((d8o)262144L)) return "not for mutants";
            brl u;
            // When the failed requirement is given back, its text follows "needs "; otherwise the
            // reason is generic.
            if (!f.a(c, out u)) return u == null ? "a requirement isn't met" : "needs " + u;
            return null;
        }
        // Adds the feat to the character's data.
        internal static void GiveTo(efk data, ai8 feat) { data.aj().d(feat.GetType()); data.bl(); }
    }
}

namespace UnderRailWorks.Internal
{
    // A feat with a mod's name, description, requirements and provided stats.
    public abstract class WorksFeat : ai8
    {
        /// <summary>
        /// Emitted subclasses call this with the def's Name, which is fixed when Register emits the
        /// type.
        /// </summary>
        protected WorksFeat(string name) : base(name) { }
        // The def is looked up by the feat's type each time.
        private ModFeat Def
        {
            // The key comes from the type, so the def found is whichever def Feats.Add stored last
            // for that key, including one that reuses this type.
            get { ModFeat d; return Feats.All.TryGetValue(ck.a(GetType()), out d) ? d : null; }
        }
        // The feat's requirements.
        public override List<brl> j0() { var d = Def; return d == null ? new List<brl>() : FeatRegistry.Build(d.Requires); }
        // The stats the feat provides; a bonus that fails is logged and skipped.
        public override List<d3e> cy(efk A_0)
        {
            var l = new List<d3e>();
            var d = Def;
            if (d != null) foreach (var b in d.Bonuses) try { l.Add(b.Make()); } catch (Exception e) { Log.Warn("feats: " + d.Key + ": " + e.Message); }
            return l;
        }
        // The feat is gained: the Gained hook runs now, or later when the character isn't known yet.
        public override void ar(efk A_0)
        {
            var d = Def;
            if (d == null) return;
            var cc = Combat.OfData(A_0);
            // When Combat.OfData finds no character for the data, the gain waits in FeatsWaiting,
            // and Tick raises it later only for data that is the player's GameData.
            if (cc != null) d.RaiseGained(cc); else FeatsWaiting.Add(d, A_0);
        }
        // The feat is lost: the Lost hook then.
        public override void @as(efk A_0)
        {
            var d = Def;
            if (d == null) return;
            var cc = Combat.OfData(A_0);
            // A loss before the character is known raises nothing; it only drops a waiting gain
            // for the same def and the same data object.
            if (cc != null) d.RaiseLost(cc); else FeatsWaiting.Remove(d, A_0);
        }
    }

    internal static class FeatsWaiting
    {
        /// <summary>
        /// Each entry pairs a def with one data object; Remove and Tick compare that object by
        /// reference.
        /// </summary>
        private static readonly List<KeyValuePair<ModFeat, efk>> waiting = new List<KeyValuePair<ModFeat, efk>>(); // feat to its character's data

        internal static void Add(ModFeat f, efk who) { lock (waiting) waiting.Add(new KeyValuePair<ModFeat, efk>(f, who)); }
        internal static void Remove(ModFeat f, efk who) { lock (waiting) waiting.RemoveAll(kv => kv.Key == f && object.ReferenceEquals(kv.Value, who)); }

        internal static void Tick()
        {
            if (waiting.Count == 0) return;
            var player = World.Player;
            // Until the player exists nothing is taken, so the waiting entries stay in place.
            if (player == null) return;
            var data = player.GameData;
            List<ModFeat> woken;
            // The matching defs are copied out under the lock, so the hooks below run after it is
            // released.
            lock (waiting) { woken = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(waiting, kv => object.ReferenceEquals(kv.Value, data)), kv => kv.Key)); waiting.Clear(); }
            foreach (var f in woken) f.RaiseGained(player);                           // the player's waiting feats get their Gained hook
        }
    }

    // The mod's feats are registered as the game's own feats (generated ai8 subclasses in the game's registry), and requirements and bonuses
    // set on any feat are patched into its methods.
    internal static class FeatRegistry
    {
        /// <summary>
        /// Register reads this field as a Dictionary&lt;string, ai8&gt;; it is tried under the
        /// names m_a and a.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Registry = typeof(ck).GetField("m_a", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic) ?? typeof(ck).GetField("a", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
        private static System.Reflection.Emit.ModuleBuilder module;
        private static HarmonyLib.Harmony harmony;

        internal static void Register(ModFeat f)
        {
            // All mod feat types share one run-only dynamic assembly and module, made on the first
            // Register; type names are feat keys, so each key can be defined only once. The
            // assembly is found by its name (a save's binder asks for it) the way mods' are.
            if (module == null) module = AssemblyBuilder.DefineDynamicAssembly(new System.Reflection.AssemblyName("UnderRailWorks.Feats"), AssemblyBuilderAccess.Run).DefineDynamicModule("UnderRailWorks.Feats");
            ModCode.ByName[module.Assembly.GetName().Name] = module.Assembly;
            var tb = module.DefineType(f.Key, System.Reflection.TypeAttributes.Public | System.Reflection.TypeAttributes.AnsiClass | System.Reflection.TypeAttributes.BeforeFieldInit, typeof(WorksFeat));
            var ctor = tb.DefineConstructor(System.Reflection.MethodAttributes.Public, System.Reflection.CallingConventions.Standard, Type.EmptyTypes);
            var il = ctor.GetILGenerator();
            // The emitted parameterless constructor loads this, pushes the feat's Name as a
            // constant and calls the protected WorksFeat(string) constructor, which the NonPublic
            // lookup finds.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, f.Name);
            il.Emit(OpCodes.Call, typeof(WorksFeat).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null));
            il.Emit(OpCodes.Ret);
            f.Type = tb.CreateType();
            // One instance is stored under what ck.a returns for the new type, replacing any entry
            // already there.
            var inst = (ai8)Activator.CreateInstance(f.Type);
            var all = (System.Collections.Generic.Dictionary<string, ai8>)Registry.GetValue(null);
            all[ck.a(f.Type)] = inst;
            // The name text maps the name to itself; the description goes under the key from
            // inst.wn(), which SetDescription writes to as well.
            Text.Set("FeatNames", f.Name, f.Name);
            Text.Set("Feats", inst.wn(), f.Description);
            Log.Write("feats: " + f.Mod + " adds " + f.Name + " (" + ck.a(f.Type) + ")");
        }

        // The game's requirements for the given minima; unknown stat names are skipped. A character level too, when set.
        internal static List<brl> Build(FeatRequirements r)
        {
            var l = new List<brl>();
            // Ability minima become awr entries and skill minima bap entries with a single skill
            // each; a name StatType does not know is dropped without a message.
            foreach (var kv in r.Abilities) { var t = StatType(kv.Key, true); if (t != null) l.Add(new awr(t, kv.Value)); }
            foreach (var kv in r.Skills) { var t = StatType(kv.Key, false); if (t != null) l.Add(new bap(kv.Value, new[] { t })); }
            if (r.Level > 0) l.Add(new c6x(r.Level));
            return l;
        }

        // The game's stat types by the game's names.
        internal static Type StatType(string name, bool ability)
        {
            Type t;
            // A null name is looked up as an empty string, so, like any unknown name, it gives
            // null.
            return (ability ? StatHooks.AbilityTypes : StatHooks.SkillTypes).TryGetValue(name ?? string.Empty, out t) ? t : null;
        }

        // For each feat type, the type that declares its non-abstract requirements or bonuses method: a patched method only answers for the
        // feats whose own method it is.
        private static readonly Dictionary<KeyValuePair<Type, bool>, Type> nearest = new Dictionary<KeyValuePair<Type, bool>, Type>();
        /// <summary>
        /// Methods already patched, so a base method that many feats reach gets one postfix.
        /// </summary>
        private static readonly HashSet<System.Reflection.MethodBase> patched = new HashSet<System.Reflection.MethodBase>();
        /// <summary>
        /// Filled by Ensure while harmony is null; Install replays it in order and empties it.
        /// </summary>
        private static readonly List<KeyValuePair<string, bool>> queued = new List<KeyValuePair<string, bool>>(); // (feat key, requirements) before Install

        /// <summary>
        /// Cached per feat type and kind. Example: if B derives from A and both declare j0, a B
        /// whose j0 calls base reaches A's postfix too, but that postfix skips it, because only B's
        /// own method counts, so the mod's changes apply once.
        /// </summary>
        private static bool Nearest(ai8 feat, System.Reflection.MethodBase method, bool requirements)
        {
            Type type;
            var k = new KeyValuePair<Type, bool>(feat.GetType(), requirements);
            if (!nearest.TryGetValue(k, out type)) nearest[k] = type = Declaring(feat.GetType(), requirements);
            return type == method.DeclaringType;
        }
        private static Type Declaring(Type type, bool requirements)
        {
            for (var b = type; b != null; b = b.BaseType)
            {
                // j0 is looked for with no parameters and cy with one efk, the same signatures
                // Ensure patches.
                var m = b.GetMethod(requirements ? "j0" : "cy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, requirements ? Type.EmptyTypes : new[] { typeof(efk) }, null);
                if (m != null && !m.IsAbstract) return b;
            }
            return null;
        }

        // The feat answers with the requirements a mod set for it
        private static void RequirementsOf(ai8 __instance, ref List<brl> __result, System.Reflection.MethodBase __originalMethod)
        {
            // The game's answer stands when no mod set any requirements or when the patched method
            // is not the feat's own.
            if (Feats.Requirements.Count == 0 || !Nearest(__instance, __originalMethod, true)) return;
            FeatRequirements r;
            if (!Feats.Requirements.TryGet(ck.a(__instance.GetType()), out r)) return;
            // A mod's requirements replace the feat's own entirely; they are not merged.
            __result = Build(r);
        }
        // The feat provides the stats mods added, after its own
        private static void BonusesOf(ai8 __instance, ref List<d3e> __result, System.Reflection.MethodBase __originalMethod)
        {
            if (Feats.Bonuses.Count == 0 || !Nearest(__instance, __originalMethod, false)) return;
            List<StatBonus> list;
            if (!Feats.Bonuses.TryGetValue(ck.a(__instance.GetType()), out list) || list.Count == 0) return;
            // A new list is built, so the list the original returned is left as it was; mod
            // bonuses follow the feat's own.
            var l = __result == null ? new List<d3e>() : new List<d3e>(__result);
            foreach (var b in list) l.Add(b.Make());
            __result = l;
        }

        // Called once at the mod's start; then patches what was asked for earlier.
        internal static void Install(HarmonyLib.Harmony h)
        {
            harmony = h;
            // Each queued call is replayed now, patching the method or failing for an unknown key.
            foreach (var q in queued) Ensure(q.Key, q.Value);
            queued.Clear();
        }

        // Patches the nearest non-abstract requirements or bonuses method of the feat's type.
        // True when patched (or queued until Install); false for an unknown feat.
        internal static bool Ensure(string key, bool requirements)
        {
            // Before Install every call is queued and reported as true, even for an unknown key;
            // the key is checked only at replay.
            if (harmony == null) { queued.Add(new KeyValuePair<string, bool>(key, requirements)); return true; }
            var f = ck.a(key);
            if (f == null) { Log.Write("feats: no feat " + key); return false; }
            // The walk starts at the feat's own type and stops once it leaves ai8's hierarchy, so
            // a method that is missing or abstract at every level gives false.
            for (var t = f.GetType(); t != null && typeof(ai8).IsAssignableFrom(t); t = t.BaseType)
            {
                var m = t.GetMethod(requirements ? "j0" : "cy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly, null, requirements ? Type.EmptyTypes : new[] { typeof(efk) }, null);
                if (m == null || m.IsAbstract) continue;           // not declared here: look at the base type
                // The postfix is attached only the first time a method is seen; the result is true
                // either way.
                if (patched.Add(m)) harmony.Patch(m, postfix: new HarmonyLib.HarmonyMethod(typeof(FeatRegistry).GetMethod(requirements ? "RequirementsOf" : "BonusesOf", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)));
                return true;
            }
            return false;
        }
    }
}
