/*
 * Tests MIDI loading, the timed sequencer, the choice of level music and the sound board.
 * WriteSong builds a small two-track song file on disk. Sequencer tests pass Record as the output,
 * which stamps each packed message with the milliseconds from a stopwatch, and WaitFor polls until
 * playback reaches the state under test. Checks on note spacing allow lateness but not earliness.
 */
using System.Diagnostics;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Feature.Audio;
using Thexder.Services;
using Xunit;

namespace Game.Tests;

/// <summary>
/// The song of <see cref="WriteSong"/>: format 1, 10 ticks a quarter note. Track 0 sets 100 000 µs a quarter note
/// (10 ms a tick), from tick 10 200 000 µs (20 ms a tick). Track 1, channel 0: volume 80 and note 60 on at tick 0,
/// note 60 off at tick 10, note 62 on and off at tick 20.
/// </summary>
public sealed class MusicTests
{
    /// <summary>
    /// Packed short messages put the status in the low byte, the first data byte in bits 8 to 15
    /// and the second in bits 16 to 23. 0xB0 with controller 7 is channel volume, 0x90 is note on
    /// and 0x80 is note off.
    /// </summary>
    private const int Volume80 = 0xB0 | 7 << 8 | 80 << 16;
    private const int On60 = 0x90 | 60 << 8 | 100 << 16;
    private const int Off60 = 0x80 | 60 << 8 | 64 << 16;
    private const int On62 = 0x90 | 62 << 8 | 100 << 16;
    private const int Off62 = 0x80 | 62 << 8 | 64 << 16;

    private readonly string dir = TestData.NewDirectory();
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Every access takes a lock, because messages arrive from the sequencer while the test polls
    /// the list.
    /// </summary>
    private readonly List<(long Ms, int Message)> sent = new();

    [Fact]
    public void Load_MergesTracksInTimeOrderWithTempoChanges()
    {
        MidiSong song = MidiSong.Load(WriteSong());

        // Tick 10 at 10 ms a tick is 100 ms, and the next 10 ticks at 20 ms a tick add 200, giving
        // 300. Events at the same time keep their track order.
        Assert.Equal(new (long, int)[] { (0, Volume80), (0, On60), (100, Off60), (300, On62), (300, Off62) }, song.Events);
    }

    [Fact]
    public void Load_BrokenFile_IsInvalidData()
    {
        string path = Path.Combine(dir, "broken.mid");
        File.WriteAllText(path, "not a song at all");

        Assert.Throws<InvalidDataException>(() => MidiSong.Load(path));
    }

    [Fact]
    public void Play_SendsTheNotesInOrderAtTheirSpacing()
    {
        using var sequencer = new MidiSequencer(Record);

        sequencer.Play(MidiSong.Load(WriteSong()), loop: false);
        WaitFor(() => !sequencer.IsPlaying);

        var notes = Notes();
        Assert.Equal(new[] { On60, Off60, On62, Off62 }, notes.Select(n => n.Message));
        // Due 100 ms and 200 ms apart. A send can only come late; the slack allows for a late first one.
        Assert.True(notes[1].Ms - notes[0].Ms >= 60, $"{notes[1].Ms - notes[0].Ms} ms");
        // The second gap is due at 200 ms.
        Assert.True(notes[2].Ms - notes[1].Ms >= 150, $"{notes[2].Ms - notes[1].Ms} ms");
    }

    [Fact]
    public void Play_Looping_RepeatsUntilStopSilencesEveryChannel()
    {
        using var sequencer = new MidiSequencer(Record);

        sequencer.Play(MidiSong.Load(WriteSong()), loop: true);
        WaitFor(() => Notes().Count >= 8);
        Assert.True(sequencer.IsPlaying);
        sequencer.Stop();

        Assert.False(sequencer.IsPlaying);
        var notes = Notes().Select(n => n.Message).ToList();
        // A looped pass repeats the first pass note for note.
        Assert.Equal(notes[..4], notes[4..8]);
        // Stop ends with controller 123, all notes off, on each of the 16 channels, in channel
        // order.
        lock (sent)
            Assert.Equal(Enumerable.Range(0, 16).Select(channel => 0xB0 | channel | 123 << 8), sent[^16..].Select(m => m.Message));
    }

    [Fact]
    public void Volume_ScalesTheChannelVolumesAtOnce()
    {
        using var sequencer = new MidiSequencer(Record);
        // Volume scales the channel volume messages: 0.5 turns the song's 80 into 40 and the
        // default 100 into 50.
        sequencer.Volume = 0.5f;

        sequencer.Play(MidiSong.Load(WriteSong()), loop: false);
        WaitFor(() => !sequencer.IsPlaying);
        // The song sets channel 0 to 80; the other channels keep the default 100.
        Assert.Equal(40, LastVolume(0));
        Assert.Equal(50, LastVolume(1));

        // Raising the volume resends the unscaled values at once, with no song playing.
        sequencer.Volume = 1f;
        Assert.Equal(80, LastVolume(0));
        Assert.Equal(100, LastVolume(15));
    }

