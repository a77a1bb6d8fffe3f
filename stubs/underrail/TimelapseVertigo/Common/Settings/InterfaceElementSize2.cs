/*
 * Stand-in for the game's InterfaceElementSize2 (not the real game): the size tier of interface
 * elements, 1 (smallest) to 4.
 */
namespace TimelapseVertigo.Common.Settings
{
    public enum InterfaceElementSize2
    {
        Small = 1,
        Medium = 2,
        Large = 3,
        Huge = 4,
    }
}
