/*
 * P2's version rule and P3's mod patchers: which patchers run, in what order.
 */
extern alias patching;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Xunit;
using GameBuilds = patching::UnderRailWorks.GameBuilds;

namespace UnderRailWorks.Tests
{
    public class PatcherTests
    {
        static readonly System.Type Patcher = typeof(GameBuilds).Assembly.GetType("Patcher");

        static List<string> Run(Folders f, List<string> notes)
        {
            Patcher.GetField("LastBuildNotes", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, notes);
            // The field is set to null before each call, so no value left by an earlier call
            // carries into this one.
            Patcher.GetField("worksVersionRead", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // FindModPatchers takes the mods folder and the Works folder, in that order, and its
            // answer is read as a plain sequence.
            var found = (IEnumerable)Patcher.GetMethod("FindModPatchers", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { f.Mods, f.Works });
            // Each patcher's public Id field is read in the order the search returned them, so the
            // test compares run order as well as membership.
            return found.Cast<object>().Select(p => (string)p.GetType().GetField("Id").GetValue(p)).ToList();
        }

        [Fact]
        public void PatchersFollowOrderSwitchesAndWorksVersion()
        {
            using (var f = new Folders())
            {
                f.WorksVersion("0.0.1");
                // Six mods: plain has no patcher, later asks for Works 0.1 while 0.0.1 is
                // installed, and delta is switched off by "delta=0" below.
                f.Mod("a", "{\"id\": \"alpha\", \"works\": \"0.0.1\", \"patcher\": \"A.P\", \"requires\": [\"beta>=1.0\"]}");
                f.Mod("b", "{\"id\": \"beta\", \"works\": \"0.0.1\", \"patcher\": \"B.P\"}");
                f.Mod("c", "{\"id\": \"gamma\", \"works\": \"0.0.1\", \"patcher\": \"C.P\", \"sortBefore\": [\"beta\"]}");
                f.Mod("d", "{\"id\": \"delta\", \"works\": \"0.0.1\", \"patcher\": \"D.P\"}");
                f.Mod("e", "{\"id\": \"later\", \"works\": \"0.1\", \"patcher\": \"E.P\"}");
                f.Mod("f", "{\"id\": \"plain\", \"works\": \"0.0.1\"}");
                // The @order line lists alpha, beta, gamma, yet the expected run is gamma, beta,
                // alpha: gamma's sortBefore puts it ahead of beta, and alpha, which requires beta,
                // comes after it.
                System.IO.File.WriteAllText(System.IO.Path.Combine(f.Mods, "mods.ini"), "@order = alpha, beta, gamma\ndelta=0\n");
                var notes = new List<string>();
                Assert.Equal(new[] { "gamma", "beta", "alpha" }, Run(f, notes));
                // Only the start of the note is matched, so more text may follow.
                Assert.Contains(notes, n => n.StartsWith("patcher later (E.P): not run: the mod needs UnderRailWorks 0.1 or newer"));
            }
        }

        [Fact]
        public void GameVersionIsKnownByMd5ThenByVersion()
        {
            // A known MD5 is enough on its own, with no version given.
            Assert.True(GameBuilds.Decide("0046fd2c81955dff092f2cf00d1f60f8", null).Ok);
            // An MD5 that matches nothing ("00") still passes when the version string is a
            // supported one, but a note says so.
            var byVersion = GameBuilds.Decide("00", "1.3.1.2");
            Assert.True(byVersion.Ok);
            Assert.Contains("not in Works' list", byVersion.Note);
            // With neither the MD5 nor the version known, Decide refuses and its reason names the
            // supported version.
            var unknown = GameBuilds.Decide("00", "1.2.0.0");
            Assert.False(unknown.Ok);
            Assert.Contains("this Works supports 1.3.1.2", unknown.Why);
        }
    }
}
