/*
 * Stand-in for the game's HorizontalDirection (not the real game): the eight facings, 0 to 7.
 */
namespace Ouroboros.Playfield.Space
{
    public enum HorizontalDirection
    {
        North,
        NorthEast,
        East,
        SouthEast,
        South,
        SouthWest,
        West,
        NorthWest,
    }
}
