/*
 * Stand-in for the game's type c2h (not the real game): the experience table: what each level
 * needs, the level cap, and the bonus an ability score gives.
 */
using TimelapseVertigo.Rules.Characters;

public static class c2h
{
    const int LevelCap = 30;

    /// <summary>Experience needed to reach <paramref name="level"/>.</summary>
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

    /// <summary>Whether the character may gain a level now: below the cap, with the experience the next level needs.</summary>
    public static bool a(e3q character)
    {
        return character != null && character.q() < LevelCap
            && character.i() >= a(character.q() + 1, character.e(), character.BaseAbilities.Get<av8>().f());
    }

    /// <summary>The bonus factor an ability score gives, 0.05 per point over 5.</summary>
    public static float d(int ability)
    {
        return (ability - 5) * 0.05f;
    }
}
