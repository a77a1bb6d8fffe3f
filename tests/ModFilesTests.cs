/*
 * What Works reads and writes for mods: mod.json into a mod's record (M1) and a mod's settings
 * file (S2), through the runtime's own code.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;
using Xunit;

namespace UnderRailWorks.Tests
{
    public class ModFilesTests
    {
        /// <summary>
        /// Writes json as mod.json in a fresh temporary folder, then calls ModLoader's private
        /// static Read on that folder by reflection. The finally block removes the folder even when
        /// Read throws.
        /// </summary>
        static ModInfo Read(string json)
        {
            var folder = Path.Combine(Path.GetTempPath(), "urw-mod-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                File.WriteAllText(Path.Combine(folder, "mod.json"), json);
                return (ModInfo)typeof(ModLoader).GetMethod("Read", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { folder });
            }
            finally { Directory.Delete(folder, true); }
        }

        [Fact]
        public void ModJsonGivesTheModItsVersionAndDependencies()
        {
            // The id's spaces are trimmed, and both "beta>=1.2" and "gamma@2" yield plain ids. The
            // mod's own 1.2.0-rc is expected not to satisfy beta's minimum of 1.2.
            var m = Read("{\"id\": \" alpha \", \"works\": \"0.0.1\", \"version\": \"1.2.0-rc\", \"requires\": [\"beta>=1.2\", \"gamma@2\"], \"optional\": [\"delta\"]}");
            Assert.Null(m.Error);
            Assert.Equal("alpha", m.Id);
            Assert.Equal("1.2.0-rc", m.VersionText);
            Assert.Equal(new[] { "beta", "gamma" }, m.Requires.Select(d => d.Id));
            Assert.Equal("1.2", m.Requires[0].MinText);
            Assert.False(m.AtLeast(m.Requires[0]));
            Assert.Equal("delta", m.Optional.Single().Id);

            // A requirement containing a space, a missing works field, and a works version above
            // the runtime's each end in an Error rather than an exception.
            Assert.Contains("requires", Read("{\"id\": \"a\", \"works\": \"0.0.1\", \"requires\": [\"b c\"]}").Error);
            Assert.Contains("no \"works\"", Read("{\"id\": \"a\"}").Error);
            Assert.Contains("needs UnderRailWorks 9.0", Read("{\"id\": \"a\", \"works\": \"9.0\"}").Error);
        }

        [Fact]
        public void SettingsEditTheFileAndKeepWhatTheyDontOwn()
        {
            var id = "settings-test-" + Guid.NewGuid().ToString("N");
            // The second argument is the file's starting text: one comment line and two keys.
            var settings = ModSettings.For(id, "; the speed\nspeed=2\nname=Hero\n");
            try
            {
                // Keys are matched without regard to case, so "SPEED" finds speed=2.
                Assert.Equal("2", settings.Get("SPEED"));
                settings.Set("speed", "3");
                settings.Set("fresh", "yes");
                Assert.True(settings.Remove("name"));
                // The file gains an @format=1 header, keeps the comment, changes speed where it
                // stood, drops name and appends fresh at the end.
                Assert.Equal(new[] { "@format=1", "; the speed", "speed=3", "fresh=yes" }, File.ReadAllLines(settings.Path));
                // A value with a leading space and a key starting with @ are both refused, and a
                // refused Set leaves speed at 3.
                Assert.Throws<ArgumentException>(() => settings.Set("speed", " 4"));
                Assert.Throws<ArgumentException>(() => settings.Set("@note", "4"));
                Assert.Equal("3", settings.Get("speed"));
            }
            finally { File.Delete(settings.Path); }
        }
    }
}
