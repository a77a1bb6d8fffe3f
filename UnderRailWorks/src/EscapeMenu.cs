/*
 * Keeps one shared list of Escape menu rows registered by mods, each tied to a mod id, a click
 * action, an optional condition and the game button it follows. AddButton and AddModAction both go
 * through Add, which replaces an earlier row with the same mod, text and kind and stamps the new
 * row with its registration order. The menu hooks call Available each time the menu is built; it
 * asks every condition outside the lock and sorts the rows that pass by mod load order, then by
 * registration order. Forget drops every row of a mod.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// One mod's button on the Escape menu. Its text and tooltip can be changed later.
    /// </summary>
    public sealed class MenuButton
    {
        /// <summary>
        /// The mod's id, used for its scope, its error reports, its load order and the duplicate
        /// check.
        /// </summary>
        internal string Mod;
        internal Action Click;
        internal Func<bool> When;
        /// <summary>
        /// The list's length when the row was added, which orders rows that share a load index.
        /// </summary>
        internal int Order;
        /// <summary>
        /// The GameButton value this row follows, stored as an int.
        /// </summary>
        internal int After;
        /// <summary>
        /// True for rows from AddModAction, which go after Options and after other mods' rows
        /// whatever After holds.
        /// </summary>
        internal bool ByWorks;

        internal MenuButton() { }

        public string Text { get; set; }
        public string Tooltip { get; set; }

        /// <summary>
        /// Asks the button's condition in its mod's scope; a condition that throws is reported
        /// and counts as unavailable.
        /// </summary>
        internal bool IsAvailable(string what)
        {
            if (When == null) return true;
            try
            {
                bool ok = false;
                // Both the condition and the call are handed to ModScope.As, and ok stays false
                // unless the condition returns true.
                ModScope.As(Mod, When, () => ok = When());
                return ok;
            }
            catch (Exception e)
            {
                // The what text names the kind of condition in the report.
                ModErrors.Report(Mod, what, e, true);
                return false;
            }
        }
    }

    /// <summary>
    /// Buttons on the screen that opens when Escape is pressed, among the game's own. Both a
    /// button's click and its condition run in its mod's scope.
    /// </summary>
    public static class EscapeMenu
    {
        /// <summary>
        /// One of the game's own six buttons, top to bottom.
        /// </summary>
        public enum GameButton { Resume, Save, Load, ExportCharacter, Options, Quit }

        static readonly List<MenuButton> rows = new List<MenuButton>();

        /// <summary>
        /// A button under <paramref name="mod"/>'s name, after <paramref name="after"/>. Its
        /// condition is asked again every time the menu is built.
        /// </summary>
        public static MenuButton AddButton(WorksMod mod, string text, Action onClick,
                                           GameButton after, string tooltip = null,
                                           Func<bool> availableWhen = null)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            return Add(mod.Id, text, onClick, after, false, tooltip, availableWhen);
        }

        /// <summary>
        /// A button after the game's Options button and after any rows other mods put there.
        /// </summary>
        public static ModAction AddModAction(WorksMod mod, string text, Action onClick,
                                             string tooltip = null, Func<bool> availableWhen = null)
        {
            if (mod == null) throw new ArgumentNullException(nameof(mod));
            return new ModAction { Row = Add(mod.Id, text, onClick, GameButton.Options, true,
                                             tooltip, availableWhen) };
        }

        static MenuButton Add(string mod, string text, Action onClick, GameButton after,
                              bool isAction, string tooltip, Func<bool> when)
        {
            var b = new MenuButton { Mod = mod, Text = text, Tooltip = tooltip, Click = onClick,
                                     When = when, After = (int)after, ByWorks = isAction };
            lock (rows)
            {
                // a mod that runs its own setup again must not end up with its button twice
                rows.RemoveAll(x => x.Mod == mod && x.Text == text && x.ByWorks == isAction);
                // With three rows left after the removal, the new row gets Order 3.
                b.Order = rows.Count;
                rows.Add(b);
            }
            return b;
        }

        /// <summary>A mod's rows are that mod's: gone when it is.</summary>
        internal static void Forget(string mod)
        {
            lock (rows) rows.RemoveAll(x => x.Mod == mod);
        }

        internal static List<MenuButton> Available()
        {
            List<MenuButton> all;
            // Conditions run on a copy taken under the lock, so mod code never runs while the lock
            // is held.
            lock (rows) all = rows.ToList();
            return all.Where(a => a.IsAvailable(a.ByWorks
                ? "its Escape menu action's condition"
                : "its Escape menu button's condition"
                )).OrderBy(a =>
                {
                    // A mod the loader no longer finds sorts with load index 0. OrderBy is stable,
                    // and ThenBy keeps registration order among rows with the same index.
                    var m = ModLoader.Find(a.Mod);
                    return m == null ? 0 : m.LoadIndex;
                }).ThenBy(a => a.Order).ToList();
        }

        /// <summary>
        /// What <see cref="AddModAction"/> gives: its text and tooltip can be changed later.
        /// </summary>
        public sealed class ModAction
        {
            /// <summary>
            /// Text and Tooltip write straight through to this row, so a change shows the next time
            /// the menu is built.
            /// </summary>
            internal MenuButton Row;
            internal ModAction() { }
            public string Text { get => Row.Text; set => Row.Text = value; }
            public string Tooltip { get => Row.Tooltip; set => Row.Tooltip = value; }
        }
    }
}
