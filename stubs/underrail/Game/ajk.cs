/*
 * Stand-in for the game's type ajk (not the real game): a character file: the sheet, the game
 * version and date it was written with, the difficulty and the expansions. Reading and writing
 * are in its base, CharacterFile.
 */
using System;
using System.Collections.Generic;
using TimelapseVertigo.Rules;

public class ajk : CharacterFile
{
    public au2 a;
    public Version b;
    public DateTime c;
    public GameDifficulty d;
    public List<string> e;
}
