/*
 * Stand-in for the game's type a3f (not the real game): a container entity's aspect holding its
 * properties (a()), such as IsLootbag.
 */
using Ouroboros.Common.Aspects;
using Ouroboros.Common.Data;

public class a3f : Aspect<b0b>
{
    private readonly PropertyCollection properties = new PropertyCollection();

    public a3f(b0b owner) : base(owner) { }

    /// <summary>The container's properties.</summary>
    public PropertyCollection a() { return properties; }
}