    [Fact]
    public void PlayLevel_PrefersTheGmFileAndPlaysNothingWithoutOne()
    {
        using var sequencer = new MidiSequencer(Record);
        var player = new MusicPlayer(sequencer, dir);
        Directory.CreateDirectory(Path.Combine(dir, "MDS"));
        // World 3, level 5 maps to two-digit names under MDS, and the GM variant is preferred.
        File.Copy(WriteSong(), Path.Combine(dir, "MDS", "W03L05GM.MID"));
        // Were the plain file chosen, it would fail to load and nothing would play.
        File.WriteAllText(Path.Combine(dir, "MDS", "W03L05.MID"), "broken");

        player.PlayLevel(3, 5);
        Assert.True(sequencer.IsPlaying);

        // Level 6 has no file, so the music stops rather than carrying on with the last song.
        player.PlayLevel(3, 6);
        Assert.False(sequencer.IsPlaying);
    }

    [Fact]
    public void AudioService_WithoutDevices_StillPlaysSilently()
    {
        using var audio = new AudioService();

        audio.Music.Play(MidiSong.Load(WriteSong()), loop: true);
        Assert.True(audio.Music.IsPlaying);
    }

    [Fact]
    public void SoundBoard_PlaysTheTablesWaveThroughTheMixer()
    {
        string exePath = Path.Combine(dir, "game.exe");
        // A PE file whose sound table, at the address SoundBoard reads, holds one record, number
        // 3, named BEEP.
        File.WriteAllBytes(exePath, TestData.Pe([], SoundBoard.TableAddress,
            TestData.SoundTable([new SoundRecord(3, "BEEP", 0, false, false)])));
        File.WriteAllBytes(Path.Combine(dir, "BEEP.WAV"), TestData.Wave([192, 64, 160, 96]));
        using var exe = PeResourceFile.Open(exePath);
        var mixer = new SoundMixer();
        var board = new SoundBoard(mixer, SoundBoard.ReadTable(exe), name =>
        {
            string path = Path.Combine(dir, name + ".WAV");
            // The loader returns null for names that have no wave file on disk.
            return File.Exists(path) ? WaveFile.Load(path) : null!;
        });
        var buffer = new float[8];

        // Entry 0 has an empty name, so no sound.
        board.Play(0);
        mixer.Read(buffer, 0, buffer.Length);
        Assert.All(buffer, sample => Assert.Equal(0f, sample));

        board.Play(3);
        mixer.Read(buffer, 0, buffer.Length);
        // Eight-bit samples map to (s - 128) / 128, so 192 gives 0.5 and 96 gives -0.25, and each
        // value is written to both channels of the stereo buffer.
        Assert.Equal(new[] { 0.5f, 0.5f, -0.5f, -0.5f, 0.25f, 0.25f, -0.25f, -0.25f }, buffer);
    }

    private void Record(int message)
    {
        lock (sent)
            sent.Add((clock.ElapsedMilliseconds, message));
    }

    private List<(long Ms, int Message)> Notes()
    {
        // Masking with 0xE0 keeps statuses 0x80 to 0x9F, which are note off and note on on any
        // channel.
        lock (sent)
            return sent.Where(m => (m.Message & 0xE0) == 0x80).ToList();
    }

    private int LastVolume(int channel)
    {
        // Matches control change 7 on the given channel and returns its value byte.
        lock (sent)
            return sent.Last(m => (m.Message & 0xFFFF) == (0xB0 | channel | 7 << 8)).Message >> 16;
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 5 ms and fails the test after 10 seconds.
        var waited = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(waited.ElapsedMilliseconds < 10_000, "timed out");
            Thread.Sleep(5);
        }
    }

    private string WriteSong()
    {
        // Tempo track: delta 0 sets 100 000 µs, delta 10 sets 200 000 µs, and delta 10 ends the
        // track.
        byte[] tempo = [0, 0xFF, 0x51, 3, 0x01, 0x86, 0xA0, 10, 0xFF, 0x51, 3, 0x03, 0x0D, 0x40, 10, 0xFF, 0x2F, 0];
        byte[] notes =
        [
            0, 0xB0, 7, 80, 0, 0x90, 60, 100, 10, 0x80, 60, 64,
            10, 0x90, 62, 100, 0, 0x80, 62, 64, 0, 0xFF, 0x2F, 0,
        ];
        // The header gives length 6, format 1, two tracks and 10 ticks a quarter note. Each track
        // length is a single byte, so each track must stay under 256 bytes.
        byte[] file =
        [
            .. "MThd"u8, 0, 0, 0, 6, 0, 1, 0, 2, 0, 10,
            .. "MTrk"u8, 0, 0, 0, (byte)tempo.Length, .. tempo,
            .. "MTrk"u8, 0, 0, 0, (byte)notes.Length, .. notes,
        ];
        string path = Path.Combine(dir, "song.mid");
        File.WriteAllBytes(path, file);
        return path;
    }
}
