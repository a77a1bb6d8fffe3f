/*
 * Works' own code, mended where use found it wrong, and the mod jobs M2, M4, M7, M9, M10: one run
 * of the laid-out game with the test mod FixesProbe (and a second game hosting an online lobby
 * beside it), a small local server standing in for GitHub's releases, then a second start for the
 * update check's cache.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Two games run side by side: Game, the one under test, and Host, which hosts the online
    /// lobby. A local HttpListener answers the update checks, and Game is started a second time to
    /// show that the answers are cached.
    /// </summary>
    public sealed class WorksFixesRun : IDisposable
    {
        internal readonly Folders Game = new Folders(true), Host = new Folders(true);
        public readonly string Output, Log, ModsIni, Again, HostOutput;
        /// <summary>
        /// Asked is raised by the server task with Interlocked. AskedAgain is its value after the
        /// first run, before the second launch.
        /// </summary>
        public int Asked, AskedAgain;
        readonly HttpListener server = new HttpListener();
        /// <summary>
        /// One temp folder is given to both games through UNDERRAILWORKS_TEST_STORE and is removed
        /// in Dispose.
        /// </summary>
        readonly string store = Path.Combine(Path.GetTempPath(), "urw-store-" + Guid.NewGuid().ToString("N"));

        public WorksFixesRun()
        {
            // The releases: a newer one of the probe's repository, none of Works'.
            var port = FreePort();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // The listener loop runs on the thread pool and answers every request. Only a path
            // ending in /me/probe/releases gets a release, v2.0.0. All others, including Works'
            // own repository, get an empty list.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var c = server.GetContext();
                    Interlocked.Increment(ref Asked);
                    var body = Encoding.UTF8.GetBytes(c.Request.Url.AbsolutePath.EndsWith("/me/probe/releases") ? "[{\"tag_name\": \"v2.0.0\"}]" : "[]");
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            });
            // Update checks are switched on and pointed at the local server in place of the public
            // addresses.
            File.WriteAllText(Path.Combine(Game.Works, "config", "UnderRailWorks.ini"),
                "UpdateChecks=1\nUpdateGitHub=http://127.0.0.1:" + port + "/repos\nUpdateNexus=http://127.0.0.1:" + port + "/graphql\n");
            foreach (var f in new[] { Game, Host })
            {
                // The updateKeys entry GitHub:me/probe is the repository the local server answers
                // with 2.0.0.
                f.Mod("fixes", "{\"id\": \"fixes\", \"works\": \"0.0.1\", \"version\": \"1.0.0\", \"entry\": \"FixesProbe.Start\", \"updateKeys\": [\"GitHub:me/probe\"]}");
                File.Copy(f.ProbeMod, Path.Combine(f.Mods, "fixes", "ProbeMod.dll"));
                f.Environment["UNDERRAILWORKS_TEST"] = "1";
                f.Environment["UNDERRAILWORKS_TEST_STORE"] = store;
            }
            // Two copies of one mod: the second is refused. A second mod from the probe's DLL
            // started by its entry, and a third by its WorksMod class (so it can be reloaded).
            foreach (var copy in new[] { "dup1", "dup2" }) Game.Mod(copy, "{\"id\": \"dup\", \"works\": \"0.0.1\"}");
            Game.Mod("fixes2", "{\"id\": \"fixes2\", \"works\": \"0.0.1\", \"version\": \"1.0.0\", \"entry\": \"FixesProbe.Other\"}");
            // reloady has no entry, so it is started by its WorksMod class, which the M4 reload
            // test relies on.
            Game.Mod("reloady", "{\"id\": \"reloady\", \"works\": \"0.0.1\"}");
            foreach (var mod in new[] { "fixes2", "reloady" }) File.Copy(Game.ProbeMod, Path.Combine(Game.Mods, mod, "ProbeMod.dll"));
            // The other game hosts a lobby, waits for this one to join and say so, tells who joined, and leaves.
            var host = Task.Run(() => Host.Launch("", "works.online host", "works.online", "fixes.online waitword", "fixes.online joined", "works.online leave"));
            // Ten fixes.boom commands in a row make fixes2's handler fail exactly the 10 times
            // that switch it off. The online commands run while the Host task is in its lobby.
            Game.Launch("",
                "fixes.press Mods", "fixes.newmod newone", "fixes.press Refresh", "fixes.press Accept", "works.mods",
                "fixes.profile p1", "fixes.updates", "works.mod off newone", "works.reload reloady", "fixes.order", "fixes.api", "fixes.hooks",
                "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom", "fixes.boom",
                "fixes.online join", "works.online", "works.online", "fixes.online send", "fixes.online waitgone", "works.online", "fixes.online waitgone",
                "works.newgame", "works.accept Hero", "fixes.ability", "works.mods",
                "works.give consumables\\Bandage 1", "works.give consumables\\Bandage 2", "fixes.put consumables\\Bandage",
                "fixes.feat", "fixes.save s1", "works.export", "fixes.unfeat", "fixes.hasfeat", "fixes.load s1", "works.mods", "fixes.hasfeat");
            // Game.Launch has returned by now. Waiting for Host makes sure HostOutput is complete
            // before it is read.
            host.Wait();
            Output = Game.Output;
            Log = Game.WorksLog;
            // mods.ini is read before the second launch so it shows what the first run wrote.
            ModsIni = File.ReadAllText(Path.Combine(Game.Mods, "mods.ini"));
            HostOutput = Host.Output;
            AskedAgain = Asked;
            // This second start is made inside the 12 hours, so its update answer must come from
            // updates.json without asking the server.
            Game.Launch("", "fixes.updates");
            Again = Game.Output;
        }

        static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // that HttpListener can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            server.Close();
            Game.Dispose();
            Host.Dispose();
            // Errors while deleting the store folder are ignored, so Dispose does not fail on a
            // folder already gone or still in use.
            try { Directory.Delete(store, true); } catch { }
        }
    }

    /// <summary>
    /// Shares one WorksFixesRun across every Fact here, the same way SettingsSavesTests shares its
    /// run.
    /// </summary>
    public class WorksFixesTests : IClassFixture<WorksFixesRun>
    {
        readonly WorksFixesRun run;
        public WorksFixesTests(WorksFixesRun run) { this.run = run; }

        // Lines the game printed, in order.
        string[] Lines { get { return run.Output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToArray(); } }

        [Fact]
        public void AnAbilityAndAnAnchoredHudBoxLeaveTheGameRunning()
        {
            Assert.Contains("ability added", run.Output);
            // SkipWhile drops the lines before "ability added", so the game must still report
            // fixes as loaded after the ability was added.
            Assert.Contains("fixes 1.0.0: loaded", Lines.SkipWhile(l => l != "ability added"));
        }

        [Fact]
        public void ModsScreenSwitchesOnAModFoundByRefresh()
        {
            Assert.Contains("mods: found newone", run.Log);
            Assert.Contains("mods: switched on newone", run.Log);
            Assert.Contains("newone : loaded", run.Output);
        }

        [Fact]
        public void ProfileHasOneLinePerModId()
        {
            // Single throws unless exactly one profile line was printed.
            var profile = Lines.Single(l => l.StartsWith("profile: "));
            // The spaces around "dup=1" match one whole entry. The second dup folder must add no
            // "dup=0" entry.
            Assert.Contains(" dup=1 ", profile);
            Assert.DoesNotContain("dup=0", profile);
        }

        [Fact]
        public void GuestLeavesTheLobbyWhenItsHostLeaves()
        {
            Assert.Contains("left", run.HostOutput);
            // The guest's name is "Tester" followed by three digits.
            Assert.Matches(@"joined Tester \d{3}\b", run.HostOutput);
            var online = Lines.Where(l => l.StartsWith("online: ")).ToArray();
            // The first online line shows the lobby joined. The last shows that none is left once
            // the host has gone.
            Assert.DoesNotContain("no lobby", online[0]);
            Assert.Equal("online: no lobby, host none", online.Last());
        }

        [Fact]
        public void SaveAndLoadWithAModFeat()
        {
            Assert.Contains("saved s1", run.Output);
            Assert.Contains("exported", run.Output);
            // Exactly two lines, in this order: the feat is gone after fixes.unfeat and back after
            // loading s1.
            Assert.Equal(new[] { "has feat: False", "has feat: True" }, Lines.Where(l => l.StartsWith("has feat")).ToArray());
        }

        [Fact]
        public void MergedItemsAreReportedAsTheStackHoldingThem()
        {
            var log = run.Log;
            // The bandages given as 1 and then 2 merge into one stack, which is reported as x3,
            // never as an empty stack.
            Assert.Contains("item added: Bandage x3", log);
            Assert.Contains("item put: Bandage x3", log);
            Assert.DoesNotContain("Bandage x0", log);
        }

        [Fact]
        public void UpdateCheckAsksTheSetAddressOnceIn12Hours()
        {
            Assert.Contains("updates: fixes 2.0.0", run.Output);
            Assert.Contains("updates: fixes 2.0.0 is out (this is 1.0.0)", run.Log);
            Assert.Contains("\"GitHub:me/probe\": \"2.0.0\"", File.ReadAllText(Path.Combine(run.Game.Mods, "updates.json")));
            // Two requests in the first run. The final check shows the second start added none.
            Assert.Equal(2, run.AskedAgain);
            Assert.Contains("updates: fixes 2.0.0", run.Again);
            Assert.Equal(run.AskedAgain, run.Asked);
        }

        [Fact]
        public void M2_ModsIniKeepsAModSwitchedOffAndTheProfileInUse()
        {
            Assert.Contains("newone=0", run.ModsIni);
            Assert.Contains("@profile=p1", run.ModsIni);
        }

        [Fact]
        public void M4_ReloadLoadsAModsCodeAgainAndTellsTheOthers()
        {
            Assert.Contains("works.reload: reloaded reloady 1.0.0", run.Output);
            Assert.Contains("fixes: reloaded reloady", run.Log);
        }

        [Fact]
        public void M7_AThrowingHandlerIsBlamedOnItsModAndSwitchedOff()
        {
            Assert.Contains("mods: fixes2: Commands.Running failed: InvalidOperationException: boom", run.Log);
            // The count of 10 matches the ten fixes.boom commands sent in the launch.
            Assert.Contains("fixes2: its Commands.Running handler failed 10 times in a row and was switched off", run.Log);
            Assert.Contains("fixes2 1.0.0: loaded, 10 errors", run.Output);
        }

        [Fact]
        public void M9_AnotherModsApiAndEventAreReached()
        {
            Assert.Contains("api: 42 8 running ", run.Output);
            Assert.Contains("fixes2@1.0.0", run.Output);
            Assert.Contains("fixes2: heard hi", run.Log);
        }

        [Fact]
        public void M10_HooksRunInTheirOrderAndOnlyForTheirMaker()
        {
            Assert.Contains("hooks: 12 late False", run.Output);
            // fixes2's hook logs before fixes'. The next check is needed because a missing fixes2
            // line gives -1, which would also pass this one.
            Assert.True(run.Log.IndexOf("fixes2: order: fixes2") < run.Log.IndexOf("fixes: order: fixes"));
            Assert.True(run.Log.IndexOf("fixes2: order: fixes2") > 0);
        }
    }
}
