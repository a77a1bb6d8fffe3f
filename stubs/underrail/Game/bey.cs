/*
 * Stand-in for the game's type bey (not the real game): whom combat lines are about:
 * a(line, sheet, actor) marks a line as about a character, before it is posted.
 */
using System.Runtime.CompilerServices;

public static class bey
{
    private static readonly ConditionalWeakTable<b2h, amc> about = new ConditionalWeakTable<b2h, amc>();

    /// <summary>Marks the line as about the character.</summary>
    public static void a(vr line, efk sheet, amc actor)
    {
        about.AddOrUpdate(line, actor);
    }
}
