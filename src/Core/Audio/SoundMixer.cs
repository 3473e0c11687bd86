/*
 * Mixes sample voices and one queued mono stream into interleaved stereo floats at 22 050 Hz. Play
 * adds voices under a shared lock, evicting by priority and age when MaxVoices is reached, and
 * returns a handle for IsPlaying and Stop. Read clears the buffer, lets each voice add itself,
 * drops finished voices, appends the stream and clips every sample to -1..1. The stream is started
 * with BeginStream, fed with QueueStream and cut off with EndStream.
 */
namespace Thexder.Core.Audio;

using System;
using System.Collections.Generic;

/// <summary>
/// Sample-rate-scaling voice mixer producing stereo float at <see cref="OutputRate"/>. A voice's
/// position advances by <c>sourceRate / outputRate</c> per output frame and the mix is linearly
/// interpolated.
/// </summary>
internal sealed class SoundMixer {
    public const int OutputRate = 22_050;
    public const int OutputChannels = 2;

    /// <summary>
    /// Every member that touches the voice list or the stream state takes this lock, so Read never
    /// sees a half-changed voice list or queue.
    /// </summary>
    private readonly object gate = new();
    private readonly List<Voice> voices = new();
    private readonly Queue<float[]> streamBlocks = new();
    /// <summary>
    /// The current stream block and the read position inside it, in source samples. The position
    /// keeps its fraction across blocks.
    /// </summary>
    private float[]? streamBlock;
    private int streamRate = 22_050;
    private double streamPosition;
    private long streamFramesPlayed;
    private int nextHandle = 1;

    public float EffectsVolume { get; set; } = 1f;
    public float StreamVolume { get; set; } = 1f;

    public SoundMixer(int maxVoices = 16) {
        MaxVoices = maxVoices;
    }

    public int MaxVoices { get; }

    /// <summary>
    /// Source frames the stream has consumed from queued blocks. Derived from samples played,
    /// not wall time.
    /// </summary>
    public long StreamFramesPlayed {
        get {
            lock (gate) {
                return streamFramesPlayed;
            }
        }
    }

    /// <summary>
    /// Starts a voice and returns its handle. When every voice slot is busy the oldest voice
    /// at or below <paramref name="priority"/> is stopped; if all slots hold higher-priority
    /// voices the request is dropped (handle 0).
    /// </summary>
    public int Play(float[] samples, int sampleRate, float volume = 1f, int priority = 0, bool loop = false) {
        return Play(samples, sampleRate, volume, volume, priority, loop);
    }

    public int Play(float[] samples, int sampleRate, float leftGain, float rightGain, int priority, bool loop) {
        lock (gate) {
            if (voices.Count >= MaxVoices) {
                int victim = -1;
                for (int i = 0; i < voices.Count; i++) {
                    // Picks the voice with the smallest start tick among those at or below the
                    // requested priority; with equal ticks, the earliest in the list wins. A
                    // priority-1 request can therefore replace a priority-0 voice, but not the
                    // other way round.
                    if (voices[i].Priority <= priority && (victim < 0 || voices[i].Started < voices[victim].Started)) {
                        victim = i;
                    }
                }
                if (victim < 0) {
                    return 0;
                }
                voices.RemoveAt(victim);
            }
            // The step is source frames per output frame: an 11 025 Hz sound gets 0.5 and spans
            // twice as many output frames.
            var voice = new Voice(nextHandle++, samples, sampleRate / (double)OutputRate,
                leftGain, rightGain, priority, loop, Environment.TickCount64);
            voices.Add(voice);
            return voice.Handle;
        }
    }

    public bool IsPlaying(int handle) {
        lock (gate) {
            return voices.Exists(v => v.Handle == handle);
        }
    }

    public void Stop(int handle) {
        lock (gate) {
            voices.RemoveAll(v => v.Handle == handle);
        }
    }

    public void StopAll() {
        lock (gate) {
            voices.Clear();
        }
    }

    /// <summary>
    /// Begins a queued stream of mono float blocks. Blocks are resampled to the output rate the
    /// same way voices are.
    /// </summary>
    public void BeginStream(int sampleRate) {
        lock (gate) {
            streamBlocks.Clear();
            streamBlock = null;
            streamPosition = 0;
            streamRate = sampleRate;
            streamFramesPlayed = 0;
        }
    }

