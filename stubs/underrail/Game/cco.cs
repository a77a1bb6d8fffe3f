/*
 * Stand-in for the game's type cco (not the real game): the credits screen, a screen of lines of
 * text.
 */
using System.Collections.Generic;

public class cco : euz
{
    private readonly List<string> lines;

    public cco(List<string> lines)
    {
        this.lines = lines;
    }
}
