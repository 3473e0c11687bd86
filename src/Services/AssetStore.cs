namespace Thexder.Services;

using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Thexder.Utils;

/// <summary>
/// The game assets, listed with sizes and SHA-256 hashes.
/// The list is embedded in the build, so an installed copy can verify and repair itself
/// without network access, and restore its own files from the ISO a player already owns.
/// </summary>
internal static class AssetStore
{
    /// <summary>
    /// Path uses '/' separators and is relative to the game directory. Sha256 is hex text, compared
    /// without regard to case.
    /// </summary>
    public sealed record Entry(string Path, long Size, string Sha256);

    /// <summary>
    /// Read once, on first use of the class. A missing resource or an unparsable size throws there,
    /// wrapped in TypeInitializationException.
    /// </summary>
    public static IReadOnlyList<Entry> Manifest { get; } = LoadManifest();

    /// <summary>
    /// The files whose name, size, or content does not match. Size decides before any file is
    /// read, so a fresh copy is quick and a single changed file is caught by its hash.
    /// </summary>
    public static List<Entry> FindDamaged(string directory) =>
        [.. Manifest.AsParallel().Where(e => !IsIntact(directory, e)).OrderBy(e => e.Path)];

    /// <summary>
    /// An ISO file in a directory, with nothing said about its name.
    /// </summary>
    public static string? FindImage(string isoDirectory) =>
        !Directory.Exists(isoDirectory) ? null
        : Directory.EnumerateFiles(isoDirectory, "*.iso").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).FirstOrDefault();

    /// <summary>
    /// Copies each requested file out of an ISO 9660 image the player already owns, checking
    /// each one's hash before keeping it. Returns what could not be restored — a copy that
    /// is something else in between would otherwise pass the next completeness check.
    /// </summary>
    public static List<Entry> Restore(
        string image, string directory, IReadOnlyList<Entry> files, IProgress<double>? progress = null)
    {
        var missing = new List<Entry>();
        // At least 1, so an empty list or all zero-size files never divide by zero.
        var total = Math.Max(1, files.Sum(f => f.Size));
        var done = 0L;
        using var iso = new IsoImage(image);
        foreach (var entry in files)
        {
            var target = Target(directory, entry);
            var where = iso.Find(entry.Path);
            // A file absent from the image, or of another size there, is reported without copying
            // anything.
            if (where is not { } extent || extent.Size != entry.Size)
            {
                missing.Add(entry);
            }
            else
            {
                iso.CopyTo(extent, target);
                if (!IsIntact(directory, entry))
                {
                    missing.Add(entry);
                    // The copy that failed its hash is removed rather than left beside the good
                    // files.
                    File.Delete(target);
                }
            }
            // Skipped and failed files still count, so progress always ends at 1.0. For example,
            // sizes 100 and 300 report 0.25, then 1.0.
            done += entry.Size;
            progress?.Report((double)done / total);
        }
        return missing;
    }

    private static bool IsIntact(string directory, Entry entry)
    {
        var info = new FileInfo(Target(directory, entry));
        // The cheap size check comes first, so only a file that could match gets hashed.
        if (!info.Exists || info.Length != entry.Size)
        {
            return false;
        }
        using var stream = info.OpenRead();
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private static string Target(string directory, Entry entry) =>
        Path.Combine(directory, entry.Path.Replace('/', Path.DirectorySeparatorChar));

    private static List<Entry> LoadManifest()
    {
        using var stream = typeof(AssetStore).Assembly.GetManifestResourceStream("Thexder.assets.txt")
            ?? throw new InvalidOperationException("The asset list is missing from the build.");
        using var reader = new StreamReader(stream);
        var entries = new List<Entry>();
        while (reader.ReadLine() is { } line)
        {
            // A count of 3 lets the path, the last field, contain spaces. Lines read as "hash size
            // path", and lines with fewer fields are skipped.
            var fields = line.Split(' ', 3);
            if (fields.Length == 3)
            {
                entries.Add(new Entry(fields[2], long.Parse(fields[1], CultureInfo.InvariantCulture), fields[0]));
            }
        }
        return entries;
    }
}
