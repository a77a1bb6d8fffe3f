/*
 * Stand-in for the game's type b25 (not the real game): the arguments of a mouse event on a
 * control, the button (1 the left one) and the wheel's turn.
 */
using System;

public class b25 : EventArgs
{
    private readonly eoo button;
    private readonly int wheel;

    public b25(eoo button, int wheel)
    {
        this.button = button;
        this.wheel = wheel;
    }

    /// <summary>The button.</summary>
    public eoo b() { return button; }

    /// <summary>How far the wheel turned; 0 when it didn't.</summary>
    public int c() { return wheel; }
}
