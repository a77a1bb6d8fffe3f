/*
 * Stand-in for the game's type efl (not the real game): its imports of SteamHelper.dll, the small
 * native library it reaches Steam through. Works' patcher sends every call of these to SteamBridge.
 */
using System.Runtime.InteropServices;

public static class efl
{
    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SteamHelper_InitSteam();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern void SteamHelper_ShutdownSteam();

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern bool SteamHelper_SetAchievement(string name);

    [DllImport("SteamHelper.dll", CallingConvention = CallingConvention.Cdecl)]
    public static extern int SteamHelper_IncrementStat(string name);
}
