/*
 * Stand-in for BepInEx.NET.Common's shim (not BepInEx): the base class of a BepInEx plugin, whose
 * Load ForeignMods calls after registering it.
 */
namespace BepInEx.NET.Common
{
    public abstract class BasePlugin
    {
        public abstract void Load();
    }
}
