/*
 * Stand-in for the game's type bjn (not the real game): where the game keeps its UI's screens:
 * a is set when the UI starts, b() gives it.
 */
public static class bjn
{
    /// <summary>The UI's screens, once the UI has started.</summary>
    public static bcm a;

    /// <summary>The UI's screens, or null before the UI starts.</summary>
    public static bcm b() { return a; }
}
