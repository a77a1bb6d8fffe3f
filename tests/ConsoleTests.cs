/*
 * The console API from a mod (C1), in one game run with the console probe: a rewritten and a
 * cancelled line, a removed command, Execute, a failing command reported against its mod.
 */
using System;
using System.IO;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Class fixture: xUnit builds one ConsoleRun for all of ConsoleTests, so the game is launched
    /// once and every test checks the same console output and Works log.
    /// </summary>
    public sealed class ConsoleRun : IDisposable
    {
        public readonly string Output, Log;

        public ConsoleRun()
        {
            using (var f = new Folders(true))
            {
                f.Mod("console", "{\"id\": \"console\", \"works\": \"0.0.1\", \"entry\": \"ConsoleProbe.Start\"}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "console", "ProbeMod.dll"));
                // The empty first argument means no command-line arguments, and the typed lines
                // reach the console in this order; "hi" and "secret words" are not commands, and
                // the asserts expect one rewritten into an echo and the other cancelled.
                f.Launch("", "hi", "secret words", "console.gone", "console.exec", "console.boom", "console.echo Works.Give \"a b\"");
                // Both are read inside the using block because WorksLog reads a file under the
                // temporary game folder, which Folders.Dispose deletes.
                Output = f.Output;
                Log = f.WorksLog;
            }
        }

        /// <summary>
        /// Nothing to release; the folders were deleted when the constructor's using block ended.
        /// </summary>
        public void Dispose() { }
    }

    public class ConsoleTests : IClassFixture<ConsoleRun>
    {
        readonly ConsoleRun run;

        public ConsoleTests(ConsoleRun run) { this.run = run; }

        [Fact]
        public void RunningHandlersRewriteAndCancelLines()
        {
            Assert.Contains("echo: rewritten (console.echo)", run.Output);
            Assert.Contains("console: secret words: cancelled by console's Commands.Running handler", run.Log);
            // The quoted "a b" stays one argument: the echo prints the two arguments joined by
            // "|", giving "Works.Give|a b".
            Assert.Contains("echo: Works.Give|a b (console.echo)", run.Output);
        }

        [Fact]
        public void RemovedCommandIsGoneAndExecuteRunsAModsCommand()
        {
            Assert.DoesNotContain("still here", run.Output);
            Assert.Contains("echo: from execute (console.echo)", run.Output);
            Assert.Contains("listed: 4", run.Output);
        }

        [Fact]
        public void FailingCommandIsAnErrorOfItsMod()
        {
            Assert.Contains("[error]console.boom failed: boom", run.Output);
            Assert.Contains("commands: console.boom: System.InvalidOperationException: boom", run.Log);
        }
    }
}
