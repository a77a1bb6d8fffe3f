/*
 * Declares markers that carry setting metadata as plain read-only values: labels, headers,
 * tooltips, numeric range and step, restart and hidden flags, and conditions on another setting or
 * another mod. SettingsEdit reads and writes setting values through ModOptions, bound to one mod's
 * name, with overloads that target any other mod. ConfigChange carries a ModConfig that only this
 * assembly can create and fill.
 */
using System;

namespace UnderRailWorks
{
    // attributes describing mod settings
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public readonly string Text; public HeaderAttribute(string text) { Text = text; } }
    /// <summary>
    /// Label is the only marker also allowed on a class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field)]
    public sealed class LabelAttribute : Attribute { public readonly string Text; public LabelAttribute(string text) { Text = text; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public readonly string Text; public TooltipAttribute(string text) { Text = text; } }
    /// <summary>
    /// Bounds are floats, so Range(1, 10) stores 1f and 10f.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public readonly float Min, Max; public RangeAttribute(float min, float max) { Min = min; Max = max; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class IncrementAttribute : Attribute { public readonly float Step; public IncrementAttribute(float step) { Step = step; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RestartRequiredAttribute : Attribute { public RestartRequiredAttribute() { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HiddenAttribute : Attribute { public HiddenAttribute() { } }
    /// <summary>
    /// The four condition markers may repeat on one field; Value defaults to null when only a
    /// setting name is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class EnabledIfAttribute : Attribute { public readonly string Setting, Value; public EnabledIfAttribute(string setting, string value = null) { Setting = setting; Value = value; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ShowIfAttribute : Attribute { public readonly string Setting, Value; public ShowIfAttribute(string setting, string value = null) { Setting = setting; Value = value; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class EnabledIfModAttribute : Attribute { public readonly string Mod; public EnabledIfModAttribute(string mod) { Mod = mod; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ShowIfModAttribute : Attribute { public readonly string Mod; public ShowIfModAttribute(string mod) { Mod = mod; } }

    public sealed class SettingsEdit
    {
        /// <summary>
        /// One-argument overloads use this mod name; the internal constructor means outside code
        /// only receives instances.
        /// </summary>
        internal readonly string Mod;
        internal SettingsEdit(string mod) { Mod = mod; }
        public string Get(string field) { return ModOptions.Value(Mod, field); }
        public string Get(string mod, string field) { return ModOptions.Value(mod, field); }
        /// <summary>
        /// The raw string from ModOptions.Value goes straight to ModOptions.Truthy, which decides
        /// how a missing setting counts.
        /// </summary>
        public bool On(string field) { return ModOptions.Truthy(Get(field)); }
        public bool On(string mod, string field) { return ModOptions.Truthy(Get(mod, field)); }
        /// <summary>
        /// The value is turned into a string by ModConfig.Format before storing, and the result is
        /// whatever ModOptions.SetValue reports.
        /// </summary>
        public bool Set(string field, object value) { return ModOptions.SetValue(Mod, field, ModConfig.Format(value)); }
        public bool Set(string mod, string field, object value) { return ModOptions.SetValue(mod, field, ModConfig.Format(value)); }
    }

    public sealed class ConfigChange
    {
        /// <summary>
        /// The internal constructor and setter let only this assembly build the object and set
        /// Config; other code can only read it.
        /// </summary>
        internal ConfigChange() { }
        public ModConfig Config { get; internal set; }
    }
}
