/*
 * This build's version. The patcher reads Value from the DLL (a constant, so it is read without
 * running anything) and writes it into the patched game, which hands it to FixStartup.Run.
 */
using UnderRailWorks.Internal;

public static class FixVersion
{
    public const string Value = "0.0.1";

    /// <summary>The version as the menus and the log show it.</summary>
    public static string Shown => Value;

    internal static readonly WorksVersion Parsed = WorksVersion.Parse(Value);

    /// <summary>A development build: a pre-release version ("0.0.2-dev").</summary>
    internal static bool Dev => Parsed.Pre != null;
}
