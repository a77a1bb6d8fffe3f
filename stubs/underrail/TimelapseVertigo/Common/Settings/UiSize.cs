/*
 * Stand-in for the game's UiSize (not the real game): the interface sizes the options screen offers.
 */
namespace TimelapseVertigo.Common.Settings
{
    public enum UiSize
    {
        Auto = 0,
        Classic = 1,
        Small = 2,
        Large = 3,
        Huge = 4,
    }
}
