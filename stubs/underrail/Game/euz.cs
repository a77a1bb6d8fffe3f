/*
 * Stand-in for the game's type euz (not the real game): a control of the game's UI toolkit: its
 * place and size, its child controls, and the draw and mouse calls that walk them. Nothing is
 * drawn; drawing clips the children to the control's bounds through the device's scissor.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

public class euz
{
    private readonly List<euz> children = new List<euz>();
    private Vector2 location;
    private bool mouseOver;

    /// <summary>Where the control sits, relative to its parent.</summary>
    public Vector2 Location
    {
        get { return location; }
        set { location = value; }
    }

    /// <summary>The child controls.</summary>
    public List<euz> al() { return children; }

    /// <summary>Draws the child controls, clipped to this control's bounds.</summary>
    public virtual void iv(e6d time, cp9 context)
    {
        GraphicsDevice device = context.c;
        Rectangle was = device.ScissorRectangle;
        device.ScissorRectangle = Rectangle.Intersect(was, new Rectangle((int)location.X, (int)location.Y, 0, 0));
        foreach (var child in children.ToArray())
        {
            child.iv(time, context);
        }
        device.ScissorRectangle = was;
    }

    /// <summary>Whether the mouse is over the control.</summary>
    public virtual bool iz(MouseState mouse)
    {
        return mouseOver;
    }

    /// <summary>The mouse came over the control.</summary>
    protected virtual void ik(object sender, b25 args)
    {
        mouseOver = true;
    }

    /// <summary>The mouse left the control.</summary>
    protected virtual void nr(object sender, b25 args)
    {
        mouseOver = false;
    }
}
