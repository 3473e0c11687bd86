using System.Runtime.CompilerServices;
using Thexder.Core.Assets;
using Thexder.Core.Engine;
using Thexder.Core.Entity;
using Thexder.Core.IO;

namespace Thexder.Core.Game;

/// <summary>
/// Top-level Thexder game object.
/// </summary>
internal sealed partial class ThexderGame
{
    private readonly partial record struct SceneOp
    {
        /// <summary>
        /// Source position of the sprite frame, in screen pixels.
        /// </summary>
        public int X { get; init; }

        public int Y { get; init; }

        public int W { get; init; }

        public int H { get; init; }

        public int Frame { get; init; }

        /// <summary>
        /// Per-op palette table, in the same form as the table that BlitFrameRemap takes.
        /// </summary>
        public byte[] Remap { get; init; }

        public int X1 { get; init; }

        public int Y1 { get; init; }

        public bool Alt { get; init; }

        public bool ZeroPad { get; init; }

        public int OpCamX { get; init; }

        public int OpCamY { get; init; }
    }

    private readonly record struct ScenePlatform(int X, int Y, int W, int H);

    private enum SceneOpKind { Sprite, Number, Laser, Flash }

    /// <summary>One frame's scene layer: the draw ops, the camera positions used to build it,
    /// plus per-player positions and platforms.</summary>
    private sealed class SceneFrame
    {
        public bool Valid;
        public int Generation;
        /// <summary>
        /// The scene-layer camera pair is kept apart from the foreground pair, and the two need not
        /// match.
        /// </summary>
        public int CamPxX;
        public int CamPxY;
        public int ForegroundCamX;
        public int ForegroundCamY;
        /// <summary>
        /// Ops and the dictionaries are readonly fields, so a frame is rebuilt by clearing them in
        /// place.
        /// </summary>
        public readonly List<SceneOp> Ops = [];
        public readonly Dictionary<int, (int CamX, int CamY, int WeaponLength)> Positions = [];
        public readonly Dictionary<int, ScenePlatform> Platforms = [];
    }
}
