/*
 * Stand-in for the game's type b1g (not the real game): what kind of sound a sound or song is
 * played as (Works casts its own SoundKind to it and plays songs as d09).
 */
public enum b1g
{
    d09,
}
