/*
 * Gives mod icons a name of the form works:<mod id>:<id> and registers it with AssetStore. The
 * picture comes either from a file resolved through ModFiles.Resolve or from a texture plus a
 * source rectangle. Replace points a game icon's own name at a mod file instead of making a new
 * name. The item setters tie an item code to an icon name, together with the mod's Id.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// How mods add icons of their own, put them in place of the game's, and
    /// give them to items.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// An icon from the mod's folder. Returns the icon's name, for passing around.
        /// </summary>
        public static string Add(WorksMod mod, string id, string file)
        {
            // Prefixing with the mod's Id keeps two mods apart even when both pick the same id.
            // For example, mod "foo" with id "sword" gives "works:foo:sword", and repeating the
            // call yields the same name again.
            string name = "works:" + mod.Id + ":" + id;
            // The text "icon " + id goes to ModFiles.Resolve together with the file name, and Add
            // itself does no checking of the file.
            AssetStore.Icon(name, ModFiles.Resolve(mod, file, "icon " + id));
            return name;
        }

        /// <summary>A texture the mod generated itself, with a region of it if there is more than one icon in it.</summary>
        public static string Add(WorksMod mod, string id, Texture2D texture, Rectangle? source = null)
        {
            if (texture == null) throw new ArgumentNullException("texture");
            string name = "works:" + mod.Id + ":" + id;
            // With no source given, the whole texture becomes the icon, so a 64x32 texture gives
            // Rectangle(0, 0, 64, 32). A given region is passed on as is, without being checked
            // against the texture's size.
            AssetStore.Icon(name, texture, source.HasValue ? source.Value : new Rectangle(0, 0, texture.Width, texture.Height));
            return name;
        }

        /// <summary>
        /// Puts the picture from the mod's folder in place of the game's icon with this name.
        /// </summary>
        public static void Replace(WorksMod mod, string gameIconName, string file)
        {
            if (String.IsNullOrEmpty(gameIconName)) throw new ArgumentException("no icon name", "gameIconName");
            // Only the game icon name is checked here, and it is checked before the file is
            // resolved.
            AssetStore.IconAlias(mod.Id, gameIconName, ModFiles.Resolve(mod, file, "icon " + gameIconName));
        }

        /// <summary>The item with this code shows this picture from the mod's folder.</summary>
        public static void SetItemIcon(WorksMod mod, string itemCode, string file)
        {
            // The icon id becomes "item." + itemCode, so item "knife" from mod "foo" is named
            // works:foo:item.knife. The item code is only checked in SetItemIconName, after the
            // icon has already been added.
            SetItemIconName(mod, itemCode, Add(mod, "item." + itemCode, file));
        }

        /// <summary>The item with this code shows the icon with this name.</summary>
        public static void SetItemIconName(WorksMod mod, string itemCode, string iconName)
        {
            if (String.IsNullOrEmpty(itemCode)) throw new ArgumentException("no item code", "itemCode");
            if (String.IsNullOrEmpty(iconName)) throw new ArgumentException("no icon name", "iconName");
            AssetStore.ItemIcon(itemCode, iconName, mod.Id);
        }
    }
}
