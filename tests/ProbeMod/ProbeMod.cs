/*
 * A test mod: the command probe.bag names what the player's bag holds, through Works' API.
 */
using System.Linq;
using UnderRailWorks;

public class ProbeMod : WorksMod
{
    public override void Load()
    {
        Commands.Add(this, "probe.bag", "probe.bag: the player's bag", run => World.Player == null ? "no player"
            : "bag: " + string.Join(", ", World.Player.Inventory.Items.Select(i => i.Name + " x" + i.Stacks)));
    }
}
