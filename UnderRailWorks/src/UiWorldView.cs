/*
 * Exposes the view's center as a 2D world point: reading drops the z coordinate, and writing
 * always sets z to 0.
 */
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
	/// <summary>
	/// A live view of the game world shown on a mod's window. Center is the world point it looks at.
	/// </summary>
	public sealed class UiWorldView : UiElement {
		private readonly mv view;
		private mv View { get { return view; } }

		internal UiWorldView(mv view) : base(view) {
			this.view = view;
		}

		/// <summary>Where the view is pointed, in world coordinates (x and y).</summary>
		public Vector2 Center {
			get {
				Vector3 at = ((dnn)View).an9().t1();
				return new Vector2(at.X, at.Y);
			}
			set {
				((dnn)View).an9().t2(new Vector3(value.X, value.Y, 0F));
			}
		}
	}
}
