/*
 * Base class every mod derives from. The loader sets Info, Log and Harmony, and Load, PostLoad and
 * Unload are empty virtuals a mod overrides as needed. Translations, save data, settings and
 * config are looked up from shared stores keyed by this mod or its Id.
 */
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // What a mod extends.
    public abstract class WorksMod
    {
        protected WorksMod() { }

        public string T(string key, params object[] args) { return Translations.Get(this, key, args); }

        public SaveData SaveData { get { return SaveData.Of(this); } }
        public SaveData CharacterData { get { return SaveData.CharacterOf(this); } }

        public ModInfo Info { get; internal set; }
        /// <summary>
        /// Id reads Info, so it throws NullReferenceException until Info has been set, for instance
        /// inside a constructor.
        /// </summary>
        public string Id { get { return Info.Id; } }
        public ModLog Log { get; internal set; }
        internal Harmony Harmony { get; set; }

        // The mod's settings, with SettingsDefaults as their defaults.
        public ModSettings Settings { get { return ModSettings.For(Id, SettingsDefaults); } }
        /// <summary>
        /// Null means ModSettings.For receives no defaults.
        /// </summary>
        protected virtual string SettingsDefaults { get { return null; } }

        // The mod's config, as T.
        public T GetConfig<T>() where T : ModConfig { return ModConfig.Get<T>(Info); }

        public virtual void Load() { }
        public virtual void PostLoad() { }
        public virtual void Unload() { }
    }
}
