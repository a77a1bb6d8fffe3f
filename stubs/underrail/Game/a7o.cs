/*
 * Stand-in for the game's type a7o (not the real game): a game mode (real time, turn based...).
 * kq(entity) answers whether a moving creature may pass the entity: true or false, or null when
 * the mode has no say.
 */
public interface a7o
{
    bool? kq(b0b entity);
}
