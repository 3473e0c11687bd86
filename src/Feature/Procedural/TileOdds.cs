/*
 * Counts how often each tile id occurs, with a running total, and answers with the most frequent
 * tile or a weighted random pick, falling back when nothing was counted.
 */
using System.Collections.Generic;
using System.Linq;

namespace Thexder.Feature.Procedural;

/// <summary>
/// Tile odds counted from cells.
/// </summary>
internal sealed class TileOdds
{
    private readonly Dictionary<int, int> counts = [];
    public int Total { get; private set; }
    public void Add(int tile, int n = 1)
    {
        counts[tile] = counts.GetValueOrDefault(tile) + n;
        Total += n;
    }
    public bool IsEmpty => Total == 0;

    public int Count(int tile) => counts.GetValueOrDefault(tile);

    /// <summary>
    /// Ties on count go to the lowest tile id.
    /// </summary>
    public int Top(int fallback) => counts.Count == 0
        ? fallback
        : counts.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).First().Key;

    public int Pick(ProcRandom rng, int fallback)
    {
        if (counts.Count == 0) return fallback;
        // Rare tiles are dropped; with Total 100 a tile needs 4 counts (4*33=132 passes, 3*33=99
        // fails). Key order keeps picks reproducible for a seeded generator.
        var opts = counts.Where(kv => kv.Value * 33 >= Total).OrderBy(kv => kv.Key).ToList();
        return opts[rng.Weighted(opts.Select(kv => (double)kv.Value).ToList())].Key;
    }

    public void Merge(TileOdds other)
    {
        foreach (var (tile, n) in other.counts) Add(tile, n);
    }
}
