/*
 * Stand-in for the game's type erv (not the real game): the log line telling that a character
 * made an item.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public class erv : b2h
{
    private readonly ecs text;

    public erv(ap9 maker, coh item)
    {
        text = new ecs(new List<dl6> { cq4.a(maker.a + " crafted " + item.agj().az(), Color.White, null) });
    }

    public bool a() { return false; }

    public List<string> b() { return new List<string> { "Chat" }; }

    public ecs se() { return text; }
}
