/*
 * Stand-in for the game's type a9t (not the real game): a framed window with a title bar; f is the
 * size its content needs, i the title bar's height, and a(handler) is told when its cross closes it.
 */
using System;

public class a9t : euz
{
    public esj f;
    public int i = 22;
    EventHandler<el5> closing;

    /// <summary>Adds a handler told when the window's cross closes it.</summary>
    public void a(EventHandler<el5> handler)
    {
        closing += handler;
    }
}
