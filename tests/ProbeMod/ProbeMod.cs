/*
 * A test mod: the command probe.bag names what the player's bag holds, through Works' API. The
 * same DLL also carries an OnLoad(Harmony) class and an entry method, for the other two ways a
 * mod's code is started.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnderRailWorks;

public class ProbeMod : WorksMod
{
    public override void Load()
    {
        Commands.Add(this, "probe.bag", "probe.bag: the player's bag", run => World.Player == null ? "no player"
            : "bag: " + string.Join(", ", World.Player.Inventory.Items.Select(i => i.Name + " x" + i.Stacks)));
    }

    public override void PostLoad() { Log.Write("post-load ran"); }
}

public static class ProbeOnLoad
{
    public static void OnLoad(Harmony harmony, Action<string> log) { log("OnLoad ran with " + harmony.Id); }
}

public static class ProbeEntry
{
    public static void Start(WorksMod mod) { mod.Log.Write("entry ran"); }
}

// A mod's own layers over WorksMod, which the check at load passes: a generic one whose method a
// subclass overrides with the type argument, and an abstract one that leaves it to its subclass.
abstract class ProbeLayer<T> : WorksMod { public abstract string Show(T value); }
abstract class ProbeMiddle : ProbeLayer<int> { }
sealed class ProbeLeaf : ProbeMiddle { public override string Show(int value) { return value.ToString(); } }
