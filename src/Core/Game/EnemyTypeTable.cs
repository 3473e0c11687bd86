using System.IO;
using System.Linq;
using System.Text.Json;

namespace Thexder.Core.Game;

// Loads enemy-types.json at runtime: every enemy type's AI is data, not code.
internal static class EnemyTypeTable
{
    public const int Count = 56;

    // The data file is read lazily: only when an enemy is built or a boss type
    // is looked up.
    private static readonly Lazy<JsonElement> Data = new(Load);

    public const int FlyingSphinx = 26;
    public const int SphinxStatue = 36;

    /// <summary>
    /// Each type is built with a cell size of 8 only to read IsBoss; the cell size scales shot
    /// steps alone, so it cannot change the flag.
    /// </summary>
    private static readonly Lazy<bool[]> BossTypes = new(() =>
            Enumerable.Range(0, Count).Select(id => Build(id, 8).IsBoss).ToArray());

    // Whether the enemy type with this id is a boss.
    public static bool IsBossType(int id) => id >= 0 && id < Count && BossTypes.Value[id];

    // s = cell size, applied to shot steps given in cells.
    public static EnemyType Build(int id, int s)
    {
        var types = Data.Value.GetProperty("types");
        // Out-of-range ids and entries that are not JSON objects, such as null holes, fall back to
        // the placeholder, which keeps the requested id.
        if (id < 0 || id >= types.GetArrayLength() || types[id].ValueKind != JsonValueKind.Object)
            return Placeholder(id);
        return Read(types[id], s);
    }

    public static EnemyType BuildFlyingSphinx(int s) => Read(Data.Value.GetProperty("flyingSphinx"), s);
    public static EnemyType Placeholder(int id)
    {
        // The placeholder is read with s = 1, so its shot steps are never scaled.
        var t = Read(Data.Value.GetProperty("placeholder"), 1);
        t.Id = id;
        return t;
    }

    private static EnemyType Read(JsonElement element, int s)
    {
        var t = JsonSerializer.Deserialize<EnemyType>(element)
                ?? throw new InvalidDataException("Bad enemy type.");
        // Steps are multiplied only when the flag is present and true; e.g. ShotDX 2 at s = 8
        // becomes 16.
        if (element.TryGetProperty("ShotInCells", out var sic) && sic.GetBoolean())
        {
            t.ShotDX *= s; t.ShotDY *= s;
        }
        return t;
    }

    private static JsonElement Load()
    {
        using var stream = typeof(EnemyTypeTable).Assembly
                .GetManifestResourceStream("Thexder.enemy-types.json")
                ?? throw new InvalidOperationException("The enemy types are missing from the build.");
        using var doc = JsonDocument.Parse(stream);
        return doc.RootElement.Clone();       // the parsed document itself is disposed
    }
}
