using Thexder.Core.Assets;

namespace Thexder.Core.Engine;

/// <summary>
/// Bitmap text from the three font sheets. BIGFONT and SMALLFON hold the printable ASCII
/// characters 32..127 in a grid of 16 columns by 6 rows, left to right, top to bottom; the cell
/// size is the sheet size over that grid (16×16 for the big font, 8×8 for the small one).
/// NUMBERS holds two rows of the digits 0..9: row 0 the plain digits, row 1 the alternate colour.
/// Letters are drawn with colour 0 transparent; digits are drawn opaque, so a number redrawn in
/// place (the HUD) covers the one before.
/// </summary>
internal sealed class GlyphText
{
    private const int FirstChar = 32, Columns = 16, Rows = 6;

    private readonly IndexedImage big, small, numbers;

    public GlyphText(IndexedImage big, IndexedImage small, IndexedImage numbers)
    {
        this.big = big;
        this.small = small;
        this.numbers = numbers;
    }

    /// <summary>Draws one line of text with its top-left corner at (x, y); characters outside the sheet leave a blank.</summary>
    public void DrawText(FrameBuffer target, string text, int x, int y, bool small = false)
    {
        var sheet = small ? this.small : big;
        int w = sheet.Width / Columns, h = sheet.Height / Rows;
        foreach (char c in text)
        {
            if (c >= FirstChar && c < FirstChar + Columns * Rows)
                target.BlitFrame(sheet, x, y, w, h, c - FirstChar);
            x += w;
        }
    }

    /// <summary>Like <see cref="DrawText"/>, but nothing falls outside the box (x, y, width, height).</summary>
    public void DrawTextFit(FrameBuffer target, string text, int x, int y, int width, int height, bool small)
    {
        var clip = target.Clip;
        target.Clip = clip.Intersect(new Rect(x, y, width, height));
        DrawText(target, text, x, y, small);
        target.Clip = clip;
    }

    /// <summary>
    /// Draws value right-aligned in a field of digits cells starting at x; only the lowest digits
    /// that fit are shown. Leading positions are left untouched unless zeroPad fills them with 0;
    /// a value of 0 is drawn only with showZero.
    /// </summary>
    public void DrawNumber(FrameBuffer target, long value, int x, int y, int digits, bool alt = false, bool zeroPad = false, bool showZero = false)
    {
        if (value == 0 && !showZero)
            return;
        int w = numbers.Width / 10, h = numbers.Height / 2;
        value = Math.Abs(value);
        for (int i = digits - 1; i >= 0; i--)
        {
            if (value == 0 && i < digits - 1 && !zeroPad)
                break;
            target.Blit(numbers, (int)(value % 10) * w, alt ? h : 0, w, h, x + i * w, y);
            value /= 10;
        }
    }
}
