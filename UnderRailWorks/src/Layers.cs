/*
 * Reads and writes a2f layer fields through reflection handles fetched once when the class is
 * first used, and draws a layer by calling chf's avw through a compiled delegate rather than
 * MethodInfo.Invoke. Draw ties these together. It takes the box, source, rotation and flip from
 * the field readers and the mode from the owner's flag. The scale comes from the owner's entity
 * through Entities, and origin and depth stay at zero. Every handle is a static read-only field,
 * so GameNames.Check can report any that came back null.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
    /// <summary>
    /// A sprite layer, <c>a2f</c>: one slice of a picture, drawn at a spot.
    /// </summary>
    internal static class Layers {
        private const BindingFlags Any =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>What a layer is drawn with: the sprite, the context, the
        ///   target and source rectangles, the colour, the angle, the origin,
        ///   the flip, the depth, the draw mode and the scale.</summary>
        public delegate void SpriteDraw(chf sprite, cp9 context,
            Rectangle dest, Rectangle source, Color color, float rotation,
            Vector2 origin, SpriteEffects flip, float depth, byte mode, Vector2 scale);

        /// <summary>Compiles a delegate that calls the sprite's draw method
        ///   with all of its parameters.</summary>
        private static SpriteDraw CompileDraw() {
            // GetMethod by name alone throws AmbiguousMatchException if chf has more than one avw;
            // the lambda below compiles only if avw's parameters match SpriteDraw's, after the
            // sprite, in order and type.
            var method = typeof(chf).GetMethod("avw");
            var parameters = method.GetParameters();
            var sprite = Expression.Parameter(typeof(chf), "s");
            var arguments = new ParameterExpression[parameters.Length];
            // One expression parameter per avw parameter, typed from the method itself, so the
            // compiled call passes each SpriteDraw argument straight through.
            for (var i = 0; i < parameters.Length; i++)
                arguments[i] = Expression.Parameter(parameters[i].ParameterType, "a" + i);
            // The sprite goes first to match SpriteDraw's first argument; the others follow in
            // avw's own order.
            var inputs = new List<ParameterExpression> { sprite };
            inputs.AddRange(arguments);
            return Expression.Lambda<SpriteDraw>(
                Expression.Call(sprite, method, arguments), inputs).Compile();
        }
        /// <summary>
        /// Compiled once, when the class is first used; a failure here surfaces as a type
        /// initializer exception, which GameNames.Check reports when it reads this field.
        /// </summary>
        public static readonly SpriteDraw DrawSprite = CompileDraw();

        /// <summary>
        /// Looked up with the default public-instance binding; a field that isn't found leaves null
        /// here, and its accessor below then throws on use.
        /// </summary>
        internal static readonly FieldInfo BoundsField = typeof(a2f).GetField("m");
        internal static readonly FieldInfo SourceField = typeof(a2f).GetField("c");
        internal static readonly FieldInfo TintField = typeof(a2f).GetField("e");
        internal static readonly FieldInfo RotationField = typeof(a2f).GetField("i");
        internal static readonly FieldInfo FlipField = typeof(a2f).GetField("k");
        internal static readonly FieldInfo IdField = typeof(a2f).GetField("a");
        internal static readonly FieldInfo ShownField = typeof(a2f).GetField("b");

        /// <summary>A layer's box, the rectangle <see cref="DrawSprite"/> paints into.</summary>
        public static Rectangle Bounds(a2f layer) =>
            (Rectangle)BoundsField.GetValue(layer);

        /// <summary>A layer's part of its picture: the rectangle
        ///   <see cref="DrawSprite"/> uses as source.</summary>
        public static Rectangle Source(a2f layer) =>
            (Rectangle)SourceField.GetValue(layer);

        /// <summary>
        /// Nullable, so a layer with no tint of its own reads as null rather than a colour.
        /// </summary>
        public static Color? Tint(a2f layer) => (Color?)TintField.GetValue(layer);

        /// <summary>Sets the layer's own tint.</summary>
        public static void SetTint(a2f layer, Color? tint) => TintField.SetValue(layer, tint);

        public static float Rotation(a2f layer) => (float)RotationField.GetValue(layer);

        public static SpriteEffects Flip(a2f layer) =>
            (SpriteEffects)FlipField.GetValue(layer);

        /// <summary>
        /// The as cast yields null instead of throwing when the field holds no string.
        /// </summary>
        public static string Id(a2f layer) => IdField.GetValue(layer) as string;

        /// <summary>The layer's owner.</summary>
        public static bym Owner(a2f layer) => layer.n;

        /// <summary>The entity of the layer's owner, or <c>null</c> when the
        ///   layer has no owner.</summary>
        public static b0b Entity(a2f layer) => layer.n?.b;

        /// <summary>Whether the layer's entity is a floor or the ground;
        ///   <c>false</c> for a layer without an entity.</summary>
        public static bool IsFlat(a2f layer) {
            var entity = Entity(layer);
            return entity != null && (Entities.IsFloor(entity) || Entities.IsGround(entity));
        }

        /// <summary>Which mode a layer is drawn with: <c>1</c> when it has no
        ///   owner or its owner's flag is off, <c>2</c> otherwise.</summary>
        public static byte DrawMode(a2f layer) => (layer.n == null || !layer.n.f) ? (byte)1 : (byte)2;

        /// <summary>Draws one layer at its own box and source, with its
        ///   rotation and flip, scaled by its entity's scale.</summary>
        public static void Draw(a2f layer, cp9 context, Color color) {
            // A layer with no entity draws unscaled at (1, 1); otherwise Scale clamps each axis at
            // zero, so an entity scaled (-1, 2) draws at (0, 2).
            var entity = Entity(layer);
            // The layer's tint field isn't read here: the colour passed in is the one drawn with.
            DrawSprite(layer.d, context, Bounds(layer), Source(layer), color,
                Rotation(layer), Vector2.Zero, Flip(layer), 0f, DrawMode(layer),
                entity == null ? Vector2.One : Entities.Scale(entity));
        }
    }
}
