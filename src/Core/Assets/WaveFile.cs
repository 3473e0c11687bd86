/*
 * Loads a RIFF WAVE file into memory and converts its samples to a mono float array on request.
 * Only uncompressed PCM with 8 or 16 bits and one or two channels is kept. Parse walks the chunk
 * list once and stops as soon as both the format and the sample data have been seen. It throws
 * InvalidDataException for anything outside those limits.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace Thexder.Core.Assets
{
    internal sealed class WaveFile
    {
        private WaveFile(string name, int sampleRate, int channels, int bitsPerSample, byte[] data)
        {
            Name = name;
            SampleRate = sampleRate;
            Channels = channels;
            BitsPerSample = bitsPerSample;
            Data = data;
        }

        public string Name { get; }
        public int SampleRate { get; }
        public int Channels { get; }
        public int BitsPerSample { get; }
        public byte[] Data { get; }
        /// <summary>
        /// Bytes per frame is channels times bytes per sample, so stereo 16-bit uses 4 and 44100
        /// bytes give 11025 frames.
        /// </summary>
        public int FrameCount => Data.Length / (Channels * BitsPerSample / 8);
        public TimeSpan Duration => TimeSpan.FromSeconds((double)FrameCount / SampleRate);

        /// <summary>
        /// The name is the file name without its extension, upper-cased.
        /// </summary>
        public static WaveFile Load(string path)
            => Parse(Path.GetFileNameWithoutExtension(path).ToUpperInvariant(), File.ReadAllBytes(path));

        public static WaveFile Parse(string name, byte[] file)
        {
            Span<byte> span = file.AsSpan();
            if (span.Length < 12 || !span[..4].SequenceEqual("RIFF"u8) || !span[8..12].SequenceEqual("WAVE"u8))
                throw new InvalidDataException(name + " is not a RIFF WAVE file.");

            int sampleRate = 0, channels = 0, bits = 0;
            byte[]? data = null;
            int offset = 12;
            // Walks the chunks until both 'fmt ' and 'data' have been found, or until fewer than 8
            // header bytes remain.
            while (offset + 8 <= span.Length && (data is null || sampleRate == 0))
            {
                Span<byte> id = span.Slice(offset, 4);
                int size = BinaryPrimitives.ReadInt32LittleEndian(span[(offset + 4)..]);
                int start = offset + 8;
                // A negative size stops the walk, and a size past the end is clipped to the bytes
                // that are left.
                if (size < 0) break;
                size = Math.Min(size, span.Length - start);
                if (id.SequenceEqual("fmt "u8) && size >= 16)
                {
                    int format = BinaryPrimitives.ReadUInt16LittleEndian(span[start..]);
                    // Format tag 1 is PCM. Within the chunk, channels are at 2, sample rate at 4
                    // and bits per sample at 14.
                    if (format != 1) throw new InvalidDataException($"{name} is not PCM (format {format}).");
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(span[(start + 2)..]);
                    sampleRate = BinaryPrimitives.ReadInt32LittleEndian(span[(start + 4)..]);
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(span[(start + 14)..]);
                }
                else if (id.SequenceEqual("data"u8))
                    data = span.Slice(start, size).ToArray();
                // Chunks are padded to an even length, so a 17-byte chunk puts the next header 18
                // bytes on.
                offset = start + size + (size & 1);
            }

            // Fails unless data and a nonzero sample rate were found, with 8 or 16 bits and 1 or 2
            // channels.
            if (data is null || sampleRate == 0 || (bits != 8 && bits != 16) || channels is < 1 or > 2)
                throw new InvalidDataException(name + " has no usable PCM data.");
            return new WaveFile(name, sampleRate, channels, bits, data);
        }

        /// <summary>Mono floating point, one sample per frame, 8 and 16 bit aware.</summary>
        public float[] ToMonoFloat()
        {
            int frames = FrameCount;
            float[] mono = new float[frames];
            for (int frame = 0; frame < frames; frame++)
            {
                float sum = 0;
                for (int ch = 0; ch < Channels; ch++)
                {
                    int index = frame * Channels + ch;
                    // 8-bit samples are unsigned around 128, so 0 maps to -1 and 255 to about
                    // 0.992. 16-bit samples are signed, divided by 32768 and read at twice the
                    // sample index in bytes.
                    sum += BitsPerSample == 8
                        ? (Data[index] - 128) / 128f
                        : BinaryPrimitives.ReadInt16LittleEndian(Data.AsSpan(index * 2)) / 32768f;
                }
                // Channels are averaged, so a stereo frame of 0.5 and -0.5 gives 0.
                mono[frame] = sum / Channels;
            }
            return mono;
        }
    }
}
