/*
 * Stand-in for the game's type euz (not the real game): a control of the game's UI toolkit: its
 * place (relative to its parent) and size, its parent and child controls (field p, declared under
 * another name and renamed after the build as the control also has a method p; guarded by the
 * lock q), its text, colour, visibility, enabled and focus states, its mouse handlers, and the
 * draw and mouse calls that walk the children. Nothing is drawn: drawing clips the children to
 * the control's bounds through the device's scissor and asks each child to draw. The mouse goes
 * to the controls under it (a(layers, mouse), each frame): the frontmost shown control that takes
 * it and the controls it sits in are entered (ik) and left (nr) as the mouse comes and goes; a
 * left press on a control and its release there click it (iw).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public class euz
{
    [GameName("p")] private List<euz> children = new List<euz>();
    private ReaderWriterLock q = new ReaderWriterLock();
    private esj size;
    private string text;
    private Color colour = Color.White;
    private bool shown = true;
    private bool enabled = true;
    private bool focused;
    private bool mouseOver;
    private bool framePart;
    private object tag;

    /// <summary>Raised when the mouse wheel turns over the control (the control's own it first).</summary>
    public event EventHandler<b25> ab;

    private EventHandler<b25> entered;
    private EventHandler<b25> left;
    private EventHandler<b25> clicked;
    private EventHandler<b25> doubleClicked;
    private string name;

    public euz()
    {
        ab += it;
    }

    /// <summary>Where the control sits, relative to its parent.</summary>
    public Point Location { get; set; }

    /// <summary>The control holding this one, or null.</summary>
    public euz Parent { get; private set; }

    /// <summary>The parent.</summary>
    public euz ag() { return Parent; }

    /// <summary>The child controls.</summary>
    public List<euz> al() { return children; }

    /// <summary>Adds a child control.</summary>
    public void aox(euz child)
    {
        q.AcquireWriterLock(-1);
        try { if (!children.Contains(child)) children.Add(child); }
        finally { q.ReleaseWriterLock(); }
        child.Parent = this;
    }

    /// <summary>Brings a child control in front of its siblings.</summary>
    public void d(euz child)
    {
        q.AcquireWriterLock(-1);
        try { if (children.Remove(child)) children.Add(child); }
        finally { q.ReleaseWriterLock(); }
    }

    /// <summary>Removes a child control.</summary>
    public void g(euz child)
    {
        bool removed;
        q.AcquireWriterLock(-1);
        try { removed = children.Remove(child); }
        finally { q.ReleaseWriterLock(); }
        if (removed) child.Parent = null;
    }

    /// <summary>The place relative to the parent.</summary>
    public Point ah() { return Location; }

    /// <summary>The place on the screen: the parents' places added up.</summary>
    public Point at()
    {
        var parent = Parent == null ? Point.Zero : Parent.at();
        return new Point(parent.X + Location.X, parent.Y + Location.Y);
    }

    /// <summary>The size.</summary>
    public esj a3() { return size; }

    /// <summary>Resizes the control.</summary>
    public void d(esj value) { size = value; }

    /// <summary>The text.</summary>
    public string ai() { return text; }

    /// <summary>The text, as a property.</summary>
    public string Text { get { return text; } set { text = value; } }

    /// <summary>Sets the text.</summary>
    public void g(string value) { text = value; }

    /// <summary>Moves the control, relative to its parent.</summary>
    public void g(Point value) { Location = value; }

    /// <summary>The colour.</summary>
    public Color bo() { return colour; }

    /// <summary>Sets the colour.</summary>
    public void l(Color value) { colour = value; }

    /// <summary>Whether the control is shown.</summary>
    public bool aw() { return shown; }

    /// <summary>Shows or hides the control.</summary>
    public void o(bool value) { shown = value; }

    /// <summary>Whether the control is enabled.</summary>
    public bool zd() { return enabled; }

    /// <summary>Enables or disables the control.</summary>
    public void ze(bool value) { enabled = value; }

    /// <summary>Whether the control has the keyboard focus.</summary>
    public bool bg() { return focused; }

    /// <summary>Takes or loses the keyboard focus (the input service, d1a, tells it).</summary>
    internal void bh(bool value) { focused = value; }

    /// <summary>Whether the mouse is over the control.</summary>
    public bool et() { return mouseOver; }

    /// <summary>Whether the control is part of its parent's own frame (kept when the parent is cleared).</summary>
    public bool an() { return framePart; }

    /// <summary>Marks the control as part of its parent's own frame.</summary>
    public void j(bool value) { framePart = value; }

    /// <summary>The value the control stands for (a list row's choice), or null.</summary>
    public object bl() { return tag; }

    /// <summary>Sets the value the control stands for.</summary>
    public void bm(object value) { tag = value; }

    /// <summary>Shows the control in front of its siblings; one on no screen yet (a popup) goes
    /// over the screen shown.</summary>
    public void bj()
    {
        shown = true;
        var parent = Parent;
        var screens = bjn.b();
        if (parent == null && screens != null && screens.aau() != null && screens.aau() != this) screens.aau().aox(this);
        else if (parent != null) parent.d(this);
    }

    /// <summary>Adds a handler for the mouse wheel.</summary>
    public void t(EventHandler<b25> handler) { ab += handler; }

    /// <summary>Adds a handler told when the mouse comes over the control.</summary>
    public void j(EventHandler<b25> handler) { entered += handler; }

    /// <summary>Adds a handler told when the mouse leaves the control.</summary>
    public void g(EventHandler<b25> handler) { left += handler; }

    /// <summary>Adds a click handler.</summary>
    public void p(EventHandler<b25> handler) { clicked += handler; }

    /// <summary>Adds a double-click handler.</summary>
    public void i(EventHandler<b25> handler) { doubleClicked += handler; }

    /// <summary>Names the control (its look in the UI's style).</summary>
    public void f(string value) { name = value; }

    /// <summary>The control's own answer to the mouse wheel; a plain control has none.</summary>
    protected virtual void it(object sender, b25 args)
    {
    }

    /// <summary>Draws the shown child controls, clipped to this control's bounds.</summary>
    public virtual void iv(e6d time, cp9 context)
    {
        GraphicsDevice device = context.c;
        Rectangle was = device.ScissorRectangle;
        var at = this.at();
        device.ScissorRectangle = Rectangle.Intersect(was, new Rectangle(at.X, at.Y, size.c, size.d));
        foreach (var child in children.ToArray())
        {
            if (child.shown) child.iv(time, context);
        }
        device.ScissorRectangle = was;
    }

    /// <summary>Whether the control takes the mouse: shown, with the pointer inside it.</summary>
    public virtual bool iz(MouseState mouse)
    {
        var at = this.at();
        return shown && new Rectangle(at.X, at.Y, size.c, size.d).Contains(mouse.X, mouse.Y);
    }

    /// <summary>The mouse came over the control.</summary>
    protected virtual void ik(object sender, b25 args)
    {
        mouseOver = true;
        if (entered != null) entered(this, args);
    }

    /// <summary>The mouse left the control.</summary>
    protected virtual void nr(object sender, b25 args)
    {
        mouseOver = false;
        if (left != null) left(this, args);
    }

    /// <summary>The control was clicked.</summary>
    protected virtual void Click(b25 args)
    {
        if (clicked != null) clicked(this, args);
    }

    /// <summary>The controls the mouse is over, outermost first, and the one a left press went
    /// down on, as the last frame left them.</summary>
    private static List<euz> over = new List<euz>();
    private static euz pressedOn;
    private static bool leftWasDown;
    private static int wheelWas;

    /// <summary>Sends the mouse to the controls of the layers (frontmost first): the first layer
    /// with a control under the mouse takes it; a turn of the wheel goes to the innermost.</summary>
    public static void a(euz[] layers, MouseState mouse)
    {
        var now = new List<euz>();
        foreach (var layer in layers)
        {
            if (layer == null || !layer.shown) continue;
            foreach (var child in layer.children.ToArray().Reverse())
                if (child.shown && child.a(mouse, now)) break;
            if (now.Count > 0) break;
        }
        var none = new b25((eoo)0, 0);
        foreach (var gone in over) if (!now.Contains(gone)) gone.nr(gone, none);
        foreach (var come in now) if (!over.Contains(come)) come.ik(come, none);
        over = now;
        var target = now.Count == 0 ? null : now[now.Count - 1];
        bool down = mouse.LeftButton == ButtonState.Pressed;
        if (down && !leftWasDown) pressedOn = target;
        if (!down && leftWasDown)
        {
            if (pressedOn != null && pressedOn == target && target.enabled) target.Click(new b25((eoo)1, 0));
            pressedOn = null;
        }
        leftWasDown = down;
        int turned = mouse.ScrollWheelValue - wheelWas;
        wheelWas = mouse.ScrollWheelValue;
        if (turned != 0 && target != null && target.ab != null) target.ab(target, new b25((eoo)0, turned));
    }

    /// <summary>Whether the mouse is on this control: if so, it and the frontmost of its shown
    /// children the mouse is on (and so on down) join the path.</summary>
    private bool a(MouseState mouse, List<euz> path)
    {
        if (!iz(mouse)) return false;
        path.Add(this);
        foreach (var child in children.ToArray().Reverse())
            if (child.shown && child.a(mouse, path)) break;
        return true;
    }
}
