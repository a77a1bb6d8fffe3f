/*
 * Stand-in for the game's type dv5 (not the real game): a sound's data: id, name and file.
 */
public class dv5
{
    private string id;
    private string name;
    private string file;

    public void b(string value) { id = value; }

    public void c(string value) { name = value; }

    /// <summary>Points the sound at a file.</summary>
    public void d(string value) { file = value; }

    /// <summary>The sound's file.</summary>
    public string e() { return file; }
}
