/*
 * A mod's own log: each line goes into UnderRailWorks.log after "mods: <mod id>:", at the level
 * the method names.
 */
namespace UnderRailWorks
{
    /// <summary>Where a mod writes its log lines (WorksMod.Log).</summary>
    public sealed class ModLog
    {
        readonly string prefix;

        internal ModLog(string modId)
        {
            prefix = "mods: " + modId + ": ";
        }

        public void Write(string line) { Internal.Log.Write(prefix + line); }
        public void Warn(string line) { Internal.Log.Warn(prefix + line); }
        public void Error(string line) { Internal.Log.Error(prefix + line); }
        public void Debug(string line) { Internal.Log.Debug(prefix + line); }
    }
}
