/*
 * Checks the readers of game data against bytes written by TestData builders: a PE resource
 * library with bitmaps, strings and a sound table at a fixed virtual address, a truncated PE, a
 * level file, WAV files, rectangle overlap and the command-line options. Each test writes into a
 * fresh directory or parses bytes directly, reads them back through the real reader, and compares
 * fields or the exact exception and message.
 */
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;
using Thexder.Core.Game;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

public class AssetReaderTests
{
    [Fact]
    public void ResourceImageGivesBackBitmapsStringsAndVirtualBytes()
    {
        var named = new IndexedImage(5, 3, Enumerable.Range(1, 15).Select(i => (byte)i).ToArray());
        var numbered = new IndexedImage(2, 2, [9, 8, 7, 6]);
        var strings = new Dictionary<int, string> { [3] = "three", [300] = "three hundred", [315] = "last" };
        string dir = TestData.NewDirectory();
        File.WriteAllBytes(Path.Combine(dir, ResourceLibrary.FileName(ArtResolution.Low)), TestData.Pe(
            [TestData.Bitmap("Sprite", named), TestData.Bitmap(601, numbered), .. TestData.Strings(strings)],
            SoundBoard.TableAddress,
            TestData.SoundTable([new SoundRecord(4, "BOOM", 250, true, false), new SoundRecord(210, "SPEAKING9", 0, false, true)])));

        using (var library = ResourceLibrary.Open(dir, ArtResolution.Low))
        {
            // The bitmap was stored as "Sprite" and is fetched as "sprite", so named lookups match
            // regardless of case.
            var sprite = library.Bitmap("sprite");
            Assert.Equal((5, 3), (sprite.Width, sprite.Height));
            Assert.Equal(named.Pixels, sprite.Pixels);
            Assert.Equal(TestData.Colors().Colors, sprite.Palette!.Colors);
            Assert.Equal(numbered.Pixels, library.Bitmap(601).Pixels);
            // Only 601 and the named bitmap exist, so the neighbouring id 600 must report absent.
            Assert.False(library.HasBitmap(600));
            Assert.Equal(strings, library.Strings());
        }

        // The sound table is not fetched through the library but read from the raw PE at
        // SoundBoard.TableAddress, hence the second open of the same file.
        using var exe = PeResourceFile.Open(Path.Combine(dir, ResourceLibrary.FileName(ArtResolution.Low)));
        var table = SoundBoard.ReadTable(exe);
        Assert.Equal(new SoundRecord(4, "BOOM", 250, true, false), table[4]);
        Assert.Equal(new SoundRecord(210, "SPEAKING9", 0, false, true), table[210]);
        // Id 5 was never written, yet it yields an entry with an empty name, so the table is
        // indexed by id and has room for the gaps.
        Assert.Equal("", table[5].Name);
    }

    [Fact]
    public void TruncatedPeHeaderIsRefused()
    {
        string path = Path.Combine(TestData.NewDirectory(), "SHORT.DLL");
        // Keeping only the first 150 bytes cuts the headers short; the refusal must come as
        // EndOfStreamException.
        File.WriteAllBytes(path, TestData.Pe([])[..150]);
        Assert.Throws<EndOfStreamException>(() => PeResourceFile.Open(path));
    }

