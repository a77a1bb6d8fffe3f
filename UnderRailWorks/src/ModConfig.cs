/*
 * Turns a mod's settings class into an ini file, an options page and console access. Register or
 * Get makes one instance per config type, kept in a static table. Load rejects unsupported field
 * types, keeps a freshly built instance as the defaults, hands ModSettings the ini text built from
 * field attributes, and reads stored values back into the fields. Build describes each public
 * field to the page, using the defaults for its widgets. When the page applies edits, Reload
 * rereads every field, bumps Changes, calls OnChanged and then runs the Changed hooks; console
 * writes are checked first and then take the same Reload path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    public abstract class ModConfig
    {
        /// <summary>
        /// Keyed by config type, so Get and Register share one instance per type whichever runs
        /// first; Forget removes entries so the next lookup builds a new instance.
        /// </summary>
        static readonly Dictionary<Type, ModConfig> Loaded = new Dictionary<Type, ModConfig>();

        private Hook<Action<ConfigChange>> changed;
        /// <summary>
        /// Created on first use. The hook's name carries the mod id, or the type name before Load
        /// has set Mod.
        /// </summary>
        public Hook<Action<ConfigChange>> Changed => changed ?? (changed = new Hook<Action<ConfigChange>>("ModConfig.Changed (" + (Mod != null ? Mod.Id : GetType().Name) + ")", Mod != null ? Mod.Id : null, true));
        private ModSettings settings;
        /// <summary>
        /// A separately constructed instance whose field values stay at their initializers; the
        /// page widgets and the reset button take their default values from it.
        /// </summary>
        private ModConfig defaults;

        protected ModConfig() { }

        public ModInfo Mod { get; internal set; }
        /// <summary>
        /// Goes up once in Load and once per Reload, so it counts loads plus reloads.
        /// </summary>
        public int Changes { get; private set; }

        public virtual void OnChanged() { }

        public virtual void OnEdit(string field, SettingsEdit edit) { }

        /// <summary>
        /// Public instance fields ordered by metadata token, giving the ini file, the page and the
        /// console listing one stable order.
        /// </summary>
        internal IEnumerable<FieldInfo> Fields() => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).OrderBy(f => f.MetadataToken);

        internal void Load(ModInfo mod)
        {
            Mod = mod;
            // Checked before anything is built, so an unsupported field fails the load here
            // instead of failing a cast in Build later.
            var bad = Fields().FirstOrDefault(f => !Supported(f.FieldType));
            if (bad != null) throw new NotSupportedException(GetType().Name + "." + bad.Name + ": a " + bad.FieldType.Name + " field can't be a ModConfig setting (bool, int, float, double, string or an enum; keep other values out of the config's public fields)");
            // Created before any stored value is read, so it keeps initializer values.
            // Activator.CreateInstance(Type) needs the config type to have a public parameterless
            // constructor.
            defaults = (ModConfig)Activator.CreateInstance(GetType());
            settings = ModSettings.For(mod.Id, IniText());
            // A key missing from the stored settings leaves the field at its initializer value.
            foreach (var f in Fields()) Read(f);
            Changes++;
        }

        private static bool Supported(Type t) => t == typeof(bool) || t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(string) || t.IsEnum;

        private void Read(FieldInfo f)
        {
            // A missing key keeps the current value. A value that doesn't parse is logged with the
            // accepted forms and also keeps it; for example "yes" in a bool field warns "isn't 1
            // or 0".
            var raw = settings.Get(f.Name);
            if (raw == null) return;
            var value = Parse(f, raw);
            if (value != null) f.SetValue(this, value);
            else Internal.Log.Warn("mods: " + Mod.Id + ": settings: " + f.Name + "=" + raw + " isn't " + (f.FieldType.IsEnum ? "one of " + string.Join(", ", Enum.GetNames(f.FieldType).Select(n => n.ToLowerInvariant()).ToArray()) : f.FieldType == typeof(bool) ? "1 or 0" : "a number")
                + " (" + Path.GetFileName(settings.Path) + "): " + Format(f.GetValue(this)) + " is used");
        }

        private string IniText()
        {
            var sb = new StringBuilder();
            // Each field gets its Tooltip lines as comments, or else its Label followed by the
            // lowercase enum names. A Header adds a blank line and a comment before it. Values
            // come from Format, so at Load time they are the initializer values.
            sb.Append("; ").Append(Mod.Name).Append(" settings (an UnderRailWorks mod). Options -> Works in game changes them.\n");
            foreach (var f in Fields())
            {
                var header = f.GetCustomAttribute<HeaderAttribute>();
                if (header != null) sb.Append("\n; ").Append(header.Text).Append('\n');
                var tip = f.GetCustomAttribute<TooltipAttribute>();
                var label = f.GetCustomAttribute<LabelAttribute>();
                if (tip != null) foreach (var line in tip.Text.Split('\n')) sb.Append("; ").Append(line).Append('\n');
                else if (label != null) sb.Append("; ").Append(label.Text).Append(f.FieldType.IsEnum ? " (" + string.Join(", ", Enum.GetNames(f.FieldType).Select(n => n.ToLowerInvariant()).ToArray()) + ")" : "").Append('\n');
                sb.Append(f.Name).Append('=').Append(Format(f.GetValue(this))).Append('\n');
            }
            return sb.ToString();
        }

        internal static string Format(object v)
        {
            // Every form written here parses back through Parse. Floats and doubles use "R" with
            // the invariant culture, so 0.1f writes "0.1" whatever the system locale.
            if (v is bool) return (bool)v ? "1" : "0";
            if (v is Enum) return v.ToString().ToLowerInvariant();
            if (v is float) return ((float)v).ToString("R", CultureInfo.InvariantCulture);
            if (v is double) return ((double)v).ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        private static object Parse(FieldInfo f, string v)
        {
            var value = Parse(f.FieldType, v);
            var range = f.GetCustomAttribute<RangeAttribute>();
            if (value == null || range == null) return value;
            // Ceiling of Min and floor of Max keep a clamped int inside fractional bounds: with
            // Range(0.5, 10.7), 12 becomes 10 and 0 becomes 1.
            if (value is int) return (int)Math.Max(Math.Ceiling(range.Min), Math.Min(Math.Floor(range.Max), (int)value));
            // Values outside the range are pulled to the nearer bound instead of being rejected.
            if (value is float) return Math.Max(range.Min, Math.Min(range.Max, (float)value));
            if (value is double) return Math.Max(range.Min, Math.Min(range.Max, (double)value));
            return value;
        }

        private static object Parse(Type t, string v)
        {
            // Bools take 1/true/on or 0/false/off in any case; anything else is null, which
            // callers treat as invalid.
            v = v.Trim();
            try
            {
                if (t == typeof(bool))
                {
                    var low = v.ToLowerInvariant();
                    return low == "1" || low == "true" || low == "on" ? true : (low == "0" || low == "false" || low == "off" ? (object)false : null);
                }
                if (t.IsEnum)
                {
                    // Matches enum names ignoring case, so "Hard" and "hard" both work. Numeric
                    // enum values never match because only names are compared.
                    var e = Enum.GetNames(t).FirstOrDefault(n => n.Equals(v, StringComparison.OrdinalIgnoreCase));
                    return e == null ? null : Enum.Parse(t, e);
                }
                // Trailing percent signs and spaces are dropped, so "50%" reads as 50.
                if (t == typeof(int)) return int.TryParse(v.TrimEnd('%', ' '), NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : (object)null;
                if (t == typeof(float) || t == typeof(double))
                {
                    // A single comma with no dot counts as a decimal comma, so "0,5" reads as 0.5.
                    if (v.IndexOf('.') < 0 && v.Count(ch => ch == ',') == 1) v = v.Replace(',', '.');
                    // NaN and infinities are rejected so they never reach a field. The value is
                    // parsed as a double and narrowed for float fields.
                    if (!double.TryParse(v.TrimEnd('%', ' '), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) || double.IsNaN(d) || double.IsInfinity(d)) return null;
                    return t == typeof(float) ? (object)(float)d : d;
                }
                if (t == typeof(string)) return v;
            }
            catch { }
            // Any exception from parsing ends here as null, the same result as an invalid value.
            return null;
        }

        // Adds this config's settings to the mod's page under Options -> Works in game.
        internal void Build(SettingsPage page)
        {
            // Records whether anything was added, so the reset button appears only when there is
            // something to reset.
            bool any = false;
            foreach (var f in Fields())
            {
                // Hidden fields stay in the ini file and the console, but get no widget and are
                // skipped by reset.
                if (f.GetCustomAttribute<HiddenAttribute>() != null) continue;
                var header = f.GetCustomAttribute<HeaderAttribute>();
                if (header != null) page.Subsection(header.Text);
                var text = (f.GetCustomAttribute<LabelAttribute>()?.Text ?? Spaced(f.Name)) + (f.GetCustomAttribute<RestartRequiredAttribute>() != null ? " (after a restart)" : "");
                var range = f.GetCustomAttribute<RangeAttribute>();
                // Without attributes, an int slider spans 0 to 100 in steps of 1, and an Increment
                // below 1 still steps by 1. A float or double slider spans 0 to 1 in steps of 0.1,
                // and a string gets a 200-character text field.
                var step = f.GetCustomAttribute<IncrementAttribute>()?.Step ?? 1f;
                // Widgets get the default from the defaults instance, not the current value.
                var def = f.GetValue(defaults);
                if (f.FieldType == typeof(bool)) page.Toggle(f.Name, text, (bool)def);
                else if (f.FieldType.IsEnum)
                {
                    var names = Enum.GetNames(f.FieldType);
                    var texts = names.Select(n => f.FieldType.GetField(n).GetCustomAttribute<LabelAttribute>()?.Text ?? Spaced(n)).ToArray();
                    // Shows each enum value's Label or spaced name but stores the lowercase name,
                    // the same form Format writes.
                    page.Choice(f.Name, text, texts, names.Select(n => n.ToLowerInvariant()).ToArray(), Format(def));
                }
                else if (f.FieldType == typeof(int)) page.Slider(f.Name, text, (int)(range?.Min ?? 0), (int)(range?.Max ?? 100), Math.Max(1, (int)step), (int)def);
                else if (f.FieldType == typeof(float) || f.FieldType == typeof(double))
                    page.Slider(f.Name, text, range?.Min ?? 0f, range?.Max ?? 1f, f.GetCustomAttribute<IncrementAttribute>() != null ? step : 0.1, Convert.ToDouble(def));
                else if (f.FieldType == typeof(string)) page.TextField(f.Name, text, (string)def ?? "", 200);
                else continue;
                // Rules and tooltip are attached by field name, so they apply to the widget just
                // added.
                Rules(page, f);
                var tooltip = f.GetCustomAttribute<TooltipAttribute>();
                if (tooltip != null) page.Tooltip(f.Name, tooltip.Text);
                any = true;
            }
            // This mod's keybinds appear only as text; rebinding happens elsewhere.
            var keys = Keybinds.OfId(Mod.Id);
            if (keys.Count > 0)
            {
                page.Subsection("Keys (change them in Options -> Controls)");
                foreach (var k in keys) page.Text(k.Label, Keybinds.Name(k.Key));
                any = true;
            }
            if (any) page.Button("Default settings", "Reset settings to default", p =>
            {
                p.MarkChanged();
                // Writes the formatted defaults into the page for every visible field, so they go
                // through the page's normal apply path.
                foreach (var f in Fields()) if (f.GetCustomAttribute<HiddenAttribute>() == null) p.Set(f.Name, Format(f.GetValue(defaults)));
            });
        }

        public void Reload()
        {
            // Rereads the stored strings; any value that fails to parse keeps the field's current
            // value.
            foreach (var f in Fields()) Read(f);
            Changes++;
            // OnChanged runs in the mod's scope. Its exception is reported and doesn't stop the
            // Changed hooks.
            try { ModScope.As(Mod.Id, null, OnChanged); } catch (Exception e) { ModErrors.Report(Mod.Id, "OnChanged", e, true); }
            var changed = this.changed;
            // Reads the field rather than the property, so no hook is created just to find it
            // empty; every handler gets the same args object.
            if (changed != null && changed.Any) { var args = new ConfigChange { Config = this }; changed.Run(h => h(args)); }
        }

        private void Rules(SettingsPage page, FieldInfo f)
        {
            var enabled = new List<Func<bool>>();
            var shown = new List<Func<bool>>();
            var mine = Mod.Id;
            // "other:key" reads another mod's setting and a bare key reads this mod's, so
            // "combat:hardMode" gives mod "combat" and key "hardMode". A leading colon counts as
            // part of a bare key.
            Func<string, string, Func<bool>> rule = (target, want) =>
            {
                var parts = target.IndexOf(':');
                var mod = parts > 0 ? target.Substring(0, parts) : mine;
                var key = parts > 0 ? target.Substring(parts + 1) : target;
                // Evaluated each time the page asks, so it follows the live value.
                return () => ModOptions.Matches(ModOptions.Value(mod, key), want);
            };
            foreach (var a in f.GetCustomAttributes<EnabledIfAttribute>()) enabled.Add(rule(a.Setting, a.Value));
            foreach (var a in f.GetCustomAttributes<ShowIfAttribute>()) shown.Add(rule(a.Setting, a.Value));
            foreach (var a in f.GetCustomAttributes<EnabledIfModAttribute>()) { var id = a.Mod; enabled.Add(() => ModLoader.IsLoaded(id)); }
            foreach (var a in f.GetCustomAttributes<ShowIfModAttribute>()) { var id = a.Mod; shown.Add(() => ModLoader.IsLoaded(id)); }
            if (enabled.Count == 0 && shown.Count == 0) return;
            // Every condition of a kind must hold; null tells the page there is no condition of
            // that kind.
            page.When(f.Name, enabled.Count == 0 ? (Func<bool>)null : (() => enabled.All(x => x())), shown.Count == 0 ? (Func<bool>)null : (() => shown.All(x => x())));
        }

        // "editCharacter" -> "edit character".
        private static string Spaced(string name)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                // A capital after a non-capital starts a new lowercase word; the first character
                // and capitals after capitals are kept as they are.
                if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]) ? char.ToLowerInvariant(name[i]) : name[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns a copy, so callers can iterate while configs are loaded or forgotten.
        /// </summary>
        internal static IEnumerable<ModConfig> All => Loaded.Values.ToList();

        // Console access: lists a mod's settings, reads one, or writes it (checked first, then reloaded).
        internal static string Console(string modId, string key, string value)
        {
            // The mod id is matched ignoring case. When a mod has several config classes, only the
            // first one found is searched.
            var cfg = Loaded.Values.FirstOrDefault(c => c.Mod != null && c.Mod.Id.Equals(modId, StringComparison.OrdinalIgnoreCase));
            if (cfg == null) return modId + " has no settings class loaded";
            // A null or unknown key lists every field with its current value.
            var f = cfg.Fields().FirstOrDefault(x => x.Name.Equals(key ?? "", StringComparison.OrdinalIgnoreCase));
            if (f == null) return cfg.Mod.Id + ": " + string.Join(", ", cfg.Fields().Select(x => x.Name + "=" + Format(x.GetValue(cfg))).ToArray());
            if (value != null)
            {
                // Checked by type only; the range is applied by Reload. With Range(0, 100),
                // writing 150 stores "150", and the field reads 100.
                if (Parse(f.FieldType, value) == null) return cfg.Mod.Id + "." + f.Name + ": \"" + value + "\" isn't a " + f.FieldType.Name;
                cfg.settings.Set(f.Name, value);
                cfg.Reload();
            }
            return cfg.Mod.Id + "." + f.Name + " = " + Format(f.GetValue(cfg));
        }

        // Loads the config on first use; Register() shares the same instances.
        internal static T Get<T>(ModInfo mod) where T : ModConfig
        {
            // The mod argument is used only on first load; later calls return the cached instance.
            if (!Loaded.TryGetValue(typeof(T), out var c))
            {
                c = (ModConfig)Activator.CreateInstance(typeof(T));
                c.Load(mod);
                Loaded[typeof(T)] = c;
            }
            return (T)c;
        }

        // Drops the configs whose types come from the given assemblies, so a later Get loads them anew.
        internal static void Forget(IEnumerable<Assembly> old)
        {
            var set = new HashSet<Assembly>(old);
            // ToList takes the matching keys before any removal, so the dictionary isn't changed
            // while being enumerated.
            foreach (var t in Loaded.Keys.Where(t => set.Contains(t.Assembly)).ToList()) Loaded.Remove(t);
        }

        // A loaded dll: its ModConfig types become the mod's settings page.
        internal static void Register(ModInfo mod, Assembly assembly)
        {
            var configs = new List<ModConfig>();
            // Every exported non-abstract ModConfig subclass counts, and an instance already
            // loaded through Get is reused.
            foreach (var t in assembly.GetExportedTypes().Where(t => typeof(ModConfig).IsAssignableFrom(t) && !t.IsAbstract))
            {
                if (!Loaded.TryGetValue(t, out var c))
                {
                    c = (ModConfig)Activator.CreateInstance(t);
                    c.Load(mod);
                    Loaded[t] = c;
                }
                configs.Add(c);
            }
            if (configs.Count == 0) return;
            // One page serves all of the dll's configs; applying reloads them all, and an edit
            // goes to each config that declares a field with exactly that name.
            ModOptions.Register(mod.Id, page =>
            {
                foreach (var c in configs) c.Build(page);
            }, () =>
            {
                foreach (var c in configs) c.Reload();
            }, (field, edit) =>
            {
                foreach (var c in configs) if (c.Fields().Any(x => x.Name == field)) c.OnEdit(field, edit);
            }, true);
            Log.Write("mods: " + mod.Id + ": settings from " + string.Join(", ", configs.Select(c => c.GetType().Name).ToArray()));
        }
    }
}
