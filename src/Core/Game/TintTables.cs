using Thexder.Core.Assets;

namespace Thexder.Core.Game;

/// <summary>
/// 256-entry remap tables for FrameBuffer.BlitFrameRemap, built once from the base palette.
/// A tint keeps each colour's brightness and gives it the tint's hue: the colour's luminance
/// scales the tint colour, and the nearest palette entry is taken. Index 0 stays 0 (transparent),
/// and no other index is sent to 0.
/// </summary>
internal sealed class TintTables
{
    /// <summary>The tint colours of the network players, in the order of NetColourNames.</summary>
    private static readonly (int R, int G, int B)[] NetColours =
    [
        (0xFF, 0xFF, 0xFF), (0xFF, 0xE3, 0x00), (0x90, 0xEE, 0x90), (0x00, 0xFF, 0xFF), (0xFF, 0x00, 0xFF),
        (0x7F, 0xFF, 0xD4), (0x00, 0xC0, 0x00), (0x40, 0x40, 0xFF), (0xA0, 0x40, 0xFF), (0x00, 0x64, 0x00),
    ];

    private readonly byte[][] players;

    public TintTables(Palette palette)
    {
        Identity = new byte[256];
        for (int i = 0; i < 256; i++) Identity[i] = (byte)i;
        // The hit flash washes every colour halfway to white.
        Hit = Build(palette, (r, g, b) => ((r + 255) / 2, (g + 255) / 2, (b + 255) / 2));
        players = new byte[NetColours.Length][];
        for (int i = 0; i < players.Length; i++)
        {
            var (tr, tg, tb) = NetColours[i];
            players[i] = Build(palette, (r, g, b) =>
            {
                int l = (r * 30 + g * 59 + b * 11) / 100;
                return (tr * l / 255, tg * l / 255, tb * l / 255);
            });
        }
    }

    public byte[] Identity { get; }
    public byte[] Hit { get; }
    public byte[] Gold => players[1];
    public byte[] LightGreen => players[2];
    public byte[] Cyan => players[3];
    public byte[] Magenta => players[4];

    /// <summary>The tint of network colour <paramref name="colour"/>; the host numbers its
    /// players from 1, so the count wraps to 0.</summary>
    public byte[] PlayerColour(int colour) => players[colour % players.Length];

    private static byte[] Build(Palette palette, Func<int, int, int, (int R, int G, int B)> tint)
    {
        var table = new byte[256];
        for (int i = 1; i < 256; i++)
        {
            var (r, g, b) = Palette.Unpack(palette[i]);
            var (tr, tg, tb) = tint(r, g, b);
            byte n = ThexderGame.Nearest(palette, tr, tg, tb);
            // A colour whose nearest tint is entry 0 keeps its own index rather than vanishing.
            table[i] = n == 0 ? (byte)i : n;
        }
        return table;
    }
}
