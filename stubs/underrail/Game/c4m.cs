/*
 * Stand-in for the game's type c4m (not the real game): the music chooser: ai6 picks the song
 * to play when none is chosen (the place's own song) and has the audio service play it.
 */
public class c4m
{
    private bn3 a;
    private readonly dd7 audio;
    private readonly string song;

    public c4m(dd7 audio, string song)
    {
        this.audio = audio;
        this.song = song;
    }

    /// <summary>Chooses the song: the place's own one when nothing is chosen.</summary>
    public void ai6()
    {
        if (a != null || song == null) return;
        a = new bn3(song, 1f);
        if (audio != null) audio.ad3(song, 1f, b1g.d09, null);
    }
}
