/*
 * Stand-in for the game's type cne (not the real game): the game's resources: what it loaded, by
 * name (the first dictionary field, Works' asset store reads and writes it). GetResource<T>(name)
 * gives a loaded one, a picture (Texture2D) being loaded from data/<name>.png the first time
 * (GetResource<T>(name, fallback) gives the fallback instead of failing); a(name, resource) keeps
 * one the game made itself (its fonts);
 * u0(texture) is a texture's hit mask, one bit a pixel, set where the pixel is not see-through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class cne
{
    private readonly Dictionary<string, object> loaded = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Texture2D, ecg> masks = new Dictionary<Texture2D, ecg>();
    private readonly GraphicsDevice device;

    public cne(GraphicsDevice device)
    {
        this.device = device;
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
        var file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name.Replace('\\', Path.DirectorySeparatorChar) + ".png");
        if (typeof(T) != typeof(Texture2D) || !File.Exists(file)) throw new FileNotFoundException("no resource " + name, file);
        Texture2D texture;
        using (var stream = File.OpenRead(file)) texture = Texture2D.FromStream(device, stream);
        loaded[name] = texture;
        return (T)(object)texture;
    }

    /// <summary>The resource of that name, or the fallback when there is none.</summary>
    public T GetResource<T>(string name, T fallback) where T : class
    {
        try { return GetResource<T>(name); }
        catch (FileNotFoundException) { return fallback; }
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
