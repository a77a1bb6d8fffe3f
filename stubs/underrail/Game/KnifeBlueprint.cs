/*
 * Stand-in for one of the game's blueprints (not the real game): a knife, forged from ten Stygian
 * coins of metal.
 */
using TimelapseVertigo.Rules.Crafting;

public class KnifeBlueprint : cwp
{
    public KnifeBlueprint()
    {
        b()["Metal"] = new cgo(new eh0(new[] { "currency.sc" }, 0), "Metal", false, 10, 1f, false, false, null);
    }

    public override string Name { get { return "Knife"; } }
    public override string TechnicalName { get { return "KnifeBlueprint"; } }
    public override BlueprintCategory Category { get { return BlueprintCategory.Weapons; } }

    /// <summary>A knife.</summary>
    protected override coh by(efk crafter, System.Collections.Generic.Dictionary<string, coh> components, out string error)
    {
        error = null;
        return ez2.a("weapons\\Knife");
    }
}
