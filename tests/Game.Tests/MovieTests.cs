using System.Buffers.Binary;
using System.Diagnostics;
using Thexder.Core.Audio;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Feature.Video;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

/// <summary>
/// A 16x16 movie at 100 frames a second with 22050 Hz sound: an Indeo 3 key frame and an inter frame built on it,
/// both written by hand. Pixels are 7-bit samples; the spare line above the picture is grey 64.
/// </summary>
public sealed class MovieTests : IDisposable
{
    // Key frame, buffer 0. Luma: an intra cell (tree codes 2, 3) in mode 0 with codebook 0. Line 0 of its first
    // block adds dyads 128 (24, -55) and 150 (52, -61) to the grey line above (two-byte form: the second dyad
    // first); line 1 adds quad 240 - 195 = 45, dyads 45 / 7 = 6 (-3, 1) and 45 % 7 = 3 (-1, 3); 253 copies lines
    // 2-3 down. A run of 15 blocks (251, 15) copies each line above, so columns 0-3 keep line 1 to the bottom.
    private static readonly byte[] KeyLuma = [0, 0, 0, 0, 0b10_11_00_00, 0x00, 150, 128, 240, 253, 251, 15];

    private static readonly byte[] KeyChroma = [0, 0, 0, 0, 0b10_11_00_00, 0x00, 253];

    // Inter frame into buffer 1, codebook offset 16 and alt-quant 0x11, so mode 1 reads codebook 17 on both
    // lines. Vectors (0, 0) and (0, -8). The tree splits the plane into halves (code 1). The left half is an inter
    // cell (3, vector 0) with data (3) in mode 1 on the previous picture: line 0 adds dyads 70 (34, 20) and
    // 49 (-8, 24), line 1 quad 244 - 79 = 165, dyads 12 and 9 swapped to 9 (0, 6) and 12 (-6, 0), the rest is
    // copied. The right half (3, vector 1) is a null cell (2, 0) copied from 8 pixels to the left.
    private static readonly byte[] InterLuma =
        [2, 0, 0, 0, 0, 0, 0, 0xF8, 0b01_11_11_11, 0, 0x10, 49, 70, 244, 253, 251, 7, 1, 0b10_00_00_00];

    private static readonly byte[] InterChroma = [0, 0, 0, 0, 0b10_11_00_00, 0x10, 253];

    private static readonly int[] KeyTop = [88, 9, 116, 3];
    private static readonly int[] KeyRest = [85, 10, 115, 6];
    private static readonly int[] InterTop = [122, 29, 108, 27];
    private static readonly int[] InterSecond = [85, 16, 109, 6];

    private static readonly byte[] Sound = Enumerable.Range(0, 441).Select(i => (byte)(i * 7)).ToArray();

    private readonly DirectoryInfo directory = Directory.CreateTempSubdirectory();
    private readonly SoundMixer mixer = new();
    private readonly MoviePlayer player;
    private readonly string path;

    public MovieTests()
    {
        player = new(mixer);
        path = Path.Combine(directory.FullName, "movie.avi");
        AviWriter.Write(path, 16, 16, 100,
            [Frame(0, 0x0004, 0, 0x00, KeyLuma, KeyChroma), Frame(1, 0x0200, 16, 0x11, InterLuma, InterChroma)], Sound);
    }

    public void Dispose()
    {
        player.Dispose();
        directory.Delete(true);
    }

    [Fact]
    public void IndeoFramesDecodeToTheirPicturesAsTheSoundPlays()
    {
        Assert.True(player.Start(path));
        var output = new float[600];
        // 100 frames of sound: 4.5 ms, before the second picture at 10 ms.
        mixer.Read(output, 0, 200);
        Assert.True(player.Update());
        Assert.Equal(Picture(KeyPicture), player.Pixels);

        mixer.Read(output, 0, 400);
        Assert.True(player.Update());
        Assert.Equal(Picture(InterPicture), player.Pixels);
    }

    [Fact]
    public void EightBitSoundIsQueuedOnTheMixerStream()
    {
        Assert.True(player.Start(path));
        var output = new float[Sound.Length * 2];
        mixer.Read(output, 0, output.Length);
        for (var i = 0; i < Sound.Length; i++)
        {
            Assert.Equal((Sound[i] - 128) / 128f, output[i * 2]);
            Assert.Equal((Sound[i] - 128) / 128f, output[i * 2 + 1]);
        }
    }

    [Fact]
    public void WithNobodyReadingTheMixerTheMoviePlaysToItsEndOnce()
    {
        var finished = 0;
        player.Finished += () => finished++;
        Assert.True(player.Start(path));
        var clock = Stopwatch.StartNew();
        while (player.IsPlaying && clock.Elapsed < TimeSpan.FromSeconds(5))
        {
            player.Update();
            Thread.Sleep(1);
        }

        player.Update();
        Assert.Equal(1, finished);
        Assert.Equal(Picture(InterPicture), player.Pixels);
    }

