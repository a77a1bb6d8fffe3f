/*
 * Stand-in for the game's type bmg (not the real game): the store of the save being played, its
 * files by name (lower case). b() is the store; d(name) a file in it, a(name, bytes, offset,
 * length, flag) puts one in. The static a (declared as LooseFiles, named a after the build) says
 * the game keeps zone files as loose files in its folder instead; b(name) and a(name, path) ask
 * for and add a file of the store from disk; c() empties it, for a game begun or loaded. A save
 * writes the store's files into its folder (Write) and a load reads them back from there (Read).
 */
using System.Collections.Generic;
using System.IO;

public class bmg
{
    /// <summary>Whether zone files are kept as loose files instead of in the store.</summary>
    [GameName("a")]
    public static bool LooseFiles;

    private static readonly bmg current = new bmg();
    private readonly Dictionary<string, File> files = new Dictionary<string, File>();

    /// <summary>A file in the store: its bytes a, from offset b, c long, and its flag d.</summary>
    public sealed class File
    {
        public byte[] a;
        public long b;
        public long c;
        public bool? d;
    }

    /// <summary>The store of the save being played.</summary>
    public static bmg b() { return current; }

    /// <summary>Whether the store holds a file of that name.</summary>
    public static bool b(string name) { return current.d(name) != null; }

    /// <summary>Adds a file from disk to the store under the name.</summary>
    public static void a(string name, string path)
    {
        var bytes = System.IO.File.ReadAllBytes(path);
        current.a(name, bytes, 0, bytes.Length, null);
    }

    /// <summary>Empties the store: a new or loaded game holds no zone files of the game before.</summary>
    public static void c() { current.files.Clear(); }

    /// <summary>Writes the store's files into a save's folder, each under its name.</summary>
    public static void Write(string folder)
    {
        foreach (var file in current.files)
        {
            string path = Path.Combine(folder, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var copy = System.IO.File.Create(path)) copy.Write(file.Value.a, (int)file.Value.b, (int)file.Value.c);
        }
    }

    /// <summary>Empties the store and reads back the files a save's folder holds of it.</summary>
    public static void Read(string folder)
    {
        c();
        string zones = Path.Combine(folder, d5x.x);
        if (!Directory.Exists(zones)) return;
        foreach (string path in Directory.GetFiles(zones)) a(Path.Combine(d5x.x, Path.GetFileName(path)), path);
    }

    /// <summary>The file of that name, or null.</summary>
    public File d(string name)
    {
        File file;
        return name != null && files.TryGetValue(name.ToLowerInvariant(), out file) ? file : null;
    }

    /// <summary>Puts a file in the store under the name.</summary>
    public void a(string name, byte[] bytes, int offset, int length, bool? flag)
    {
        files[name.ToLowerInvariant()] = new File { a = bytes, b = offset, c = length, d = flag };
    }
}