    [Fact]
    public void LevelLoadsHeaderCellsEnemiesAndPlayer()
    {
        string path = Path.Combine(TestData.NewDirectory(), LevelFile.FileName(2, 3));
        File.WriteAllBytes(path, TestData.Level(
            h => { h.StartX = 12; h.TileSheet = 7; h.Par = 90_000; },
            map => { map.SetTile(map.Index(319, 67), 44); map.SetB3(map.Index(0, 0), 5); },
            [new EnemyRecord(), new EnemyRecord { State = EnemyRecord.Alive, X = 40, Y = 20, Type = 9 }],
            p => { p.X = 30; p.Y = 11; p.Energy = 77; }));

        var level = LevelFile.Load(path);

        var header = new LevelHeader();
        header.Load(level.Header);
        // The header action does not set the version, so 3 is TestData.Level's default, the one
        // the reader accepts.
        Assert.Equal((3, 12, 7, 90_000), (header.Version, header.StartX, header.TileSheet, header.Par));
        var map = new CellMap();
        map.Load(level.Cells);
        Assert.Equal(44, map.Tile(319, 67));
        Assert.Equal(5, map.ObjectType(0));
        var enemy = EnemyRecord.ReadArray(level.Enemies, LevelFile.EnemyCount)[1];
        Assert.Equal((1u, 40, 20, 9), (enemy.State, enemy.X, enemy.Y, enemy.Type));
        var player = new PlayerState();
        player.Read(level.Thexder);
        Assert.Equal((30, 11, 77), (player.X, player.Y, player.Energy));
    }

    [Fact]
    public void LevelOfAnotherVersionIsRefused()
    {
        var error = Assert.Throws<InvalidDataException>(() => LevelFile.Parse(TestData.Level(h => h.Version = 2), "W01L01.THL"));
        Assert.Contains("version 2", error.Message);
    }

    [Fact]
    public void WaveLoads()
    {
        string path = Path.Combine(TestData.NewDirectory(), "boom.wav");
        // Two stereo 16-bit frames, little-endian: 0x4000 and 0x2000 are 0.5 and 0.25 of full
        // scale and average to 0.375; 0xC000 and 0 are -0.5 and 0 and average to -0.25.
        File.WriteAllBytes(path, TestData.Wave([0, 0x40, 0, 0x20, 0, 0xC0, 0, 0], 11_025, channels: 2, bitsPerSample: 16));

        var wave = WaveFile.Load(path);

        Assert.Equal(("BOOM", 11_025, 2, 16, 2), (wave.Name, wave.SampleRate, wave.Channels, wave.BitsPerSample, wave.FrameCount));
        Assert.Equal(new[] { 0.375f, -0.25f }, wave.ToMonoFloat());
    }

    [Theory]
    [InlineData(3, 16, "not PCM")]
    [InlineData(1, 24, "no usable PCM data")]
    public void UnsupportedWaveIsRefused(int format, int bits, string message)
    {
        // Format tag 3 is IEEE float in the WAVE standard; 24-bit PCM is refused with a different
        // message.
        var error = Assert.Throws<InvalidDataException>(() => WaveFile.Parse("X", TestData.Wave(new byte[12], bitsPerSample: bits, format: format)));
        Assert.Contains(message, error.Message);
    }

    [Theory]
    [InlineData(20, 0)]
    [InlineData(0, 20)]
    public void DisjointRectanglesIntersectEmpty(int x, int y)
    {
        var overlap = new Rect(0, 0, 10, 10).Intersect(new Rect(x, y, 10, 10));
        Assert.True(overlap.IsEmpty);
        Assert.Equal((0, 0), (overlap.Width, overlap.Height));
    }

    [Fact]
    public void OptionsAcceptTheDocumentedFlags()
    {
        // --ui-script takes two values, a directory then a script, since a stray plain argument is
        // refused as an unknown option; "--LEVEL" shows that flag names ignore case.
        var options = GameOptions.Parse(["--world", "10", "--LEVEL", "5", "--mute", "--fullscreen", "--kiosk", "--ui-script", "/tmp/shots", "script.txt"]);
        Assert.Equal((10, 5), (options.World, options.Level));
        Assert.True(options.Mute && options.Fullscreen && options.Kiosk);
        Assert.Equal(("/tmp/shots", "script.txt"), (options.UiScriptDir, options.UiScript));
    }

    [Theory]
    [InlineData("--world 11", "--world must be a number from 1 to 10.")]
    [InlineData("--level", "--level needs a value.")]
    [InlineData("--mute stray", "Unknown option stray.")]
    public void OptionsRefuseABadFlag(string line, string message)
    {
        var error = Assert.Throws<ArgumentException>(() => GameOptions.Parse(line.Split(' ')));
        Assert.Equal(message, error.Message);
    }
}
