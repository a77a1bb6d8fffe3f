/*
 * Stand-in for the game's type efw (not the real game): the display modes the options screen
 * offers, one per DisplayResolution, in the one static table: a() lists them, a(key) gives one.
 */
using System.Collections.Generic;
using TimelapseVertigo.Common.Settings;

public static class efw
{
    private static readonly Dictionary<DisplayResolution, egd> modes = new Dictionary<DisplayResolution, egd>
    {
        { DisplayResolution._1280x720, new egd(DisplayResolution._1280x720, 1280, 720, UiSize.Small, UiSize.Small, InterfaceElementSize2.Small, 1f) },
        { DisplayResolution._1366x768, new egd(DisplayResolution._1366x768, 1366, 768, UiSize.Small, UiSize.Small, InterfaceElementSize2.Small, 1f) },
        { DisplayResolution._1600x900, new egd(DisplayResolution._1600x900, 1600, 900, UiSize.Classic, UiSize.Classic, InterfaceElementSize2.Medium, 1f) },
        { DisplayResolution._1920x1080, new egd(DisplayResolution._1920x1080, 1920, 1080, UiSize.Large, UiSize.Large, InterfaceElementSize2.Medium, 1f) },
        { DisplayResolution._2560x1440, new egd(DisplayResolution._2560x1440, 2560, 1440, UiSize.Large, UiSize.Large, InterfaceElementSize2.Large, 1.5f) },
        { DisplayResolution._3840x2160, new egd(DisplayResolution._3840x2160, 3840, 2160, UiSize.Huge, UiSize.Huge, InterfaceElementSize2.Huge, 2f) },
    };

    /// <summary>Every mode, in the table's order.</summary>
    public static List<egd> a()
    {
        return new List<egd>(modes.Values);
    }

    /// <summary>The mode of a size; the 1920 x 1080 one for a size the table lacks.</summary>
    public static egd a(DisplayResolution key)
    {
        egd mode;
        return modes.TryGetValue(key, out mode) ? mode : modes[DisplayResolution._1920x1080];
    }
}
