/*
 * The mods' side of the world's drawing: the hooks WorldDrawHooks runs as the game draws a frame
 * (each layer's route, each tile's extras, the finished picture's post-processing), named pictures
 * and PNG dumps for reading a mod's drawing, and the counters works.drawstats reports. Stats gives
 * what happened since its last call: the run-wide counters of Passes and PostProcess are kept as
 * they were last read, and the counters here are taken back to zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// The game's world as it is drawn: every layer on its way to the picture, every tile's extras,
    /// and the whole picture once it is done.
    /// </summary>
    public static class WorldDraw
    {
        /// <summary>Each layer before it is drawn: colour it (<see cref="Layer.SetTint"/>), hide it, copy it into other pictures or split the world's picture there.</summary>
        public static readonly Hook<Action<LayerRoute>> LayerDrawing = new Hook<Action<LayerRoute>>("WorldDraw.LayerDrawing");

        /// <summary>Each tile after the game has drawn it, for drawing on it.</summary>
        public static readonly Hook<Action<TileExtras>> TileExtrasDrawn = new Hook<Action<TileExtras>>("WorldDraw.TileExtrasDrawn");

        /// <summary>The finished world picture, before the interface: draw Input into Output and return true, or false to leave it.</summary>
        public static readonly Hook<Func<WorldPicture, bool>> PostProcess = new Hook<Func<WorldPicture, bool>>("WorldDraw.PostProcess");

        /// <summary>A picture of the mod's own under a name, for <see cref="LayerRoute.AlsoInto(PassPicture)"/>; the same name gives the same picture.</summary>
        public static PassPicture Picture(WorksMod mod, string name)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            return Passes.Picture(mod.Id, name);
        }

        /// <summary>A picture's pixels, or a part of them, as a PNG in the drawdumps folder; the file written, or null.</summary>
        public static string Dump(WorksMod mod, Texture2D picture, string name, Rectangle? part = null)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            return DrawDumps.Save(mod.Id, picture, name, part);
        }

        /// <summary>
        /// Tile marks drawn, and those of them that went into a mod's picture; counted by TileMarks
        /// and taken back to zero by Stats.
        /// </summary>
        internal static long MarksDrawn, MarksInPicture;

        /// <summary>
        /// Layers a LayerDrawing handler changed the tint of, in all and by mod; Stats takes them
        /// back to zero.
        /// </summary>
        internal static long Coloured;
        internal static readonly Dictionary<string, long> ColouredBy = new Dictionary<string, long>();

        /// <summary>
        /// The run-wide counters as Stats last read them: hidden, copies, splits, post-processed
        /// frames and post-processing passes that drew.
        /// </summary>
        static long[] last = new long[5];

        /// <summary>
        /// Where a world draw lands on the window, in pixels: true while a world frame is being
        /// drawn and its view is a control, with the negative of the view's place scaled to
        /// pixels. A view at the window's logical origin of -80,0 at scale 2 gives 160,0.
        /// </summary>
        internal static bool Offset(out Vector2 target)
        {
            target = Vector2.Zero;
            var view = (object)WorldDrawHooks.Drawing as euz;
            if (view == null) return false;
            var at = (Point)WorldDrawHooks.LocationProp.GetValue(view, null);
            target = new Vector2(-at.X, -at.Y) * UiScaleFix.Scale;
            return true;
        }

        /// <summary>What mods' drawing did since the last call, one line per kind.</summary>
        internal static string Stats()
        {
            var now = new[] { Passes.Hidden, Passes.Copies, Passes.Splits, UnderRailWorks.PostProcess.Frames, UnderRailWorks.PostProcess.Effects };
            var d = now.Select((n, i) => n - last[i]).ToArray();
            last = now;
            var lines = new List<string>();
            lines.Add("layers coloured: " + Coloured + ", by" + By(ColouredBy));
            lines.Add("layers routed: " + d[0] + " hidden, " + d[1] + " copied, " + d[2] + " split; since the start hidden by" + By(Passes.HiddenBy) + ", copied by" + By(Passes.CopiedBy) + ", split by" + By(Passes.SplitBy));
            lines.Add("post-processing: " + d[3] + " frames, " + d[4] + " passes drawn by " + WorldDraw.PostProcess.Snapshot.Length + " handler(s)");
            lines.Add("tile marks: " + MarksDrawn + " drawn, " + MarksInPicture + " of them into a mod's picture");
            Coloured = 0; ColouredBy.Clear(); MarksDrawn = 0; MarksInPicture = 0;
            return string.Join("\n", lines.ToArray());
        }

        // " mod 3, other 1", or " none".
        static string By(Dictionary<string, long> counts)
        {
            return counts.Count == 0 ? " none" : " " + string.Join(", ", counts.Select(kv => kv.Key + " " + kv.Value).ToArray());
        }
    }

    /// <summary>A tile the game has just drawn, for <see cref="WorldDraw.TileExtrasDrawn"/>; one object reused for every tile.</summary>
    public sealed class TileExtras
    {
        internal TileExtras() { }
        public MapTile Tile { get; internal set; }
        public WorldView View { get; internal set; }
        public DrawContext Context { get; internal set; }
    }
}
