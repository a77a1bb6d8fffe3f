/*
 * Stand-in for the game's type dl6 (not the real game): one row of formatted text: its runs (a,
 * read by name), in order; a row without runs is an empty line.
 */
using System.Collections.Generic;

public class dl6
{
    public List<bph> a;

    public dl6()
    {
        a = new List<bph>();
    }

    public dl6(IEnumerable<bph> runs)
    {
        a = new List<bph>(runs);
    }
}
