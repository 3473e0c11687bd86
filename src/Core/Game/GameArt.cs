using Thexder.Core.Assets;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

// The active-level graphics for the gameplay loop.
// Holds the fixed UI assets resident,
// swaps the per-level background and tile sheet when a level loads,
// and serves every sprite by name.
internal sealed class GameArt : IDisposable
{
    public GameArt(ResourceLibrary library)
    {
        Library = library;
        S = library.CellSize;

        BasePalette = library.Bitmap("PALETTE").Palette.Clone();
        Text = new GlyphText(library.Bitmap("BIGFONT"), library.Bitmap("SMALLFON"), library.Bitmap("NUMBERS"));
        Tints = new TintTables(BasePalette);
    }

    public ResourceLibrary Library { get; }

    // The cell size: every resolution-dependent quantity in the game
    // (movement steps, thresholds, sprite offsets) scales with this value.
    public int S { get; }

    public Palette BasePalette { get; }
    public GlyphText Text { get; }
    public TintTables Tints { get; }

    public IndexedImage UiBitmap => Library.Bitmap("UIBITMAP");
    public IndexedImage UiBitmap2 => Library.Bitmap("UIBITMAP2");
    public IndexedImage Energy => Library.Bitmap("ENERGY");
    public IndexedImage BossEnergy => Library.Bitmap("BOSSENERGY");
    public IndexedImage UnavailableEnergyCell => Library.Bitmap("UNAVAILABLEENERGYCELL");
    public IndexedImage Exit => Library.Bitmap("EXIT");

    // The item tile page.
    public IndexedImage Objects => Library.Bitmap("OBJ1");

    // The item tile page at low resolution.
    public IndexedImage ObjectsLowRes => Library.Bitmap("OBJLOWRES");

    // The per-level background and tile sheet.
    public IndexedImage Background => background ?? throw new InvalidOperationException("No background loaded.");
    public IndexedImage TileSheet => tileSheet ?? throw new InvalidOperationException("No tile sheet loaded.");

    // null for sprites this file doesn't carry; callers skip the blit.
    public IndexedImage? Sprite(string? name) => name != null && Library.HasBitmap(name) ? Library.Bitmap(name) : null;

    public void SetLevelGraphics(int backgroundNumber, int tileSheetNumber)
    {
        // A missing numbered bitmap falls back to the base id; e.g. background 7 loads 507 if
        // present, otherwise 500.
        int back = Library.HasBitmap(500 + backgroundNumber) ? 500 + backgroundNumber : 500;
        int tile = Library.HasBitmap(600 + tileSheetNumber) ? 600 + tileSheetNumber : 600;
        // Loading happens only when the resolved id changes, so setting the same level graphics
        // again does nothing.
        if (back != backgroundId)
        {
            // An id of -1 means no background has been loaded yet, so there is nothing to evict.
            if (backgroundId >= 0)
                // The previous background is dropped from the library.
                Library.Evict(backgroundId);
            background = Library.Bitmap(back);
            backgroundId = back;
        }
        if (tile != tileSheetId)
        {
            if (tileSheetId >= 0)
                Library.Evict(tileSheetId);
            tileSheet = Library.Bitmap(tile);
            tileSheetId = tile;
        }
    }

    private IndexedImage? background;
    private IndexedImage? tileSheet;
    /// <summary>
    /// Both start at -1, so the first SetLevelGraphics call always loads both sheets.
    /// </summary>
    private int backgroundId = -1, tileSheetId = -1;

    /// <summary>
    /// GameArt owns the library passed to it; disposing the art disposes the library.
    /// </summary>
    public void Dispose() => Library.Dispose();
}
