using Thexder.Core.Assets;

namespace Thexder.Core.Engine;

/// <summary>
/// Rotates the colour ranges of the live palette that animate, in place. Each range steps on its
/// own timer: every StepMs its colours move one entry along, taken from the base colours so that
/// no drift builds up.
/// </summary>
internal sealed class PaletteCycler
{
    /// <summary>
    /// The cycling ranges. Entries 246..255 are left alone (the Windows system colours and the
    /// HUD's bar and flash colours 249..251 and 255); the six entries below them cycle.
    /// </summary>
    private static readonly (int First, int Count, int StepMs)[] Ranges = [(240, 6, 200)];

    private readonly Palette live;
    private Palette baseColours = new();
    private readonly int[] phase = new int[Ranges.Length];
    private readonly long[] due = new long[Ranges.Length];

    public PaletteCycler(Palette live) => this.live = live;

    /// <summary>Takes the live colours as the base and restarts every range's timer from the next Update.</summary>
    public void Reset()
    {
        baseColours = live.Clone();
        Array.Clear(phase);
        Array.Fill(due, -1);
    }

    /// <summary>Steps every range whose time has come; true when a colour changed.</summary>
    public bool Update(long nowMs)
    {
        bool changed = false;
        for (int k = 0; k < Ranges.Length; k++)
        {
            var (first, count, step) = Ranges[k];
            if (due[k] < 0) { due[k] = nowMs + step; continue; }
            if (nowMs < due[k]) continue;
            due[k] = nowMs + step;
            phase[k] = (phase[k] + 1) % count;
            for (int j = 0; j < count; j++)
                live[first + j] = baseColours[first + (j + phase[k]) % count];
            changed = true;
        }
        return changed;
    }
}
