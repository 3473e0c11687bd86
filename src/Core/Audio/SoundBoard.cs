namespace Thexder.Core.Audio;

using System;
using System.Collections.Generic;
using System.Linq;
using Thexder.Core.Assets;
using Serilog;

/// <summary>
/// The game's sound table: 211 records of 53 bytes, each a zero-padded name plus three
/// <c>int32</c>s (playback interval in milliseconds, restart flag, speech flag). The interval is a
/// re-trigger limiter: a repeat inside the interval is dropped.
/// </summary>
internal sealed class SoundBoard {
    public const int NoSound = 0xFFFF;
    public const uint TableAddress = 0x499AE0;
    public const int RecordSize = 53;
    public const int SoundCount = 211;

    // Minimum re-trigger interval, in milliseconds, per sound channel. Channel 0 ignores it.
    private static readonly int[] ChannelIntervals = { 0, 1_000, 2_000 };

    private readonly SoundMixer mixer;
    private readonly Entry[] entries;
    private readonly Func<long> clock;
    private readonly long[] channelLast = new long[ChannelIntervals.Length];

    public bool SoundEnabled { get; set; } = true;
    public bool SpeechEnabled { get; set; } = true;

    public SoundBoard(SoundMixer mixer, IReadOnlyList<SoundRecord> records, Func<string, WaveFile> loadWave, Func<long>? clock = null) {
        this.mixer = mixer;
        this.clock = clock ?? (() => Environment.TickCount64);

        entries = new Entry[records.Count];
        for (int i = 0; i < records.Count; i++) {
            WaveFile? wave = loadWave(records[i].Name);
            entries[i] = new Entry(records[i], wave?.ToMonoFloat(), wave?.SampleRate ?? 22_050);
        }
        // Seeding every channel with the construction time means channels 1 and 2 stay silent
        // until their interval has passed since construction. Channel 0 has no interval, so it is
        // unaffected.
        Array.Fill(channelLast, this.clock());
    }

    /// <summary>The records, in id order.</summary>
    public IReadOnlyList<SoundRecord> Records => entries.Select(e => e.Record).ToArray();

    /// <summary>Reads the table from the game executable at its fixed virtual address.</summary>
    public static IReadOnlyList<SoundRecord> ReadTable(PeResourceFile exe) {
        // The table is read in one block: 211 × 53 = 11 183 bytes.
        byte[] raw = exe.ReadVirtual(TableAddress, SoundCount * RecordSize);
        SoundRecord[] records = new SoundRecord[SoundCount];
        for (int i = 0; i < SoundCount; i++) {
            ReadOnlySpan<byte> record = raw.AsSpan(i * RecordSize, RecordSize);
            // The name takes at most the first 9 bytes and is cut at the first NUL. With no NUL,
            // all 9 bytes form the name.
            int nul = record[..9].IndexOf((byte)0);
            string name = System.Text.Encoding.ASCII.GetString(record[..(nul < 0 ? 9 : nul)]);
            records[i] = new SoundRecord(
                i,
                name,
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(record[9..]),
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(record[17..]) != 0,
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(record[21..]) != 0);
        }
        return records;
    }

    /// <summary>Plays a sound, subject to its re-trigger interval.</summary>
    public void Play(int id, bool loop = false) {
        if (!Gate(id, out Entry? entry) || !IntervalElapsed(entry)) {
            return;
        }
        Start(entry, loop);
    }

    /// <summary>
    /// Plays a sound on a channel that has its own minimum re-trigger interval. A one-shot on
    /// channel 1 is played centred and attenuated.
    /// </summary>
    public void PlayChannel(int id, int channel, bool loop = false) {
        if (!Gate(id, out Entry? entry)) {
            return;
        }
        long now = clock();
        // The channel must be 0, 1 or 2, or the array lookups throw. An interval of 0 lets every
        // call through.
        if (ChannelIntervals[channel] != 0 && now - channelLast[channel] < ChannelIntervals[channel]) {
            return;
        }
        // The time is stamped only when a play gets through, so dropped calls do not extend the
        // block.
        channelLast[channel] = now;
        if (!loop && channel == 1) {
            // PlayAt applies the sound's own interval as well. Volume -600 is -6 dB, an amplitude
            // of about 0.5.
            PlayAt(id, 0, -600, false);
            return;
        }
        Start(entry, loop);
    }

