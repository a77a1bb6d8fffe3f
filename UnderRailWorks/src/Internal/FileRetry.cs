/*
 * Runs a file action and retries it on passing I/O failures. Do calls the action, and on an
 * exception Passing accepts it sleeps Pauses[n] and tries again. After Pauses.Length retries it
 * rethrows the last error. Replace, MoveOver and Delete wrap their File calls in Do. Sleep is a
 * replaceable static delegate, so the wait can be swapped out.
 */
using System;
using System.IO;
using System.Threading;

namespace UnderRailWorks.Internal
{
    // Writes and moves of the mods' own files, and only those (a save or the
    // game's one isn't these), retried while another program holds them a
    // moment, Defender's scan or a backup's, or the disk throws a moment:
    // four more tries after pauses of 50 to 400 ms, then the error as it
    // would be. A missing file, folder or drive and a path too long fail
    // straight away.
    internal static class FileRetry
    {
        // the pauses between tries.
        internal static readonly int[] Pauses = new int[] { 50, 100, 200, 400 };
        // the wait itself.
        internal static Action<int> Sleep = ms => Thread.Sleep(ms);

        internal static void Do(Action action)
        {
            int n = 0;
            for (;;)
            {
                try { action(); return; }
                catch (Exception ex)
                {
                    // The check runs before Sleep, so the final failure is rethrown at once with
                    // its original stack, without a last useless pause.
                    if (n >= Pauses.Length || !Passing(ex)) throw;
                }
                Sleep(Pauses[n]);
                n++;
            }
        }

        internal static bool Passing(Exception ex)
        {
            // the path not being there waits for no one
            if (ex is FileNotFoundException || ex is DirectoryNotFoundException
                || ex is PathTooLongException || ex is DriveNotFoundException)
                return false;
            // The not-found cases are tested first because they derive from IOException and would
            // otherwise count as passing.
            return ex is IOException || ex is UnauthorizedAccessException;
        }

        // A temporary file brought over the one it stands for, replacing it
        // where it's there and moved into place where it isn't.
        internal static void Replace(string temp, string file)
        {
            Do(() =>
            {
                // A null backup name keeps no backup. The check and the call retry together, so if
                // the target appears between them, Move fails with an IOException and the next try
                // takes the Replace branch.
                if (File.Exists(file)) File.Replace(temp, file, null);
                else File.Move(temp, file);
            });
        }

        // Whole over what's under it like over nothing.
        internal static void MoveOver(string from, string to)
        {
            Do(() =>
            {
                // Deleting and moving are two steps, and a retry after the delete succeeded finds
                // no target and just moves.
                if (File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            });
        }

        internal static void Delete(string file)
        {
            Do(() => { if (File.Exists(file)) File.Delete(file); });
        }
    }
}
