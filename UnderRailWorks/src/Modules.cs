/*
 * Describes per-frame routing of a map layer's drawing: a LayerRoute collects each mod's wish to
 * hide the layer, copy it into extra pictures or split it, and PassPicture is the picture a split
 * or copy refers to. Routes record the requesting mod beside each hide and copy, and Reset clears
 * these requests while keeping Layer and Tile.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // A picture a layer was drawn into; a split keeps the picture below it.
    public sealed class PassPicture {
        internal string name;
        /// <summary>
        /// Starts at -1; DrawnThisFrame is true only when this equals Passes.Frame.
        /// </summary>
        internal int frame = -1;

        internal PassPicture() {
        }

        public RenderTarget2D Target { get; internal set; }

        public PassPicture Below { get; internal set; }

        public string Owner { get; internal set; }

        public bool IsSplit {
            get { return Below != null; }
        }

        public bool DrawnThisFrame {
            get { return frame == Passes.Frame; }
        }
    }

    // How a layer is drawn this frame: hidden, copied into other pictures, or split.
    public sealed class LayerRoute {
        /// <summary>
        /// The mod whose code is using the route, recorded against every hide and copy it asks for.
        /// </summary>
        internal string mod;
        internal bool hidden;
        internal readonly List<PassPicture> splits = new List<PassPicture>();
        internal readonly List<KeyValuePair<PassPicture, BlendState>> copies =
            new List<KeyValuePair<PassPicture, BlendState>>();
        internal readonly List<string> hiddenBy = new List<string>();
        internal readonly List<string> copiedBy = new List<string>();

        internal LayerRoute() {
        }

        /// <summary>
        /// Clears every request but leaves mod, Layer and Tile as they were.
        /// </summary>
        internal void Reset() {
            hidden = false;
            splits.Clear();
            copies.Clear();
            hiddenBy.Clear();
            copiedBy.Clear();
        }

        public Layer Layer { get; internal set; }

        public MapTile Tile { get; internal set; }

        public PassPicture Current {
            get { return Passes.Current; }
        }

        public bool Hidden {
            get { return hidden; }
        }

        public void Hide() {
            hidden = true;
            // Each call adds an entry, so a mod hiding twice is listed twice.
            hiddenBy.Add(mod);
        }

        public void AlsoInto(PassPicture picture) {
            AlsoInto(picture, null);
        }

        public void AlsoInto(PassPicture picture, BlendState blend) {
            if (picture == null) throw new ArgumentNullException("picture");
            // copies and copiedBy grow together, so entries at the same index belong together.
            copies.Add(new KeyValuePair<PassPicture, BlendState>(picture, blend));
            copiedBy.Add(mod);
        }

        public PassPicture SplitHere() {
            // The split is made by Passes, given this route and the requesting mod.
            return Passes.SplitFor(this, mod);
        }
    }
}
