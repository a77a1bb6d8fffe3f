/*
 * What the interface and saves probes share: clicks through FNA's mouse (the stand-in device),
 * one state a frame, on a point or on the control showing a text (found with works.findtext), and
 * what a console line prints.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;
using UnderRailWorks;

public static class ProbeMouse
{
    static readonly Queue<MouseState> mouse = new Queue<MouseState>();

    // Called each frame: the mouse takes the next state queued.
    public static void Frame()
    {
        if (mouse.Count > 0) Mouse.SetState(mouse.Dequeue());
    }

    // The mouse at a point for a frame, its left button down or up.
    public static void Then(int x, int y, bool down)
    {
        mouse.Enqueue(new MouseState(x, y, 0, down ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
    }

    // A left click there: the button down for a frame, then up.
    public static void Click(int x, int y)
    {
        Then(x, y, true);
        Then(x, y, false);
    }

    // A click on the middle of the (last listed) control showing that text; false when none does.
    public static bool Click(string text)
    {
        var found = Reply("works.findtext " + text).Split('|').LastOrDefault(l => l.Contains("\"" + text + "\" at "));
        if (found == null) return false;
        var at = found.Substring(found.LastIndexOf(" at ") + 4).Trim().Split(' ');
        Click(int.Parse(at[0]), int.Parse(at[1]));
        return true;
    }

    // What a console line prints.
    public static string Reply(string line)
    {
        var was = Console.Out;
        var said = new System.IO.StringWriter();
        Console.SetOut(said);
        try { Commands.Execute(line); }
        finally { Console.SetOut(was); }
        return said.ToString();
    }
}
