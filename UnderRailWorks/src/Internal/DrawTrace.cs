/*
 * Records the layers drawn in the next one to five frames as text lines, then writes them to a
 * file. Start arms the trace, and FrameStarting switches it on at the next frame boundary. Layer
 * and Line append while it is on. FrameDone closes each frame, and after the last wanted frame it
 * writes the file and turns the trace off. All state is static and shared between these calls, so
 * they must come in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal {
	/// <summary>A few frames' drawing, layer by layer; written to WorksHome.File("drawtrace.txt").</summary>
	static class DrawTrace {
		/// <summary>
		/// Set by FrameStarting once pending is consumed and cleared by FrameDone; Line and Layer
		/// record nothing while it is false.
		/// </summary>
		internal static bool On;

		/// <summary>
		/// wanted is the clamped frame count, frame counts the frames recorded so far, and layer
		/// numbers the layers within the current frame.
		/// </summary>
		static int wanted, frame, layer;
		static StringBuilder text;
		static string path;
		// Begins at the next frame drawn.
		static bool pending;

		internal static string Start(int frames) {
			// The requested count is clamped to between 1 and 5, so 0 becomes 1 and 12 becomes 5.
			wanted = Math.Max(1, Math.Min(5, frames));
			frame = 0;
			text = new StringBuilder();
			path = WorksHome.File("drawtrace.txt");
			text.AppendLine("# works.drawtrace: " + wanted + " frame(s), " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ". docs/Drawing.md explains the steps.");
			// Start only arms the trace, so recording never begins partway through a frame that is
			// already drawing.
			pending = true;
			return "tracing the next " + wanted + " frame(s) into " + path;
		}

		internal static void FrameStarting() {
			if (!pending && !On) return;
			// The first frame after Start turns pending into On, which makes it frame 1.
			if (pending) { pending = false; On = true; }
			frame++;
			// Numbering restarts each frame, and the pre-increment in Layer makes the first layer
			// number 1.
			layer = 0;
			text.AppendLine();
			text.AppendLine("## frame " + frame);
		}

		internal static void Line(string s) {
			if (On) text.AppendLine(s);
		}

		internal static void Layer(a2f l, bool shaderPass, string colouredBy) {
			if (!On) return;
			var a = new UnderRailWorks.Layer(l);
			var who = a.Entity;
			var character = who.IsNull ? null : who.Character;
			// Without a map object the position stays zero and the " at" part is left out. Z is
			// printed only when it is non-zero, so 3,5.25,0 shows as "at 3,5.25".
			var at = who.IsNull ? Vector3.Zero : who.MapPosition;
			// Kind, character or object name (if any), position in the map, where on screen, and tint.
			text.Append(shaderPass ? "    outline " : "  ").Append(++layer).Append(' ').Append(a.Kind)
				.Append(character != null ? " of " + character.Name : (who.IsNull || Entities.Name(who.Game) == string.Empty) ? string.Empty : " of " + Entities.Name(who.Game))
				.Append(who.IsNull ? string.Empty : " at " + at.X.ToString("0.##") + "," + at.Y.ToString("0.##") + (at.Z != 0f ? "," + at.Z.ToString("0.##") : string.Empty))
				.Append(" screen ").Append(a.Bounds.X).Append(',').Append(a.Bounds.Y).Append(' ').Append(a.Bounds.Width).Append('x').Append(a.Bounds.Height);
			var tint = a.Tint;
			// The tint is written as R/G/B/A bytes, such as 255/128/0/255, and left out when the
			// layer has none.
			if (tint != null) text.Append(" tint ").Append(tint.Value.R).Append('/').Append(tint.Value.G).Append('/').Append(tint.Value.B).Append('/').Append(tint.Value.A);
			if (colouredBy != null) text.Append(" coloured by ").Append(colouredBy);
			// Hidden layers are still listed, just marked as not drawn.
			if (!a.Drawable) text.Append(" (not drawn: hidden)");
			text.AppendLine();
		}

		internal static void FrameDone() {
			if (!On) return;
			text.AppendLine("outline pass done; the interface is drawn next");
			// With wanted at 3, the first two calls only add the closing line, and the file is
			// written after the third.
			if (frame < wanted) return;
			// On is cleared before the write, so nothing is appended afterwards even if the write
			// fails.
			On = false;
			try {
				File.WriteAllText(path, text.ToString());
				Log.Always("drawtrace: " + frame + " frame(s) written to " + path);
			} catch (Exception e) {
				Log.Error("drawtrace: couldn't write " + path + ": " + e.Message);
			}
			// The text is dropped whether or not the write succeeded. Later calls don't touch it,
			// because On is false and FrameStarting returns early until Start runs again.
			text = null;
		}
	}
}
