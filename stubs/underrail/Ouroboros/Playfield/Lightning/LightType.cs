/*
 * Stand-in for the game's LightType (not the real game): a light brightens, a darken light dims.
 */
namespace Ouroboros.Playfield.Lightning
{
    public enum LightType
    {
        Light,
        Darken,
    }
}
