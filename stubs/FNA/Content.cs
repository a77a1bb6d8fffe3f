/*
 * Stand-in for FNA (not the real library): the content manager, which opens an asset's .xnb file
 * under its root folder.
 */
using System;
using System.IO;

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

        /// <summary>The asset's file: RootDirectory\assetName.xnb beside the program.</summary>
        protected virtual Stream OpenStream(string assetName)
        {
            return File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootDirectory ?? string.Empty, assetName + ".xnb"));
        }

        public void Dispose() { }
    }
}
