/*
 * Holds one coloured piece of text in a feed entry, pairing a string with an FNA colour.
 */
using Microsoft.Xna.Framework.Input;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // One coloured run of a feed entry.
    public struct FeedRun
    {
        public string Text;
        public Microsoft.Xna.Framework.Color Color;
        public FeedRun(string text, Microsoft.Xna.Framework.Color color) { Text = text; Color = color; }
    }
}
