/*
 * Tests text and number drawing, frame-buffer clipping, tint tables and palette cycling. Art()
 * builds fonts in which every glyph cell is one solid colour, so reading a single pixel tells
 * which character or digit was drawn there. It writes these as bitmaps into a test data directory
 * and opens them at low resolution. Each test makes its own art and buffers.
 */
using Thexder.Core.Assets;
using Thexder.Core.Engine;
using Thexder.Core.Game;
using Xunit;

namespace Game.Tests;

public sealed class GameArtTests
{
    /// <summary>
    /// Art whose glyph cells are each filled with one colour: a big-font character c with c, a
    /// small-font one with c + 128, digit d with 10 + d (row 0) or 20 + d (alternate row).
    /// </summary>
    private static GameArt Art()
    {
        // Builds 16 columns by 6 rows of square glyph cells, starting at character 32. Pixel i
        // lies in column i % Width / cell and row i / Width / cell, so its value is 32 + column +
        // row * 16 + offset. With cell 16, pixel (17, 0) is in column 1 and gets 33.
        static IndexedImage Font(int cell, int offset)
        {
            var image = new IndexedImage(16 * cell, 6 * cell);
            for (int i = 0; i < image.Pixels.Length; i++)
                image.Pixels[i] = (byte)(32 + i % image.Width / cell + i / image.Width / cell * 16 + offset);
            return image;
        }
        var numbers = new IndexedImage(80, 16);
        // The digit sheet is 8-pixel cells, 10 to a row. Pixel (24, 9) is in column 3 of row 1, so
        // it gets 10 + 3 + 10 = 23.
        for (int i = 0; i < numbers.Pixels.Length; i++)
            numbers.Pixels[i] = (byte)(10 + i % 80 / 8 + i / 80 / 8 * 10);
        string dir = TestData.DataDirectory(art: _ =>
        [
            TestData.Bitmap("BIGFONT", Font(16, 0)),
            TestData.Bitmap("SMALLFON", Font(8, 128)),
            TestData.Bitmap("NUMBERS", numbers),
        ]);
        return new GameArt(ResourceLibrary.Open(dir, ArtResolution.Low));
    }

    [Fact]
    public void Text_DrawsCharacterCellsAndKeepsToTheBox()
    {
        using var art = Art();
        var fb = new FrameBuffer(320, 64);
        int At(int x, int y) => fb.Pixels[y * fb.Width + x];

        art.Text.DrawText(fb, "AB", 10, 4);
        art.Text.DrawText(fb, "Hi", 100, 40, true);
        art.Text.DrawTextFit(fb, "WXYZ", 200, 4, 20, 16, false);

        // A covers x 10 to 25 and y 4 to 19, B starts at 26, and x 42 is already past B.
        Assert.Equal(('A', 'A', 'B', 0), (At(10, 4), At(25, 19), At(26, 4), At(42, 4)));
        Assert.Equal(('H' + 128, 'i' + 128, 0), (At(100, 40), At(115, 47), At(116, 40)));
        // The 20-pixel box holds W at 200 to 215 and only the first four columns of X, so X is cut
        // at 219 and Y and Z never appear.
        Assert.Equal(('W', 'X', 0), (At(200, 4), At(219, 4), At(220, 4)));
    }

    [Fact]
    public void Number_IsRightAlignedPaddedAndClipped()
    {
        using var art = Art();
        var fb = new FrameBuffer(80, 40);
        int At(int x, int y) => fb.Pixels[y * fb.Width + x];

        art.Text.DrawNumber(fb, 120u, 0, 0, 5);
        art.Text.DrawNumber(fb, 7, 0, 10, 3, alt: true, zeroPad: true);
        art.Text.DrawNumber(fb, 0, 0, 20, 3);
        art.Text.DrawNumber(fb, 0, 40, 20, 3, showZero: true);
        fb.Clip = new Rect(0, 30, 12, 8);
        art.Text.DrawNumber(fb, 34, 0, 30, 2);

        // 120 is right-aligned in five cells: two empty cells, then 1, 2 and 0 as 11, 12 and 10.
        Assert.Equal([0, 0, 11, 12, 10], Enumerable.Range(0, 5).Select(i => At(i * 8, 0)));
        Assert.Equal([20, 20, 27], Enumerable.Range(0, 3).Select(i => At(i * 8 + 7, 17)));
        // A zero without showZero draws nothing. With showZero, only the last of its three cells,
        // at x 56, gets a digit.
        Assert.Equal([0, 0, 0, 0, 0, 0, 0, 10], Enumerable.Range(0, 8).Select(i => At(i * 8, 20)));
        // The clip ends at x 12, so the 4 in cell 8 to 15 keeps only columns 8 to 11.
        Assert.Equal((13, 14, 0), (At(0, 30), At(11, 30), At(12, 30)));
    }

    [Fact]
    public void Blit_RightOfTheClipOverTheBottomRows_DrawsNothing()
    {
        var fb = new FrameBuffer(80, 40);

        // An 8×8 image at x 84 lies wholly to the right of the 80-wide buffer even though its rows
        // overlap the bottom.
        fb.DrawImage(TestData.Filled(8, 8, 5), 84, 36, transparent: false);

        Assert.All(fb.Pixels, p => Assert.Equal(0, p));
    }

    [Fact]
    public void Tint_KeepsZeroTransparentAndMapsToTheNearestTintedEntry()
    {
        var tints = new TintTables(TestData.Colors());

        Assert.Equal(0, tints.Gold[0]);
        // White (215) tinted gold is (255, 227, 0); the nearest cube entry is (255, 204, 0).
        Assert.Equal(204, tints.Gold[215]);
        // Dark blue (1) tints to near black, which would be entry 0: it keeps its own index.
        Assert.Equal(1, tints.Gold[1]);
        // The player tint also maps entry 0 to 0, keeping it transparent.
        Assert.Equal(0, tints.PlayerColour(10)[0]);
    }

    [Fact]
    public void Cycler_StepsOnlyWhenDue_AndResetTakesTheNewBase()
    {
        var palette = TestData.Colors();
        var original = palette.Clone();
        var cycler = new PaletteCycler(palette);
        cycler.Reset();

        // The palette steps 200 after the first Update that follows Reset, so 1000 and 1199 leave
        // it unchanged and 1200 steps it.
        Assert.False(cycler.Update(1000));
        Assert.False(cycler.Update(1199));
        Assert.Equal(original.Colors, palette.Colors);
        Assert.True(cycler.Update(1200));
        // 240 takes 241's old colour and 245 takes 240's, a shift by one across that run.
        Assert.Equal((original[241], original[240]), (palette[240], palette[245]));

        // New art replaces the live colours; Reset cycles those from their own order, timers restarted.
        var fresh = TestData.Colors();
        // Marking entry 240 shows the second step starts from the fresh colours, not the earlier
        // order.
        fresh[240] = Palette.Pack(1, 2, 3);
        palette.CopyFrom(fresh);
        cycler.Reset();
        Assert.False(cycler.Update(1400));
        Assert.False(cycler.Update(1599));
        Assert.Equal(fresh.Colors, palette.Colors);
        Assert.True(cycler.Update(1600));
        Assert.Equal((fresh[241], fresh[240]), (palette[240], palette[245]));
    }
}
