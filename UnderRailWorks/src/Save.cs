/*
 * Refuses to let a mod's type be written into a save, and sizes the render target behind the save
 * screenshot. Check counts a type as a mod's when its assembly is this framework, Harmony, one
 * ModCode.ModOf knows, or one loaded from under the mods folder, and it looks into a stock
 * generic's arguments; a match is logged and thrown. Target stores the target it built along with
 * the crop offset and scale. Capturing reports them while that target is bound, and Taken clears
 * the target so the next one is ordinary.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks
{
	/// <summary>
	/// Writes that keep the stock game's own saves readable: <b>a mod's bytes don't end up inside
	/// one</b>.
	///
	/// <para>
	/// UnderRail rebuilds everything out of a save. A mod's object written into one would either
	/// be bytes out of an assembly the stock game can't load, or take the save down the next time
	/// it's loaded. So such a write is refused: it is logged and throws.
	/// </para>
	/// </summary>
	internal static class SaveGuard
	{
		private static readonly Assembly Works = typeof(SaveGuard).GetTypeInfo().Assembly;
		private static readonly string ModsFolder = ModLoader.ModsFolder;

		internal static void Check(Type type)
		{
			// A null type has nothing to check and passes.
			if (type == null)
				return;
			Assembly a = type.GetTypeInfo().Assembly;
			bool theirs = a == Works || a.GetName().Name == "0Harmony" ||
				Internal.ModCode.ModOf(a) != null;
			// Dynamic assemblies have no file, so only assemblies loaded from disk get the folder
			// test.
			if (!theirs && !a.IsDynamic)
			{
				string file = string.Empty;
				// Location can throw; a failure leaves the path empty, which the test below counts
				// as not under the mods folder.
				try { file = a.Location; } catch { }
				// The separator is appended so that a sibling folder sharing the prefix doesn't
				// match: with mods in Game\Mods, Game\Mods2\x.dll is not a mod's.
				theirs = file.Length > 0 && System.IO.Path.GetFullPath(file).StartsWith(
					ModsFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) +
					System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
			}
			// Only a stock generic is opened up: for a List of a mod's type, the recursive call
			// throws, so this call never reaches the test below.
			if (!theirs && type.GetTypeInfo().IsGenericType)
				foreach (Type t in type.GetTypeInfo().GetGenericArguments())
					Check(t);
			if (theirs)
			{
				Internal.Log.Write("saves: refused to write " + type.FullName + " (" + a.GetName().Name +
					"): the stock game couldn't load this save");
				throw new InvalidOperationException("UnderRailWorks: a mod's object (" + type.FullName + ") would be written into the save");
			}
		}
	}

	namespace Internal
	{
		/// <summary>
		/// The render target behind the screenshot the game writes with a save.
		/// </summary>
		public static class SaveScreenshot
		{
			private const int Max = 2048;
			private static RenderTarget2D shot;
			private static Vector2 from;
			private static float scale;

			/// <summary>
			/// Both settings must be on; with either off, the game's own limit and target size
			/// stand.
			/// </summary>
			private static bool On { get { return FixSettings.ResolutionFix && FixSettings.SaveScreenshots; } }

			/// <summary>
			/// The size limit the game reads a texture back at: lifted while the fix is on.
			/// </summary>
			public static int Limit(int limit)
			{
				return On ? int.MaxValue : limit;
			}

			/// <summary>
			/// The target the game builds for the shot: when the screen is larger than the limit,
			/// cropped to 16:9 around its centre and brought down to 1080p.
			/// </summary>
			public static RenderTarget2D Target(GraphicsDevice g, int w, int h, bool mip,
				SurfaceFormat format, DepthFormat depth, int samples, RenderTargetUsage usage)
			{
				// Cleared first, so a target built while the settings are off or the screen is
				// small never reports as capturing.
				shot = null;
				if (!On || (w <= Max && h <= Max))
					return new RenderTarget2D(g, w, h, mip, format, depth, samples, usage);
				// A 3440x1440 screen gives 30960 >= 23040, so the width is cut to 2560; k = 0.75
				// then gives a 1920x1080 target and an offset of (440, 0).
				int cw = w, ch = h;
				// Compare cross-multiplied so the crop stays in integers.
				if (cw * 9 >= ch * 16)
					cw = ch * 16 / 9;
				else
					ch = cw * 9 / 16;
				// Min keeps a crop shorter than 1080 rows at its own size instead of enlarging it.
				float k = Math.Min(1f, 1080f / ch);
				RenderTarget2D t = new RenderTarget2D(g, (int)Math.Round(cw * k), (int)Math.Round(ch * k),
					mip, format, depth, samples, usage);
				from = new Vector2((w - cw) / 2, (h - ch) / 2);
				scale = k;
				shot = t;
				return t;
			}

			/// <summary>
			/// The offset and scale come out even when the answer is false; it is true only while
			/// the target Target built is the first one bound.
			/// </summary>
			public static bool Capturing(GraphicsDevice g, out Vector2 at, out float k)
			{
				at = from;
				k = scale;
				if (shot == null)
					return false;
				var bound = g.GetRenderTargets();
				return bound.Length > 0 && ReferenceEquals(bound[0].RenderTarget, shot);
			}

			public static bool Capturing(GraphicsDevice g)
			{
				return Capturing(g, out _, out _);
			}

			/// <summary>
			/// The shot is taken: from here on the next target is an ordinary one again.
			/// </summary>
			public static Texture2D Taken(Texture2D picture)
			{
				shot = null;
				return picture;
			}
		}
	}
}
