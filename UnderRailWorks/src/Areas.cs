/*
 * Reads zone geometry and exits, and a7m view state, through reflection handles fetched when each
 * class is first used. Areas gives a zone's size, its tiles, the entities on a tile, and its open
 * triggers that lead elsewhere as Exit values, with sizes decoded by UnderrailDropdownScroll's
 * readers. WorldViews reads the zoom, the fog mode, the observer id, the layer lists keyed by
 * picture name and the shared clip state, and can restart the world batch through the view's own
 * iu. Neither class keeps state of its own beyond its handles.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    /// <summary>
    /// An area, a zone, <c>aud</c>: its tiles, the entities on them, and the
    /// triggers on the zone.
    /// </summary>
    internal static class Areas {
        /// <summary>
        /// GetProperty without binding flags finds only public properties; a null here is reported
        /// by GameNames.Check.
        /// </summary>
        static readonly PropertyInfo AreaSize = typeof(aud).GetProperty("Size");
        static readonly PropertyInfo TriggerLocation = typeof(ya).GetProperty("Location");
        static readonly PropertyInfo TriggerSize = typeof(ya).GetProperty("Size");

        /// <summary>The area being played, or <c>null</c> without a session.</summary>
        public static c1a CurrentZone() => bpo.GetService<cnk>()?.aqw();

        /// <summary>An entity's zone, <c>b0b.ag()</c>.</summary>
        public static aud Of(b0b entity) => entity?.ag();

        /// <summary>
        /// The boxed Size is cast to esj before UnderrailDropdownScroll reads its width or height,
        /// and each call reads it anew.
        /// </summary>
        public static int Width(aud area) => UnderrailDropdownScroll.W((esj)AreaSize.GetValue(area, null));
        public static int Height(aud area) => UnderrailDropdownScroll.H((esj)AreaSize.GetValue(area, null));

        /// <summary>One tile <c>(x, y)</c>.</summary>
        public static ak1 Tile(aud area, int x, int y) => area.b(x, y);

        /// <summary>The entities standing on a tile, empty for no tile; do not
        ///   change it.</summary>
        public static IList<b0b> On(ak1 tile) => tile == null ? (IList<b0b>)new b0b[0] : tile.g();

        /// <summary>The exits of a zone: triggers that lead to another zone or
        ///   area and aren't closed, with their tiles.</summary>
        public static IEnumerable<Exit> Exits(aud area) {
            // Only cdo and b0j triggers can be exits; a cdo is marked ToOtherZone, a b0j is not.
            foreach (ya trigger in area.j()) {
                var zone = trigger is cdo;
                if (!zone && !(trigger is b0j)) continue;
                bool open;
                try {
                    // When c() (for cdo) or a() (for b0j) returns null the trigger is open;
                    // otherwise its jh(null) answer decides.
                    open = zone
                        ? ((cdo)trigger).c() == null || ((cdo)trigger).c().jh(null)
                        : ((b0j)trigger).a() == null || ((b0j)trigger).a().jh(null);
                } catch {
                    // A fault in that check counts as open, so the exit is still listed.
                    open = true;
                }
                if (!open) continue;
                // Location goes to X and Y as a plain object while Size is cast to esj first; the
                // Exit's rectangle is in tiles.
                var at = TriggerLocation.GetValue(trigger, null);
                var size = TriggerSize.GetValue(trigger, null);
                // As an iterator, this reads nothing until enumerated, and it walks area.j()
                // afresh on every enumeration.
                yield return new Exit {
                    ToOtherZone = zone,
                    Tiles = new Rectangle(UnderrailDropdownScroll.X(at), UnderrailDropdownScroll.Y(at), UnderrailDropdownScroll.W((esj)size),
                        UnderrailDropdownScroll.H((esj)size))
                };
            }
        }
    }

    /// <summary>
    /// The world view, <c>a7m</c>: its zoom, fog, observer, the lists of
    /// sprite layers by picture name, and its batch.
    /// </summary>
    internal static class WorldViews {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Zoom, fog and observer are declared on dnn but read from an a7m, so the view passed in
        /// must be a dnn as well, or GetValue throws.
        /// </summary>
        static readonly FieldInfo ZoomField = typeof(dnn).GetField("y");
        static readonly FieldInfo ShaderField = typeof(a7m).GetField("x", Any);
        /// <summary>
        /// Static and non-public: Clip reads it with a null target, so every view shares the one
        /// state.
        /// </summary>
        static readonly FieldInfo ClipField = typeof(a7m).GetField("aq", BindingFlags.NonPublic | BindingFlags.Static);
        /// <summary>
        /// The type list picks the iu overload taking the context and five batch states in this
        /// order, the order BeginWorldBatch passes them in.
        /// </summary>
        static readonly MethodInfo BeginMethod = typeof(a7m).GetMethod("iu",
            new[] { typeof(cp9), typeof(SpriteSortMode), typeof(BlendState), typeof(SamplerState),
                typeof(DepthStencilState), typeof(RasterizerState) });
        /// <summary>A rasterizer state with the scissor test on.</summary>
        internal static readonly RasterizerState PassRasterizer = new RasterizerState { ScissorTestEnable = true };
        static readonly FieldInfo FogField = typeof(dnn).GetField("h");
        static readonly FieldInfo ObserverField = typeof(dnn).GetField("c");

        /// <summary>The zoom factor.</summary>
        public static float Zoom(a7m view) => (float)ZoomField.GetValue(view);

        /// <summary>Whether the fog is in its shrouding mode.</summary>
        public static bool Shroud(a7m view) => FogField.GetValue(view) is bnd fog && fog.a == edg.b;

        /// <summary>The entity the fog is measured from; <c>1</c> when there is
        ///   no observer.</summary>
        public static long Observer(a7m view) => ObserverField.GetValue(view) is bag observer ? observer.d : 1L;

        /// <summary>The drawing lists by picture name, or <c>null</c>.</summary>
        public static Dictionary<string, List<a2f>> ShaderLayers(a7m view) =>
            ShaderField.GetValue(view) as Dictionary<string, List<a2f>>;

        /// <summary>The view's clipping rasterizer state.</summary>
        public static RasterizerState Clip(a7m view) => (RasterizerState)ClipField.GetValue(null);

        /// <summary>Restarts the world batch with the caller's sorting, blend,
        ///   sampler, depth and rasterizer states.</summary>
        public static void BeginWorldBatch(a7m view, cp9 context,
            SpriteSortMode sort, BlendState blend, SamplerState sampler,
            DepthStencilState depth, RasterizerState rasterizer) =>
            BeginMethod.Invoke(view, new object[] { context, sort, blend, sampler, depth, rasterizer });
    }
}
