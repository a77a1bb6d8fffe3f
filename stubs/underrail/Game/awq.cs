/*
 * Stand-in for the game's type awq (not the real game): experience awards to the player, and the
 * attack figures between two characters.
 */
public static class awq
{
    /// <summary>Gives the player experience, for a reason shown in the log.</summary>
    public static void a(int amount, string reason)
    {
        var game = bpo.GetService<cnk>();
        var sheet = game == null || game.aqu() == null ? null : game.aqu().v() as e3q;
        if (sheet != null) sheet.c(amount);
    }

    /// <summary>The melee attack modifier of one character against another.</summary>
    public static double b(amc attacker, amc target, object situation)
    {
        return 0;
    }

    /// <summary>Whether the character's weapon fires in bursts.</summary>
    public static bool f(amc attacker)
    {
        return false;
    }

    /// <summary>The ranged attack modifier of one character against another.</summary>
    public static double a(amc attacker, amc target, object situation)
    {
        return 0;
    }
}
