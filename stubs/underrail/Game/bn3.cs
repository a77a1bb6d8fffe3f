/*
 * Stand-in for the game's type bn3 (not the real game): the song the music chooser picked, by
 * id, with its volume.
 */
public class bn3
{
    private readonly string song;
    private readonly float volume;

    public bn3(string song, float volume)
    {
        this.song = song;
        this.volume = volume;
    }

    /// <summary>The song's id.</summary>
    public string a() { return song; }
}
