/*
 * Keeps a list of named actions that put Works' own state back to empty when another game starts.
 * Track turns a collection into such an action, clearing it under a lock on the collection itself,
 * and Register adds any action. Reset runs them in registration order from a snapshot taken under
 * the list's lock.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Works' own state that must start over when another game is started: collections to clear and resets, registered here.
    /// </summary>
    internal static class PerGame
    {
        /// <summary>What to do to one thing of Works' own when another game is started.</summary>
        private static readonly List<KeyValuePair<string, Action>> resets = new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// Registers the collection to be cleared (under a lock on it) on <see cref="Reset"/>, and returns it.
        /// </summary>
        /// <exception cref="ArgumentException">The collection is neither a dictionary nor a list and has no Clear().</exception>
        internal static T Track<T>(T collection, string what) where T : class
        {
            Action clear;
            // Dictionaries and lists are cleared through their non-generic interfaces; any other
            // collection needs a public Clear with no parameters. A HashSet<T> is neither, so it
            // takes the reflection path.
            if (collection is System.Collections.IDictionary dict) clear = delegate { lock (collection) dict.Clear(); };
            else if (collection is System.Collections.IList list) clear = delegate { lock (collection) list.Clear(); };
            else
            {
                MethodInfo m = collection.GetType().GetMethod("Clear", Type.EmptyTypes);
                // The throw comes before Register, so a rejected collection leaves nothing
                // registered.
                if (m == null) throw new ArgumentException("PerGame.Track: " + what + " has no Clear()");
                // The clear locks the collection object itself, so it waits for any code holding a
                // lock on the same object.
                clear = delegate { lock (collection) m.Invoke(collection, null); };
            }
            Register(what, clear);
            return collection;
        }

        /// <summary>
        /// Registers a reset of Works' own, <paramref name="reset"/> run on <see cref="Reset"/>.
        /// </summary>
        internal static void Register(string what, Action reset) { lock (resets) resets.Add(new KeyValuePair<string, Action>(what, reset)); }

        /// <summary>
        /// Runs every registered reset; a failing one is logged with the reason and doesn't stop the others.
        /// </summary>
        internal static void Reset(string why)
        {
            List<KeyValuePair<string, Action>> now;
            // A copy is run, so a reset that registers another doesn't disturb the loop, and the
            // new one only runs on a later Reset; the lock isn't held while resets run.
            lock (resets) now = new List<KeyValuePair<string, Action>>(resets);
            foreach (KeyValuePair<string, Action> kv in now)
            {
                try { kv.Value(); }
                catch (Exception e) { Log.Warn("per-game state: " + kv.Key + " (" + why + "): " + e.Message); }
            }
        }
    }
}
