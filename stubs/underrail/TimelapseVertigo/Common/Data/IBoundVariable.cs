/*
 * Stand-in for the game's IBoundVariable<T> (not the real game): a value kept between bounds,
 * such as a character's health: zo() the current value, zp(v) sets it, zm() the maximum.
 */
namespace TimelapseVertigo.Common.Data
{
    public interface IBoundVariable<T>
    {
        T zo();
        void zp(T value);
        T zm();
    }
}
