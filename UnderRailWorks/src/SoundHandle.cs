/*
 * Wraps one playing sound by the guid the game's audio service knows it by. Every query and
 * command fetches the service again and passes that guid, so only the volume is kept here. Without
 * the service, State is null and every query reports that nothing is playing.
 */
namespace UnderRailWorks;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;

/// <summary>
/// A sound the mod started, from <see cref="Sound.Start"/>. Wraps the game's playing
/// sound: stop it, pause it, resume it or change its volume. Once stopped or finished
/// <see cref="Active"/> is false.
/// </summary>
public sealed class SoundHandle
{
    private readonly System.Guid guid;
    internal readonly string Owner;
    private float volume;

    internal SoundHandle(System.Guid guid, string id, SoundKind kind, float volume, string owner)
    {
        this.guid = guid;
        Id = id;
        Kind = kind;
        this.volume = volume;
        Owner = owner;
    }

    private static dd7 Audio => bpo.GetService<dd7>();

    /// <summary>The id the sound was started with.</summary>
    public string Id { get; private set; }
    public SoundKind Kind { get; private set; }

    public SoundState? State => Audio?.aec(guid);
    /// <summary>
    /// A null State compares unequal to both states, so IsPlaying, IsPaused and Active are all
    /// false.
    /// </summary>
    public bool IsPlaying => State == SoundState.Playing;
    public bool IsPaused => State == SoundState.Paused;
    /// <summary>Playing or paused, not yet finished or stopped.</summary>
    public bool Active => State == SoundState.Playing || State == SoundState.Paused;

    /// <summary>Stops the sound, true while it still was playing or paused.</summary>
    public bool Stop() => Audio is { } a && Active && a.ad7(guid, false);
    /// <summary>Pauses the sound, false if it is no longer playing or paused.</summary>
    public bool Pause() => Audio is { } a && Active && a.ad8(guid);
    /// <summary>Continues a paused sound after <see cref="Pause"/>.</summary>
    public bool Resume() => Audio is { } a && a.ad9(guid);

    /// <summary>Volume from 0 (silent) to 1.</summary>
    public float Volume
    {
        get => volume;
        set
        {
            // Example: 1.5 is stored as 1 and -0.2 as 0. The value is kept even without the
            // service, so the getter returns the last value set, not the sound's current loudness.
            volume = MathHelper.Clamp(value, 0f, 1f);
            Audio?.aea(guid, volume);
        }
    }

    /// <summary>How loud this sound is heard right now, 0 without the game's audio.</summary>
    public float Heard => Audio?.aed(guid) ?? 0;
}
