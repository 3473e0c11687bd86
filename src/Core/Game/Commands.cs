/*
 * Types shared with the running game. They cover the player actions and mode choices it can
 * receive, a link that sends byte messages between numbered peers, and the members a generated
 * game provides, from building a level to finishing it and saving.
 */
using System;

namespace Thexder.Core.Game
{
    /// <summary>A player's input to a running game.</summary>
    internal enum GameAction
    {
        Fire,
        SwapWeapons,
        ToPlane,
        ToTank,
        ToWalker,
        Detonate,
        Up,
        Down,
        Left,
        Right,
        UpLeft,
        UpRight,
        DownLeft,
        DownRight,
        NextWeapon,
        PreviousWeapon,
        PreviousEquipment,
        NextEquipment,
        UseEquipment,
    }

    internal enum GameModeKind
    {
        Cancel,
        Classic,
        Procedural,
    }

    internal interface INetLink
    {
        int LocalId { get; }
        void Send(int to, ReadOnlySpan<byte> data);
        /// <summary>
        /// Follows the Try pattern, where the result tells whether from and data were filled.
        /// </summary>
        bool TryReceive(out int from, out byte[] data);
    }

    internal interface IProceduralGame
    {
        string SavePrefix { get; }
        int World { get; }
        int Level { get; }
        int Stage { get; }
        int Difficulty { get; }
        bool IsNew { get; }
        bool PlaysBriefings { get; }
        LevelData BuildLevel();
        ProcStep Finish(uint score);
        void RestartWorld();
        void Save(ThexderGame game);
    }

    /// <summary>
    /// The value returned by IProceduralGame.Finish.
    /// </summary>
    internal enum ProcStep
    {
        NextLevel,
        NextWorld,
        Finished,
    }
}
