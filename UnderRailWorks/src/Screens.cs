/*
 * Wraps the game's creation and level-up screen (iw) and its character sheet so mods can read
 * points, abilities, skills and feats, step them, redraw the screen and accept. CharacterCreation
 * finds the open screen each time it is asked and passes every change to PointRules, which edits
 * the sheet directly. After such edits, Refresh must be called for the controls to show them.
 * CreationHooks patches two game methods. One raises Opened for a newly shown creation screen and
 * then refreshes it. The other raises Progression.LevelUpAccepted when the level-up screen closes
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnderRailWorks.Internal;
using TimelapseVertigo.Rules.Characters;

namespace UnderRailWorks
{
    // =================================================================== screens

    /// <summary>
    /// Character creation, from the inside: the new-character and level-up screens, their points,
    /// abilities, skills and feats.
    /// </summary>
    public sealed class CharacterCreation
    {
        // `iw.f` rebuilds the screen's controls from their current values; `iw.b` is the accept button.
        private const BindingFlags Inst = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// If no parameterless f is found this is null, and Refresh then does nothing rather than
        /// throw.
        /// </summary>
        private static readonly MethodInfo Rebuild = typeof(iw).GetMethod("f", Inst,
            null, Type.EmptyTypes, null);
        /// <summary>
        /// Looked up by its two-parameter signature (object, b25). Accept passes null for both, and
        /// does nothing if the lookup failed.
        /// </summary>
        private static readonly MethodInfo AcceptClick = typeof(iw).GetMethod("b", Inst,
            null, new[] { typeof(object), typeof(b25) }, null);

        internal readonly iw Screen;

        /// <summary>
        /// Internal, so wrappers come only from Current, LevelUpScreen and the hooks. Each lookup
        /// makes a new one over the same screen.
        /// </summary>
        internal CharacterCreation(iw screen) { Screen = screen; }

        /// <summary>A new character is about to be accepted.</summary>
        public static readonly Hook<Action<NewCharacter>> Accepting =
            new Hook<Action<NewCharacter>>("CharacterCreation." + nameof(Accepting));

        /// <summary>
        /// A creation screen has been made, level one or level-up (`IsLevelUp`), before it is drawn;
        /// `Current`, `LevelUpScreen` and `Refresh` are how a handler changes it.
        /// </summary>
        public static readonly Hook<Action<CreationOpened>> Opened =
            new Hook<Action<CreationOpened>>("CharacterCreation." + nameof(Opened));

        /// <summary>About to write the current character to a character file.</summary>
        public static readonly Hook<Action<CharacterExport>> Exporting =
            new Hook<Action<CharacterExport>>("CharacterCreation." + nameof(Exporting));

        /// <summary>A character file has been read back in and applied; <see cref="Current"/> is the new screen.</summary>
        public static readonly Hook<Action<CharacterImport>> Imported =
            new Hook<Action<CharacterImport>>("CharacterCreation." + nameof(Imported));

        /// <summary>
        /// Read through the screen on every access and never cached, so it follows whichever sheet
        /// the screen holds at the time.
        /// </summary>
        private e3q Sheet { get { return Screen.g(); } }

        /// <summary>The open character-creation screen, or null.</summary>
        public static CharacterCreation Current
        {
            // Only the top popup is checked, and only in a9m.Builder mode. A level-up screen, or a
            // screen under another popup, yields null. A fresh wrapper is returned on each read.
            get
            {
                var s = UiPopups.Screen() as iw;
                return s != null && s.h() == a9m.Builder ? new CharacterCreation(s) : null;
            }
        }

        /// <summary>The open level-up screen, or null.</summary>
        public static CharacterCreation LevelUpScreen
        {
            get
            {
                var root = UiPopups.Screen();
                // Takes the top popup if it is an iw, else the last iw among root.al(). Only that
                // one level of al() is searched, unlike the full walk in RowMinimum.
                var s = (root as iw)
                    ?? (root == null ? null : root.al().OfType<iw>().LastOrDefault());
                return s != null && s.h() == a9m.LevelUp ? new CharacterCreation(s) : null;
            }
        }

        /// <summary>True for the level-up screen, false for a new character.</summary>
        public bool IsLevelUp { get { return Screen.h() == a9m.LevelUp; } }

        // ------------------------------------------------------------------

        /// <summary>The name typed in the form.</summary>
        public string Name
        {
            get { return Sheet.Name; }
            // A null name is stored as an empty string.
            set { Sheet.Name = value ?? string.Empty; }
        }

        /// <summary>The level the character is being made at.</summary>
        public int Level { get { return Sheet.q(); } }

        /// <summary>Unspent ability points.</summary>
        public int AbilityPoints { get { return Sheet.g(); } }

        /// <summary>Unspent skill points.</summary>
        public int SkillPoints { get { return Sheet.h(); } }

        /// <summary>Unspent feat points.</summary>
        public int FeatPoints { get { return Sheet.j(); } }

        /// <summary>Every ability the sheet has.</summary>
        public IList<string> AbilityNames
        {
            // Names come from each ability's d(), the same value PointRules.Ability compares,
            // ignoring case, when a name is passed back in.
            get { return Sheet.BaseAbilities.Select(a => a.d()).ToList(); }
        }

        /// <summary>Every skill shown on the creation screen.</summary>
        public IList<string> SkillNames
        {
            // Hidden skills are filtered with the same Shown test that PointRules.Skill uses, so
            // every listed name can be passed to BaseSkill and RaiseSkill.
            get { return Sheet.bn().Where(Shown).Select(s => s.fh()).ToList(); }
        }

        /// <summary>The base value of an ability, by name; 0 if there's none.</summary>
        public int BaseAbility(string name)
        {
            // The lookup ignores case. If two abilities share a name, the first wins.
            var a = Ability(name);
            return a == null ? 0 : a.f();
        }

        /// <summary>The base value of a skill, by name; 0 if there's none.</summary>
        public int BaseSkill(string name)
        {
            // Only shown skills are found, so a hidden skill reads 0 even if it has a value.
            var s = Skill(name);
            return s == null ? 0 : s.f();
        }

        /// <summary>The feats the character has, by name.</summary>
        public IList<string> Feats
        {
            // Names come from ck.a on each feat's runtime type, one of the two forms TakeFeat
            // accepts.
            get { return Sheet.aj().Select(f => ck.a(f.GetType())).ToList(); }
        }

        /// <summary>Spends a point on an ability, if there is one to spend. True if it was.</summary>
        public bool RaiseAbility(string name)
        {
            // At level one the cap is CharacterRules.AbilityMaxAtCreation, and after that 99. Only
            // the sheet changes, so call Refresh to show it.
            return PointRules.RaiseAbility(Sheet, name);
        }

        /// <summary>
        /// Takes a point back off an ability. False if there's nothing to take or the ability is at its
        /// minimum; <see cref="CharacterRules.AbilityMinAtCreation"/> is what that is while it's being made.
        /// </summary>
        public bool LowerAbility(string name)
        {
            var a = Ability(name);
            if (a == null) return false;
            // The minimum is the one held by the screen's own row for this ability, found by a
            // walk of the control tree. The value is lowered only while it is above that minimum:
            // a base of 4 with a minimum of 3 becomes 3 and returns true, and a second call
            // returns false.
            var minimum = CharacterRuleHooks.RowMinimum(Screen, a);
            if (minimum == null && IsLevelUp)
            {
                // the level-up screen has no row control for this ability, so the row minimum is absent.
                Log.Debug("creation: lower " + a.d() + ": no ability row on the level-up screen");
                return false;
            }
            // On the new-character screen a missing row falls back to
            // CharacterRules.AbilityMinAtCreation. The point taken off goes back to the count
            // AbilityPoints reads.
            return PointRules.LowerAbility(Sheet, name, minimum ?? CharacterRules.AbilityMinAtCreation);
        }

        /// <summary>Spends a point on a skill, if there is one to spend and it's below the level's cap.</summary>
        public bool RaiseSkill(string name)
        {
            // The cap is csn.a of the sheet's level, the same value SkillCap reports. A skill not
            // shown on the screen can't be raised.
            return PointRules.RaiseSkill(Sheet, name);
        }

        /// <summary>The cap on a skill at the current level.</summary>
        public int SkillCap { get { return csn.a(Sheet.q()); } }

        /// <summary>The feats the character could still take, by name.</summary>
        public IList<string> FeatsAvailable
        {
            get
            {
                // Lists every feat for which Feats.WhyNot gives no reason, ordered by f.f(), which
                // is the other name form TakeFeat accepts.
                return PointRules.Takeable(Sheet).OrderBy(f => f.f()).Select(f => ck.a(f.GetType())).ToList();
            }
        }

        /// <summary>Takes a feat, by name or by class name. True if there was a point and the feat allowed.</summary>
        public bool TakeFeat(string name)
        {
            // Feat points are checked before the name is looked up, so with no points left any
            // name returns false.
            return PointRules.TakeFeat(Sheet, name);
        }

        /// <summary>Redraws the screen, after the sheet has been changed from underneath it.</summary>
        public void Refresh()
        {
            // Invoke wraps exceptions thrown by the target, so the inner message is logged. A
            // failure is logged as a warning and never rethrown.
            try { if (Rebuild != null) Rebuild.Invoke(Screen, null); }
            catch (Exception e) { Log.Warn("creation: refresh: " + (e.InnerException ?? e).Message); }
        }

        /// <summary>Presses the screen's accept button, as the player would.</summary>
        public void Accept()
        {
            // Both event arguments are passed as null. Failures are logged and swallowed, as in
            // Refresh.
            try { if (AcceptClick != null) AcceptClick.Invoke(Screen, new object[] { null, null }); }
            catch (Exception e) { Log.Warn("creation: accept: " + (e.InnerException ?? e).Message); }
        }

        private to Ability(string name) { return PointRules.Ability(Sheet, name); }
        private csn Skill(string name) { return PointRules.Skill(Sheet, name); }

        private static bool Shown(csn s) { return PointRules.Shown(s); }
    }
}

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Used by CharacterCreation and callable with any sheet. Each step checks its limits first and
    /// changes nothing when it returns false.
    /// </summary>
    internal static class PointRules
    {
        // ----------------------------------------------------------------
        // The three steppers on the creation and level-up screens, as the game tests them.
        // ----------------------------------------------------------------

        internal static to Ability(e3q c, string name)
        {
            // Matches d() ignoring case. The first of any duplicates wins, and null means none
            // matched.
            return c.BaseAbilities.FirstOrDefault(a => string.Equals(a.d(), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static csn Skill(e3q c, string name)
        {
            // Hidden skills are skipped before the name is compared, so no caller can find them.
            return c.bn().FirstOrDefault(s => Shown(s) &&
                string.Equals(s.fh(), name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A skill with no j6() is always shown; otherwise dk2.b decides.
        /// </summary>
        internal static bool Shown(csn s) { return s.j6() == null || dk2.b(s.j6()); }

        internal static bool RaiseAbility(e3q c, string name)
        {
            var a = Ability(c, name);
            // Refuses when no points are left, and for an av8 ability while the sheet has
            // d8o.CS_HIDE_SAVE, the same case CanRaise leaves to the game's own answer.
            if (a == null || c.g() <= 0 || a is av8 && c.b(d8o.CS_HIDE_SAVE))
                return false;
            // For example, with AbilityMaxAtCreation at 10, a level-one base of 10 is refused
            // while 9 rises to 10. Past level one only 99 stops it.
            var cap = c.q() == 1 ? CharacterRules.AbilityMaxAtCreation : 99;
            if (a.f() >= cap) return false;
            // The value and the point count change together, so one point buys one step, and
            // LowerAbility's reverse step gives it back.
            a.a(a.f() + 1);
            c.b(c.g() - 1);
            c.bl();
            return true;
        }

        internal static bool LowerAbility(e3q c, string name, int min)
        {
            var a = Ability(c, name);
            // The value must be strictly above min, so a base never drops under it. No level or
            // point check applies here.
            if (a == null || a.f() <= min) return false;
            a.a(a.f() - 1);
            c.b(c.g() + 1);
            c.bl();
            return true;
        }

        internal static bool RaiseSkill(e3q c, string name)
        {
            var s = Skill(c, name);
            // Three refusals: no such shown skill, no skill points, or the skill is already at
            // csn.a for the sheet's level.
            if (s == null || c.h() <= 0 || s.f() >= csn.a(c.q())) return false;
            s.a(s.f() + 1);
            c.d(c.h() - 1);
            c.bl();
            return true;
        }

        internal static IEnumerable<ai8> Takeable(efk c)
        {
            // Lazy: every feat ck.b() yields is tested against Feats.WhyNot again each time the
            // result is enumerated.
            return ck.b().Where(f => Feats.WhyNot(c, f) == null);
        }

        internal static ai8 Find(efk c, string name)
        {
            // A feat matches by f.f() or by ck.a of its type, both ignoring case. Takeable matches
            // sort first, and OrderBy keeps their order otherwise, so the first allowed match
            // wins. An unallowed feat is returned only when no match is allowed.
            return ck.b()
                .Where(f => string.Equals(f.f(), name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(ck.a(f.GetType()), name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Feats.WhyNot(c, f) == null ? 0 : 1)
                .FirstOrDefault();
        }

        internal static bool TakeFeat(e3q c, string name)
        {
            // WhyNot is tested again after Find, because Find can return a feat that isn't
            // allowed.
            if (c.j() <= 0) return false;
            var f = Find(c, name);
            if (f == null || Feats.WhyNot(c, f) != null) return false;
            Feats.GiveTo(c, f);
            // The point is taken only after GiveTo returns, so an exception there leaves the count
            // unchanged.
            c.f(c.j() - 1);
            return true;
        }
    }

    internal static class CreationHooks
    {
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            // Postfix on amm.a(cku) goes to Closed, which receives the argument as __0 by
            // position.
            harmony.Patch(typeof(amm).GetMethod("a",
                    BindingFlags.NonPublic | BindingFlags.Instance,
                    null, new[] { typeof(cku) }, null),
                postfix: new HarmonyLib.HarmonyMethod(typeof(CreationHooks).GetMethod("Closed",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            // Postfix on the parameterless h1.a goes to Shown, which takes no arguments and looks
            // up the screen itself.
            harmony.Patch(typeof(h1).GetMethod("a",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, Type.EmptyTypes, null),
                postfix: new HarmonyLib.HarmonyMethod(typeof(CreationHooks).GetMethod("Shown",
                    BindingFlags.Static | BindingFlags.NonPublic)));
        }

        // The level-up window's close button; this is where `LevelUpAccepted` goes.
        private static void Closed(amm __instance, cku __0)
        {
            var screen = __instance as iw;
            // Only an iw in level-up mode closing with cku.DialogResult_OK counts. Other results
            // and other windows pass through.
            if (screen == null || __0 != cku.DialogResult_OK || screen.h() != a9m.LevelUp) return;
            // With no handlers, returns before World.Player is read.
            if (!Progression.LevelUpAccepted.Any) return;
            // A throwing handler goes to PatchGuard.Failed rather than into the game's close call.
            try
            {
                var c = World.Player;
                // No event is raised while World.Player is null.
                if (c != null)
                    Progression.LevelUpAccepted.Run(h => h(new LevelUpAccept { Character = c }));
            }
            catch (Exception e) { PatchGuard.Failed("CreationHooks.Closed", e); }
        }

        // A screen has been made, as a popup (`h1.a`).
        private static void Shown()
        {
            // Skips the screen lookup entirely when no handler is registered.
            if (!CharacterCreation.Opened.Any) return;
            try
            {
                var cc = CharacterCreation.Current ?? CharacterCreation.LevelUpScreen;
                // Any popup that neither Current nor LevelUpScreen accepts ends here with no event.
                if (cc == null) return;
                CharacterCreation.Opened.Run(h => h(new CreationOpened { Screen = cc }));
                // Refreshes after all handlers have run, so sheet changes they made appear before
                // the screen is first drawn.
                cc.Refresh();
            }
            catch (Exception e) { PatchGuard.Failed("CreationHooks.Shown", e); }
        }
    }
}
