/*
 * Stand-in for the game's type a3r (not the real game): one save as the save list shows it, read
 * from the save's header (info.dat): its name (c), when it was written (k), the difficulty (e),
 * the expansions it needs (b) and the game version that wrote it (l). The save screen's "new save"
 * row is an a3r too, with no save behind it (f).
 */
using System;
using System.Collections.Generic;
using TimelapseVertigo.Rules;

public class a3r
{
    private string name;
    private DateTime time;
    private GameDifficulty? difficulty;
    private List<string> expansions;
    private Version version;
    private bool newSave;

    public a3r(string name, DateTime time, GameDifficulty? difficulty, List<string> expansions, Version version)
    {
        this.name = name;
        this.time = time;
        this.difficulty = difficulty;
        this.expansions = expansions;
        this.version = version;
    }

    /// <summary>The "new save" row.</summary>
    public a3r()
    {
        newSave = true;
    }

    /// <summary>The save's name.</summary>
    public string c() { return name; }

    /// <summary>When it was written.</summary>
    public DateTime k() { return time; }

    /// <summary>The difficulty.</summary>
    public GameDifficulty? e() { return difficulty; }

    /// <summary>The expansions it needs.</summary>
    public List<string> b() { return expansions; }

    /// <summary>The game version that wrote it.</summary>
    public Version l() { return version; }

    /// <summary>Whether this is the "new save" row rather than a save.</summary>
    public bool f() { return newSave; }
}
