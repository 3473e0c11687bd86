namespace Thexder.Core.Game;

// Portable linear congruential generator that reproduces the reference C
// implementation bit for bit (seed = seed * 214013 + 2531011,
// output = bits 16..30 of the seed).
internal sealed class GameRandom
{
    public const int RandMax = 0x7FFF;

    private uint seed;

    public GameRandom(uint seed = 1) => this.seed = seed;

    public uint Seed
    {
        get => seed;
        set => seed = value;
    }

    public void Reseed(uint value) => seed = value;

    // Returns a value in [0, RandMax].
    public int Next()
    {
        // uint arithmetic wraps modulo 2^32 in the default unchecked context, matching the
        // reference's 32-bit overflow.
        seed = seed * 214013u + 2531011u;
        return (int)((seed >> 16) & RandMax);
    }

    /// <summary>
    /// n must be positive; 0 throws DivideByZeroException, and an n above 32768 never yields values
    /// of 32768 or more.
    /// </summary>
    public int Next(int n) => Next() % n;
}
