/*
 * Stand-in for the game's type a6p (not the real game): a character entity's body aspect, naming
 * the blueprint (template path) the character was made from (b()).
 */
using Ouroboros.Common.Aspects;

public class a6p : Aspect<b0b>
{
    private readonly string blueprint;

    public a6p(b0b owner, string blueprint) : base(owner)
    {
        this.blueprint = blueprint;
    }

    /// <summary>The blueprint's path, or null.</summary>
    public string b() { return blueprint; }
}
