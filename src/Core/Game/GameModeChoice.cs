namespace Thexder.Core.Game;

// The mode picked at the start of a game; Game is set for the generated modes.
internal sealed record GameModeChoice(GameModeKind Kind, IProceduralGame? Game = null, bool Resume = false)
{
    /// <summary>
    /// Records compare by value, so any new Classic choice with no game and no resume equals this
    /// instance.
    /// </summary>
    public static readonly GameModeChoice Classic = new(GameModeKind.Classic);
    public static readonly GameModeChoice Cancel = new(GameModeKind.Cancel);
}
