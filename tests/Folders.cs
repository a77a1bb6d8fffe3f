/*
 * Test folders: a temporary game folder with Works' folder inside it, laid out from the built
 * launcher and patcher, and the launcher run as a process there.
 */
using System;
using System.Diagnostics;
using System.IO;
using Mono.Cecil;

namespace UnderRailWorks.Tests
{
    sealed class Folders : IDisposable
    {
        public readonly string Game, Works, Mods;

        public Folders()
        {
            Game = Path.Combine(Path.GetTempPath(), "urw-test-" + Guid.NewGuid().ToString("N"));
            Works = Path.Combine(Game, "UnderRailWorks");
            Mods = Path.Combine(Game, "Mods");
            Directory.CreateDirectory(Works);
            Directory.CreateDirectory(Mods);
            foreach (var file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                var name = Path.GetFileName(file);
                if (name.EndsWith(".dll") || name == "UnderRailLauncher.runtimeconfig.json")
                    File.Copy(file, Path.Combine(Works, name));
            }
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

        public int Launch(string args = "")
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(Works, "UnderRailLauncher.dll") + "\" " + args)
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["UNDERRAILWORKS_TEST_NOBOX"] = "1";
            start.Environment["UNDERRAILWORKS_GAME_DIR"] = Game;
            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        public string LauncherLog { get { return File.ReadAllText(Path.Combine(Works, "UnderRailLauncher.log")); } }

        public void Dispose()
        {
            try { Directory.Delete(Game, true); } catch { }
        }
    }
}
