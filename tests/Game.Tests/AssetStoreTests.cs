/*
 * Checks how game files are taken from a disc image: IsoImage finds and copies files by path,
 * AssetStore.Restore copies only listed entries whose size and SHA-256 match, and FindImage picks
 * an image from a folder. Each test builds its images with IsoWriter in its own temporary
 * directory, which Dispose deletes with everything in it.
 */
namespace Game.Tests;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using Thexder.Services;
using Thexder.Utils;
using Xunit;

public sealed class AssetStoreTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public void IsoImage_FindsFilesInRootAndSubdirectoryWhateverTheCase()
    {
        var image = Path.Combine(dir, "disc.iso");
        // 3000 and 2500 bytes each span more than one 2048-byte ISO 9660 sector.
        IsoWriter.Write(image, new Dictionary<string, byte[]>
        {
            ["README.TXT"] = Encoding.ASCII.GetBytes("hello"),
            ["DATA/MAP.BIN"] = new byte[3000],
            ["DATA/LEVEL1.BIN"] = [.. Enumerable.Range(0, 2500).Select(i => (byte)i)],
        });
        using var iso = new IsoImage(image);

        Assert.Equal(5, iso.Find("readme.txt")?.Size);
        var level = iso.Find("data/Level1.bin");
        Assert.NotNull(level);
        var copy = Path.Combine(dir, "out", "level1.bin");
        // The out directory does not exist yet; CopyTo creates it.
        iso.CopyTo(level.Value, copy);
        Assert.Equal(Enumerable.Range(0, 2500).Select(i => (byte)i), File.ReadAllBytes(copy));
        Assert.Null(iso.Find("data/missing.bin"));
    }

    [Fact]
    public void Restore_CopiesMatchingFilesAndReportsTheRest()
    {
        var good = Encoding.ASCII.GetBytes("good data");
        var image = Path.Combine(dir, "disc.iso");
        IsoWriter.Write(image, new Dictionary<string, byte[]>
        {
            ["GOOD.BIN"] = good,
            ["DATA/SIZE.BIN"] = new byte[4],
            ["DATA/HASH.BIN"] = new byte[good.Length],
        });
        var game = Path.Combine(dir, "game");
        // One entry per outcome: intact, absent from the image, wrong size (the image holds 4
        // bytes, the entry expects 5), and right size with content that does not match the hash.
        var intact = new AssetStore.Entry("good.bin", good.Length, Hash(good));
        var absent = new AssetStore.Entry("data/absent.bin", 10, Hash(new byte[10]));
        var size = new AssetStore.Entry("data/size.bin", 5, Hash(new byte[5]));
        var hash = new AssetStore.Entry("data/hash.bin", good.Length, Hash(good));
        // A damaged copy already there stays untouched when the image cannot replace it.
        Directory.CreateDirectory(Path.Combine(game, "data"));
        File.WriteAllText(Path.Combine(game, "data", "size.bin"), "old");
        var progress = new Recorder();

        var failed = AssetStore.Restore(image, game, [intact, absent, size, hash], progress);

        // The failures come back in the order the entries were given.
        Assert.Equal([absent, size, hash], failed);
        Assert.Equal(good, File.ReadAllBytes(Path.Combine(game, "good.bin")));
        Assert.False(File.Exists(Path.Combine(game, "data", "absent.bin")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(game, "data", "size.bin")));
        // A hash mismatch leaves no file behind.
        Assert.False(File.Exists(Path.Combine(game, "data", "hash.bin")));
        Assert.Equal(1.0, progress.Values[^1]);
    }

    [Fact]
    public void FindImage_PicksTheFirstIsoOrNull()
    {
        File.WriteAllText(Path.Combine(dir, "notes.txt"), "");
        Assert.Null(AssetStore.FindImage(dir));

        File.WriteAllText(Path.Combine(dir, "b.iso"), "");
        File.WriteAllText(Path.Combine(dir, "A.iso"), "");
        // Both A.iso and b.iso qualify; A.iso is chosen, ahead of b.iso in name order whether or
        // not case is ignored.
        Assert.Equal(Path.Combine(dir, "A.iso"), AssetStore.FindImage(dir));
    }

    private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Records each reported value at once and in order, unlike Progress&lt;T&gt;, which posts to
    /// the captured synchronization context.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Values { get; } = [];

        public void Report(double value) => Values.Add(value);
    }
}
