namespace Thexder.Core.Assets;

using System;

/// <summary>
/// A 256-entry indexed palette.
/// </summary>
internal sealed class Palette {
    public Palette() {
        Colors = new uint[256];
    }

    private Palette(uint[] colors) {
        Colors = colors;
    }

    /// <summary>Packed as 0xAARRGGBB.</summary>
    public uint[] Colors { get; }

    public uint this[int index] { get => Colors[index]; set => Colors[index] = value; }

    /// <summary>
    /// Builds an opaque palette from an RGBQUAD span. Entries the span does not cover stay zero.
    /// </summary>
    public static Palette FromRgbQuads(ReadOnlySpan<byte> quads) {
        var colors = new uint[256];
        // A trailing partial quad is ignored.
        int count = Math.Min(256, quads.Length / 4);
        for (int i = 0; i < count; i++) {
            // RGBQUAD is B, G, R, reserved.
            colors[i] = Pack(quads[(i * 4) + 2], quads[(i * 4) + 1], quads[i * 4]);
        }
        return new Palette(colors);
    }

    /// <summary>
    /// Components must be 0–255; larger values spill into the neighbouring channels. Alpha is
    /// always 0xFF.
    /// </summary>
    public static uint Pack(int r, int g, int b) => 0xFF000000u | ((uint)r << 16) | ((uint)g << 8) | (uint)b;

    public static (byte R, byte G, byte B) Unpack(uint color) =>
        ((byte)(color >> 16), (byte)(color >> 8), (byte)color);

    /// <summary>
    /// The clone has its own array, so later edits are not shared.
    /// </summary>
    public Palette Clone() => new((uint[])Colors.Clone());

    /// <summary>
    /// Copies in place, so every holder of this palette sees the change. Both palettes always hold
    /// 256 entries.
    /// </summary>
    public void CopyFrom(Palette other) => Array.Copy(other.Colors, Colors, 256);
}
