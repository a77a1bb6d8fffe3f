/*
 * Stand-in for the game's type bui (not the real game): the detection rules: a(detection,
 * stealth) whether an observer notices at once, and a(target, detection, stealth, distance,
 * sight range, angle, light, darkvision) the rate at which it notices (0 for not at all).
 */
using System;

public static class bui
{
    /// <summary>Whether the observer notices at once: its detection is more than twice the stealth.</summary>
    public static bool a(int detection, int stealth)
    {
        return detection > 2 * stealth;
    }

    /// <summary>The rate the observer notices the target at: its detection, less with distance,
    /// darkness (unless it sees in the dark) and a target behind it, against the target's stealth.</summary>
    public static double a(efk target, int detection, int stealth, double distance, double sightRange, double angle, double light, bool darkvision)
    {
        if (sightRange <= 0 || distance > sightRange) return 0;
        double closeness = 1 - distance / sightRange;
        double seen = darkvision ? 1 : light;
        double facing = angle > 90 ? 0.5 : 1;
        return Math.Max(0, detection * closeness * seen * facing - stealth * (1 - closeness));
    }
}
