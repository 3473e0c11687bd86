using System.Buffers.Binary;
using System.Text;

namespace Game.Tests;

/// <summary>
/// Writes AVI files as far as AviFile reads them: the stream headers and formats, and a movi list of chunks that
/// AviFile finds by walking it (no avih, no idx1). Stream 0 is the video; stream 1, when there is sound, is 8-bit
/// mono PCM in one chunk.
/// </summary>
internal static class AviWriter
{
    public static void Write(string path, int width, int height, int framesPerSecond, IEnumerable<byte[]> frames,
        byte[]? pcm8 = null, int sampleRate = 22_050)
    {
        var bitmapInfo = new byte[40];
        BinaryPrimitives.WriteInt32LittleEndian(bitmapInfo.AsSpan(4), width);
        BinaryPrimitives.WriteInt32LittleEndian(bitmapInfo.AsSpan(8), height);
        Encoding.ASCII.GetBytes("IV32", bitmapInfo.AsSpan(16));
        var streams = new List<byte[]>
        {
            List("LIST", "strl", Chunk("strh", StreamHeader("vids", "IV32", framesPerSecond)), Chunk("strf", bitmapInfo)),
        };
        var movi = new List<byte[]>();
        if (pcm8 is not null)
        {
            var waveFormat = new byte[18];
            var format = waveFormat.AsSpan();
            BinaryPrimitives.WriteUInt16LittleEndian(format, 1);
            BinaryPrimitives.WriteUInt16LittleEndian(format[2..], 1);
            BinaryPrimitives.WriteInt32LittleEndian(format[4..], sampleRate);
            BinaryPrimitives.WriteInt32LittleEndian(format[8..], sampleRate);
            BinaryPrimitives.WriteUInt16LittleEndian(format[12..], 1);
            BinaryPrimitives.WriteUInt16LittleEndian(format[14..], 8);
            streams.Add(List("LIST", "strl", Chunk("strh", StreamHeader("auds", "", sampleRate)), Chunk("strf", waveFormat)));
            movi.Add(Chunk("01wb", pcm8));
        }

        movi.AddRange(frames.Select(frame => Chunk("00dc", frame)));
        File.WriteAllBytes(path, List("RIFF", "AVI ", List("LIST", "hdrl", [.. streams]), List("LIST", "movi", [.. movi])));
    }

    /// <summary>The strh fields AviFile reads: type, handler, scale (1) and rate.</summary>
    private static byte[] StreamHeader(string type, string handler, int rate)
    {
        var header = new byte[56];
        Encoding.ASCII.GetBytes(type, header);
        Encoding.ASCII.GetBytes(handler, header.AsSpan(4));
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), rate);
        return header;
    }

    private static byte[] List(string id, string type, params byte[][] parts) => Chunk(id, [Encoding.ASCII.GetBytes(type), .. parts]);

    /// <summary>An id, the data size, the data and a pad byte after odd sizes.</summary>
    private static byte[] Chunk(string id, params byte[][] parts)
    {
        var data = parts.SelectMany(part => part).ToArray();
        var chunk = new byte[8 + data.Length + (data.Length & 1)];
        Encoding.ASCII.GetBytes(id, chunk);
        BinaryPrimitives.WriteInt32LittleEndian(chunk.AsSpan(4), data.Length);
        data.CopyTo(chunk, 8);
        return chunk;
    }
}
