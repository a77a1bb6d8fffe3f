/*
 * Shows every mod's on-bar abilities as HUD panels, one per owner, and turns hotkey presses and
 * clicks into ability uses. Tick runs each frame: it calls Build when Dirty is set or the HUD root
 * control has changed, updates each panel's visibility, and then polls ability hotkeys. Build
 * groups on-bar abilities by owner, stacks one panel per group above the bottom anchor, and
 * registers each panel with Hud. Draw paints one ability slot with cooldown and action-point
 * overlays, and Say shows the result of a use over the player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    // All active abilities, as small dark panels with an orange border — one bar per mod that
    // has bar abilities. Mod-agnostic.
    internal static class AbilityBars
    {
        /// <summary>
        /// Setting this makes the next Tick rebuild all panels; Build clears it.
        /// </summary>
        internal static bool Dirty = true;
        /// <summary>
        /// The HUD root control the current panels were built for. It is cleared when there is no
        /// root or no ability, so the next root causes a rebuild.
        /// </summary>
        static object builtFor;
        static int Size { get { return Ui.S(44); } }
        static int Gap { get { return Ui.S(4); } }
        static readonly Color Back = new Color(12, 12, 12, 220), Frame = new Color(181, 92, 0), Grey = new Color(90, 90, 90);
        /// <summary>
        /// Panels keyed by owner Id, kept so that Build can remove the old ones before it creates
        /// new ones.
        /// </summary>
        static readonly Dictionary<string, UiElement> bars = new Dictionary<string, UiElement>();

        internal static void Tick()
        {
            var root = Hud.Root;
            if (root == null || Abilities.All.Count == 0) { builtFor = null; return; }
            if (Dirty || !ReferenceEquals(builtFor, root.Control)) Build(root);

            var c = World.Player;
            if (c == null) return;
            foreach (var bar in bars)
            {
                // A panel is hidden when none of its abilities is available to the player right
                // now, or when the HUD is not visible.
                var shown = Abilities.All.Where(a => a.Mod == bar.Key && a.OnBar && a.IsAvailable(c)).ToList();
                bar.Value.Visible = shown.Count > 0 && Hud.Visible;
            }
            // Hotkeys are ignored while the HUD is hidden or the clock is paused, but panel
            // visibility above is still updated.
            if (Hud.Hidden || GameClock.Paused) return;
            foreach (var a in Abilities.All)
                if (a.IsAvailable(c) && a.Key.Pressed)
                {
                    // Character-targeted abilities act on the hovered character and others get no
                    // target. A non-null result is shown as a message.
                    var r = a.Use(a.Target == AbilityTarget.Character ? World.Hovered : null);
                    if (r != null) Say(r);
                }
        }

        internal static void Clicked(ModAbility a)
        {
            var self = World.Player;
            if (self == null || Hud.Hidden || GameClock.Paused || !a.IsAvailable(self)) return;
            // A click cannot pick a target, so a character-targeted ability only shows a hint that
            // names its hotkey.
            if (a.Target == AbilityTarget.Character) { Say(a.Name + ": point at a target and press " + Keybinds.Name(a.Key.Key)); return; }
            var r = a.Use(null);
            if (r != null) Say(r);
        }

        internal static void Draw(UiCanvas c, ModAbility a, UiElement el)
        {
            var r = c.Bounds;
            var hot = el != null && Ui.IsHot(el);
            c.Fill(r, new Color(30, 30, 30, 230));
            if (a.Icon != null && !a.Icon.IsDisposed) c.DrawTexture(a.Icon, new Rectangle(r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4), Color.White);
            else
            {
                // Without a usable icon, the first three letters of the name are drawn. The label
                // moves to the top when an AP cost will be printed at the bottom.
                var n = a.Name.Length > 3 ? a.Name.Substring(0, 3) : a.Name;
                c.Text(n, r.X + (r.Width - Ui.TextWidth(n)) / 2, a.ApCost > 0 ? r.Y + 2 : r.Y + (r.Height - Ui.LineHeight) / 2, Color.White);
            }
            var left = a.CooldownLeft;
            // A slot is unaffordable only in combat, when the player's action points are below its
            // cost.
            var broke = Combat.InCombat && World.Player != null && Combat.ActionPoints(World.Player) < a.ApCost;
            if (left > 0 || broke) c.Fill(r, new Color(0, 0, 0, 150));
            // Cooldown is rounded up, so 0.2 shows as 1, and the number disappears only at zero.
            if (left > 0) { var s = Math.Ceiling(left).ToString(); c.Text(s, r.X + (r.Width - Ui.TextWidth(s)) / 2, r.Y + (r.Height - Ui.LineHeight) / 2, new Color(230, 160, 60)); }
            if (a.ApCost > 0) c.Text(a.ApCost.ToString(), r.X + 3, r.Bottom - Ui.LineHeight, broke ? new Color(200, 60, 60) : new Color(215, 215, 205));
            c.Frame(r, hot ? new Color(230, 160, 60) : Grey);
        }

        static void Say(string text)
        {
            Notify.OverPlayer(text, new Color(230, 160, 60), false);
        }

        static void Build(UiElement root)
        {
            Dirty = false;
            builtFor = root.Control;
            foreach (var bar in bars.Values) Ui.Remove(bar);
            bars.Clear();
            int row = 0;
            foreach (var g in Abilities.All.Where(a => a.OnBar).GroupBy(a => a.Owner))
            {
                var list = g.ToList();
                // The width fits every icon plus the gaps between them. With Size 44 and Gap 4,
                // three abilities give 3*48+4 = 148.
                var bar = Ui.Panel(list.Count * (Size + Gap) + Gap, Size + 2 * Gap);
                Ui.Add(bar, Ui.Custom(list.Count * (Size + Gap) + Gap, Size + 2 * Gap, c =>
                {
                    c.Fill(c.Bounds, Back);
                    c.Frame(c.Bounds, Frame);
                }), 0, 0);
                for (int i = 0; i < list.Count; i++) Ui.Add(bar, Ui.AbilityIcon(list[i], Size), Gap + i * (Size + Gap), Gap);
                bars[g.Key.Id] = bar;
                // Each further owner's panel sits one panel height plus Ui.S(4) higher than the
                // previous one, above a base offset of Ui.S(70).
                Hud.AddPart(g.Key, "abilities", "Abilities", bar, HudAnchor.Bottom, 0, Ui.S(70) + row * (Size + 2 * Gap + Ui.S(4)));
                row++;
            }
        }
    }
}
