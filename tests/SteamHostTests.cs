/*
 * P4: the Steam/GOG helper answers one line for each line it is sent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace UnderRailWorks.Tests
{
    public class SteamHostTests
    {
        /// <summary>
        /// Runs UnderrailSteamHost.dll with the dotnet host from the test output folder. Standard
        /// input and output are redirected so that Ask can talk to it line by line.
        /// </summary>
        static Process Start()
        {
            return Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "UnderrailSteamHost.dll") + "\"")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
        }

        /// <summary>
        /// Writes one line and blocks until the helper answers one. Without Flush the line could
        /// stay buffered and ReadLine would wait forever. ReadLine returns null if the helper
        /// exits.
        /// </summary>
        static string Ask(Process host, string line)
        {
            host.StandardInput.WriteLine(line);
            host.StandardInput.Flush();
            return host.StandardOutput.ReadLine();
        }

        [Fact]
        public void SteamCommandsAnswerFromTheHelper()
        {
            using (var host = Start())
            {
                // Before InitSteam, commands answer "0".
                Assert.Equal("0", Ask(host, "SetAchievement X"));
                Assert.Equal("1", Ask(host, "InitSteam"));
                Assert.Equal("1", Ask(host, "SetAchievement X"));
                Assert.Equal("1", Ask(host, "ClearAchievement X"));
                Assert.Equal("1", Ask(host, "IncrementStat S"));
                // IncrementStat answers the running count, so a second call on S gives 2.
                Assert.Equal("2", Ask(host, "IncrementStat S"));
                // An unknown command answers "?" rather than ending the helper.
                Assert.Equal("?", Ask(host, "Hello"));
                // A bad argument ("a" where the others are numbers) comes back as the exception's
                // type name after "error", and the helper keeps reading.
                Assert.Equal("error FormatException", Ask(host, "ShowKeyboard 1 2 a 4"));
                // Closing standard input ends the helper's input, and WaitForExit makes the using
                // block dispose a process that has exited.
                host.StandardInput.Close();
                host.WaitForExit();
            }
        }

        [Fact]
        public void GalaxyCommandsWaitForSignIn()
        {
            using (var host = Start())
            {
                Assert.Equal("0", Ask(host, "GalaxyIncrementStat S"));
                // Without its second argument GalaxyInit answers "0". The same command with both
                // arguments answers "1".
                Assert.Equal("0", Ask(host, "GalaxyInit 1"));
                Assert.Equal("1", Ask(host, "GalaxyInit 1 secret"));
                // Sign-in and the stats arrive with the worker's next callbacks.
                string first = "0";
                // Polls up to 100 times, 20 ms apart, until the stat is counted. Every call that
                // still answers "0" counts nothing, so the first success must be 1 and the next 2.
                for (int i = 0; i < 100 && first == "0"; i++)
                {
                    Thread.Sleep(20);
                    first = Ask(host, "GalaxyIncrementStat S");
                }
                Assert.Equal("1", first);
                Assert.Equal("2", Ask(host, "GalaxyIncrementStat S"));
                host.StandardInput.Close();
                host.WaitForExit();
            }
        }
    }
}
