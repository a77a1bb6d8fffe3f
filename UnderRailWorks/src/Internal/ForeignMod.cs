/*
 * A plain record of one foreign mod; Types starts as an empty list, so it can be added to straight
 * away.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace UnderRailWorks.Internal
{
    // A foreign mod as recorded: its kind, its file, its id and its types.
    internal sealed class ForeignMod
    {
        internal string Kind;
        internal string File;
        internal string Guid;
        internal List<string> Types = new List<string>();
    }
}