    public void QueueStream(float[] monoSamples) {
        lock (gate) {
            streamBlocks.Enqueue(monoSamples);
        }
    }

    public void EndStream() {
        lock (gate) {
            streamBlocks.Clear();
            streamBlock = null;
        }
    }

    /// <summary>Fills an interleaved stereo buffer.</summary>
    public int Read(float[] buffer, int offset, int count) {
        Array.Clear(buffer, offset, count);
        // count is in floats and each stereo frame takes two, so 1 024 floats mix 512 frames.
        int frames = count / OutputChannels;
        lock (gate) {
            for (int i = voices.Count - 1; i >= 0; i--) {
                if (!voices[i].Mix(buffer, offset, frames, EffectsVolume)) {
                    voices.RemoveAt(i);
                }
            }
            MixStream(buffer, offset, frames);
        }
        // Final clip prevents multiple playbacks from blasting
        for (int i = offset; i < offset + count; i++) {
            float v = buffer[i];
            buffer[i] = v > 1f ? 1f : v < -1f ? -1f : v;
        }
        return count;
    }

    private void MixStream(float[] buffer, int offset, int frames) {
        double step = streamRate / (double)OutputRate;
        for (int f = 0; f < frames; f++) {
            // Moves to the next queued block when the current one is used up, keeping the
            // overshoot. For example, position 100.5 past a 100-sample block becomes 0.5 in the
            // next.
            while (streamBlock == null || streamPosition >= streamBlock.Length) {
                if (streamBlock != null) {
                    streamPosition -= streamBlock.Length;
                }
                // With nothing queued, the rest of this buffer gets no stream and the next queued
                // block starts from position 0.
                if (!streamBlocks.TryDequeue(out streamBlock)) {
                    streamBlock = null;
                    streamPosition = 0;
                    return;
                }
            }
            // Stream samples are taken at the integer part of the position, without interpolation,
            // and added equally to both channels.
            int index = (int)streamPosition;
            float sample = streamBlock[index] * StreamVolume;
            buffer[offset + f * 2] += sample;
            buffer[offset + f * 2 + 1] += sample;
            double before = streamPosition;
            streamPosition += step;
            // Counts whole source samples crossed. With a step of 0.5, going from 0.5 to 1.0 adds
            // 1, and going from 1.0 to 1.5 adds none.
            streamFramesPlayed += (long)streamPosition - (long)before;
        }
    }

    private sealed class Voice {
        private readonly float[] samples;
        private readonly double step;
        private readonly float left;
        private readonly float right;
        private readonly bool loop;
        private double position;

        public Voice(int handle, float[] samples, double step, float left, float right, int priority, bool loop, long started) {
            Handle = handle;
            this.samples = samples;
            this.step = step;
            this.left = left;
            this.right = right;
            Priority = priority;
            this.loop = loop;
            Started = started;
        }

        public int Handle { get; }
        public int Priority { get; }
        public long Started { get; }

        public bool Mix(float[] buffer, int offset, int frames, float master) {
            float l = left * master;
            float r = right * master;
            int length = samples.Length;
            // An empty sample array counts as finished at once, so Read removes it.
            if (length == 0) {
                return false;
            }
            for (int i = 0; i < frames; i++) {
                if (position >= length) {
                    if (!loop) {
                        return false;
                    }
                    position -= length;
                }
                int index = (int)position;
                float frac = (float)(position - index);
                float a = samples[index];
                // Past the last sample, the interpolation partner is sample 0 when looping and the
                // same sample otherwise. At position 3.25 the output is a + 0.25 * (b - a) from
                // samples 3 and 4.
                float b = index + 1 < length ? samples[index + 1] : loop ? samples[0] : a;
                float sample = a + (b - a) * frac;
                buffer[offset + i * 2] += sample * l;
                buffer[offset + i * 2 + 1] += sample * r;
                position += step;
            }
            // False tells Read to remove the voice. A one-shot that reached its end during this
            // call is reported now rather than on the next call.
            return position < length || loop;
        }
    }
}
