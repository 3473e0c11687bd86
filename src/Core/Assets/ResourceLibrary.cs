/*
 * Wraps the resource DLL of one resolution, picked by FileName, and decodes each bitmap on first
 * request into a thread-safe cache keyed by name or by '#' plus the id. CellSize and Scale give
 * the art's grid size relative to the 8-pixel grid of the low resolution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;

namespace Thexder.Core.Assets
{
    /// <summary>
    /// One of the three resource libraries, one per screen resolution, with
    /// its bitmaps and strings.
    /// </summary>
    internal sealed class ResourceLibrary : IDisposable
    {
        private readonly PeResourceFile file;
        /// <summary>
        /// Case-insensitive keys match the upper-casing the PE lookup applies to names.
        /// </summary>
        private readonly ConcurrentDictionary<string, IndexedImage> cache = new(StringComparer.OrdinalIgnoreCase);

        private ResourceLibrary(ArtResolution resolution, PeResourceFile file)
        {
            Resolution = resolution;
            this.file = file;
            // Any value other than Low or Medium gets 12, so Scale comes out as 1, 1.25 or 1.5.
            CellSize = resolution switch
            {
                ArtResolution.Low => 8,
                ArtResolution.Medium => 10,
                _ => 12,
            };
        }

        public ArtResolution Resolution { get; }
        public int CellSize { get; }
        public double Scale => CellSize / 8d;

        public static string FileName(ArtResolution resolution) => resolution switch
        {
            ArtResolution.Low => "THEX640.DLL",
            ArtResolution.Medium => "THEX800.DLL",
            _ => "THEX1024.DLL",
        };

        /// <summary>
        /// Throws when the file is absent or not a PE image, and the file stays open until Dispose.
        /// </summary>
        public static ResourceLibrary Open(string dataDirectory, ArtResolution resolution)
            => new(resolution, PeResourceFile.Open(Path.Combine(dataDirectory, FileName(resolution))));

        /// <summary>Cheap check for which resolutions were shipped with the game.</summary>
        public static bool Exists(string dataDirectory, ArtResolution resolution)
            => File.Exists(Path.Combine(dataDirectory, FileName(resolution)));

        public bool HasBitmap(string name) => file.Contains(PeResourceFile.RtBitmap, name);
        public bool HasBitmap(int id) => file.Contains(PeResourceFile.RtBitmap, id);
        public IndexedImage Bitmap(string name)
            => cache.GetOrAdd(name, n => IndexedImage.FromDib(file.Read(PeResourceFile.RtBitmap, n), true));
        public IndexedImage Bitmap(int id)
            => cache.GetOrAdd("#" + id, _ => IndexedImage.FromDib(file.Read(PeResourceFile.RtBitmap, id), true));

        public IEnumerable<string> BitmapNames => file.Names(PeResourceFile.RtBitmap);
        /// <summary>
        /// Reads and decodes the string table again on every call, with no cache.
        /// </summary>
        public Dictionary<int, string> Strings() => file.ReadStringTable();

        /// <summary>Drops a decoded bitmap from the cache.</summary>
        public void Evict(int id) => cache.TryRemove("#" + id, out _);

        /// <summary>
        /// Closes the file, while images already in the cache stay usable.
        /// </summary>
        public void Dispose() => file.Dispose();
    }
}
