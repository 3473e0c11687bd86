using System.Runtime.CompilerServices;
using Thexder.Core.Assets;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

/// <summary>
/// The types of the recorded scene: platforms, op kinds and frames.
/// </summary>
internal sealed partial class ThexderGame
{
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
        public readonly Dictionary<int, (int X, int Y, int Serial)> Positions = [];
        public readonly Dictionary<int, ScenePlatform> Platforms = [];
    }
}
