/*
 * Stand-in for the game's type cef (not the real game): the escape menu. a() builds its six rows
 * (Resume, Save, Load, Export character, Options, Quit) through a(int, string), which makes one
 * button row with a text at a slot.
 */
using System.Collections.Generic;

public class cef : amm
{
    private readonly List<zt> rows = new List<zt>();

    public cef() { a(); }

    /// <summary>Builds the menu's rows.</summary>
    protected void a()
    {
        string[] texts = { "Resume", "Save", "Load", "Export character", "Options", "Quit" };
        for (int k = 0; k < texts.Length; k++) a(k, texts[k]);
    }

    /// <summary>Makes a button row with a text at a slot.</summary>
    protected zt a(int slot, string text)
    {
        var row = new zt();
        rows.Insert(System.Math.Min(slot, rows.Count), row);
        return row;
    }
}
