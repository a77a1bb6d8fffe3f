/*
 * The libraries Works and mods' patchers share with the patched game (Harmony, Cecil) are copied
 * beside it into the cache, so that the game loads the same copies Works was built with.
 */
using System.IO;

internal static partial class Patcher
{
    static void KeepLibraries(string works, string outDir)
    {
        foreach (var name in SharedLibraries)
        {
            var file = Path.Combine(works, name + ".dll");
            if (File.Exists(file)) File.Copy(file, Path.Combine(outDir, name + ".dll"), true);
        }
    }
}
