/*
 * Stand-in base of the game's type ajk (not the real game): reading and writing a character file.
 * The game has these as ajk's own a(string) and b(string) beside fields named a and b, which C#
 * cannot declare in one class, so they live here.
 */
public class CharacterFile
{
    /// <summary>Reads a character file; null when it is not one.</summary>
    public static ajk a(string path)
    {
        return null;
    }

    /// <summary>Writes the file.</summary>
    public void b(string path)
    {
    }
}
