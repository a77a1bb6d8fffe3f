/*
 * Stand-in for the game's type dm9 (not the real game): the game's version, set once in the
 * static constructor (the patcher reads it from there).
 */
using System;

public static class dm9
{
    public static readonly Version d = new Version(1, 3, 1, 2);
}
