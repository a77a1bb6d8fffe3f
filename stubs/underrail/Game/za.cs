/*
 * Stand-in for the game's type za (not the real game): a song's data: id, name, file, volume,
 * sound kind and how it takes over from the song playing.
 */
public class za
{
    private string id;
    private string name;
    private string file;
    private float volume = 1f;
    private b1g kind;
    private bbs takeOver;

    /// <summary>The song's id.</summary>
    public string a() { return id; }

    public void b(string value) { id = value; }

    public void c(string value) { name = value; }

    /// <summary>Points the song at a file.</summary>
    public void d(string value) { file = value; }

    public void a(float value) { volume = value; }

    public void a(b1g value) { kind = value; }

    public void a(bbs value) { takeOver = value; }

    /// <summary>The song's file.</summary>
    public string e() { return file; }

    /// <summary>The song's own volume.</summary>
    public float f() { return volume; }
}
