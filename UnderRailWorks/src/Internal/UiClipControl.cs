/*
 * Draws its child parts with the scissor cut down to the part of the current scissor inside its
 * own bounds. Whether or not drawing throws, it then puts back the earlier scissor and rasterizer
 * state. The first failure is logged, and after that the control draws nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal {
	/// <summary>
	/// A control that draws its own parts clipped to its bounds. If drawing fails once, it stops drawing.
	/// </summary>
	internal sealed class UiClipControl : euz {
		private static readonly RasterizerState Clipping = new RasterizerState { ScissorTestEnable = true, CullMode = CullMode.None };

		private bool failed;

		public override void iv(e6d time, cp9 context) {
			if (failed) {
				return;
			}
			GraphicsDevice graphics = context.c;
			Rectangle was = UiScaleFix.GetScissor(graphics);
			try {
				context.a();
				UiScaleFix.SetScissor(graphics, Microsoft.Xna.Framework.Rectangle.Intersect(was, Ui.Bounds(this)));
				context.a(Clipping);
				base.iv(time, context); // this control's own parts
			}
			catch (System.Exception e) {
				failed = true;
				Log.Write("ui: a world view failed to draw (switched off): " + e);
			}
			finally {
				context.a();
				UiScaleFix.SetScissor(graphics, was);
				// The clipping rasterizer is set back when the earlier scissor clipped (wasn't the
				// whole screen); otherwise null is passed.
				context.a(was != UiScaleFix.Unclipped() ? Clipping : null);
			}
		}
	}
}
