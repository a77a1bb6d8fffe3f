/*
 * Stand-in for FNA (not the real library): the content manager, which opens an asset's .xnb file
 * under its root folder and reads it. Only the one kind of asset the stand-in game has is read: an
 * uncompressed Texture2D in SurfaceFormat.Color, one level.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content
{
    public class ContentManager : IDisposable
    {
        public ContentManager(IServiceProvider serviceProvider) : this(serviceProvider, string.Empty) { }

        public ContentManager(IServiceProvider serviceProvider, string rootDirectory)
        {
            ServiceProvider = serviceProvider;
            RootDirectory = rootDirectory;
        }

        public IServiceProvider ServiceProvider { get; private set; }
        public string RootDirectory { get; set; }

        /// <summary>
        /// The asset read from OpenStream(assetName): the 'XNBw' header (version 5, not compressed,
        /// the file's size), one type reader (Texture2DReader), no shared resources, then the
        /// texture: format, width, height, level count and the one level's size and bytes.
        /// </summary>
        public virtual T Load<T>(string assetName)
        {
            using (var stream = OpenStream(assetName))
            using (var reader = new BinaryReader(stream, Encoding.UTF8))
            {
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "XNBw" || reader.ReadByte() != 5 || reader.ReadByte() != 0)
                    throw new InvalidDataException(assetName + " is not an uncompressed XNB file");
                reader.ReadInt32();
                if (reader.Read7BitEncodedInt() != 1 || !reader.ReadString().StartsWith("Microsoft.Xna.Framework.Content.Texture2DReader"))
                    throw new InvalidDataException(assetName + " is not a texture");
                reader.ReadInt32();
                reader.Read7BitEncodedInt();
                reader.Read7BitEncodedInt();
                if (reader.ReadInt32() != (int)SurfaceFormat.Color) throw new InvalidDataException(assetName + " is not in SurfaceFormat.Color");
                int width = reader.ReadInt32(), height = reader.ReadInt32();
                reader.ReadInt32();
                var bytes = reader.ReadBytes(reader.ReadInt32());
                var device = ((GraphicsDeviceManager)ServiceProvider.GetService(typeof(GraphicsDeviceManager))).GraphicsDevice;
                var texture = new Texture2D(device, width, height);
                texture.SetData(bytes);
                return (T)(object)texture;
            }
        }

        /// <summary>The asset's file: RootDirectory\assetName.xnb beside the program.</summary>
        protected virtual Stream OpenStream(string assetName)
        {
            return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootDirectory ?? string.Empty,
                assetName.Replace('\\', Path.DirectorySeparatorChar) + ".xnb"));
        }

        public void Dispose() { }
    }
}
