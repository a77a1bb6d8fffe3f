/*
 * Test folders: a temporary game folder with Works' folder inside it, laid out from the built
 * launcher and patcher, or copied from the game folder the build lays out (game/), and the
 * launcher run as a process there with typed console lines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace UnderRailWorks.Tests
{
    sealed class Folders : IDisposable
    {
        public readonly string Game, Works, Mods;

        public Folders(bool game = false)
        {
            Game = Path.Combine(Path.GetTempPath(), "urw-test-" + Guid.NewGuid().ToString("N"));
            Works = Path.Combine(Game, "UnderRailWorks");
            Mods = Path.Combine(Game, "Mods");
            Directory.CreateDirectory(Works);
            Directory.CreateDirectory(Mods);
            if (game)
            {
                Copy(Path.Combine(Root, "game"), Game);
                return;
            }
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(".dll") || name == "UnderRailLauncher.runtimeconfig.json")
                    File.Copy(file, Path.Combine(Works, name));
            }
        }

        // The checkout: the folder of UnderRailWorks.slnx.
        public static string Root
        {
            get
            {
                var dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "UnderRailWorks.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return dir;
            }
        }

        // A copy of the laid-out game, without its patched cache, its mods, and the saves and game
        // settings of runs by hand.
        static readonly string[] NotCopied = { "UnderRailWorks.cache", "Mods", "Saves", "config.dat" };

        static void Copy(string from, string to)
        {
            foreach (var dir in Directory.GetDirectories(from).Where(d => !NotCopied.Contains(Path.GetFileName(d))))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from).Where(f => !f.EndsWith(".log") && !NotCopied.Contains(Path.GetFileName(f))))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        // The example mod (example/HelloMod), built with the tests, into the mods folder.
        public void HelloMod()
        {
            Directory.CreateDirectory(Path.Combine(Mods, "hello"));
            var built = Path.Combine(Root, "example", "HelloMod");
            File.Copy(Path.Combine(built, "mod.json"), Path.Combine(Mods, "hello", "mod.json"));
            File.Copy(Built(built, "HelloMod.dll"), Path.Combine(Mods, "hello", "HelloMod.dll"));
        }

        // An UnderRailWorks.dll that holds only FixVersion.Value, for the patcher's "works" check.
        public void WorksVersion(string version)
        {
            using (var module = ModuleDefinition.CreateModule("UnderRailWorks", ModuleKind.Dll))
            {
                var type = new TypeDefinition("", "FixVersion", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
                type.Fields.Add(new FieldDefinition("Value", FieldAttributes.Public | FieldAttributes.Static | FieldAttributes.Literal | FieldAttributes.HasDefault, module.TypeSystem.String) { Constant = version });
                module.Types.Add(type);
                module.Write(Path.Combine(Works, "UnderRailWorks.dll"));
            }
        }

        public void Mod(string folder, string json)
        {
            Directory.CreateDirectory(Path.Combine(Mods, folder));
            File.WriteAllText(Path.Combine(Mods, folder, "mod.json"), json);
        }

        // The test mod (tests/ProbeMod), built with the tests.
        public string ProbeMod { get { return Built(Path.Combine(Root, "tests", "ProbeMod"), "ProbeMod.dll"); } }

        // A DLL a project of the checkout built into its bin folder.
        static string Built(string project, string dll)
        {
            return Directory.GetFiles(Path.Combine(project, "bin"), dll, SearchOption.AllDirectories).First();
        }

        public string Output = "";
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        // Runs the launcher with these lines typed into the game's console; Output is what it printed.
        public int Launch(string args = "", params string[] typed)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Works, "UnderRailLauncher.dll") + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["UNDERRAILWORKS_TEST_NOBOX"] = "1";
            start.Environment["UNDERRAILWORKS_GAME_DIR"] = Game;
            foreach (var setting in Environment) start.Environment[setting.Key] = setting.Value;
            using (var process = Process.Start(start))
            {
                // Both outputs are read as they come, so a full pipe never stops the game; a game
                // that hangs is ended after five minutes.
                var output = process.StandardOutput.ReadToEndAsync();
                var errors = process.StandardError.ReadToEndAsync();
                foreach (var line in typed) process.StandardInput.WriteLine(line);
                process.StandardInput.Close();
                if (!process.WaitForExit(300000)) process.Kill(true);
                process.WaitForExit();
                Output = output.Result;
                return process.ExitCode;
            }
        }

        public string LauncherLog { get { return File.ReadAllText(Path.Combine(Works, "UnderRailLauncher.log")); } }
        public string WorksLog { get { return File.ReadAllText(Path.Combine(Works, "UnderRailWorks.log")); } }

        public void Dispose()
        {
            try { Directory.Delete(Game, true); } catch { }
        }
    }
}
