/*
 * Stand-in for the game's type e4z (not the real game): the interface's sounds: j gives a button
 * its click, c and d give a scroll bar's arrows and thumb theirs, and c() plays the click of an
 * item being picked up. The stand-in plays nothing; it records which sound each control makes.
 */
using System.Runtime.CompilerServices;

public static class e4z
{
    private static readonly ConditionalWeakTable<euz, string> sounds = new ConditionalWeakTable<euz, string>();
    private static int picked;

    /// <summary>A button clicks when pressed.</summary>
    public static void j(euz button) { sounds.AddOrUpdate(button, "button"); }

    /// <summary>A scroll bar's arrow clicks when pressed.</summary>
    public static void c(euz arrow) { sounds.AddOrUpdate(arrow, "arrow"); }

    /// <summary>A scroll bar's thumb clicks when grabbed.</summary>
    public static void d(euz thumb) { sounds.AddOrUpdate(thumb, "thumb"); }

    /// <summary>Plays the click of an item being picked up.</summary>
    public static void c() { picked++; }
}
