/*
 * Stand-in for the game's type b87 (not the real game): stealing rules: a(thief, victim, item,
 * suspicion) is the suspicion a theft draws: the given suspicion, none when the victim is dead.
 */
public static class b87
{
    /// <summary>The suspicion the theft draws.</summary>
    public static double a(efk thief, efk victim, coh item, double suspicion)
    {
        return victim == null || victim.p() ? 0 : suspicion;
    }
}
