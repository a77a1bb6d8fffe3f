/*
 * Adds a page listing mod abilities and skills to an iw instance's tab set, lets the player move
 * points between the game's point counters and each stat's Base, and puts Base back when the close
 * is a cancel. Install hooks iw and amm methods through Harmony. The constructor postfix Opened
 * stores the instance and each stat's starting Base in opened, Built appends the page, Change
 * trades points for Base, and Closing restores from opened. All state is static, so only one
 * screen at a time is tracked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal;

/** The mod stats' tab in the character screen. */
internal static class CustomStatsTab
{
    /// <summary>
    /// Declared limits lookups to members the type declares itself, so same-named members on base
    /// types are not matched.
    /// </summary>
    private const BindingFlags Inst = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private const BindingFlags Declared = Inst | BindingFlags.DeclaredOnly;

    // PC screen fields and properties are private
    private static readonly FieldInfo Tabs = typeof(iw).GetField("m_c", Inst) ?? typeof(iw).GetField("c", Inst);

    /// <summary>
    /// Each counter wraps a getter and setter pair on e3q, found by name; abilities and skills use
    /// separate pairs.
    /// </summary>
    private static readonly PointCounter AbilityPoints = new("g", "b");
    private static readonly PointCounter SkillPoints = new("h", "d");
    private sealed class PointCounter
    {
        private readonly MethodInfo get;
        private readonly MethodInfo set;
        internal PointCounter(string getter, string setter)
        {
            // The getter is matched with no parameters and the setter with a single int, so a
            // same-named overload with other parameters is not picked.
            get = typeof(e3q).GetMethod(getter, Declared, null, Type.EmptyTypes, null);
            set = typeof(e3q).GetMethod(setter, Declared, null, new[] { typeof(int) }, null);
        }
        /// <summary>
        /// Invokes the getter with no arguments and unboxes its int result.
        /// </summary>
        internal int GetValue(e3q c, object _) => (int)get.Invoke(c, null);
        internal void SetValue(e3q c, int v, object _) => set.Invoke(c, new object[] { v });
    }

    /** Value as the screen held it when it opened. */
    private static readonly Dictionary<CustomStat, int> opened = new();

    /// <summary>
    /// Set by Opened and read by RefreshTabs, which runs from button callbacks that only carry e3q.
    /// </summary>
    private static iw screen;

    /// <summary>
    /// May be null; ImportButton checks for that before reading it.
    /// </summary>
    private static readonly FieldInfo ImportField = typeof(iw).GetField("j", Declared);
    /// <summary>
    /// RefreshTabs invokes only items whose exact runtime type is one of these two.
    /// </summary>
    private static readonly Type BaseTab = typeof(iw).Assembly.GetType("e44");
    private static readonly Type SkillTab = typeof(iw).Assembly.GetType("dh5");

    /// <summary>
    /// Abilities first, then skills; the Cast lets the two lists join as one CustomStat sequence.
    /// </summary>
    private static IEnumerable<CustomStat> All() => CustomStats.AbilityList.Cast<CustomStat>().Concat(CustomStats.SkillList);

    private static void Built(iw __instance)
    {
        // With no mod stats registered, the page is not added at all.
        if (CustomStats.AbilityList.Count == 0 && CustomStats.SkillList.Count == 0) return;
        try
        {
            var tabs = Tabs.GetValue(__instance) as dpg;
            if (tabs == null) return;
            // The snapshot is taken again here, so the restore values match the Base shown when
            // the page is built.
            opened.Clear();
            foreach (var stat in All()) opened[stat] = stat.Base;
            var page = new cvh(); page.g("Other");
            // Appended after the pages already in the list.
            tabs.n().Add(page);
            Fill(__instance, UiElement.Of(page));
        }
        catch (Exception e) { Log.Warn("custom stats: tab: " + e); }
    }

    private static void Opened(iw __instance)
    {
        try
        {
            screen = __instance;
            opened.Clear();
            // Clearing first keeps stats from an earlier screen from carrying their old start
            // values.
            foreach (var stat in All()) opened[stat] = stat.Base;
        }
        catch (Exception e) { PatchGuard.Failed("CustomStats.Opened", e); }
    }

