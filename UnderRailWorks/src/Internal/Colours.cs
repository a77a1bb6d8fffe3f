/*
 * The game's own text colours by name, for labels built in code. The game's colour value -1 is its
 * plain white, the one every label made by Ui starts with.
 */
namespace UnderRailWorks.Internal
{
    internal static class Colours
    {
        internal static readonly cab White = unchecked((cab)(-1));
    }
}
