/*
 * P1: the launcher, started as the player starts it.
 */
using Xunit;

namespace UnderRailWorks.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void NoGameExecutableStopsWithOneAndSaysWhy()
        {
            using (var f = new Folders())
            {
                // With no underrail.exe among the folders, Launch must return 1. The launcher log
                // must say both that the file is missing and that the patched copy couldn't be
                // built.
                Assert.Equal(1, f.Launch());
                var log = f.LauncherLog;
                Assert.Contains("no underrail.exe in", log);
                Assert.Contains("couldn't build its patched copy", log);
            }
        }
    }
}
