/*
 * Stand-in for the game's type enu (not the real game): the store services. With SteamHelper.dll
 * beside the game it reports achievements and stats to Steam through efl; without it, to GOG
 * Galaxy through the game's Galaxy manager (axn), made here once.
 */
using System.IO;

public static class enu
{
    static bool steam;
    static acv galaxy;

    /// <summary>Starts the store's services, at the game's start.</summary>
    public static void a()
    {
        steam = File.Exists("SteamHelper.dll") && efl.SteamHelper_InitSteam();
        if (!steam)
        {
            galaxy = new axn();
            galaxy.sv();
        }
    }

    /// <summary>Sets an achievement.</summary>
    public static void b(string achievement)
    {
        if (steam) efl.SteamHelper_SetAchievement(achievement);
        else if (galaxy != null) galaxy.sz(achievement);
    }

    /// <summary>Counts one more of a stat.</summary>
    public static void c(string stat)
    {
        if (steam) efl.SteamHelper_IncrementStat(stat);
        else if (galaxy != null) galaxy.s1(stat);
    }

    /// <summary>Stops the store's services, when the game ends.</summary>
    public static void d()
    {
        if (steam) efl.SteamHelper_ShutdownSteam();
        else if (galaxy != null) galaxy.sx();
        steam = false;
    }
}
