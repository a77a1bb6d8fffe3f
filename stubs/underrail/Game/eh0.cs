/*
 * Stand-in for the game's type eh0 (not the real game): which items fill a recipe's slot: the
 * item codes taken and the skill needed.
 */
public class eh0
{
    private readonly string[] codes;
    private readonly int skill;

    public eh0(string[] codes, int skill)
    {
        this.codes = codes;
        this.skill = skill;
    }

    /// <summary>Whether the item fits this slot: one of its item codes, or any item when it names none.</summary>
    public bool ahb(coh item)
    {
        if (item == null || item.agj() == null) return false;
        if (codes == null || codes.Length == 0) return true;
        return System.Array.Exists(codes, c => string.Equals(c, item.agj().a5(), System.StringComparison.OrdinalIgnoreCase));
    }
}
