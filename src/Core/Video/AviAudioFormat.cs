namespace Thexder.Core.Video;

/// <summary>The format an AVI's audio stream was encoded in (its <c>strf</c> chunk).</summary>
internal sealed class AviAudioFormat
{
    public ushort FormatTag { get; init; } // 1 = PCM
    public ushort Channels { get; init; }
    public uint SamplesPerSecond { get; init; }
    public uint AverageBytesPerSecond { get; init; }
    /// <summary>
    /// For PCM, block align is channels × bits per sample / 8; 16-bit stereo gives 4 bytes.
    /// </summary>
    public ushort BlockAlign { get; init; }
    public ushort BitsPerSample { get; init; }

    /// <summary>Format-specific bytes past the base <c>WAVEFORMATEX</c>.</summary>
    public byte[] Extra { get; init; } = [];

    public bool IsPcm => FormatTag == 1;
}
