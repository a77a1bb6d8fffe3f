/*
 * The console API from a mod (C1): a Running handler that rewrites and cancels lines, a command
 * that echoes its words, one removed again, one that sends a line on with Execute, one that fails,
 * one whose thread crashes the game.
 */
using System;
using System.Linq;
using UnderRailWorks;

public static class ConsoleProbe
{
    public static void Start(WorksMod mod)
    {
        Commands.Running.Add(mod, line =>
        {
            if (line.Line == "hi") line.Line = "console.echo rewritten";
            else if (line.Line.StartsWith("secret")) line.Cancel();
        });
        Commands.Add(mod, "console.echo", "console.echo <words>", run => "echo: " + string.Join("|", run) + " (" + run.Name + ")");
        Commands.Add(mod, "console.gone", "console.gone", run => "still here");
        Commands.Remove(mod, "console.gone");
        Commands.Add(mod, "console.exec", "console.exec", run =>
        {
            Commands.Execute("console.echo \"from execute\"");
            return "listed: " + Commands.All.Count(c => c.Mod == mod.Id);
        });
        Commands.Add(mod, "console.boom", "console.boom", run => { throw new InvalidOperationException("boom"); });
        // An exception on a thread of the mod's own that nothing catches: the game stops.
        Commands.Add(mod, "console.crash", "console.crash", run =>
        {
            var thread = new System.Threading.Thread(() => { throw new InvalidOperationException("mod thread broke"); });
            thread.Start();
            thread.Join();
            return null;
        });
    }
}
