using System;
using System.Collections.Generic;

namespace Thexder.Feature.Procedural;

/// <summary>A small, fixed-algorithm generator (xoshiro256**, seeded through SplitMix64):
/// the same seed builds the same level on every machine, which `System.Random` doesn't promise.</summary>
internal sealed class ProcRandom
{
    private ulong s0, s1, s2, s3;

    public ProcRandom(ulong seed)
    {
        var x = seed;
        s0 = SplitMix(ref x);
        s1 = SplitMix(ref x);
        s2 = SplitMix(ref x);
        s3 = SplitMix(ref x);
    }

    /// <summary>A stream of its own for one part of a level, so that changing how one of them works
    /// doesn't reshuffle all the others (every world keeps its own layout, enemies and pickups).</summary>
    public static ProcRandom For(ulong seed, string part)
    {
        ulong tag = 1469598103934665603;
        // A 64-bit FNV-1a hash of the part's name, mixed into the seed so each part draws from a
        // different stream.
        foreach (char c in part) unchecked { tag = (tag ^ c) * 0x100000001B3; }
        return new ProcRandom(seed ^ tag);
    }

    private static ulong SplitMix(ref ulong x)
    {
        unchecked
        {
            ulong z = x += 0x9E3779B97F4A7C15;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EB;
            return z ^ (z >> 31);
        }
    }

    /// <summary>
    /// k must be between 1 and 63.
    /// </summary>
    private static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

    public ulong NextULong()
    {
        unchecked
        {
            ulong result = Rotl(s1 * 5, 7) * 9;
            ulong t = s1 << 17;
            s2 ^= s0; s3 ^= s1; s1 ^= s2; s0 ^= s3;
            s2 ^= t; s3 = Rotl(s3, 45);
            return result;
        }
    }

    /// <summary>Uniform in <c>0 .. n - 1</c> (0 when <paramref name="n"/> is 1 or less).</summary>
    public int Next(int n) => n <= 1 ? 0 : (int)(NextULong() % (uint)n);

    /// <summary>Uniform in <c>min .. max</c>.</summary>
    public int Range(int min, int max) => max <= min ? min : min + Next(max - min + 1);

    /// <summary>Uniform in <c>[0, 1)</c>.</summary>
    public double NextDouble() => (NextULong() >> 11) * (1.0 / (1UL << 53));

    public bool Chance(double p) => NextDouble() < p;

    public T Pick<T>(IReadOnlyList<T> items) => items[Next(items.Count)];

    /// <summary>Picks an index with probability proportional to <paramref name="weights"/>.</summary>
    public int Weighted(params IReadOnlyList<double> weights)
    {
        // Negative weights count as zero. When every weight is zero the roll is 0, nothing goes
        // below it, and the last index is returned.
        double total = 0;
        foreach (var w in weights) total += Math.Max(0, w);
        double roll = NextDouble() * total;
        for (int i = 0; i < weights.Count; i++)
        {
            roll -= Math.Max(0, weights[i]);
            if (roll < 0) return i;
        }
        return weights.Count - 1;
    }

    /// <summary>
    /// A Fisher–Yates shuffle: it takes Count - 1 draws, so a longer list changes everything drawn
    /// after it.
    /// </summary>
    public void Shuffle<T>(IList<T> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}
