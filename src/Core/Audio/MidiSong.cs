namespace Thexder.Core.Audio;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Midi;

/// <summary>
/// A Standard MIDI File (format 0 or 1) as the short messages to send, in time order, with their
/// times in milliseconds from the start. Meta and sysex events are not kept.
/// </summary>
internal sealed class MidiSong {
    private MidiSong(IReadOnlyList<(long TimeMs, int Message)> events, long lengthMs) {
        Events = events;
        LengthMs = lengthMs;
    }

    /// <summary>Packed as <c>status | data1 &lt;&lt; 8 | data2 &lt;&lt; 16</c>.</summary>
    public IReadOnlyList<(long TimeMs, int Message)> Events { get; }

    /// <summary>The time of the song's last event (its end of track included).</summary>
    public long LengthMs { get; }

    /// <exception cref="IOException">The file cannot be read.</exception>
    /// <exception cref="InvalidDataException">The file is not a Standard MIDI File.</exception>
    public static MidiSong Load(string path) {
        MidiFile file;
        try {
            file = new MidiFile(path, false);
        } catch (FormatException ex) {
            throw new InvalidDataException($"{path} is not a MIDI file", ex);
        }

        // All tracks merged by tick; OrderBy is stable, so events on one tick keep file order.
        var merged = Enumerable.Range(0, file.Tracks)
            .SelectMany(track => file.Events[track])
            .OrderBy(e => e.AbsoluteTime);
        var events = new List<(long, int)>();
        // The time is worked out per tempo segment: 500 000 µs a quarter note until the first
        // tempo event.
        double segmentMs = 0, msPerTick = 500_000 / 1000.0 / file.DeltaTicksPerQuarterNote;
        long segmentTick = 0, timeMs = 0;
        foreach (MidiEvent e in merged) {
            double ms = segmentMs + (e.AbsoluteTime - segmentTick) * msPerTick;
            timeMs = (long)Math.Round(ms);
            if (e is TempoEvent tempo) {
                segmentMs = ms;
                segmentTick = e.AbsoluteTime;
                msPerTick = tempo.MicrosecondsPerQuarterNote / 1000.0 / file.DeltaTicksPerQuarterNote;
            } else if (e.CommandCode < MidiCommandCode.Sysex) {
                events.Add((timeMs, e.GetAsShortMessage()));
            }
        }
        return new MidiSong(events, timeMs);
    }
}
