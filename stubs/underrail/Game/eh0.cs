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
}
