/*
 * Stand-in for the game's type b2h (not the real game): a line for the game's text feeds: the
 * feeds it goes to, whether it starts a new block, and its text.
 */
using System.Collections.Generic;

public interface b2h
{
    /// <summary>Whether the line starts a new block.</summary>
    bool a();

    /// <summary>The feeds the line goes to.</summary>
    List<string> b();

    /// <summary>The line's text.</summary>
    ecs se();
}
