/*
 * Mods made for other loaders (M6) and the screening of a mod's DLL (M5), in one game run: the
 * test mod as a BepInEx plugin, a launcher .exe mod, and a mod whose DLL calls a Works member
 * this Works doesn't have.
 */
using System;
using System.IO;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace UnderRailWorks.Tests
{
    /// <summary>
    /// Class fixture: one game run for ForeignModsTests; Dispose has nothing to do, the folders
    /// being deleted at the end of the constructor's using block.
    /// </summary>
    public sealed class ForeignModsRun : IDisposable
    {
        public readonly string Output, Log;

        public ForeignModsRun()
        {
            using (var f = new Folders(true))
            {
                // The probe DLL goes into BepInEx/plugins without a mod.json, so only its BepInEx
                // form can make it load.
                Directory.CreateDirectory(Path.Combine(f.Game, "BepInEx", "plugins"));
                File.Copy(f.ProbeMod, Path.Combine(f.Game, "BepInEx", "plugins", "ProbeMod.dll"));
                Directory.CreateDirectory(Path.Combine(f.Mods, "launchmod"));
                // The exe mod gets a folder under Mods but no mod.json.
                Assembly("LaunchMod", ModuleKind.Console, Path.Combine(f.Mods, "launchmod", "LaunchMod.exe"));
                // The stale mod has a mod.json without an entry; its DLL is the generated one
                // whose Main calls a member Works lacks.
                f.Mod("stale", "{\"id\": \"stale\", \"works\": \"0.0.1\"}");
                Assembly("Stale", ModuleKind.Dll, Path.Combine(f.Mods, "stale", "Stale.dll"));
                // foreign.hello is answered by the plugin, and works.mods lists what loaded.
                f.Launch("", "foreign.hello", "works.mods");
                Output = f.Output;
                Log = f.WorksLog;
            }
        }

        // A launcher mod's exe (it references the game, reads Assembly.EntryPoint and prints a line),
        // or a mod DLL that calls UnderRailWorks.Commands.Gone(), which Works doesn't have.
        static void Assembly(string name, ModuleKind kind, string file)
        {
            // Builds the assembly in memory with Mono.Cecil: one static Main in type Program, in a
            // namespace named after the assembly, written to the given file.
            using (var module = ModuleDefinition.CreateModule(name, kind))
            {
                var type = new TypeDefinition(name, "Program", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, module.TypeSystem.Object);
                var main = new MethodDefinition("Main", MethodAttributes.Public | MethodAttributes.Static, module.TypeSystem.Void);
                var il = main.Body.GetILProcessor();
                if (kind == ModuleKind.Console)
                {
                    // The exe only references the game assembly and calls nothing in it.
                    module.AssemblyReferences.Add(new AssemblyNameReference("underrail", new Version(1, 0, 0, 0)));
                    il.Emit(OpCodes.Call, module.ImportReference(typeof(System.Reflection.Assembly).GetMethod("GetExecutingAssembly")));
                    il.Emit(OpCodes.Callvirt, module.ImportReference(typeof(System.Reflection.Assembly).GetProperty("EntryPoint").GetMethod));
                    // The EntryPoint value is dropped; only if reading it threw would the line
                    // below not be printed.
                    il.Emit(OpCodes.Pop);
                    il.Emit(OpCodes.Ldstr, "launcher mod ran");
                    il.Emit(OpCodes.Call, module.ImportReference(typeof(Console).GetMethod("WriteLine", new[] { typeof(string) })));
                }
                else
                {
                    var works = new AssemblyNameReference("UnderRailWorks", new Version(0, 0, 0, 0));
                    module.AssemblyReferences.Add(works);
                    il.Emit(OpCodes.Call, new MethodReference("Gone", module.TypeSystem.Void, new TypeReference("UnderRailWorks", "Commands", module, works)));
                }
                il.Emit(OpCodes.Ret);
                type.Methods.Add(main);
                module.Types.Add(type);
                // Only the exe gets an entry point, which the loader's Assembly.EntryPoint read
                // needs.
                if (kind == ModuleKind.Console) module.EntryPoint = main;
                module.Write(file);
            }
        }

        public void Dispose() { }
    }

    public class ForeignModsTests : IClassFixture<ForeignModsRun>
    {
        readonly ForeignModsRun run;

        public ForeignModsTests(ForeignModsRun run) { this.run = run; }

        [Fact]
        public void BepInExPluginAndLauncherModRunInTheGame()
        {
            Assert.Contains("foreign plugin here", run.Output);
            // The plugin is logged under its own id and version, 1.2.0, not a mod folder name.
            Assert.Contains("mods: loaded test_foreign_probe 1.2.0 (BepInEx plugin", run.Log);
            Assert.Contains("launcher mod ran", run.Output);
            Assert.Contains("mods: loaded LaunchMod", run.Log);
        }

        [Fact]
        public void ModCallingWorksMembersItDoesntHaveIsNotLoaded()
        {
            Assert.Contains("mods: stale not loaded (Stale.dll): uses parts of UnderRailWorks this version doesn't have", run.Log);
            Assert.Contains("UnderRailWorks.Commands.Gone()", run.Log);
        }
    }
}
