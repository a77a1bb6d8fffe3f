/*
 * Stand-in for the game's type vr (not the real game): a line of the combat feed: a text in which
 * {0} stands for the actor's name and {1} for the target's, in a colour (white without one).
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class vr : b2h
{
    private readonly ecs text;

    public vr(ap9 actor, ap9 target, string format, Color? colour, string font)
    {
        text = new ecs(new List<dl6> { cq4.a(string.Format(format, actor.a, target == null ? null : target.a), colour ?? Color.White, font) });
    }

    public bool a() { return false; }

    public List<string> b() { return new List<string> { "Combat" }; }

    public ecs se() { return text; }
}
