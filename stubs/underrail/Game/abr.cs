/*
 * Stand-in for the game's type abr (not the real game): a song in the audio bank, over its data.
 */
public class abr
{
    private readonly za data;

    public abr(za data) { this.data = data; }

    /// <summary>The song's data.</summary>
    public za d() { return data; }
}