    private static void ImportButton(iw __instance)
    {
        try
        {
            // When import at creation is on, or the field wasn't found, the control is left alone;
            // otherwise o(false) is called on it.
            if (Session.CreationImport || ImportField == null) return;
            (ImportField.GetValue(__instance) as dak)?.o(false);
        }
        catch (Exception e) { PatchGuard.Failed("CustomStats.ImportButton", e); }
    }

    private static bool ImportClicked()
    {
        // As a Harmony prefix, returning true runs the original method, and false skips it so only
        // the log line happens.
        if (Session.CreationImport) return true;
        Log.Write("creation: import is off");
        return false;
    }

    /** Closing the screen any other way keeps what was spent — increments go
        to the saved value live, base points were removed as they were spent. */
    private static void Closing(object __instance, cku __0)
    {
        try
        {
            // The patched method belongs to amm, so other instances reach it too; only a Cancel
            // close of an iw restores.
            if (!(__instance is iw) || __0 != cku.Cancel) return;
            // With no Hud.Current, CharacterFiles.CreationCancelled runs before the restore.
            if (Hud.Current == null) CharacterFiles.CreationCancelled();
            // Example: a stat opened at 3 and raised to 5 is set back to 3; unchanged stats are
            // not written.
            foreach (var spent in opened)
                if (spent.Key.Base != spent.Value) spent.Key.Base = spent.Value;
        }
        catch (Exception e) { PatchGuard.Failed("CustomStats.Closing", e); }
    }

    private static void Fill(iw screen, UiElement page)
    {
        var c = screen.g();
        // Stats are editable in every mode except a9m.a; creating narrows that to a9m.c, which
        // switches Change to the creation limits.
        bool creation = screen.h() != a9m.a;
        bool creating = screen.h() == a9m.c;
        int x = Ui.S(20), y = Ui.S(16);
        int line = Ui.LineHeight;

        // The draw callback reads both counters each time it draws, so the text follows Change
        // without rebuilding the page.
        Ui.Add(page, Ui.Custom(Ui.S(600), line + 4, cv => {
            string text = "Ability points: " + AbilityPoints.GetValue(c, null) +
                          "     Skill points: " + SkillPoints.GetValue(c, null);
            cv.Text(text, cv.Bounds.X, cv.Bounds.Y + 2, new Color(215, 215, 205));
        }), x, y);
        y += line + Ui.S(14);

        // The lambda captures y, so each header moves the same cursor that Row advances by ref.
        Action<string> header = text => {
            Ui.Add(page, Ui.Custom(Ui.S(600), line + 4, cv =>
                cv.Text(text, cv.Bounds.X, cv.Bounds.Y + 2, new Color(230, 160, 60))), x, y);
            y += line + Ui.S(8);
        };

        if (CustomStats.AbilityList.Count > 0)
        {
            header("Base abilities");
            foreach (var ability in CustomStats.AbilityList) Row(page, c, ability, true, creation, creating, ref y);
            y += Ui.S(10);
        }
        if (CustomStats.SkillList.Count > 0)
        {
            header("Skills");
            foreach (var skill in CustomStats.SkillList) Row(page, c, skill, false, creation, creating, ref y);
        }
    }

    private static void Row(UiElement page, e3q c, CustomStat stat, bool ability, bool editable, bool creating, ref int y)
    {
        int line = Ui.LineHeight;
        var row = Ui.Custom(Ui.S(360), line + 6, cv =>
        {
            // A ModSkill's value comes from ValueFor with e3q, and other stats use Value; for
            // example, Base 4 with value 6 shows "4  [6]".
            int value = stat is ModSkill skill ? skill.ValueFor(c) : stat.Value;
            // Base apart from the modded value.
            string shown = stat.Base == value ? stat.Base.ToString() : stat.Base + "  [" + value + "]";
            cv.Text(stat.Name, cv.Bounds.X, cv.Bounds.Y + 3, new Color(181, 120, 40));
            cv.Text(shown, cv.Bounds.X + Ui.S(260), cv.Bounds.Y + 3, Color.White);
        });
        Ui.Add(page, row, Ui.S(30), y);
        Ui.Tooltip(row, stat.Name + "\n" + stat.Description);
        if (editable)
        {
            // The buttons sit at fixed scaled columns 400 and 428, to the right of the 360-wide
            // row.
            Ui.Add(page, Ui.SmallButton("+", Ui.S(24), line + 4, () => Change(c, stat, ability, creating, +1)), Ui.S(400), y);
            Ui.Add(page, Ui.SmallButton("-", Ui.S(24), line + 4, () => Change(c, stat, ability, creating, -1)), Ui.S(428), y);
        }
        y += line + Ui.S(10);
    }

