/*
 * Stand-in for the game's type e6d (not the real game): the time of one frame, handed to every
 * draw and update call (a()).
 */
using Microsoft.Xna.Framework;

public class e6d
{
    private readonly GameTime time;

    public e6d(GameTime time) { this.time = time; }

    public GameTime a() { return time; }
}
