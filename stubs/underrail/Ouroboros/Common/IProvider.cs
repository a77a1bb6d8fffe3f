/*
 * Stand-in for the game's IProvider<T> (not the real game): something that hands out a value on
 * demand, such as the sheet behind a character's stats aspect.
 */
namespace Ouroboros.Common
{
    public interface IProvider<T>
    {
        T Value { get; }
    }
}
