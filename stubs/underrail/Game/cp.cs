/*
 * Stand-in for the game's type cp (not the real game): carries out a made-ready ability (eu7) for
 * a character: the use (an a62 of the ability, its user and its target), done at once (dea).
 * a() uses it as it is; b() first asks it whether it can be used now, and refuses (null) when not.
 */
public static class cp
{
    /// <summary>Uses the ability (through its item, if any) on the target.</summary>
    public static ad5 a(eu7 ability, c5x user, object target)
    {
        return Use(ability, user, target);
    }

    /// <summary>The character acts: the ability on the target; null when it can't be used now.</summary>
    public static ad5 b(eu7 ability, c5x user, object target)
    {
        if (!ability.yw()) return null;
        return Use(ability, user, target);
    }

    static ad5 Use(eu7 ability, c5x user, object target)
    {
        var use = new a62(ability, user, target);
        new dea(use, ability.b9()).dt();
        return use;
    }
}
