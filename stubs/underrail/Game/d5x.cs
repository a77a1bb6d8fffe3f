/*
 * Stand-in for the game's type d5x (not the real game): where the game keeps its files: the user
 * folder (the stand-in uses the game's own folder), the save folder under it, a save's folder,
 * the loose files of the game being played, the settings file and the zone folder inside a save.
 */
using System;
using System.IO;

public static class d5x
{
    /// <summary>The name of the save folder under the user folder.</summary>
    public static readonly string u = "Saves";

    /// <summary>The folder zone files sit in inside a save's store.</summary>
    public static readonly string x = "zones";

    /// <summary>The user folder the game's own files go to.</summary>
    public static string e()
    {
        return AppDomain.CurrentDomain.BaseDirectory;
    }

    /// <summary>The folder the saves go to.</summary>
    public static string k()
    {
        return Path.Combine(e(), u);
    }

    /// <summary>A named save's folder.</summary>
    public static string d(string name)
    {
        return Path.Combine(k(), name);
    }

    /// <summary>The folder for the loose files of the game being played.</summary>
    public static string m()
    {
        return Path.Combine(e(), "Current");
    }

    /// <summary>The settings file (config.dat).</summary>
    public static string f()
    {
        return Path.Combine(e(), "config.dat");
    }
}
