/*
 * Declares two internal interfaces: one that takes a failure callback receiving a string, and one
 * that removes what a named mod owns.
 */
using System;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>Something with a hook's sign-up controls.</summary>
    internal interface HookOwner
    {
        void SetOnFailure(Action<string> onFailure);
    }

    /// <summary>Something a mod owns, by whose mod it is.</summary>
    internal interface IModOwned { void RemoveOwner(string mod); }
}
