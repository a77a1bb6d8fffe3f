/*
 * Stand-in for the game's type ecs (not the real game): a block of formatted text, its rows (the
 * public field a that Works reads by name).
 */
using System.Collections.Generic;

public class ecs
{
    public List<dl6> a;

    public ecs(List<dl6> rows) { a = rows; }
}
