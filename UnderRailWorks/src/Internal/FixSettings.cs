/*
 * Keeps the add-on's settings in a key=value text file and turns their strings into typed values.
 * The first read of Values loads the whole file into a case-insensitive table. Before that it
 * moves a file left in the old place, and it rewrites the file from the Default template, with the
 * old values filled in and unknown keys kept, when the file is missing, older than Version or
 * lacking a setting. Every typed property reads that table through Get, so each one decides for
 * itself what missing or malformed text means. Set changes the table and one line of the file in
 * place, and the file is never read back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnderRailWorks.Internal
{
    // UnderRailWorks.ini: one setting per line, ';' comments.
    public static class FixSettings
    {
        public const string FileName = "UnderRailWorks.ini";

        // Where the game starts and the lowest/highest the zoom can go, in percent. ZoomMin under 100 zooms out further than the game
        // ever did: more of the map on screen, so more to draw per frame.
        public const int DefaultZoomMin = 75;

        /// <summary>
        /// Fallbacks that Zoom returns when a zoom setting is missing, zero, negative or not a
        /// number.
        /// </summary>
        public const int DefaultZoom = 150;
        public const int DefaultZoomMax = 200;

        /// <summary>
        /// Compared with the file's SettingsVersion: a file below it is rewritten, and Reset drops
        /// each setting whose listed version is above the file's.
        /// </summary>
        const int Version = 4;         // bump when the default file (or what a setting means) changes enough to re-write it

        // v3: ZoomDefault 100 -> 150, ZoomMin 100 -> 75 (start zoomed in, farthest out)
        // v4: Log got a level word (error|warn|info|debug) instead of just on/off
        static readonly Dictionary<string, int> Reset = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            { "ZoomMin", 3 }, { "ZoomMax", 3 }, { "ZoomDefault", 3 }, { "Log", 4 },
        };

        /// <summary>
        /// Serves twice: its key=value lines are the settings every file must hold, and its lines,
        /// comments included, are the layout a rewritten file gets. Lines starting with ';' are
        /// copied as they are, even when they contain '='.
        /// </summary>
        const string Default = @"; UnderRailWorks settings (the engine fixes). Changes apply on the next launch; most can also be changed in game,
; Options -> Works in game. Mods keep their own settings in <mod id>.ini in this folder.
[UnderRailWorks]
SettingsVersion=4

; 1 = check (at most every 12 hours, in the background) whether Works or a mod has a newer release: GitHub or Nexus,
;     where the mod says it's published (mod.json updateKeys). The Mods screen and the log say what's newer. Nothing
;     about you is sent. 0 = never.
UpdateChecks=1

; Where the update check asks: GitHub's releases (the repository's name and /releases follow) and Nexus Mods' GraphQL.
UpdateGitHub=https://api.github.com/repos
UpdateNexus=https://api.nexusmods.com/v2/graphql

; 1 = resolution list built from the modes the monitor reports, long dropdowns scroll, and the resolution is
; kept below instead of in config.dat (config.dat is left untouched). 0 = the game's own list and config.dat.
ResolutionFix=1

; Used when ResolutionFix=1: native = the desktop's width/height at launch, or a number of pixels.
; Picking a resolution in the game's options writes these.
Width=native
Height=native

; With ResolutionFix=1, save screenshots on screens bigger than 2048 pixels (the game only fits those in its
; picture by cropping: it keeps just the top-left 2048 pixels of the screen):
; 1 = what a 1920x1080 screen would show, the 16:9 area at the centre of the screen at 1920x1080; 0 = the game's own.
SaveScreenshots=1

; 1 = zoom as a 1080p screen would need it for the same view, on every screen: the world looks the same size at
;     any resolution, and the game's zoom indicator shows the same numbers as on a 1920x1080 screen.
; 0 = the game's own zoom, which depends on the resolution (1x to 2x, or 3x on screens wider than 1920).
ZoomFix=1

; With ZoomFix=1, in percent as the game shows it: the starting zoom (also used with Allow Zoom off), and how far
; Allow Zoom (SHIFT+wheel) can go. The game's own numbers at 1080p: starts at 150, goes from 100 to 200.
; Below 100 zooms out further than the game ever did: more of the map on screen, so more to draw.
ZoomDefault=150
ZoomMin=75
ZoomMax=200

; 1 = interface scale, insets and menu backgrounds below; 0 = the game's own interface (UiScale, the insets and BackgroundFit are ignored).
UiScaleFix=1

; With UiScaleFix=1: interface scale on top of the game's Interface Size option. auto = whole multiples by the screen's shorter side:
; 100% below 4320p, 200% from 4320p (8K), 300% from 6480p... Or a percentage, e.g. 150.
; The game's Interface Size choices follow the scaled screen: at 150% a 1440p screen offers sizes for 960p.
; Only whole multiples (100, 200, 300) stay crisp; values in between make the pixel art and text look uneven.
UiScale=auto

; With UiScaleFix=1, insets: space kept clear at the screen's edges, so the interface (HUD, menus) sits in a centred area while the
; game world still fills the screen. Each is the total taken off, split evenly between the two sides:
;   a decimal or % is a share of the screen (0.1 or 10% = 5% on each side), a whole number or px is screen pixels
;   (256 or 256px = 128 px on each side). 0 = none.
UiInsetX=0
UiInsetY=0

; With UiScaleFix=1, menu backgrounds (main menu, options...): 0 = fill the screen, cropping the art (the game's own);
; 1 = show the whole image, as large as fits, never stretched. Either way they ignore the insets.
BackgroundFit=0

; Windows only: 1 = tell Windows the game handles high-DPI screens itself, so display scaling (e.g. 150% or 200%
; in Windows' display settings) doesn't stretch it or hide part of the resolution. 0 = Windows' default behaviour.
DpiAware=1

; 1 = give the game window the game's icon explicitly. Under Proton (especially with Wine's Wayland driver) the window
; otherwise has none and the task bar shows a generic icon; on Windows it already has it, so nothing changes there.
WindowIcon=1

; 1 = draw the world on whole pixels, lined up with the interface. The game's world drawing moves everything half a
;     pixel up and left, which only Direct3D 9 (the game's original graphics library) needed; with the drivers Works
;     uses (D3D11, OpenGL, Vulkan) it can show thin lines along the edges of floor tiles, railings and props,
;     depending on the graphics card and driver. 0 = the game's own offset.
HalfPixelFix=1

; 1 = no 60 FPS cap; 0 = the game's fixed 60 updates and frames per second.
; Off by default: this hasn't been tested thoroughly yet. The game plays at normal speed at 240 FPS, but not every
; part of the game has been tried at other frame rates.
FrameRateFix=0

; With FrameRateFix=1: 0 = no cap, or a frame rate, e.g. 120. With the game's VSync on, no cap means the monitor's
; refresh rate (the smoothest); a cap that divides it evenly (e.g. 120 or 60 on 240 Hz) paces best.
MaxFps=0

; UnderRailWorks.log in the UnderRailWorks folder is written on every run (the run before is kept as UnderRailWorks.old.log):
; send it with a bug report. Log = the most detailed lines written: error, warn, info (what happened: mods loaded,
; settings, zones, saves) or debug (details for finding a bug, many lines a minute). Errors are always written.
Log=info

; 1 = also show the log as it's written: on Windows in a console window of its own (closing the game closes it), under
; Wine/Proton on the standard error (the terminal the game was started from, or Steam's console log). 0 = only the file.
LogConsole=0

; For modders: 1 = a mod's DLL that changes while the game runs (a new build copied into its folder) is loaded again
; by itself within a couple of seconds (docs/FirstMod.md). 0 = only with the console's works.reload.
HotReload=0
";

        /// <summary>
        /// Inside a config folder under wherever WorksHome.File resolves. MoveOld looks for the
        /// older place, the same name without the config folder.
        /// </summary>
        public static string Path => WorksHome.File(System.IO.Path.Combine("config", FileName));

        static void MoveOld()
        {
            // Settings used to sit in the game's folder next to the DLL; they belong in config\.
            var old = WorksHome.File(FileName);
            // Nothing happens when there is no old file or a config copy already exists: the
            // config copy wins and the old file stays where it is.
            if (!File.Exists(old) || File.Exists(Path)) return;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
            File.Move(old, Path);
            Log.Write("settings: moved " + FileName + " into config\\");
        }

        /// <summary>
        /// Null until Values first runs. From then on it is the one table that every getter reads
        /// and Set updates, for the rest of the process.
        /// </summary>
        static Dictionary<string, string> values;

        /// <summary>A fix's hooks failed, so whatever it would do is left off (see Hooks).</summary>
        internal static bool ResolutionHooksFailed;

        /// <summary>
        /// When set, ZoomFix, UiScaleFix and HalfPixelFix read as off whatever the file says, and
        /// BackgroundFit goes off with them through UiScaleFix.
        /// </summary>
        internal static bool DisplayHooksFailed;

        /// <summary>
        /// Counts the calls to Set that changed a value, including ones whose write to disk failed;
        /// nothing here resets it.
        /// </summary>
        public static int Changes { get; private set; }

        static Dictionary<string, string> Values
        {
            get
            {
                if (values != null) return values;
                // Assigned before any file work, so a read of Values during loading gets this
                // table instead of starting another load. Any failure below leaves an empty or
                // partly filled table, in which missing Flag switches read as on.
                values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A failed move is only logged; loading goes on with whatever sits at Path.
                try { MoveOld(); }
                catch (Exception ex) { Log.Warn("settings: couldn't move " + FileName + " into config\\: " + ex.Message); }
                try
                {
                    if (File.Exists(Path)) values = Parse(File.ReadAllLines(Path));
                    // A missing file, one from an older version or one lacking a setting is written again from the default,
                    // keeping the values it had.
                    var defaults = Parse(Default.Split('\n'));
                    // A missing or non-numeric SettingsVersion counts as 1, so every Reset entry
                    // applies to it; a file at version 3 only loses Log.
                    var file = values.ContainsKey("SettingsVersion") && int.TryParse(values["SettingsVersion"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 1;
                    // For example, a version 4 file without HotReload is rewritten: its values
                    // stay and HotReload gets the template's 0. A complete file at version 4 or
                    // later is left untouched.
                    if (!File.Exists(Path) || file < Version || defaults.Keys.Any(k => !values.ContainsKey(k)))
                    {
                        foreach (var reset in Reset)
                            if (file < reset.Value && values.Remove(reset.Key)) Log.Write("settings: " + reset.Key + " reset to the new default (its meaning changed)");
                        // Max keeps a file written by a newer version from having its number
                        // lowered.
                        values["SettingsVersion"] = Math.Max(file, Version).ToString(CultureInfo.InvariantCulture);
                        // Line endings become LF so the rewritten file holds no CR characters.
                        // Every template line whose key the table holds gets the table's value, so
                        // the result keeps the template's order and comments, and any comments or
                        // ordering the user had are lost.
                        var lines = Default.Replace("\r\n", "\n").TrimEnd('\n').Split('\n')
                            .Select(l => { int i = l.IndexOf('='); return i > 0 && !l.StartsWith(";") && values.TryGetValue(l.Substring(0, i).Trim(), out var rewrote) ? l.Substring(0, i).Trim() + "=" + rewrote : l; })
                            .ToList();
                        // Settings this version doesn't know about are kept rather than dropped.
                        var extra = values.Where(kv => !defaults.ContainsKey(kv.Key)).ToList();
                        // Only keys absent from the template are appended, after a blank line and
                        // a note, in the table's order.
                        if (extra.Count > 0)
                        {
                            lines.Add(string.Empty);
                            lines.Add("; Kept from the file: settings this version of Works doesn't know.");
                            lines.AddRange(extra.Select(kv => kv.Key + "=" + kv.Value));
                        }
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                        WriteLines(lines);
                        // Read back so the table holds exactly what is now on disk. If writing
                        // threw, the catch below leaves the merged table in memory instead.
                        values = Parse(File.ReadAllLines(Path));
                    }
                }
                catch (Exception ex) { Log.Warn("could not read " + FileName + ": " + ex.Message); }
                return values;
            }
        }

        /// <summary>
        /// Splits at the first '=' and trims both sides, with case-insensitive keys: 'Log = debug'
        /// gives Log and debug, and 'A=b=c' gives A and b=c. Blank lines, lines starting with ';',
        /// '#' or '[', and lines without '=' are skipped, and a repeated key keeps its last value.
        /// </summary>
        static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            var table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in lines)
            {
                var line = raw.Trim();
                int split = line.IndexOf('=');
                if (line.Length == 0 || line[0] == ';' || line[0] == '#' || line[0] == '[' || split < 0) continue;
                table[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
            }
            return table;
        }

        /// <summary>
        /// Null only when the key is absent; present values were already trimmed by Parse.
        /// </summary>
        static string Get(string key) => Values.TryGetValue(key, out var v) ? v : null;

        // A missing setting counts as on; "0", off and false count as off.
        static bool Flag(string key) => Get(key) is not string v || (v != "0" && !v.Equals("off", StringComparison.OrdinalIgnoreCase) && !v.Equals("false", StringComparison.OrdinalIgnoreCase));

        // A positive whole number, a trailing % allowed; null for anything else.
        static int? Number(string key) => int.TryParse((Get(key) ?? string.Empty).Trim().TrimEnd('%', ' '), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > 0 ? n : (int?)null;

        /// <summary>
        /// False once the resolution hooks have failed, whatever the file says.
        /// </summary>
        public static bool ResolutionFix => !ResolutionHooksFailed && Flag("ResolutionFix");

        public static bool ZoomFix => !DisplayHooksFailed && Flag("ZoomFix");

        /// <summary>
        /// Read through Flag, so a missing line or any word other than 0, off or false keeps this
        /// on.
        /// </summary>
        public static bool SaveScreenshots => Flag("SaveScreenshots");

        /// <summary>Whether to check, in the background, whether a newer build of Works or a mod is out.</summary>
        public static bool UpdateChecks => Flag("UpdateChecks");

        /// <summary>Where the update check reads GitHub's releases and asks Nexus Mods; today's addresses when missing.</summary>
        public static string UpdateGitHub => Get("UpdateGitHub") ?? "https://api.github.com/repos";
        public static string UpdateNexus => Get("UpdateNexus") ?? "https://api.nexusmods.com/v2/graphql";

        /// <summary>
        /// 'native', zero, negatives and other text all give null, the same null that SetSize
        /// writes back as native.
        /// </summary>
        public static int? Width => Number("Width");

        public static int? Height => Number("Height");

        /// <summary>
        /// Each is clamped by Zoom to 25..1000 percent and falls back to the Default constants.
        /// </summary>
        public static int ZoomMin => Zoom("ZoomMin", DefaultZoomMin);
        public static int ZoomMax => Zoom("ZoomMax", DefaultZoomMax);
        public static int ZoomDefault => Zoom("ZoomDefault", DefaultZoom);

        /// <summary>
        /// Number already turns zero, negatives and words into null, which take the fallback. Other
        /// values are clamped: ZoomMin=10 gives 25, ZoomMax=5000 gives 1000, and ZoomDefault=150%
        /// gives 150.
        /// </summary>
        static int Zoom(string key, int fallback)
        {
            int? v = Number(key);
            return v == null ? fallback : Math.Max(25, Math.Min(1000, v.Value));
        }

        // Null for auto, or anything that isn't a positive number.
        public static int? UiScale => Number("UiScale");

        /// <summary>
        /// Read by ScaleRules before any inset or scale is applied; when off, the result is scale 1
        /// and the whole screen.
        /// </summary>
        public static bool UiScaleFix => !DisplayHooksFailed && Flag("UiScaleFix");

        // A decimal (0.15) or a percentage (15%): part of the screen. A whole number, or px (150, 150px): in screen pixels.
        public static string UiInsetX => Get("UiInsetX");

        /// <summary>
        /// Both insets stay raw strings here; ScaleRules.Inset turns them into pixels against the
        /// screen's width or height.
        /// </summary>
        public static string UiInsetY => Get("UiInsetY");

        /// <summary>
        /// Missing or unknown text reads as on, like the other Flag switches.
        /// </summary>
        public static bool DpiAware => Flag("DpiAware");

        static int Percent(string key, int fallback, int min, int max) => int.TryParse((Get(key) ?? string.Empty).Trim().TrimEnd('%', ' '), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? Math.Max(min, Math.Min(max, v)) : fallback;

        // On by default: under Proton (especially Wine's Wayland driver) the window otherwise has no icon at all and the task bar shows
        // a generic one. Setting it explicitly is harmless on Windows, where the icon is kept from the executable anyway.
        public static bool WindowIcon => Flag("WindowIcon");

        /// <summary>
        /// Off once the display hooks have failed.
        /// </summary>
        public static bool HalfPixelFix => !DisplayHooksFailed && Flag("HalfPixelFix");

        /// <summary>
        /// Unlike Flag, a missing line or any word but 1, on or true reads as off. HotReload and
        /// LogConsole below follow the same rule.
        /// </summary>
        public static bool FrameRateFix => Get("FrameRateFix") is string v && (v == "1" || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));

        // Only with FrameRateFix: 0 = no cap, else a frame rate.
        public static int MaxFps => Number("MaxFps") is int v ? v : 0;

        // Menu backgrounds shown whole instead of filling the screen; only with UiScaleFix.
        public static bool BackgroundFit => UiScaleFix && Get("BackgroundFit") == "1";

        // Forgiving, unlike the on/off switches: on/off words map to a level, anything unknown is info.
        public static LogLevel LogLevel => (Get("Log") ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            "0" or "off" or "false" or "error" or "errors" => LogLevel.Error,
            "warn" or "warning" or "warnings" => LogLevel.Warn,
            "1" or "on" or "true" or "debug" => LogLevel.Debug,
            _ => LogLevel.Info,
        };

        public static bool HotReload => Get("HotReload") is string v && (v == "1" || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));

        public static bool LogConsole => Get("LogConsole") is string v && (v == "1" || string.Equals(v, "on", StringComparison.OrdinalIgnoreCase) || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase));

        /// <summary>A resolution picked in the game's options: switch to exactly it when the game starts next time. Null means
        /// the screen's resolution at launch.</summary>
        public static void SetSize(int? w, int? h)
        {
            // Null is stored as the word native, which Width and Height read back as null.
            Set("Width", w is int wr ? wr.ToString(CultureInfo.InvariantCulture) : "native");
            Set("Height", h is int hr ? hr.ToString(CultureInfo.InvariantCulture) : "native");
        }

        /// <summary>A setting as written in UnderRailWorks.ini, or null when it isn't there.</summary>
        public static string Raw(string key) => Get(key);

        /// <summary>Writes a value to UnderRailWorks.ini without resetting anything else in the file.</summary>
        public static void SetValue(string key, string value) => Set(key, value);

        /// <summary>
        /// Each call updates the table first, then rewrites the file with only this key's line
        /// changed.
        /// </summary>
        static void Set(string key, string value)
        {
            // Writing the same value back would count a change and rewrite the file for nothing.
            if (string.Equals(Get(key), value, StringComparison.OrdinalIgnoreCase)) return;
            // The table changes even when the write below fails, so this run sees the new value
            // while the file keeps the old one.
            Values[key] = value;
            Changes++;
            try
            {
                // Edits the file as it is on disk, keeping its comments and other lines; with no
                // file, the new file holds just this one line.
                var lines = File.Exists(Path) ? File.ReadAllLines(Path).ToList() : new List<string>();
                // Finds the first line whose key matches, ignoring case and leading spaces;
                // commented lines start with ';' and so never match.
                int index = lines.FindIndex(l => l.TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase));
                // A matching line is replaced whole, which drops any spaces it had around '='. An
                // unknown key goes at the end of the file.
                if (index >= 0) lines[index] = key + "=" + value;
                else lines.Add(key + "=" + value);
                WriteLines(lines);
            }
            catch (Exception ex) { Log.Warn("could not write " + FileName + ": " + ex.Message); }
        }

        /// <summary>Saves the file (UTF-8 without a BOM, LF line endings) through a temporary file.</summary>
        static void WriteLines(List<string> lines)
        {
            // Lines are joined with LF and end with one. The settings file itself is only touched
            // when FileRetry.Replace is handed this .tmp path.
            var path = Path + ".tmp";
            File.WriteAllText(path, string.Join("\n", lines) + "\n");
            FileRetry.Replace(path, Path);
        }
    }
}
