// Ui.cs - Building player interfaces.
//
// To other mods: the public functions in the middle of this file build the
// game's own controls - labels, buttons, ticks, boxes - and hand them back
// wrapped; reaching behind UiElement.Control takes the game's own classes.

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace UnderRailWorks
{
    /// <summary>
    /// Builds interface pieces for mods, either from the game's own controls or from custom
    /// controls that a mod draws through a UiCanvas callback, and wraps each in a UiElement. Most
    /// builders size a control with d(new esj(w, h)) and hand it to UiElement.Of. Lists, sliders,
    /// choices, small buttons and draggables also register a weak reference with Internal.Widgets,
    /// which handles their input. Popups first offer themselves to PlayerScreens.Route, and only
    /// build the game's popup on Internal.UiPopups.Screen when Route declines; answers run through
    /// Internal.UiPopups.Answer under the calling mod. Places are written as two-axis text such as
    /// "L10,B20" by Place and read back by Restore, which OpenWindow uses with the mod's settings.
    /// Every button made here goes into a locked list of weak references, so PressButton can find
    /// it later by mod and text.
    /// </summary>
    public static class Ui
    {
        // An ability's icon, drawn as on the game's bar, with its tooltip; a click uses the ability.
        public static UiElement AbilityIcon(ModAbility ability, int size = 0)
        {
            if (ability == null) { throw new ArgumentNullException("ability"); }

            // A size of zero or less falls back to 44 at the current scale, so 66 at a scale of
            // 1.5.
            if (size <= 0) { size = S(44); }

            // The local is declared before it is assigned because the draw lambda captures the
            // variable rather than its value. The callback therefore sees the element Custom
            // returned once it runs.
            UiElement icon = null;

            icon = Custom(size, size,
                c => Internal.AbilityBars.Draw(c, ability, icon),
                at => Internal.AbilityBars.Clicked(ability));

            // The tooltip is built from four parts. For ApCost 0 and Cooldown 3, the second line
            // reads "No AP, cooldown 3 turns". The key line is added only when a key is bound. The
            // last line depends on whether the ability targets a character.
            Tooltip(icon, ability.Name + "\n" + ability.Description + "\n"
                + (ability.ApCost > 0 ? ability.ApCost + " AP" : "No AP")
                + (ability.Cooldown > 0 ? ", cooldown " + ability.Cooldown + " turns" : string.Empty)
                + (ability.Key.Key != Keys.None ? "\nKey: " + Keybinds.Name(ability.Key.Key) : string.Empty)
                + (ability.Target == AbilityTarget.Character ? "\nPoint at the target and press the key." : "\nClick or press the key."));

            return icon;
        }

        // The game's own item slot for a mod's slot on a character.
        public static UiElement ItemSlot(ModSlot slot, Character who)
        {
            // Names whichever argument is null, and reports slot when both are null.
            if (slot == null || who == null) { throw new ArgumentNullException(slot == null ? "slot" : "who"); }

            // A null result from ModSlots.For is reported as the character having no gear.
            var worksSlot = Internal.ModSlots.For(who, slot, true);

            if (worksSlot == null)
            {
                throw new InvalidOperationException(who.Name + " has no gear");
            }

            return UiElement.Of(Internal.ModSlots.Control(worksSlot));
        }

        internal static string TextFontName()
        {
            // With no theme, or when theme.c() is true, the name is read from egg's static field
            // am through ClassicTextFont. Otherwise it is the theme's fo.
            var theme = wj.a();

            return theme == null || theme.c() ? ClassicTextFont.GetValue(null) as string : theme.fo;
        }

        public static int LineHeight
        {
            get
            {
                // Falls back to 16 pixels when no font can be loaded. Labels, lists, sliders and
                // choices use this as their base row height.
                var font = DefaultFontFace();

                return font == null ? 16 : font.LineSpacing;
            }
        }

        public static float Scale
        {
            get
            {
                // Returns 1 when there is no theme or theme.c() is true; otherwise returns the Y
                // of the theme's g4.
                var theme = wj.a();

                return theme == null || theme.c() ? 1f : theme.g4.Y;
            }
        }

        // A size at the game's current interface scale
        public static int S(int small)
        {
            // Math.Round rounds halves to even, so at a scale of 1.5, S(5) gives 8 (7.5 rounds up)
            // but S(3) gives 4 (4.5 rounds down).
            return (int)Math.Round(small * Scale);
        }

        public static UiElement Label(string text, int width = 300)
        {
            var label = new avo();

            // The font is set only when the reflected d7w method was found; otherwise the label
            // keeps its default.
            if (LabelFont != null)
            {
                LabelFont.Invoke(label, new object[] { TextFontName() });
            }

            label.a(unchecked((cab)(-1)));
            label.g(text);
            // The height is one line plus 4 pixels, e.g. 20 with the 16 pixel fallback line.
            label.d(new esj(width, LineHeight + 4));

            return UiElement.Of(label);
        }

        // Press a mod's button by its text, on behalf of a character; false when no such button is on screen.
        public static bool PressButton(string mod, string text, Character who)
        {
            ModButton button;

            lock (Buttons)
            {
                // Takes the most recently made match whose control is still alive and whose ag()
                // is not null. A button taken off its control chain by Remove therefore no longer
                // counts.
                button = Buttons.LastOrDefault(b => b.Mod == mod && b.Text == text && b.Control.IsAlive && ((euz)b.Control.Target).ag() != null);
            }

            if (button == null)
            {
                return false;
            }

            // The stored Run is the wrapper made in Button, so the owning mod's scope is restored
            // and a failing click is logged instead of thrown.
            Party.As(who, button.Run);
            return true;
        }

        // The game's own button, as wide as its text needs; onClick runs as the mod that made the button.
        public static UiElement Button(string text, Action onClick)
        {
            var button = new dak();
            button.g(text);
            // StyleButton is t1's non-public static method taking the button and the current wj,
            // invoked through reflection.
            StyleButton.Invoke(null, new object[] { button, wj.a() });

            var resources = dr3.a();
            // The font is looked up only when a resource manager exists and button.k() names one.
            // Without a font, the button keeps the size StyleButton gave it.
            var font = resources == null || button.k() == null ? null : resources.GetResource<SpriteFont>(button.k());

            if (font != null)
            {
                // The width is the text width plus 40, but never below the styled width. With a
                // 100 pixel style, 50 pixels of text stays at 100 and 90 pixels of text widens it
                // to 130.
                button.d(new esj(
                    Math.Max(Internal.UnderrailDropdownScroll.W(button.a3()), (int)font.MeasureString(text).X + 40),
                    Internal.UnderrailDropdownScroll.H(button.a3())));
            }

            e4z.j(button);

            // Captures the mod that is in scope while the button is built, because the click
            // arrives later when another mod, or none, may be current.
            var owner = Internal.ModScope.Current;

            Action run = delegate
            {
                // The previous scope is saved and put back in finally, so a nested or failing
                // click never leaves the button's owner in scope.
                var previous = Internal.ModScope.Current;
                Internal.ModScope.Current = owner;

                try
                {
                    onClick();
                }
                catch (Exception e)
                {
                    Internal.Log.Warn("mods: a button failed: " + e);
                }
                finally
                {
                    Internal.ModScope.Current = previous;
                }
            };

            button.c(new EventHandler<b25>(delegate
            {
                // In a mirror simulation the owner is removed from RefusedBy before the click
                // runs. Only a refusal recorded during this click then causes the press to be
                // forwarded with the mod and button text.
                if (Simulation.IsMirror && owner != null)
                {
                    Simulation.RefusedBy.Remove(owner);
                }

                run();

                if (Simulation.IsMirror && owner != null && Simulation.RefusedBy.Contains(owner))
                {
                    var press = new ButtonPress { Mod = owner, Text = text };
                    Simulation.ButtonNeedsTheRealGame.Run(delegate(Action<ButtonPress> h) { h(press); });
                }
            }));

            lock (Buttons)
            {
                // Dead entries are pruned each time a button is made, so the list keeps no button
                // already collected by then.
                Buttons.RemoveAll(b => !b.Control.IsAlive);
                // A weak reference keeps this registry from holding an abandoned button alive.
                Buttons.Add(new ModButton { Mod = owner, Text = text, Run = run, Control = new WeakReference(button) });
            }

            return UiElement.Of(button);
        }

        public static UiTickBox TickBox(bool value)
        {
            // GetUninitializedObject runs none of t1's constructors, so the non-public b is
            // invoked on an instance whose fields all hold defaults.
            var factory = (t1)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(t1));

            return new UiTickBox((cao)NewTickBox.Invoke(factory, new object[] { value }));
        }

        // The game's own text box, in the current theme's look
        public static UiTextBox TextBox(int width, int maxLength = 40)
        {
            // Unlike Scale and TextFontName, this reads theme.c() without a null check, so a theme
            // must exist when a text box is made.
            var theme = wj.a();
            var box = new c68();
            // The height is 25 when theme.c() is true, else the height of the theme's h8.
            box.d(new esj(width, theme.c() ? 25 : Internal.UnderrailDropdownScroll.H(theme.h8)));

            var font = TextFontName();

            if (font != null)
            {
                BoxFont.Invoke(box, new object[] { font });
            }

            // When theme.c() is false, the box copies its texture from the theme's f, and copies
            // the theme's fg and fh into its own f and g fields through reflection.
            if (!theme.c())
            {
                BoxTextureField.SetValue(box, theme.f);
                BoxOffsetField.SetValue(box, ThemeOffsetField.GetValue(theme));
                BoxSizeField.SetValue(box, ThemeSizeField.GetValue(theme));
            }

            // The Point argument is created from the parameter's own type with x 5 and y from
            // egg.b(font), or y 4 when there is no font name.
            TextOffset.Invoke(box, new object[] { Activator.CreateInstance(TextOffset.GetParameters()[0].ParameterType, 5, font == null ? 4 : egg.b(font)) });
            box.b(maxLength);

            var textBox = new UiTextBox(box);
            UiTextBox.Live.Add(textBox);
            return textBox;
        }

        // A drawing over the whole HUD that lets the mouse through; null outside a world.
        public static UiElement Overlay(Action<UiCanvas> draw)
        {
            // Returns null, adding nothing, when Hud.Root is missing.
            var root = Hud.Root;

            if (root == null)
            {
                return null;
            }

            // PassThrough lets the mouse through. The control is sized to the root as it is at
            // creation, placed at 0,0, and goes through Add like any other child.
            var control = new UiCustomControl(draw) { PassThrough = true };
            control.d(new esj(root.Width, root.Height));

            var element = UiElement.Of(control);
            Add(root, element, 0, 0);
            return element;
        }

        public static UiPanel Panel(int width, int height)
        {
            var panel = new UiPanelControl();
            panel.d(new esj(width, height));
            return new UiPanel(panel);
        }

        // An element the mod draws itself
        public static UiElement Custom(int width, int height, Action<UiCanvas> draw)
        {
            var control = new UiCustomControl(draw);
            control.d(new esj(width, height));
            return UiElement.Of(control);
        }

        public static UiElement Custom(int width, int height, Action<UiCanvas> draw, Action<Point> click)
        {
            var element = Custom(width, height, draw);

            // The same handler is passed as both of AddClick's callbacks. A null click leaves the
            // element a plain drawing.
            if (click != null)
            {
                Internal.Widgets.AddClick(element, click, click);
            }

            return element;
        }

        public static void Add(UiElement parent, UiElement element, int x, int y)
        {
            // Moves before attaching and relayouts again after, so any a7m inside sees its
            // position both before and after joining its parent. The element is then owned by the
            // current mod scope.
            Move(element, x, y);
            Internal.UnderrailDropdownScroll.Add(parent.Control, element.Control);
            RelayoutWorldViews(element.Control);
            Internal.ModScope.Own(element);

            // Children of a ci3 are handed to Hud.Track, except a UiWindow opened over a screen.
            if (parent.Control is ci3)
            {
                var window = element as UiWindow;

                if (window == null || !window.OverScreen)
                {
                    Hud.Track(element);
                }
            }
        }

        public static void Remove(UiElement element)
        {
            // Does nothing for a null element or one whose ag() is null. Otherwise it detaches the
            // element from that control and clears its Parent through the non-public setter.
            if (element != null && element.Control.ag() != null)
            {
                Internal.UnderrailDropdownScroll.Remove(element.Control.ag(), element.Control);
                ParentSetter.Invoke(element.Control, new object[] { null });
            }
        }

        public static void Move(UiElement element, int x, int y)
        {
            // Every move also relayouts any a7m inside the moved control.
            Internal.UnderrailDropdownScroll.Move(element.Control, x, y);
            RelayoutWorldViews(element.Control);
        }

        static void RelayoutWorldViews(euz control)
        {
            // Searches the tree depth first and calls f() on each a7m it meets without looking
            // below it. Each level has its own try, so a failure in one child's subtree is logged
            // and its siblings are still visited.
            if (control == null)
            {
                return;
            }

            try
            {
                var view = control as a7m;

                if (view != null)
                {
                    view.f();
                    return;
                }

                foreach (euz child in control.al())
                {
                    RelayoutWorldViews(child);
                }
            }
            catch (Exception e)
            {
                Internal.Log.Warn("ui: relayout after a move: " + e.Message);
            }
        }

        public static void ToFront(UiElement element)
        {
            // Does nothing for a null element or one with no ag().
            var parent = element == null ? null : element.Control.ag();

            if (parent != null)
            {
                parent.d(element.Control);
            }
        }

        // Where an element is, as a distance from the nearest side or the middle of its parent on each axis,
        // e.g. "L10,B20" - so it stays put when the screen changes size.
        public static string Place(UiElement element)
        {
            var parent = element.Control.ag();

            if (parent == null)
            {
                return null;
            }

            // The room on each axis is the a3() size of the control that ag() returns; a detached
            // element gives null above.
            var width = Internal.UnderrailDropdownScroll.W(parent.a3());
            var height = Internal.UnderrailDropdownScroll.H(parent.a3());

            return Axis(element.X, element.Width, width, 'L', 'C', 'R') + "," + Axis(element.Y, element.Height, height, 'T', 'M', 'B');
        }

        // The same, measured from the sides the anchor names
        public static string Place(UiElement element, HudAnchor anchor)
        {
            var parent = element.Control.ag();

            if (parent == null)
            {
                return null;
            }

            var width = Internal.UnderrailDropdownScroll.W(parent.a3());
            var height = Internal.UnderrailDropdownScroll.H(parent.a3());
            // The anchor's number is taken as row * 3 + column, from 0 to 8, the same number
            // AnchorOfPlace builds back.
            var column = (int)anchor % 3;
            var row = (int)anchor / 3;

            // With a parent width of 800, an element at X 700 and 80 wide gives "R20" in the right
            // column. In the centre column, X 360 gives "C0" (360 + 40 - 400).
            var x = column == 0 ? "L" + element.X
                : column == 2 ? "R" + (width - element.X - element.Width)
                : "C" + (element.X + element.Width / 2 - width / 2);

            var y = row == 0 ? "T" + element.Y
                : row == 2 ? "B" + (height - element.Y - element.Height)
                : "M" + (element.Y + element.Height / 2 - height / 2);

            return x + "," + y;
        }

        public static HudAnchor AnchorOfPlace(string place)
        {
            // Only the first letter of each part counts, and a missing or unknown letter means
            // left or top. So null or empty text gives 0, and "R5,B7" gives 8.
            var parts = (place ?? string.Empty).Split(',');
            var column = parts.Length < 1 || parts[0].Length == 0 ? 0 : parts[0][0] == 'R' ? 2 : parts[0][0] == 'C' ? 1 : 0;
            var row = parts.Length < 2 || parts[1].Length == 0 ? 0 : parts[1][0] == 'B' ? 2 : parts[1][0] == 'M' ? 1 : 0;

            return (HudAnchor)(row * 3 + column);
        }

        public static string Place(int x, int y, int width, int height, int parentWidth, int parentHeight)
        {
            // Gives the same text as Place(UiElement) for sizes the caller supplies, with no
            // element or parent needed.
            return Axis(x, width, parentWidth, 'L', 'C', 'R') + "," + Axis(y, height, parentHeight, 'T', 'M', 'B');
        }

        // The nearest position to x, y that keeps the element whole inside its parent
        public static Point KeepInside(UiElement element, int x, int y)
        {
            var parent = element.Control.ag();

            // With no ag() the point comes back unchanged.
            if (parent == null)
            {
                return new Point(x, y);
            }

            // Each axis is clamped on its own, e.g. x 750 for an 80 wide element in an 800 wide
            // parent becomes 720.
            return new Point(
                Clamp(x, element.Width, Internal.UnderrailDropdownScroll.W(parent.a3())),
                Clamp(y, element.Height, Internal.UnderrailDropdownScroll.H(parent.a3())));
        }

        // Moves an element to a place Place gave; false when the place can't be read.
        public static bool Restore(UiElement element, string place)
        {
            var parent = element.Control.ag();

            // A detached element or empty text fails without moving anything.
            if (parent == null || string.IsNullOrEmpty(place))
            {
                return false;
            }

            var parts = place.Split(',');

            // Text with one part, or more than two, is refused, so both axes must be present.
            if (parts.Length != 2)
            {
                return false;
            }

            var width = Internal.UnderrailDropdownScroll.W(parent.a3());
            var height = Internal.UnderrailDropdownScroll.H(parent.a3());
            int x, y;

            if (!Axis(parts[0], element.Width, width, 'L', 'C', 'R', out x) || !Axis(parts[1], element.Height, height, 'T', 'M', 'B', out y))
            {
                return false;
            }

            // Clamping lets a place saved on a larger screen still land whole. "R20" for an 80
            // wide element in a 600 wide parent gives x 500.
            Move(element, Clamp(x, element.Width, width), Clamp(y, element.Height, height));
            return true;
        }

        static int Clamp(int at, int size, int room)
        {
            // An element as large as the room or larger sits at 0. Otherwise `at` is held between
            // 0 and room - size.
            return size >= room ? 0 : Math.Max(0, Math.Min(room - size, at));
        }

        static string Axis(int at, int size, int room, char start, char mid, char end)
        {
            // The element's middle picks the letter. Inside the first third it gives the distance
            // from the start; past two thirds, the gap to the end; otherwise, the offset of its
            // middle from the room's middle.
            var middle = at + size / 2;
            // The invariant culture keeps digits and the minus sign readable whatever the player's
            // locale.
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            // For a room of 900 and size 60: at 100 the middle is 130, under 300, giving "L100".
            // At 800 the middle is 830, over 600, giving "R40". At 420 the middle is 450, giving
            // "C0" or "M0".
            if (middle < room / 3)
            {
                return start + at.ToString(culture);
            }

            if (middle > room * 2 / 3)
            {
                return end + (room - at - size).ToString(culture);
            }

            return mid + (middle - room / 2).ToString(culture);
        }

        static bool Axis(string text, int size, int room, char start, char mid, char end, out int at)
        {
            at = 0;
            text = text.Trim();
            int distance;
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            // A prefix letter needs at least one character after it that parses as an integer. The
            // '-' test stops a bare negative number from being taken as a letter.
            if (text.Length > 1 && !char.IsDigit(text[0]) && text[0] != '-'
                && int.TryParse(text.Substring(1), System.Globalization.NumberStyles.Integer, culture, out distance))
            {
                if (text[0] == start)
                {
                    at = distance;
                }
                else if (text[0] == end)
                {
                    // This undoes the writer's end form: "R40" with room 900 and size 60 gives
                    // 800.
                    at = room - size - distance;
                }
                else if (text[0] == mid)
                {
                    // This undoes the middle form: "C0" with room 900 and size 60 gives 450 + 0 -
                    // 30 = 420.
                    at = room / 2 + distance - size / 2;
                }
                else
                {
                    // A letter that is none of the axis's three fails the whole Restore.
                    return false;
                }

                return true;
            }

            // Text with no letter is read as an absolute position, so "120" or "-5" still
            // restores.
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, culture, out at);
        }

        // Whether the element and all it sits in are visible, on the HUD, the options or one of the game's screens
        public static bool IsShown(UiElement element)
        {
            // Walks up the ag() chain. Any control whose aw() is false gives false, reaching
            // Hud.Current or the current options gives true, and a top control counts only if
            // IsScreen accepts it.
            for (var control = element == null ? null : element.Control; control != null; control = control.ag())
            {
                if (!control.aw())
                {
                    return false;
                }

                if (ReferenceEquals(control, Hud.Current) || ReferenceEquals(control, UiHooks.CurrentOptions))
                {
                    return true;
                }

                if (control.ag() == null)
                {
                    return IsScreen(control);
                }
            }

            return false;
        }

        internal static bool IsScreen(euz top)
        {
            // Compares by reference with the three controls the bcm service returns from aau, aaw
            // and aa0. No service means no screen.
            var screens = bpo.GetService<bcm>();

            return screens != null
                && (ReferenceEquals(top, screens.aau()) || ReferenceEquals(top, screens.aaw()) || ReferenceEquals(top, screens.aa0()));
        }

        // Whether the mouse is over a shown element
        public static bool IsHot(UiElement element)
        {
            if (!IsShown(element))
            {
                return false;
            }

            var custom = element.Control as UiCustomControl;

            // A UiCustomControl must also report MouseOver as well as having the mouse in its
            // bounds; other controls use the bounds test alone.
            return custom != null ? custom.MouseOver && element.Bounds.Contains(Input.Mouse) : element.Bounds.Contains(Input.Mouse);
        }

        public static void Resize(UiElement element, int width, int height)
        {
            element.Control.d(new esj(width, height));
        }

        public static void Show(UiElement element, bool visible)
        {
            element.Visible = visible;
        }

        public static void SetText(UiElement element, string text)
        {
            element.Control.g(text);
        }

        public static void SetColor(UiElement label, Color color)
        {
            // Only an avo takes a colour, set through its reflected Color property; any other
            // element is left as it is.
            if (label.Control is avo)
            {
                ColorProperty.SetValue(label.Control, color, null);
            }
        }

        // Breaks text into lines that fit the width, at spaces and at its own line breaks
        public static IList<string> Wrap(string text, int width)
        {
            var lines = new List<string>();
            var font = DefaultFontFace();

            // Carriage returns are dropped and each newline starts a paragraph of its own, so null
            // or empty text gives one empty line.
            foreach (var paragraph in (text ?? string.Empty).Replace("\r", string.Empty).Split('\n'))
            {
                var line = string.Empty;

                foreach (var word in paragraph.Split(' '))
                {
                    var longer = line.Length == 0 ? word : line + " " + word;

                    // Without a font, each character counts as 7 pixels. At width 50, "one two
                    // three" gives "one two" (49 pixels) and then "three", since 91 is too wide. A
                    // first word wider than the width keeps its own line uncut, because the test
                    // needs text already on the line.
                    if (line.Length > 0 && (font == null ? longer.Length * 7 : font.MeasureString(longer).X) > width)
                    {
                        lines.Add(line);
                        line = word;
                        continue;
                    }

                    line = longer;
                }

                lines.Add(line);
            }

            return lines;
        }

        public static int TextWidth(string text)
        {
            var font = DefaultFontFace();

            // Rounds up, and uses the same 7 pixels per character as Wrap when no font loads.
            return font == null ? (text ?? string.Empty).Length * 7 : (int)Math.Ceiling(font.MeasureString(text ?? string.Empty).X);
        }

        internal static Microsoft.Xna.Framework.Graphics.SpriteFont DefaultFontFace()
        {
            var r = dr3.a();
            var name = TextFontName();

            try
            {
                // Any exception from the lookup also gives null, so every caller falls back to
                // fixed sizes instead of failing.
                return r == null || name == null
                    ? null : r.GetResource<Microsoft.Xna.Framework.Graphics.SpriteFont>(name);
            }
            catch
            {
                return null;
            }
        }

        internal static Microsoft.Xna.Framework.Rectangle Bounds(euz control)
        {
            // Combines the X and Y from euz's public at() with the size from a3().
            var at = AbsoluteMethod.Invoke(control, null);
            var size = control.a3();

            return new Rectangle(
                Internal.UnderrailDropdownScroll.X(at), Internal.UnderrailDropdownScroll.Y(at), Internal.UnderrailDropdownScroll.W(size), Internal.UnderrailDropdownScroll.H(size));
        }

        // Ask a question with a text box, and give the answer to a function. `alsoAllow` adds characters the box
        // accepts on top of its own.
        public static bool Ask(WorksMod mod, string question, string initial, Action<string> onAnswer, string okText = "OK", string alsoAllow = null)
        {
            // Route is tried first. When it takes the popup, the answer comes back as text,
            // reaches onAnswer only when not empty, and no local popup is built.
            if (PlayerScreens.Route(
                new RemotePopup { Kind = PopupKind.Ask, Text = question, Initial = initial, Buttons = new[] { okText }, AlsoAllow = alsoAllow },
                t => { if (onAnswer != null && !string.IsNullOrEmpty(t)) { onAnswer(t); } }))
            {
                return true;
            }

            // With no screen to show on, nothing is asked and false is returned.
            var overview = Internal.UiPopups.Screen();

            if (overview == null)
            {
                return false;
            }

            // e4u is given "<New>" when initial is null or empty.
            var popup = new e4u(string.IsNullOrEmpty(initial) ? "<New>" : initial);
            // The popup's fields c and b are read by name through UiPopups.Field. When either is
            // null, the button text or the extra characters are skipped.
            var ok = Internal.UiPopups.Field<dak>(popup, "c");

            if (ok != null && okText != null)
            {
                ok.g(okText);
            }

            Internal.UiPopups.AddQuestion(popup, question, null);

            if (!string.IsNullOrEmpty(alsoAllow))
            {
                var box = Internal.UiPopups.Field<c68>(popup, "b");
                if (box != null)
                    foreach (var c in alsoAllow)
                    {
                        // Characters already accepted are not added twice.
                        if (!box.m().Contains(c))
                        {
                            box.m().Add(c);
                        }
                    }
            }

            popup.a(new EventHandler(delegate
            {
                // The answer runs through UiPopups.Answer with the mod. An empty answer leaves
                // onAnswer uncalled, just as in the routed path.
                Internal.UiPopups.Answer(mod, delegate
                {
                    var text = popup.e();
                    if (text.Length > 0 && onAnswer != null) { onAnswer(text); }
                });
            }));

            Internal.UiPopups.Show(popup, overview);
            popup.d();
            Internal.UiPopups.KeepFocus(popup);
            return true;
        }

        // Ask for a number with the game's own slider. onAnswer gets the number once the player answers.
        public static bool AskNumber(WorksMod mod, string question, int min, int max, int initial, Action<int> onAnswer, string okText = "OK")
        {
            // Reversed bounds are swapped, so asking for 10 to 1 asks for 1 to 10, on both the
            // routed and the local path.
            if (max < min) { var swap = min; min = max; max = swap; }

            if (PlayerScreens.Route(
                new RemotePopup { Kind = PopupKind.AskNumber, Text = question, Min = min, Max = max, Initial = initial.ToString(), Buttons = new[] { okText } },
                t => { int n; if (onAnswer != null && int.TryParse(t, out n)) { onAnswer(n); } }))
            {
                return true;
            }

            var overview = Internal.UiPopups.Screen();

            if (overview == null)
            {
                return false;
            }

            // This applies only locally, after Route declined: equal bounds become a range of two
            // values, so 5 to 5 becomes 5 to 6.
            if (max == min) { max = min + 1; }

            // tg is given max + 1.
            var popup = new tg(max + 1);
            var slider = Internal.UiPopups.Field<oz>(popup, "d");
            var number = Internal.UiPopups.Field<avo>(popup, "b");
            var ok = Internal.UiPopups.Field<zt>(popup, "e");

            if (slider == null)
            {
                // Without the slider field, nothing is shown and false is returned.
                return false;
            }

            slider.b(min);
            slider.a(max);
            // The starting value is clamped into range, so an initial 50 on a 1 to 10 slider
            // starts at 10.
            slider.e(Math.Max(min, Math.Min(max, initial)));

            if (number != null)
            {
                // The label gets o(false), and the slider is moved left to the label's X (at least
                // 10) and widened by the same amount, keeping its right edge. A slider at 120 and
                // a label at 30 become a slider at 30 that is 90 pixels wider.
                number.o(false);
                var gap = Math.Max(number.ah().X, 10);
                var box = slider.ah().X - gap;
                Internal.UnderrailDropdownScroll.Move(slider, gap, slider.ah().Y);
                slider.d(new esj(Internal.UnderrailDropdownScroll.W(slider.a3()) + box, Internal.UnderrailDropdownScroll.H(slider.a3())));
            }

            if (ok != null && okText != null)
            {
                ok.g(okText);
            }

            // The label's g() text, when there is a label, goes to AddQuestion with the question.
            Internal.UiPopups.AddQuestion(popup, question, number == null ? null : number.g());

            popup.c(new EventHandler<EventArgs>(delegate
            {
                // onAnswer gets slider.l() as it stands when the popup's handler fires.
                Internal.UiPopups.Answer(mod, delegate { if (onAnswer != null) { onAnswer(slider.l()); } });
            }));

            Internal.UiPopups.Show(popup, overview);
            popup.a9();
            return true;
        }

        // Yes or No, as two buttons - each choice does what it says, on any screen or in a world
        public static bool Confirm(WorksMod mod, string title, string text, Action onYes, string yes = "Yes", string no = "No", Action onNo = null)
        {
            // Choice 0 is yes; any other index, which here can only be 1, is no.
            return Choose(mod, title, text, i => { if (i == 0) { if (onYes != null) { onYes(); } } else { if (onNo != null) { onNo(); } } }, yes, no);
        }

        // A box with as many buttons as you like, and onChoice gets the one the player chose (its number in `buttons`)
        public static bool Choose(WorksMod mod, string title, string text, Action<int> onChoice, params string[] buttons)
        {
            // Route is tried before the buttons are checked, so an empty button list can still be
            // routed; locally it returns false.
            if (PlayerScreens.Route(
                new RemotePopup { Kind = PopupKind.Choose, Title = title, Text = text, Buttons = buttons },
                t => { int n; if (onChoice != null && int.TryParse(t, out n)) { onChoice(n); } }))
            {
                return true;
            }

            var overview = Internal.UiPopups.Screen();

            if (overview == null || buttons == null || buttons.Length == 0)
            {
                return false;
            }

            // Each cpk carries its button's index as tag text, which the reply parses back into
            // the number onChoice gets.
            var choices = buttons.Select((b, i) => new cpk(i.ToString(), b, true)).ToArray();
            var popup = new Internal.UiPopups.Reply(tag => Internal.UiPopups.Answer(mod, delegate { int n; if (onChoice != null && int.TryParse(tag, out n)) { onChoice(n); } }));

            // The first and last indexes, as text, go to bnr.a with the choices, and the popup's
            // size comes from UiPopups.MessageSize.
            bnr.a(
                Internal.UiPopups.MessageSize(title, text, buttons.Length),
                popup, title ?? string.Empty, text ?? string.Empty, "0", (buttons.Length - 1).ToString(),
                null, null, 0, choices, null, null);

            return true;
        }


        // A picture the mod draws itself. The texture stays the mod's own - it is not drawn on the game's sheets.
        public static UiElement Image(Texture2D texture, int width, int height)
        {
            return Custom(width, height, c =>
            {
                // A null or disposed texture draws nothing, leaving the area blank. Otherwise the
                // texture is stretched over the whole element, untinted.
                if (texture != null && !texture.IsDisposed)
                {
                    c.DrawTexture(texture, c.Bounds, Color.White);
                }
            });
        }

        // A tooltip on a control of a mod's own.
        public static void Tooltip(UiElement element, string text)
        {
            Internal.Widgets.SetTooltip(element, text);
        }

        // A list of lines in a frame, scrolled to show what fits, with a scroll bar once they no longer fit.
        // A line's colour is its own, or the Look's text.
        public static UiList List(int width, int height, int rowHeight = 0)
        {
            // A row height of zero or less becomes one line plus 4.
            var list = new UiList { RowHeight = rowHeight > 0 ? rowHeight : LineHeight + 4 };

            list.Element = Custom(width, height, c =>
            {
                var r = c.Bounds;
                c.Fill(r, Look.Dark);
                c.Frame(r, Look.Orange);

                // Rows fit inside a 2 pixel margin top and bottom, with at least one row. First is
                // clamped on every draw so the last page is full: 25 items in 10 rows allow First
                // from 0 to 15.
                var rows = Math.Max(1, (r.Height - 4) / list.RowHeight);
                list.First = Math.Max(0, Math.Min(list.First, Math.Max(0, list.Items.Count - rows)));
                var mouse = Input.Mouse;

                for (var i = 0; i < rows && list.First + i < list.Items.Count; i++)
                {
                    // Rows stop 10 pixels short of the right edge, leaving room for the 4 pixel
                    // bar at Right - 6.
                    var row = new Rectangle(r.X + 2, r.Y + 2 + i * list.RowHeight, r.Width - 10, list.RowHeight);
                    var index = list.First + i;

                    // The separator is drawn under every row but the last item, inset 6 scaled
                    // pixels at each end.
                    if (list.Separators && index < list.Items.Count - 1)
                    {
                        c.Fill(new Rectangle(row.X + S(6), row.Bottom - Math.Max(1, S(1)), row.Width - 2 * S(6), Math.Max(1, S(1))), Look.Orange * 0.3f);
                    }

                    // The selection highlight wins over the hover highlight on the same row.
                    if (index == list.Selection)
                    {
                        c.Fill(row, Look.Orange * 0.6f);
                    }
                    else if (IsHot(list.Element) && row.Contains(mouse))
                    {
                        c.Fill(row, Look.Hot);
                    }

                    // An item takes its colour from ItemColors only when that list exists and
                    // reaches its index; otherwise it uses Look.Text.
                    var colour = list.ItemColors != null && index < list.ItemColors.Count ? list.ItemColors[index] : Look.Text;

                    // DrawRow, when set, replaces the text drawing entirely but still gets the
                    // row's colour.
                    if (list.DrawRow != null)
                    {
                        list.DrawRow(c, index, row, colour);
                    }
                    else
                    {
                        // Text is cut to the row less 8 pixels by Fit and centred vertically in
                        // the row.
                        c.Text(Fit(list.Items[index], row.Width - 8), row.X + 4, row.Y + Math.Max(0, (list.RowHeight - LineHeight) / 2), colour);
                    }
                }

                if (list.Items.Count > rows)
                {
                    // The grip's length is the visible share of the track, at least 10. With a 196
                    // pixel track and 10 of 40 items it is 49, and its top runs from the track's
                    // top at First 0 down to track - grip at the last First.
                    var track = r.Height - 4;
                    var grip = Math.Max(10, track * rows / list.Items.Count);
                    var y = r.Y + 2 + (track - grip) * list.First / Math.Max(1, list.Items.Count - rows);
                    c.Fill(new Rectangle(r.Right - 6, y, 4, grip), Look.Light);
                }
            });

            // A weak reference, so Internal.Widgets does not keep a dropped list alive.
            Internal.Widgets.Lists.Add(new System.WeakReference(list));

            return list;
        }


        /// <summary>
        /// Text that fits comes back unchanged. Otherwise characters are dropped from the end until
        /// the rest plus "..." fits, trailing spaces are trimmed, and if nothing fits the result is
        /// "..." alone.
        /// </summary>
        static string Fit(string text, int width)
        {
            if (string.IsNullOrEmpty(text) || TextWidth(text) <= width)
            {
                return text;
            }

            // Cuts are cached by width and text, so the same item in the same row width is
            // measured once.
            var key = width + "|" + text;
            string cut;

            if (fitted.TryGetValue(key, out cut))
            {
                return cut;
            }

            var n = text.Length;

            while (n > 0 && TextWidth(text.Substring(0, n) + "...") > width) { n--; }

            cut = text.Substring(0, n).TrimEnd() + "...";

            // The cache is emptied whenever it passes 2000 entries, which bounds its size.
            if (fitted.Count > 2000)
            {
                fitted.Clear();
            }

            return fitted[key] = cut;
        }

        // A drag bar, with its value written on its right; shown as a whole number when Step is 1 or more.
        public static UiSlider Slider(int width, double min, double max, double value)
        {
            var s = new UiSlider { Min = min, Max = max, Value = value };

            s.Element = Custom(width, Math.Max(S(22), LineHeight + 4), c =>
            {
                var r = c.Bounds;

                // A Step of 1 or more shows whole numbers; anything smaller shows up to two
                // decimals.
                var format = s.Step >= 1 ? "0" : "0.##";
                var label = s.Value.ToString(format, System.Globalization.CultureInfo.InvariantCulture);

                // Room is reserved for the wider of the min and max labels, so the track does not
                // change width as the value changes.
                var labelWidth = Math.Max(TextWidth(s.Max.ToString(format, System.Globalization.CultureInfo.InvariantCulture)),
                                          TextWidth(s.Min.ToString(format, System.Globalization.CultureInfo.InvariantCulture)));

                var grip = Math.Max(6, S(10));
                var rail = Math.Max(2, S(4));

                // The track is never narrower than the grip plus 2, and it is stored on the slider
                // each time it draws.
                var track = new Rectangle(r.X, r.Y, Math.Max(grip + 2, r.Width - labelWidth - S(8)), r.Height);
                s.Track = track;

                c.Fill(new Rectangle(track.X, track.Center.Y - rail / 2, track.Width, rail), Look.Hot);

                // A range of zero or less puts the knob at the start. With min 0, max 10 and value
                // 2.5 the fraction is 0.25; on a 200 pixel track with a 10 pixel grip, the knob
                // sits 48 pixels in (47.5 rounded to even).
                var at = s.Max > s.Min ? (s.Value - s.Min) / (s.Max - s.Min) : 0;
                var knob = track.X + (int)System.Math.Round(at * (track.Width - grip));

                // The filled part of the rail runs from the track's start to the knob's middle.
                c.Fill(new Rectangle(track.X, track.Center.Y - rail / 2, knob - track.X + grip / 2, rail), Look.Orange);
                c.Fill(new Rectangle(knob, r.Y + 2, grip, r.Height - 4), IsHot(s.Element) || s.Dragging ? Look.Light : Look.Orange);
                c.Text(label, r.Right - TextWidth(label), r.Y + (r.Height - LineHeight) / 2, Look.Text);
            });

            Internal.Widgets.Sliders.Add(new System.WeakReference(s));

            return s;
        }

        // A small button of the mod's own size and text, -/+ and the like; click gets nothing.
        public static UiElement SmallButton(string text, int width, int height, Action click)
        {
            // The local is declared first so the draw callback can pass its own element to IsHot.
            UiElement control = null;

            control = Custom(width, height, delegate(UiCanvas c)
            {
                var r = c.Bounds;
                var hot = IsHot(control);

                c.Fill(r, hot ? Look.Hot : Look.Dark);
                c.Frame(r, hot ? Look.Light : Look.Orange);
                c.Text(text, r.X + (r.Width - TextWidth(text)) / 2, r.Y + (r.Height - LineHeight) / 2, Look.Light);
            });

            if (click != null)
            {
                // The point of the click is ignored, and click serves as both of AddClick's
                // callbacks.
                Internal.Widgets.AddClick(control, delegate(Microsoft.Xna.Framework.Point at) { click(); }, click);
            }

            return control;
        }

        // A short row a click walks around, with a left and a right arrow at its ends
        public static UiChoice Choice(int width, IList<string> options, int index = 0)
        {
            // Null options become an empty list, and the index is stored as given; only the
            // drawing clamps it.
            var choice = new UiChoice { Options = options ?? new List<string>(), Index = index };

            choice.Element = Custom(width, LineHeight + 8, c =>
            {
                var r = c.Bounds;
                var hot = IsHot(choice.Element);

                c.Fill(r, hot ? Look.Hot : Look.Dark);
                c.Frame(r, Look.Orange);

                // With no options, nothing is written. Otherwise an index out of range shows the
                // nearest end, so index 7 among three options shows the third.
                var text = choice.Options.Count == 0 ? string.Empty
                    : "< " + choice.Options[Math.Max(0, Math.Min(choice.Index, choice.Options.Count - 1))] + " >";

                c.Text(text, r.X + (r.Width - TextWidth(text)) / 2, r.Y + (r.Height - LineHeight) / 2, Look.Light);
            });

            Internal.Widgets.Choices.Add(new System.WeakReference(choice));

            return choice;
        }

        // Let the player drag an element of a mod's own. Asking again for the same element gives the same controller.
        public static UiDraggable Draggable(UiElement element)
        {
            if (element == null) { throw new ArgumentNullException("element"); }

            // Only controllers still alive are matched, so an element whose controller was
            // collected gets a new one.
            foreach (var old in Internal.Widgets.Draggables)
            {
                var d = old.Target as UiDraggable;
                if (d != null && d.Element == element) { return d; }
            }

            var controller = new UiDraggable { Element = element };
            // The controller goes to Internal.Widgets weakly and is also passed to Keep with its
            // element.
            Internal.Widgets.Draggables.Add(new System.WeakReference(controller));
            Internal.Widgets.Keep(element, controller);
            return controller;
        }

        // A window of the mod's own, drawn by the game's own window frame - with its title, the cross that shuts it and
        // the places it remembers - over the game's own overview. Not drawn on a player who is not the host: OpenWindow
        // takes care of that.
        public static UiWindow Window(WorksMod mod, string id, string title, int width, int height)
        {
            // Unlike OpenWindow, a window here needs a mod.
            if (mod == null) { throw new ArgumentNullException("mod"); }

            return OpenWindow(mod, id, title, width, height);
        }

        // Lays buttons out in rows along a window's bottom, as many across the window's width as fit and in as many
        // rows as it takes, and returns the y of the top row.
        public static int AddButtons(UiElement window, IList<UiElement> buttons, int pad = -1, int gap = -1)
        {
            if (window == null || buttons == null || buttons.Count == 0)
            {
                // With nothing to lay out, the window's height is returned, or 0 with no window.
                return window == null ? 0 : window.Height;
            }

            if (pad < 0) { pad = S(10); }
            if (gap < 0) { gap = S(6); }

            var across = window.Width - 2 * pad;
            var rowHeight = buttons.Max(b => b.Height);
            var rows = new List<List<UiElement>> { new List<UiElement>() };
            var width = 0;

            foreach (var b in buttons)
            {
                // The running width counts each button plus one gap. In a 300 wide window with a
                // pad of 10, three 100 wide buttons give rows of two and one, because 212 + 100
                // exceeds 280. A button wider than the row still gets a row to itself.
                if (width > 0 && width + b.Width > across)
                {
                    rows.Add(new List<UiElement>());
                    width = 0;
                }

                rows[rows.Count - 1].Add(b);
                width += b.Width + gap;
            }

            // The rows sit above the bottom pad. With two 30 high rows, a gap of 6 and a window
            // 200 high, y is 124, the rows go at 124 and 160, and the last ends at 190. This
            // equals Height - pad - ButtonsHeight for the same buttons.
            var y = window.Height - pad - rows.Count * (rowHeight + gap) + gap;
            var below = y;

            foreach (var row in rows)
            {
                var x = pad;

                foreach (var b in row)
                {
                    Add(window, b, x, y);
                    x += b.Width + gap;
                }

                y += rowHeight + gap;
            }

            return below;
        }

        // The screen the game is in: the HUD's root in a world, else the title's overview.
        public static int ScreenWidth
        {
            get
            {
                // With no HUD, the overview counts only when it is an a8k; with neither, the size
                // is 0.
                var root = Hud.Root ?? (Internal.UiPopups.Screen() is a8k ? UiElement.Of(Internal.UiPopups.Screen()) : null);

                return root == null ? 0 : root.Width;
            }
        }

        public static int ScreenHeight
        {
            get
            {
                // Uses the same fallback as ScreenWidth.
                var root = Hud.Root ?? (Internal.UiPopups.Screen() is a8k ? UiElement.Of(Internal.UiPopups.Screen()) : null);

                return root == null ? 0 : root.Height;
            }
        }
        /// <summary>
        /// Breaks rows exactly as AddButtons does, so two rows 30 high with a gap of 6 give 66, the
        /// space AddButtons will take above the bottom pad.
        /// </summary>
        public static int ButtonsHeight(IList<UiElement> buttons, int windowWidth, int pad = -1, int gap = -1)
        {
            if (buttons == null || buttons.Count == 0)
            {
                return 0;
            }

            if (pad < 0) { pad = S(10); }
            if (gap < 0) { gap = S(6); }

            var across = windowWidth - 2 * pad;
            var rowHeight = buttons.Max(b => b.Height);
            var rows = 1;
            var width = 0;

            foreach (var b in buttons)
            {
                if (width > 0 && width + b.Width > across)
                {
                    rows++;
                    width = 0;
                }

                width += b.Width + gap;
            }

            return rows * (rowHeight + gap) - gap;
        }

        public static int ButtonsWidth(IList<UiElement> buttons, int pad = -1, int gap = -1)
        {
            if (pad < 0) { pad = S(10); }
            if (gap < 0) { gap = S(6); }

            // The width that holds every button in one row. Three 100 wide buttons with a gap of 6
            // and a pad of 10 give 332, and in a window that wide AddButtons puts all three in one
            // row.
            return buttons == null || buttons.Count == 0 ? 2 * pad : buttons.Sum(b => b.Width) + gap * (buttons.Count - 1) + 2 * pad;
        }


        // A window, drawn with the game's own window frame and title, and closed with its cross. It goes on the HUD,
        // or over the current screen when overScreen; a window for a player on another machine is not opened here.
        internal static UiWindow OpenWindow(WorksMod mod, string id, string title, int width, int height, bool overScreen = false)
        {
            // Logs and returns null without building anything when the acting player is remote.
            if (PlayerScreens.ActingIsRemote)
            {
                Internal.Log.Write("mods: " + (mod == null ? "UnderRailWorks" : mod.Id) + ": a window (" + title + ") for a player on another machine: not opened here");
                return null;
            }

            // Over the title or the options window, the frame goes on that screen's own canvas, not on the world's HUD.
            var screen = overScreen && Internal.UiPopups.Screen() != null ? UiElement.Of(Internal.UiPopups.Screen()) : Hud.Root;

            // With no HUD and no screen asked for, an a8k overview still takes the window.
            if (screen == null)
            {
                var overview = Internal.UiPopups.Screen();

                if (overview is a8k)
                {
                    screen = UiElement.Of(overview);
                }
            }

            if (screen == null)
            {
                return null;
            }

            // Open again with the same id, and the window that is already open is returned rather than another one.
            var open = UiWindows.Open.FirstOrDefault(o => o.Mod == mod && o.Id == id && o.IsOpen);

            if (open != null)
            {
                return open;
            }

            var frame = new a9t();
            frame.g(title);

            // OverScreen is set before Add, which reads it to decide whether Hud tracks the
            // window.
            var w = new UiWindow(frame) { Mod = mod, Id = id, OverScreen = overScreen };

            // A title that will not fit the width widens the window rather than being cut down.
            var name = frame.al().Cast<euz>().OfType<avo>().FirstOrDefault();
            var font = name == null || dr3.a() == null ? null : dr3.a().GetResource<Microsoft.Xna.Framework.Graphics.SpriteFont>(name.g());

            if (font != null)
            {
                // The width grows to the title's width plus the label's X, two title heights and
                // 8. A 200 pixel title with a label at 12 and a title height of 24 needs at least
                // 268.
                width = Math.Max(width, (int)Math.Ceiling(font.MeasureString(title ?? string.Empty).X) + name.ah().X + 2 * w.TitleHeight + 8);
            }

            // The frame is at least as high as its own content, else the caller's height less 22 plus the title's.
            Func<a9t, object> sizeOf = size => UiWindows.FrameField == null ? null : UiWindows.FrameField.GetValue(size);
            // A FrameField value that is an esj gives its height plus 4; anything else counts as
            // 100.
            var contentHeight = sizeOf(frame) is esj ? Internal.UnderrailDropdownScroll.H((esj)sizeOf(frame)) + 4 : 100;
            // A requested height of 300 with a title height of 24 asks for 302, unless the content
            // needs more.
            frame.d(new esj(width, System.Math.Max(contentHeight, height - 22 + w.TitleHeight)));

            // The frame's cross closes the window.
            frame.a(new EventHandler<el5>(delegate { w.Close(); }));

            // The window is centred across. Over a screen it is also centred down; otherwise its
            // top is at a sixth of the screen's height. Either way it is never above 10.
            Add(screen, w,
                (screen.Width - Internal.UnderrailDropdownScroll.W(frame.a3())) / 2,
                overScreen ? System.Math.Max(10, (screen.Height - Internal.UnderrailDropdownScroll.H(frame.a3())) / 2) : System.Math.Max(10, screen.Height / 6));

            // The window is kept whole on the screen.
            var fit = KeepInside(w, w.X, w.Y);

            if (fit.X != w.X || fit.Y != w.Y)
            {
                Move(w, fit.X, fit.Y);
            }

            // Where the player last had it, as the mod's settings keep it.
            var place = mod == null ? null : mod.Settings.WorksGet("window." + id) ?? mod.Settings.Get("window." + id);

            if (!string.IsNullOrEmpty(place)) { Restore(w, place); }

            // The window is recorded only after it is placed; the lookup by id above finds it here
            // while IsOpen holds.
            UiWindows.Open.Add(w);
            return w;
        }

        // A view of the world's map around the player, or around center; null when there is no world or player.
        public static UiWorldView WorldView(int width, int height, System.Nullable<Microsoft.Xna.Framework.Vector2> center = default(System.Nullable<Microsoft.Xna.Framework.Vector2>))
        {
            var wd = bpo.GetService<cnk>();
            var level = bpo.GetService<li>();
            var player = World.Player == null ? null : World.Player.Entity as c5x;

            // Needs the cnk and li services, a non-null wd.aqu(), and a player entity that is a
            // c5x with a non-null ag().
            if (wd == null || level == null || wd.aqu() == null || player == null || player.ag() == null)
            {
                return null;
            }

            var graph = player.ag();
            var view = new mv(level.ka());
            view.d(new esj(width, height));
            view.an0(graph);
            view.aoa(new bw7());

            // The view's an9() gets t9(true), t5 at the origin, and t7 at the size of graph.n().
            view.an9().t9(true);
            view.an9().t5(new Microsoft.Xna.Framework.Vector2(0f, 0f));
            view.an9().t7(new Microsoft.Xna.Framework.Vector2(Internal.UnderrailDropdownScroll.W(graph.n()), Internal.UnderrailDropdownScroll.H(graph.n())));

            // The view is centred on the given point, or else on the player's acr() position.
            var at = center.HasValue ? center.Value : new Microsoft.Xna.Framework.Vector2(player.acr().X, player.acr().Y);
            view.an9().t2(new Microsoft.Xna.Framework.Vector3(at.X, at.Y, 0));

            // dnn's fields are named explicitly because Field looks only at fields declared on the
            // type it is given, not inherited ones.
            var conversion = Field(typeof(dnn), "d").GetValue(view);
            Call(conversion, "a", false);
            Call(conversion, "c", false);

            Field(typeof(dnn), "c").SetValue(view, wd.aqu().v().a());

            var tiles = Field(typeof(dnn), "h").GetValue(view);
            Field(tiles.GetType(), "a").SetValue(tiles, (edg)1);

            var overlay = Field(typeof(dnn), "e").GetValue(view);
            Field(overlay.GetType(), "a").SetValue(overlay, false);

            return new UiWorldView(view);
        }

        static System.Reflection.FieldInfo Field(Type t, string name)
        {
            // DeclaredOnly limits the search to fields declared on t itself, public or not.
            return t.GetField(name, System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        }

        static void Call(object o, string name, bool arg)
        {
            // Looks only for a public instance method taking one bool; when there is none, nothing
            // is called.
            var m = o.GetType().GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(bool) }, null);

            if (m != null)
            {
                m.Invoke(o, new object[] { arg });
            }
        }

        static readonly System.Reflection.PropertyInfo ColorProperty = typeof(avo).GetProperty("Color");

        /// <summary>
        /// Resolved once, when Ui's statics are first initialised; StyleButton and NewTickBox are
        /// non-public members of t1.
        /// </summary>
        static readonly System.Reflection.MethodInfo StyleButton = typeof(t1).GetMethod("a",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static, null, new[] { typeof(dak), typeof(wj) }, null);

        static readonly System.Reflection.FieldInfo ClassicTextFont = typeof(egg).GetField("am",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);

        static readonly System.Reflection.MethodInfo LabelFont = typeof(d7w).GetMethod("a",
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, null, new[] { typeof(string) }, null);

        static readonly System.Reflection.MethodInfo NewTickBox = typeof(t1).GetMethod("b",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, new[] { typeof(bool) }, null);

        internal static readonly System.Reflection.MethodInfo AbsoluteMethod = typeof(euz).GetMethod("at", Type.EmptyTypes);

        /// <summary>
        /// First throws if ob has no public xa taking three parameters with a Rectangle second, and
        /// that failure would come up as Ui's statics initialise.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo DrawRectMethod = typeof(ob)
            .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .First(m => m.Name == "xa" && m.GetParameters().Length == 3 && m.GetParameters()[1].ParameterType.Name == "Rectangle");

        /// <summary>
        /// Always accessed under lock(Buttons), in both Button and PressButton.
        /// </summary>
        static readonly List<ModButton> Buttons = new List<ModButton>();

        static readonly System.Reflection.MethodInfo BoxFont = typeof(c68).GetMethod("a", new[] { typeof(string) });
        static readonly System.Reflection.FieldInfo BoxTextureField = typeof(c68).GetField("e");
        static readonly System.Reflection.FieldInfo BoxOffsetField = typeof(c68).GetField("f");
        static readonly System.Reflection.FieldInfo BoxSizeField = typeof(c68).GetField("g");
        static readonly System.Reflection.FieldInfo ThemeOffsetField = typeof(wj).GetField("fg");
        static readonly System.Reflection.FieldInfo ThemeSizeField = typeof(wj).GetField("fh");

        /// <summary>
        /// Found by its parameter type's name, Point; First throws when no such overload exists.
        /// </summary>
        static readonly System.Reflection.MethodInfo TextOffset = typeof(c68).GetMethods()
            .First(m => m.Name == "a" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "Point");

        /// <summary>
        /// GetSetMethod(true) returns the setter even when it is non-public; Remove uses it to
        /// clear Parent.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo ParentSetter = typeof(euz).GetProperty("Parent").GetSetMethod(true);

        /// <summary>
        /// Fit's cache, keyed "width|text".
        /// </summary>
        static readonly Dictionary<string, string> fitted = new Dictionary<string, string>();

        // A button a mod made, so it can be pressed by its text
        sealed class ModButton
        {
            public string Mod;
            public string Text;
            /// <summary>
            /// The scope-restoring wrapper made in Button, not the mod's raw onClick.
            /// </summary>
            public Action Run;
            /// <summary>
            /// Weak, so a button dropped from the interface can be collected; Button prunes dead
            /// entries and PressButton skips them.
            /// </summary>
            public WeakReference Control;
        }
    }
}
