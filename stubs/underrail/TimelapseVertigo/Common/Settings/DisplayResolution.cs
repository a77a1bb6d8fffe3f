/*
 * Stand-in for the game's DisplayResolution (not the real game): the stock window sizes the
 * settings file keeps, each named _WIDTHxHEIGHT. Works packs other sizes into the same type
 * ((width << 16) | height), so the stock values stay small.
 */
namespace TimelapseVertigo.Common.Settings
{
    public enum DisplayResolution
    {
        _1280x720 = 100,
        _1366x768 = 110,
        _1600x900 = 120,
        _1920x1080 = 200,
        _2560x1440 = 300,
        _3840x2160 = 400,
    }
}
