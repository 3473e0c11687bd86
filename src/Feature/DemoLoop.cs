using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.Feature;

/// <summary>What the game does while nobody is playing: cycles the thirty scripted demos,
/// each after its five-second title card.</summary>
/// <remarks>
/// This timing is tied to the frame timer. The game core only exposes the
/// three entry points it uses — <see cref="ThexderGame.KioskInit"/>,
/// <see cref="ThexderGame.StartDemo"/> and the <see cref="ThexderGame.DemoMode"/> flag.
/// </remarks>
internal sealed class DemoLoop
{
    private const int Count = 30;
    private const int CardMs = 5000;           // title-card pause
    private const int GapMs = 250;             // pause after a demo finishes

    private enum Step
    {
        NotStarted,
        Card,              // title card up; demo loads when it comes down
        Playing,
        Gap,
        Idle,              // nothing could be shown or played
    }

    private readonly ThexderGame game;
    private readonly string dataDirectory;
    private readonly IGameView view;

    private Step step;
    /// <summary>
    /// Starts at 0, so the first Next shows demo 1.
    /// </summary>
    private int number;
    private long until;

    public DemoLoop(ThexderGame game, string dataDirectory, IGameView view)
    {
        this.game = game;
        this.dataDirectory = dataDirectory;
        this.view = view;
    }

    /// <summary>
    /// nowMs must come from one steadily increasing clock; until is an absolute time on it.
    /// </summary>
    public void Update(long nowMs)
    {
        switch (step)
        {
            // Runs once. After this the loop holds exactly one PauseCount while a card or gap is
            // up.
            case Step.NotStarted:
                game.KioskInit();
                game.PauseCount++;             // held while the card is up; Play gives it back
                Next(nowMs);
                break;

            case Step.Card:
                if (nowMs >= until)
                {
                    view.HideDemoCard();
                    if (!Play())
                    {
                        // This demo would not start, so Next tries the following number with the
                        // pause still held.
                        Next(nowMs);
                    }
                }

                break;

            case Step.Playing:
                // The demo ended or the player interrupted it — a short pause, then the next card.
                if (!game.DemoMode)
                {
                    // Takes the pause back for the gap and the next card.
                    game.PauseCount++;
                    step = Step.Gap;
                    until = nowMs + GapMs;
                }

                break;

            case Step.Gap:
                if (nowMs >= until)
                {
                    Next(nowMs);
                }

                break;
        }
    }

    private void Next(long nowMs)
    {
        // At most Count tries, so a folder with nothing playable ends in Idle instead of spinning.
        for (var attempt = 0; attempt < Count; attempt++)
        {
            // This cycles 1..30: 0 becomes 1, 29 becomes 30, and 30 wraps to 1.
            number = number % Count + 1;

            if (ShowCard(number))
            {
                step = Step.Card;
                until = nowMs + CardMs;
                return;
            }

            // No card for this one: straight to the demo.
            if (Play())
            {
                return;
            }
        }

        // Update does nothing in Idle, and the pause stays held.
        step = Step.Idle;   // all cards missing and every demo rejected
    }

    private bool Play()
    {
        // Plays only when this loop's pause is the only one held.
        if (game.PauseCount != 1 || !game.StartDemo(number))
        {
            return false;
        }

        game.PauseCount--;                       // give the card's pause back
        step = Step.Playing;
        return true;
    }

    /// <summary>Loads title card <c>n</c> (DEMO01.BMP … DEMO30.BMP) from the data folder,
    /// converts it to 32-bit pixels and shows it. False when the file is missing or is not a
    /// bitmap.</summary>
    private bool ShowCard(int n)
    {
        // The number is padded to two digits, so 7 becomes DEMO07.BMP.
        var path = Path.Combine(dataDirectory, $"DEMO{n:00}.BMP");

        if (!File.Exists(path))
        {
            return false;
        }

        var bytes = File.ReadAllBytes(path);

        // 54 bytes is the 14-byte file header plus a 40-byte info header. Anything shorter, or not
        // starting "BM", is rejected.
        if (bytes.Length < 54 || bytes[0] != (byte) 'B' || bytes[1] != (byte) 'M')
        {
            return false;
        }

        // BMP = BITMAPFILEHEADER (14 bytes) + DIB. The loader takes the DIB.
        var image = IndexedImage.FromDib(bytes.AsSpan(14), storedTopDown: false);
        // A bitmap without a palette falls back to a default Palette.
        var palette = (image.Palette ?? new Palette()).Colors;
        // Four bytes per pixel, so a 320 × 200 card takes 256,000 bytes.
        var bgra = new byte[image.Width * image.Height * 4];

        for (var i = 0; i < image.Pixels.Length; i++)
        {
            // Each palette entry is written little-endian, so a 0xAARRGGBB value lands in memory
            // as B, G, R, A.
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(
                bgra.AsSpan(i * 4),
                palette[image.Pixels[i]]);
        }

        view.ShowDemoCard(bgra, image.Width, image.Height);
        return true;
    }
}