    [Fact]
    public void PlayMovie_OfAFileThatWillNotOpen_MovesTheGameOnAtOnce()
    {
        var data = TestData.DataDirectory(files: new Dictionary<string, byte[]> { ["2w0.avi"] = [1, 2, 3] });
        var view = new FakeView();
        using var controller = new GameController(new GameSettings(), data, null, view);

        controller.Start();

        Assert.DoesNotContain("MovieStarted", view.Calls);
        Assert.Equal("ShowTitle", view.Calls[^1]);
        Assert.False(controller.Game.MoviePlaying);
    }

    [Fact]
    public void PlayMovie_TellsTheViewItStartedAndWhenItFinishedStopped()
    {
        var data = TestData.DataDirectory();
        File.Copy(path, Path.Combine(data, "2w0.avi"));
        var view = new FakeView();
        using var controller = new GameController(new GameSettings(), data, null, view);

        controller.Start();
        Assert.Equal(["MovieStarted"], view.Calls);
        PlayToTheEnd(controller);

        Assert.Equal(["MovieStarted", "MovieStopped", "ShowTitle"], view.Calls.Distinct());
    }

    [Fact]
    public void PlayMovie_WhoseSoundEndsFirst_FinishesWhileADeviceReadsTheMixer()
    {
        // 3 frames at 10 fps last 0.3 s, 3307.5 samples at 11025 Hz; the sound is one sample short.
        var data = TestData.DataDirectory();
        AviWriter.Write(Path.Combine(data, "2w0.avi"), 16, 16, 10,
            [Frame(0, 0x0004, 0, 0x00, KeyLuma, KeyChroma), [], []], new byte[3307], 11_025);
        var view = new FakeView();
        using var audio = new AudioService();
        using var controller = new GameController(new GameSettings(), data, audio, view);
        bool done = false;
        var device = new Thread(() =>
        {
            var buffer = new float[882];
            while (!Volatile.Read(ref done)) { audio.Mixer.Read(buffer, 0, buffer.Length); Thread.Sleep(20); }
        });
        device.Start();

        controller.Start();
        PlayToTheEnd(controller);
        Volatile.Write(ref done, true);
        device.Join();

        Assert.Equal(3307, audio.Mixer.StreamFramesPlayed);
        Assert.Equal("ShowTitle", view.Calls[^1]);
    }

    /// <summary>Updates the controller as the window's timer does until its movie ends, for at most five seconds.</summary>
    private static void PlayToTheEnd(GameController controller)
    {
        var clock = Stopwatch.StartNew();
        while (controller.Movie.IsPlaying && clock.Elapsed < TimeSpan.FromSeconds(5))
        {
            controller.Update(clock.ElapsedMilliseconds);
            Thread.Sleep(1);
        }
    }

    private static int KeyPicture(int x, int y) => x >= 4 ? 64 : y == 0 ? KeyTop[x] : KeyRest[x];

    private static int InterPicture(int x, int y) => x switch
    {
        < 4 => y == 0 ? InterTop[x] : y == 1 ? InterSecond[x] : KeyRest[x],
        >= 8 and < 12 => KeyPicture(x - 8, y),
        _ => 64,
    };

    /// <summary>BGRA of a picture with neutral chroma: each 7-bit sample doubled, then studio-swing luma to grey.</summary>
    private static byte[] Picture(Func<int, int, int> sample)
    {
        var pixels = new byte[16 * 16 * 4];
        for (var i = 0; i < 16 * 16; i++)
        {
            var grey = (byte)Math.Clamp((int)Math.Floor(1.164383 * (sample(i % 16, i / 16) * 2 - 16) + 0.5), 0, 255);
            pixels.AsSpan(i * 4, 4).Fill(grey);
            pixels[i * 4 + 3] = 0xFF;
        }

        return pixels;
    }

    /// <summary>
    /// The frame header (number, size, check, packed size) and a 16x16 picture header, then the luma segment and
    /// the same chroma segment twice; the last segment must start more than 16 bytes before the end.
    /// </summary>
    private static byte[] Frame(uint number, ushort flags, byte codebookOffset, byte altQuant, byte[] luma, byte[] chroma)
    {
        var frame = new byte[16 + 48 + luma.Length + chroma.Length * 2 + 16];
        var payloadSize = (uint)frame.Length - 16;
        var header = frame.AsSpan();
        BinaryPrimitives.WriteUInt32LittleEndian(header, number);
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], payloadSize);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], payloadSize ^ number ^ 0x4652_4D48);
        var payload = header[16..];
        BinaryPrimitives.WriteUInt16LittleEndian(payload, 0x20);
        BinaryPrimitives.WriteUInt16LittleEndian(payload[2..], flags);
        BinaryPrimitives.WriteUInt32LittleEndian(payload[4..], payloadSize * 8);
        payload[8] = codebookOffset;
        BinaryPrimitives.WriteUInt16LittleEndian(payload[12..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(payload[14..], 16);
        BinaryPrimitives.WriteInt32LittleEndian(payload[16..], 48);
        BinaryPrimitives.WriteInt32LittleEndian(payload[20..], 48 + luma.Length);
        BinaryPrimitives.WriteInt32LittleEndian(payload[24..], 48 + luma.Length + chroma.Length);
        payload[32] = altQuant;
        luma.CopyTo(payload[48..]);
        chroma.CopyTo(payload[(48 + luma.Length)..]);
        chroma.CopyTo(payload[(48 + luma.Length + chroma.Length)..]);
        return frame;
    }
}
