/*
 * Stand-in for the game's type cwt (not the real game): a blow on its way to a character: whether
 * it hit (b) and was critical (e), its damage parts (f), who dealt it (i), the weapon item (ai)
 * and ammunition (x, empty for none) it came from, and whether the target's resistances apply (q).
 */
using System.Collections.Generic;

public class cwt
{
    /// <summary>Whether the blow hit.</summary>
    public bool b;

    /// <summary>Whether it was a critical hit.</summary>
    public bool e;

    /// <summary>The damage parts.</summary>
    public List<csk> f = new List<csk>();

    /// <summary>Who dealt it, or null.</summary>
    public ap9 i;

    /// <summary>Whether the target's resistances apply.</summary>
    public bool q;

    /// <summary>The weapon item it came from, or null.</summary>
    public coh ai;

    /// <summary>The ammunition it was fired with (its item code), empty for none.</summary>
    public string x = "";
}
