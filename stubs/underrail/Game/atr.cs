/*
 * Stand-in for the game's type atr (not the real game): a player's answer in a dialogue: a text
 * node that can also be greyed out, always (d()) or while a condition holds (b()).
 */
public class atr : dzc
{
    private dnh greyedWhen;
    private bool greyed;

    public atr(string name) : base(name) { }

    /// <summary>The condition under which the answer is greyed out; null for none.</summary>
    public dnh b() { return greyedWhen; }

    /// <summary>Sets the condition under which the answer is greyed out.</summary>
    public void a(dnh when) { greyedWhen = when; }

    /// <summary>Whether the answer is greyed out: while its condition holds, else as the game's data has it.</summary>
    public bool d() { return greyedWhen != null ? greyedWhen.cw(null, null) : greyed; }
}
