/*
 * Wraps the game's layer sets, sprite layers, map objects, tiles and layer views in small structs
 * that hold the game object by reference and pass it on to the Layers, Entities, Outlines and
 * SpriteMasks helpers. A Layer leads to its set and its map object, and a MapObject leads to its
 * character. Layer.Kind combines the layer's shader, id, flatness and owning object into one
 * category. IsInFrontOf and Covers build on that category to decide whether scenery hides a
 * character. All four identity types compare and hash by reference, so they can serve as
 * dictionary keys.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
	/// <summary>
	/// A set of layers that a map object is drawn from. Each <see cref="Layer"/> knows its set through
	/// <see cref="Layer.Owner">the Owner</see>.
	/// </summary>
	public struct LayerSet : IEquatable<LayerSet> {
		/// <summary>
		/// Holds the game's set by reference. A default LayerSet has it null, and Entity then gives
		/// a null MapObject instead of throwing, because it reads the owner through ?. first.
		/// </summary>
		internal readonly bym Game;

		internal LayerSet(bym set) {
			Game = set;
		}

		public bool IsNull => Game == null;

		/// <summary>For when you want something to do with a value ("equal", an entry in a Dictionary, etc.), as opposed to code that wants the game's object.</summary>
		public object Key => Game;

		/// <summary>The map object the set belongs to.</summary>
		public MapObject Entity => new MapObject(Game?.b);

		/// <summary>Whether the set has an outline.</summary>
		public bool HasOutline => Outlines.Has(Game);

		#region == Equality and hashes ==
		/// <summary>
		/// Identity, not contents: two LayerSet values built separately around the same game object
		/// are equal, and two default values are equal to each other.
		/// </summary>
		public bool Equals(LayerSet o) => ReferenceEquals(Game, o.Game);
		public override bool Equals(object o) => (o is LayerSet) && Equals((LayerSet)o);
		/// <summary>
		/// RuntimeHelpers.GetHashCode hashes by object identity and ignores any GetHashCode
		/// override on the game type, which keeps it consistent with the reference check in Equals
		/// for Dictionary use.
		/// </summary>
		public override int GetHashCode() => RuntimeHelpers.GetHashCode(Game);
		/// <summary>
		/// The operators do the same reference check directly, so == and Equals always agree.
		/// </summary>
		public static bool operator ==(LayerSet a, LayerSet b) => ReferenceEquals(a.Game, b.Game);
		public static bool operator !=(LayerSet a, LayerSet b) => !ReferenceEquals(a.Game, b.Game);
		#endregion
	}

	/// <summary>
	/// A part of a sprite; an image that is drawn together with other parts to complete it.
	///
	/// Layers belong to a <see cref="LayerSet"/>, and the set belongs to a map object.
	/// </summary>
	public struct Layer : IEquatable<Layer> {
		/// <summary>
		/// Kind checks this for null before doing anything else, but members that dereference it
		/// directly, such as ShaderName, Drawable and DrawAsGame, need a non-null layer.
		/// </summary>
		internal readonly a2f Game;

		internal Layer(a2f layer) {
			Game = layer;
		}

		public bool IsNull => Game == null;

		/// <summary>For when you want something to do with a value ("equal", an entry in a Dictionary, etc.), as opposed to code that wants the game's object.</summary>
		public object Key => Game;
		
		/// <summary>The rectangle holding what the layer shows, in screen pixels.</summary>
		public Rectangle Bounds => Layers.Bounds(Game);

		/// <summary>The part of the source image this layer draws.</summary>
		public Rectangle Source => Layers.Source(Game);

		/// <summary>The colour the layer's tinted with. <c>null</c> if it has none.</summary>
		public Color? Tint => Layers.Tint(Game);
		/// <summary>Sets <see cref="Tint"/>.</summary>
		public void SetTint(Color? tint) => Layers.SetTint(Game, tint);

		/// <summary>How much the game turns the layer when drawing it, in radians.</summary>
		public float Rotation => Layers.Rotation(Game);

		/// <summary>How the game flips the layer when drawing it (around the vertical and/or horizontal axis).</summary>
		public SpriteEffects Flip => Layers.Flip(Game);

		/// <summary>What the layer is, by the game's name for it.</summary>
		public string Id => Layers.Id(Game);

		/// <summary>The set the layer's in.</summary>
		public LayerSet Owner => new LayerSet(Layers.Owner(Game));

		/// <summary>What the layer's drawn for - a character or a piece of scenery.</summary>
		public MapObject Entity => new MapObject(Layers.Entity(Game));

		/// <summary>
		/// Draws the layer's image where it is on screen.
		/// </summary>
		public void Draw(DrawContext context, Color color) => Layers.Draw(Game, context.Game, color);
		/// <summary>Draws the layer the way the game's own calls do.</summary>
		public void DrawAsGame(DrawContext context, LayerView view) => Game.f3(context.Game, view.Game);
		/// <summary>Draws the layer the way the game's own calls do.</summary>
		public void DrawAsGame(DrawContext context, WorldView view) => Game.f3(context.Game, (bkx)view.Game);

		/// <summary>Whether to try drawing this layer at all (a flag that the game sometimes clears).</summary>
		public bool Drawable => Game.d != null && (bool)Layers.ShownField.GetValue(Game);

		/// <summary>The shader that draws this layer, or <c>null</c> if the game draws it plainly.</summary>
		public string ShaderName => Game.u;

		/// <summary>
		/// One of the values the shader draws with, by the name the shader gets it under. <c>null</c> if
		/// this layer has no shader or the shader has no value by that name.
		/// </summary>
		public object ShaderParameter(string name) => Game.v != null && Game.v.TryGetValue(name, out var value) ? value : null;

		/// <summary>True if the layer is flat - a floor, ground or similar part rather than an arm or head.</summary>
		public bool IsFlat => Layers.IsFlat(Game);

		#region == Making sense of a character's sprite parts ==
		/// <summary>
		/// What the layer is, as far as anything rendering it is concerned: an outline, a shadow, a marker, a shield,
		/// a floor, scenery, or the part of a character.
		/// </summary>
		public LayerKind Kind {
			// The checks run in a fixed order and the first match wins. A layer with a shader name
			// is an Outline even if its Id is SHD, and a flat layer whose id is marker is a
			// Marker, not a Floor.
			get {
				if (Game == null) return LayerKind.Other;
				if (Game.u != null) return LayerKind.Outline;
				var id = Id;
				if (id == "SHD") return LayerKind.Shadow;
				if (id == "marker") return LayerKind.Marker;
				if (id == "shield") return LayerKind.Shield;
				// Flatness is tested before the map object is looked at, so a flat layer belonging
				// to a character still reports Floor.
				if (IsFlat) return LayerKind.Floor;
				var entity = Layers.Entity(Game);
				// A non-flat layer with no map object can't be sorted into character or scenery,
				// so it falls back to Other.
				if (entity == null) return LayerKind.Other;
				// Any object that Entities.Character resolves makes the layer Character, and every
				// other object, such as a desk or doorway, makes it Scenery.
				return (Entities.Character(entity) != null) ? LayerKind.Character : LayerKind.Scenery;
			}
		}

		/// <summary>Whether this layer is a scenery layer standing in front of the character.</summary>
		public bool IsInFrontOf(Character character) {
			// Only scenery can stand in front. A null character, and every other kind of layer,
			// returns false here.
			if (character == null || Kind != LayerKind.Scenery) return false;
			var p = Entities.MapPosition(Layers.Entity(Game));
			var o = character.Position;
			// Only X and Y are compared, against the floor of the character's tile less 0.01, so
			// objects on the same tile count as in front. For a character at 3.7,5.2 the limits
			// are 2.99 and 4.99: scenery at 3,5 is in front, but scenery at 2.5,6 is not.
			return p.X > (float)Math.Floor(o.X) - 0.01f && p.Y > (float)Math.Floor(o.Y) - 0.01f;
		}

		/// <summary>Whether this layer is in front of the character and overlaps its bounds on screen.</summary>
		public bool Covers(Character character) {
			// The map-position test runs first, so scenery behind the character is rejected even
			// when the two overlap on screen.
			if (!IsInFrontOf(character)) return false;
			var o = character.ScreenBounds;
			// A null ScreenBounds means nothing covers the character. Otherwise any overlap of the
			// two screen rectangles counts, without looking at solid pixels.
			return o != null && Bounds.Intersects(o.Value);
		}

		/// <summary>Whether a solid pixel of this layer is at <paramref name="at"/> (in screen pixels).</summary>
		public bool IsSolidAt(Point at) => Internal.SpriteMasks.Solid(Game, at.X, at.Y);

		/// <summary>How much this layer and <paramref name="other"/> overlap in solid pixels, sampling one pixel every <paramref name="step"/>.</summary>
		public int SolidOverlap(Layer other, int step = 2) => Internal.SpriteMasks.Overlap(Game, other.Game, step);

		/// <summary>True if this layer's sprite is a plain one.</summary>
		public bool IsPlainSprite => Game.d is e4m;

		/// <summary>The type name of the layer's sprite, or "-" if it has none.</summary>
		public string SpriteKind => Game.d == null ? "-" : Game.d.GetType().Name;
		#endregion

		#region == Equality and hashes ==
		/// <summary>
		/// Same identity rule as LayerSet: equal only when both wrap the same game layer object.
		/// </summary>
		public bool Equals(Layer o) => ReferenceEquals(Game, o.Game);
		public override bool Equals(object o) => (o is Layer) && Equals((Layer)o);
		public override int GetHashCode() => RuntimeHelpers.GetHashCode(Game);
		public static bool operator ==(Layer a, Layer b) => ReferenceEquals(a.Game, b.Game);
		public static bool operator !=(Layer a, Layer b) => !ReferenceEquals(a.Game, b.Game);
		#endregion
	}

	/// <summary>
	/// A thing in the game's world: a character, a desk, a doorway, a floor tile, and so on.
	/// </summary>
	public struct MapObject : IEquatable<MapObject> {
		/// <summary>
		/// Null for a default MapObject. IsNull reports that case, and Layer.Entity yields it when
		/// a layer has no object.
		/// </summary>
		internal readonly b0b Game;

		internal MapObject(b0b e) {
			Game = e;
		}

		public bool IsNull => Game == null;

		/// <summary>For when you want something to do with a value ("equal", an entry in a Dictionary, etc.), as opposed to code that wants the game's object.</summary>
		public object Key => Game;

		/// <summary>Where the thing is in the map.</summary>
		public Vector3 MapPosition => Entities.MapPosition(Game);

		/// <summary>True for a floor or ground.</summary>
		public bool IsFlat => Entities.IsFloor(Game) || Entities.IsGround(Game);

		/// <summary>The character the object is, or <c>null</c> if it isn't one.</summary>
		public Character Character => Entities.Character(Game) == null ? null : Character.Of(Game);

		#region == Equality and hashes ==
		/// <summary>
		/// Reference equality, so separately created wrappers for one object match as dictionary
		/// keys.
		/// </summary>
		public bool Equals(MapObject o) => ReferenceEquals(Game, o.Game);
		public override bool Equals(object o) => (o is MapObject) && Equals((MapObject)o);
		public override int GetHashCode() => RuntimeHelpers.GetHashCode(Game);
		public static bool operator ==(MapObject a, MapObject b) => ReferenceEquals(a.Game, b.Game);
		public static bool operator !=(MapObject a, MapObject b) => !ReferenceEquals(a.Game, b.Game);
		#endregion
	}
	
	/// <summary>
	/// A tile of the map; <see cref="Location"/> is <see cref="Point.Zero"/> for a null tile.
	/// </summary>
	public struct MapTile {
		internal readonly ak1 Game;
	
		internal MapTile(ak1 tile) {
			Game = tile;
		}
		
		public bool IsNull => Game == null;
		
		/// <summary>
		/// A real tile at the origin also gives Point.Zero, so use IsNull to tell it apart from a
		/// missing tile.
		/// </summary>
		public Point Location => (Game != null) ? Game.n() : Point.Zero;
	}

	/// <summary>What the game draws a layer through, wrapped for use with <see cref="Layer.DrawAsGame(DrawContext, LayerView)"/>.</summary>
	public struct LayerView {
		/// <summary>
		/// Both the field and the constructor are internal, so code outside this library cannot
		/// wrap a view of its own. It can only pass along a LayerView it was given, or a default
		/// one.
		/// </summary>
		internal readonly bkx Game;

		internal LayerView(bkx view) {
			Game = view;
		}
	}
}
