/*
 * Runs the launch sequence in a fixed order: the log starts, then the patched game's version is
 * checked against 0.0.1, then FNA mode, the game's trace output and DPI awareness are set up, then
 * CoreCompat, the engine fix hooks and the mod loader run. Every step after the version check
 * except CoreCompat.Startup has its own try, so a failing step is logged and the rest still run.
 * DPI handling tries Win32 calls from newest to oldest and is skipped off Windows NT and under
 * Wine.
 */
using System;
using System.Runtime.InteropServices;
using UnderRailWorks.Internal;

// Runs first, in every launch.
public static class FixStartup {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBox(System.IntPtr owner, string text, string caption, uint type);

    public static void Run(string patched) {
        // The first line of any failure, wherever it happens, is in the log.
        Log.Start();
        // Set to 1 in the environment, this throws after the log has started, so a crash at launch
        // can be checked for in the log.
        if (Environment.GetEnvironmentVariable("UNDERRAILWORKS_TEST_CRASH") == "1")
            throw new InvalidOperationException("test: a crash at the game's start");
        // A game patched by another version of Works stops here.
        if (patched != "0.0.1") {
            var message = "UnderRailWorks.dll is version 0.0.1, but the game was patched by version " + patched + ".\n\nStart the game again: Works rebuilds its patched game when Works changes. If this stays, reinstall UnderRailWorks.";
            // The blank line becomes a space so the message stays on one log line; the message box
            // below shows it as written.
            Log.Error(message.Replace("\n\n", " "));
            // Any failure to show the box is swallowed, so the process still exits with code 1.
            try { MessageBox(System.IntPtr.Zero, message, "UnderRailWorks", 0x10); } catch {};
            Environment.Exit(1);
        }
        // The engine first.
        try { FnaMode.Startup(); } catch (Exception e) { Log.Warn("startup (FNA mode): " + e.Message); }
        // The game's own trace output into the log, for all mods.
        try { GameTrace.Install(); } catch (Exception e) { Log.Warn("log: the game's trace output can't be read: " + e.Message); }
        try {
            if (FixSettings.DpiAware) DpiAware(); else DpiUnaware();
        } catch (Exception e) { Log.Warn("startup: " + e.Message); }
        // Before the fix hooks.
        CoreCompat.Startup();
        // The engine fixes' hooks before any mod's.
        try { UnderRailWorks.Internal.EngineFixHooks.Install(); } catch (Exception e) { Log.Error("UnderRailWorks: engine fix hooks: " + e); };
        try { UnderRailWorks.ModLoader.Init(); } catch (Exception e) { Log.Warn("mods: " + e); }
    }

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    static extern bool SetProcessDpiAwarenessContext(System.IntPtr value);
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    static extern System.IntPtr SetThreadDpiAwarenessContext(System.IntPtr value);
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    static extern System.IntPtr GetThreadDpiAwarenessContext();
    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    static extern bool AreDpiAwarenessContextsEqual(System.IntPtr a, System.IntPtr b);
    [DllImport("shcore.dll")]
    static extern int SetProcessDpiAwareness(int value);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    // Used to tell Wine from Windows.
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern System.IntPtr GetModuleHandle(string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
    static extern System.IntPtr GetProcAddress(System.IntPtr module, string name);

    static void DpiAware() {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !IsWine()) {
            // The launcher's manifest may already have set per-monitor v2; otherwise the newest API
            // the system has sets the process's awareness.
            try {
                if (AreDpiAwarenessContextsEqual(GetThreadDpiAwarenessContext(), new System.IntPtr(-4))) { Log.Write("DPI awareness: per-monitor v2 (the launcher's manifest)"); return; }
            } catch (System.EntryPointNotFoundException) { }
            string how = null;
            try { how = SetProcessDpiAwarenessContext(new System.IntPtr(-4)) ? "per-monitor v2" : null; } catch (System.EntryPointNotFoundException) { }
            // Reached only when the newer call is missing or returned false.
            // SetProcessDpiAwareness returns 0 on success, and a missing shcore.dll is caught as
            // well.
            if (how == null) { try { how = SetProcessDpiAwareness(2) == 0 ? "per-monitor" : null; } catch (System.DllNotFoundException) { } catch (System.EntryPointNotFoundException) { } }
            // Not wrapped, so a missing SetProcessDPIAware reaches Run's catch and is logged as a
            // startup warning. A false result is logged as unchanged.
            if (how == null) how = SetProcessDPIAware() ? "system" : "unchanged (already set?)";
            Log.Write("DPI awareness: " + how);
        }
    }

    // With DpiAware=0, the thread that makes the game's window is set DPI-unaware.
    static void DpiUnaware() {
        if (Environment.OSVersion.Platform == PlatformID.Win32NT && !IsWine()) {
            string how;
            // The call returns the thread's previous context, or zero when it fails, and that
            // picks the logged text.
            try { how = SetThreadDpiAwarenessContext(new System.IntPtr(-1)) != System.IntPtr.Zero ? "unaware for the game's window (DpiAware=0)" : "unchanged (DpiAware=0 couldn't be applied)"; }
            catch (System.EntryPointNotFoundException) { how = "unchanged (DpiAware=0 needs Windows 10 1607 or later)"; }
            Log.Write("DPI awareness: " + how);
        }
    }

    // Wine's ntdll exports wine_get_version.
    static bool IsWine() {
        // A zero from either lookup counts as not Wine.
        var ntdll = GetModuleHandle("ntdll.dll");
        return ntdll != System.IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != System.IntPtr.Zero;
    }
}