    /// <summary>Plays a sound with an explicit pan and volume, both in hundredths of a decibel.</summary>
    public void PlayAt(int id, int pan, int volume, bool loop = false) {
        if (!Gate(id, out Entry? entry) || !IntervalElapsed(entry)) {
            return;
        }
        // Pan and Volume persist on the entry, so later Play and PlayChannel calls reuse the last
        // values set here.
        entry.Pan = pan;
        entry.Volume = volume;
        Start(entry, loop);
    }

    /// <summary>Positional play: pan from the x offset, attenuated by distance.</summary>
    public void PlayPositional(int id, int sourceX, int sourceY, int playerX, int playerY) {
        int dx = sourceX - playerX;
        // Each pixel of horizontal offset moves the pan by 0.45 dB. Pan saturates at ±10000 from
        // |dx| ≥ 223. Example: dx = 10, dy = 5 gives pan 450 and volume -675.
        int pan = Math.Clamp(dx * 45, -10000, 10000);
        // Volume is -0.45 dB per pixel of Manhattan distance. Even a source on the player plays at
        // -300, and from a distance of 45 it stays at -2000.
        int volume = Math.Clamp(-45 * (Math.Abs(sourceY - playerY) + Math.Abs(dx)), -2000, -300);
        PlayAt(id, pan, volume, loop: false);
    }

    public void Stop(int id) {
        if (id >= 0 && id < entries.Length && entries[id].Voice != 0) {
            mixer.Stop(entries[id].Voice);
            entries[id].Voice = 0;
        }
    }

    public void StopAll() {
        mixer.StopAll();
        foreach (Entry entry in entries) {
            entry.Voice = 0;
        }
    }

    private bool Gate(int id, out Entry? entry) {
        entry = null;
        // Speech needs both flags. Turning SoundEnabled off silences everything.
        if (!SoundEnabled || id < 0 || id >= entries.Length) {
            return false;
        }
        entry = entries[id];
        return entry.Samples != null && (!entry.Record.IsSpeech || SpeechEnabled);
    }

    private bool IntervalElapsed(Entry entry) {
        if (entry.Record.IntervalMs == 0) {
            return true;
        }
        long now = clock();
        // LastPlayed starts at long.MinValue / 2, so this subtraction cannot overflow and the
        // first play always passes.
        if (now - entry.LastPlayed < entry.Record.IntervalMs) {
            return false;
        }
        entry.LastPlayed = now;
        return true;
    }

    private void Start(Entry entry, bool loop) {
        // Voice 0 means no voice, because the mixer never issues handle 0.
        if (entry.Voice != 0 && mixer.IsPlaying(entry.Voice)) {
            // Restart sounds cut in; one-shots never overlap themselves.
            if (!entry.Record.Restart && !loop) {
                return;
            }
            mixer.Stop(entry.Voice);
        }
        // Volume and pan are hundredths of a dB, so amplitude is 10^(v/2000). Positive pan
        // attenuates only the left side: pan 450 gives a left gain of about 0.6.
        float level = MathF.Pow(10f, entry.Volume / 2000f);
        float left = level * (entry.Pan > 0 ? MathF.Pow(10f, -entry.Pan / 2000f) : 1f);
        float right = level * (entry.Pan < 0 ? MathF.Pow(10f, entry.Pan / 2000f) : 1f);
        // Speech gets priority 1, so it can evict effects when voices run out, but effects cannot
        // evict speech.
        entry.Voice = mixer.Play(
            entry.Samples!, entry.SampleRate, left, right,
            priority: entry.Record.IsSpeech ? 1 : 0, loop);
    }

    private sealed class Entry {
        public Entry(SoundRecord record, float[]? samples, int sampleRate) {
            Record = record;
            Samples = samples;
            SampleRate = sampleRate;
            if (samples == null) {
                Log.Warning("Sound {Name} (id {Id}) is missing", record.Name, record.Id);
            }
        }

        public SoundRecord Record { get; }
        public float[]? Samples { get; }
        public int SampleRate { get; }
        public int Voice { get; set; }
        public long LastPlayed { get; set; } = long.MinValue / 2;
        public int Pan { get; set; }
        public int Volume { get; set; }
    }
}
