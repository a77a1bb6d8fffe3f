/*
 * Stand-in for the game's type euz (not the real game): a control of the game's UI toolkit: its
 * place (relative to its parent) and size, its parent and child controls (field p, declared under
 * another name and renamed after the build as the control also has a method p; guarded by the
 * lock q), its text, colour, visibility, enabled and focus states, its mouse handlers, and the
 * draw and mouse calls that walk the children. Nothing is drawn: drawing clips the children to
 * the control's bounds through the device's scissor and asks each child to draw.
 */
using System;
using System.Collections.Generic;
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
        q.AcquireWriterLock(-1);
        try { children.Remove(child); }
        finally { q.ReleaseWriterLock(); }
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

    /// <summary>Shows the control in front of its siblings.</summary>
    public void bj()
    {
        shown = true;
        var parent = Parent;
        if (parent == null) return;
        parent.d(this);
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
}
