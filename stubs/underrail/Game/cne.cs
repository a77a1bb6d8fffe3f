/*
 * Stand-in for the game's type cne (not the real game): the game's resources: what it loaded, by
 * name (the first dictionary field, Works' asset store reads and writes it). GetResource<T>(name)
 * gives a loaded one, one not loaded yet being read the first time by the game's content manager
 * (a picture from data/<name>.xnb; GetResource<T>(name, fallback) gives the fallback when there
 * is no such file); a(name, resource) keeps one the game made itself (its fonts);
 * u0(texture) is a texture's hit mask, one bit a pixel, set where the pixel is not see-through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

public class cne
{
    private readonly Dictionary<string, object> loaded = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Texture2D, ecg> masks = new Dictionary<Texture2D, ecg>();
    private readonly ContentManager content;

    public cne(ContentManager content)
    {
        this.content = content;
    }

    /// <summary>Keeps a resource under its name.</summary>
    public void a(string name, object resource)
    {
        loaded[name] = resource;
    }

    /// <summary>The resource of that name; throws when there is none.</summary>
    public T GetResource<T>(string name) where T : class
    {
        object found;
        if (loaded.TryGetValue(name, out found)) return (T)found;
        var resource = content.Load<T>(name);
        loaded[name] = resource;
        return resource;
    }

    /// <summary>The resource of that name, or the fallback when there is none.</summary>
    public T GetResource<T>(string name, T fallback) where T : class
    {
        try { return GetResource<T>(name); }
        catch (IOException) { return fallback; }
    }

    /// <summary>The texture's hit mask.</summary>
    public ecg u0(Texture2D texture)
    {
        ecg mask;
        if (masks.TryGetValue(texture, out mask)) return mask;
        var pixels = new Color[texture.Width * texture.Height];
        texture.GetData(pixels);
        mask = new ecg { c = 1, d = texture.Width, e = texture.Height, b = new byte[(pixels.Length + 7) / 8] };
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].A != 0) mask.b[i / 8] |= (byte)(0x80 >> (i % 8));
        }
        masks[texture] = mask;
        return mask;
    }
}
