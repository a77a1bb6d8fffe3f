/*
 * The test mod as a BepInEx plugin (M6): put into BepInEx/plugins, its Load adds the console
 * command foreign.hello through Works' API.
 */
using BepInEx;
using BepInEx.NET.Common;
using UnderRailWorks;

[BepInPlugin("test.foreign.probe", "Foreign Probe", "1.2.0")]
public class ForeignProbe : BasePlugin
{
    public override void Load()
    {
        Commands.Add(ModLoader.Find("test_foreign_probe").Instance, "foreign.hello", "foreign.hello: a BepInEx plugin's command", run => "foreign plugin here");
    }
}
