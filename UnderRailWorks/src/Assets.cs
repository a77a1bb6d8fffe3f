/*
 * Gives mods a small static front over AssetStore, where every member forwards straight to it.
 * Where a file is involved, the relative name is first joined onto the mod's folder with
 * Path.Combine. Both Replace overloads pass the mod's Id along with the game asset name. Game,
 * Export and the two name lists take no mod, because they read only the game's side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// How mods put their own artwork into the game, or take the game's own out.
    /// Files are named by their path within the mod's folder.
    /// </summary>
    public static class Assets
    {
        /// <summary>A picture from the mod's folder.</summary>
        public static Texture2D Texture(WorksMod mod, string file)
        {
            // The path is only joined here and is not checked for existence, so a missing file
            // reaches AssetStore.Load unchanged. Sound does the same for audio.
            return AssetStore.Load(Path.Combine(mod.Info.Folder, file));
        }

        /// <summary>A sound from the mod's folder.</summary>
        public static SoundEffect Sound(WorksMod mod, string file)
        {
            return AssetStore.LoadSound(Path.Combine(mod.Info.Folder, file));
        }

        /// <summary>
        /// Puts the picture from the mod's folder in place of the game's own
        /// under this name.
        /// </summary>
        public static void Replace(WorksMod mod, string gameAsset, string file)
        {
            // The file overload passes the combined path, while the other overload hands over the
            // texture object itself. Both send mod.Id first, so the store receives the owner of
            // each swap.
            AssetStore.Replace(mod.Id, gameAsset, Path.Combine(mod.Info.Folder, file));
        }

        /// <summary>Puts a picture the mod generated in place of the game's own.</summary>
        public static void Replace(WorksMod mod, string gameAsset, Texture2D texture)
        {
            AssetStore.Replace(mod.Id, gameAsset, texture);
        }

        /// <summary>The game's own picture under that name.</summary>
        public static Texture2D Game(string gameAsset)
        {
            return AssetStore.Game(gameAsset);
        }

        /// <summary>Writes the game's own picture under that name out as a PNG file.</summary>
        public static bool Export(string gameAsset, string pngFile)
        {
            // The bool result is returned from AssetStore.Export unchanged, so what false means is
            // decided there.
            return AssetStore.Export(gameAsset, pngFile);
        }

        /// <summary>The names of the pictures loaded so far.</summary>
        public static IList<string> Loaded { get { return AssetStore.LoadedNames(); } }

        /// <summary>The names of the game's own pictures, for finding names to put in Replace.</summary>
        public static IList<string> GameTextures { get { return AssetStore.GameNames().ToList(); } }
    }
}
