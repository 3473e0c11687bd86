namespace Thexder.Core.Audio;

using System;
using System.Diagnostics;
using System.Threading;

/// <summary>
/// Plays a <see cref="MidiSong"/> on its own thread, handing every short message to the send
/// callback. The music volume scales each channel's volume controller (CC7).
/// </summary>
internal sealed class MidiSequencer : IDisposable {
    private const int ChannelVolume = 7;
    private const int AllNotesOff = 123;

    private readonly Action<int> send;
    // Every message is sent under this lock, so nothing from an old song follows Stop.
    private readonly object gate = new();
    // The song's own CC7 per channel; 100 is the General MIDI default.
    private readonly int[] songVolumes = new int[16];
    private float volume = 1f;
    private Thread? thread;
    // Bumped by every Stop; a play thread runs only while it still holds the current value.
    private int generation;

    public MidiSequencer(Action<int> send) {
        this.send = send;
        Array.Fill(songVolumes, 100);
    }

    public bool IsPlaying {
        get {
            lock (gate) {
                return thread != null;
            }
        }
    }

    /// <summary>From 0 to 1; applied at once and to later songs.</summary>
    public float Volume {
        set {
            lock (gate) {
                volume = value;
                SendVolumes();
            }
        }
    }

    /// <summary>Starts the song from its beginning, stopping the one playing.</summary>
    public void Play(MidiSong song, bool loop) {
        Stop();
        lock (gate) {
            Array.Fill(songVolumes, 100);
            SendVolumes();
            int current = generation;
            thread = new Thread(() => Run(song, loop, current)) { IsBackground = true, Name = "MIDI sequencer" };
            thread.Start();
        }
    }

    /// <summary>Stops the song and sends all notes off on every channel.</summary>
    public void Stop() {
        Thread? old;
        lock (gate) {
            generation++;
            old = thread;
            thread = null;
            Monitor.PulseAll(gate);
            for (int channel = 0; channel < 16; channel++) {
                send(0xB0 | channel | AllNotesOff << 8);
            }
        }
        old?.Join();
    }

    public void Dispose() => Stop();

    private void Run(MidiSong song, bool loop, int current) {
        var clock = Stopwatch.StartNew();
        long start = 0;
        lock (gate) {
            do {
                foreach ((long time, int message) in song.Events) {
                    if (!WaitUntil(clock, start + time, current)) {
                        return;
                    }
                    if ((message & 0xFFF0) == (0xB0 | ChannelVolume << 8)) {
                        songVolumes[message & 0xF] = message >> 16 & 0x7F;
                        SendVolume(message & 0xF);
                    } else {
                        send(message);
                    }
                }
                if (!WaitUntil(clock, start + song.LengthMs, current)) {
                    return;
                }
                start += song.LengthMs;
                // An empty song is not looped, which would spin.
            } while (loop && song.LengthMs > 0);
            thread = null;
        }
    }

    /// <summary>Waits, lock released, until the clock reaches the time; false once stopped.</summary>
    private bool WaitUntil(Stopwatch clock, long timeMs, int current) {
        long wait;
        while (current == generation && (wait = timeMs - clock.ElapsedMilliseconds) > 0) {
            Monitor.Wait(gate, (int)wait);
        }
        return current == generation;
    }

    private void SendVolumes() {
        for (int channel = 0; channel < 16; channel++) {
            SendVolume(channel);
        }
    }

    private void SendVolume(int channel) =>
        send(0xB0 | channel | ChannelVolume << 8 | (int)MathF.Round(songVolumes[channel] * volume) << 16);
}
