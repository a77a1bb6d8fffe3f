/*
 * Stand-in for the game's type c2h (not the real game): the experience table: what each level
 * needs, the level cap, and the bonus an ability score gives.
 */
using TimelapseVertigo.Rules.Characters;

public static class c2h
{
    const int LevelCap = 30;

    /// <summary>Experience needed to reach the level after <paramref name="level"/>.</summary>
    public static int a(int level, ExperienceSystem system, int intelligence)
    {
        int need = system == ExperienceSystem.Classic ? level * 1000 : level * 10;
        return System.Math.Max(1, need - need * intelligence / 100);
    }

    /// <summary>The level cap.</summary>
    public static int a()
    {
        return LevelCap;
    }

    /// <summary>Whether the character may gain a level now.</summary>
    public static bool a(e3q character)
    {
        return character != null;
    }

    /// <summary>The bonus factor an ability score gives, 0.05 per point over 5.</summary>
    public static float d(int ability)
    {
        return (ability - 5) * 0.05f;
    }
}
