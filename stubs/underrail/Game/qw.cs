/*
 * Stand-in for the game's type qw (not the real game): trap rules; a(efk) is how well a character
 * spots traps (its Perception).
 */
public static class qw
{
    public static int a(efk sheet)
    {
        return sheet == null ? 0 : sheet.z();
    }
}
