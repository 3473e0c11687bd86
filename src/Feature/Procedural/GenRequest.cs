namespace Thexder.Feature.Procedural;

/// <summary>
/// Everything a map is generated *from*.
/// </summary>
internal sealed record GenRequest(
    ulong Seed,
    int World,
    int Level,
    MapSize Size,
    int Difficulty,
    int Stage = 1,
    string Title = "")
{
    /// <summary>
    /// Level 5 is every World's boss level.
    /// </summary>
    public bool Boss => Level == 5;
}