    private static void Change(e3q c, CustomStat stat, bool ability, bool creating, int step)
    {
        try
        {
            var counter = ability ? AbilityPoints : SkillPoints;
            if (counter == null) { Log.Write("custom stats: no point counter"); return; }
            int available = counter.GetValue(c, null);
            // Lowering stops at the Base the stat had when the screen opened, or 0 if it has no
            // snapshot, so only points spent on this screen can be refunded.
            int value = stat.Base, floor = opened.TryGetValue(stat, out int start) ? start : 0;
            /** The game's boxes stop at the screen's own minimum and maximum. */
            if (creating && ability) floor = CharacterRules.AbilityMinAtCreation;
            else if (creating) floor = 0;
            // Example outside creation: opened at 5, Base 6, 0 points; minus refunds to 1 point
            // and Base 5, and a second minus stops at the floor.
            if (step > 0)
            {
                if (available <= 0) return;
                if (ability && creating && value >= CharacterRules.AbilityMaxAtCreation) return;
                // Skills are capped by csn.a of c.q(); abilities have a cap here only at creation.
                if (!ability && value >= csn.a(c.q())) return;
                counter.SetValue(c, available - 1, null);
            }
            else
            {
                if (value <= floor) return;
                counter.SetValue(c, available + 1, null);
            }
            // Base moves only after the counter has changed, so an early return leaves both
            // untouched.
            stat.Base = value + step;
            RefreshTabs();
        }
        catch (Exception e) { Log.Warn("custom stats: " + e.Message); }
    }

    /** The game's stat boxes update themselves when opened, so refresh the
        stat tabs directly — and exactly those, so the faults and wounds tabs
        are left alone. */
    private static void RefreshTabs()
    {
        // Nothing is refreshed until Opened has stored an instance.
        var tabs = screen == null ? null : Tabs.GetValue(screen) as dpg;
        if (tabs == null) return;
        // Walks every page and item; each invoke has its own catch, so one failing tab doesn't
        // stop the rest.
        foreach (cvh node in tabs.n())
            foreach (euz item in node.al())
            {
                var t = item.GetType();
                if (t != BaseTab && t != SkillTab) continue;
                var method = t.GetMethod("a", Declared, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(item, null); }
                catch (Exception e) { Log.Warn("custom stats: refresh: " + e.Message); }
            }
    }

    internal static void Install(Harmony harmony)
    {
        // The helper builds both prefixes and postfixes, finding the static non-public handler by
        // name.
        var patch = new Func<string, HarmonyMethod>(n => new HarmonyMethod(typeof(CustomStatsTab).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic)));
        harmony.Patch(typeof(iw).GetMethod("c", Declared, null, Type.EmptyTypes, null), postfix: patch("Built"));
        // The postfix on the three-argument constructor takes the snapshot for each new instance.
        harmony.Patch(typeof(iw).GetConstructor(new[] { typeof(e3q), typeof(a9m), typeof(bool) }), postfix: patch("Opened"));

        harmony.Patch(typeof(amm).GetMethod("a", Declared, null, new[] { typeof(cku) }, null), prefix: patch("Closing"));
        harmony.Patch(typeof(iw).GetMethod("d", Declared, null, Type.EmptyTypes, null), postfix: patch("ImportButton"));
        harmony.Patch(typeof(iw).GetMethod("a", Declared, null, new[] { typeof(object), typeof(b25) }, null), prefix: patch("ImportClicked"));
    }
}
