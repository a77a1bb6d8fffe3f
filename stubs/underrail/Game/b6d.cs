/*
 * Stand-in for the game's type b6d (not the real game): the audio bank, the game's dd7 service:
 * its songs by id (m_e) and in a list (m_f), its sounds by id (g), and the sounds started from it,
 * each known by a guid with its state and volume. a(data) loads the game's audio with its content
 * (songs from data/music/<id>.ogg, sounds from data/sounds/<id>.wav), then c() builds the song
 * table from the list. Sounds are not heard; the song playing is SFML's Music over the song's file (Works' patcher
 * sends those calls to FixMusic).
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Audio;
using SFML.Audio;

public class b6d : dd7
{
    private sealed class Playing
    {
        public SoundState State = SoundState.Playing;
        public float Volume;
    }

    private readonly Dictionary<string, abr> m_e = new Dictionary<string, abr>(StringComparer.OrdinalIgnoreCase);
    private readonly List<abr> m_f = new List<abr>();
    private readonly Dictionary<string, d6c> g = new Dictionary<string, d6c>();
    private readonly Dictionary<Guid, Playing> sounds = new Dictionary<Guid, Playing>();
    private abr song;
    private Music music;
    private float musicVolume = 1f;
    private float asked = 1f;

    /// <summary>Loads the songs and sounds in the game's data folder, then builds the song table.</summary>
    public void a(string data)
    {
        foreach (var file in Files(Path.Combine(data, "music"), "*.ogg"))
        {
            var song = new za();
            song.b(Path.GetFileNameWithoutExtension(file).ToLowerInvariant());
            song.c(Path.GetFileNameWithoutExtension(file));
            song.d(file);
            song.a(1f);
            song.a(b1g.d09);
            song.a(bbs.c9n);
            m_f.Add(new abr(song));
        }
        foreach (var file in Files(Path.Combine(data, "sounds"), "*.wav"))
        {
            var sound = new dv5();
            sound.b(Path.GetFileNameWithoutExtension(file));
            sound.c(Path.GetFileNameWithoutExtension(file));
            sound.d(file);
            var loaded = new d6c(sound);
            loaded.c();
            g[Path.GetFileNameWithoutExtension(file)] = loaded;
        }
        c();
    }

    private static string[] Files(string folder, string pattern)
    {
        return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];
    }

    /// <summary>Builds the song table from the song list, each song under its id.</summary>
    private void c()
    {
        m_e.Clear();
        foreach (var s in m_f) m_e[s.d().a()] = s;
    }

    /// <summary>Starts a sound; Guid.Empty when the bank has no sound of that id.</summary>
    public Guid aeb(string id, float volume, b1g kind, bool loop)
    {
        if (id == null || !g.ContainsKey(id)) return Guid.Empty;
        var guid = Guid.NewGuid();
        sounds[guid] = new Playing { Volume = volume };
        return guid;
    }

    public SoundState aec(Guid sound)
    {
        Playing p;
        return sounds.TryGetValue(sound, out p) ? p.State : SoundState.Stopped;
    }

    public bool ad7(Guid sound, bool fade)
    {
        return sounds.Remove(sound);
    }

    public bool ad8(Guid sound)
    {
        Playing p;
        if (!sounds.TryGetValue(sound, out p) || p.State != SoundState.Playing) return false;
        p.State = SoundState.Paused;
        return true;
    }

    public bool ad9(Guid sound)
    {
        Playing p;
        if (!sounds.TryGetValue(sound, out p) || p.State != SoundState.Paused) return false;
        p.State = SoundState.Playing;
        return true;
    }

    public void aea(Guid sound, float volume)
    {
        Playing p;
        if (sounds.TryGetValue(sound, out p)) p.Volume = volume;
    }

    public float aed(Guid sound)
    {
        Playing p;
        return sounds.TryGetValue(sound, out p) && p.State == SoundState.Playing ? p.Volume : 0f;
    }

    /// <summary>Plays the song of that id (an unknown id stops the music).</summary>
    public void ad3(string id, float volume, b1g kind, bbs? takeOver)
    {
        abr found;
        song = id != null && m_e.TryGetValue(id, out found) ? found : null;
        if (music != null)
        {
            music.Stop();
            music.Dispose();
            music = null;
        }
        if (song == null || song.d().e() == null) return;
        music = new Music(song.d().e());
        music.Loop = true;
        asked = volume;
        music.Volume = Level();
        music.Pitch = 1f;
        music.Play();
    }

    /// <summary>Each frame: a song that stopped by itself starts again.</summary>
    public void aef()
    {
        if (music != null && music.Status == SoundStatus.Stopped) music.Play();
    }

    /// <summary>SFML's volume (0 to 100) for the song playing: the volume asked for, the song's own and the setting.</summary>
    private float Level() { return asked * song.d().f() * musicVolume * 100f; }

    /// <summary>The music volume setting (0 to 1), applied to the song playing.</summary>
    public void aeg(float volume)
    {
        musicVolume = volume;
        if (music != null) music.Volume = Level();
    }
}
