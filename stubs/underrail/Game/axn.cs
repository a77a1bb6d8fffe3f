/*
 * Stand-in for the game's type axn (not the real game): the GOG Galaxy reporter: started su(),
 * start sv() with the game's client id and secret (the first two strings in sv), retry sw(), shut
 * down sx(), reset sy(), set/clear an achievement sz()/s0(), increment a stat s1(). It keeps the
 * achievements and stats itself.
 */
using System.Collections.Generic;

public class axn : acv
{
    private bool started;
    private string clientId;
    private string clientSecret;
    private readonly HashSet<string> achievements = new HashSet<string>();
    private readonly Dictionary<string, int> stats = new Dictionary<string, int>();

    public bool su() { return started; }

    public bool sv()
    {
        return a("50120496171216581", "standinstandinstandinstandin0001");
    }

    private bool a(string id, string secret)
    {
        clientId = id;
        clientSecret = secret;
        started = true;
        return started;
    }

    public void sw()
    {
        if (!started) sv();
    }

    public void sx() { started = false; }

    public bool sy(bool withAchievements)
    {
        if (!started) return false;
        stats.Clear();
        if (withAchievements) achievements.Clear();
        return true;
    }

    public bool sz(string achievement)
    {
        if (!started) return false;
        achievements.Add(achievement);
        return true;
    }

    public bool s0(string achievement)
    {
        if (!started) return false;
        achievements.Remove(achievement);
        return true;
    }

    public bool s1(string stat)
    {
        if (!started) return false;
        int value;
        stats.TryGetValue(stat, out value);
        stats[stat] = value + 1;
        return true;
    }
}
