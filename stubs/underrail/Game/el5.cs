/*
 * Stand-in for the game's type el5 (not the real game): what a window or dialog closing tells its
 * handlers: how it closed (a(), a cku).
 */
using System;

public class el5 : EventArgs
{
    private readonly cku result;

    public el5(cku result)
    {
        this.result = result;
    }

    /// <summary>How the window closed.</summary>
    public cku a() { return result; }
}
