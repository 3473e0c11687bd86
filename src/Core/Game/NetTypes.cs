namespace Thexder.Core.Game;

/// <summary>Per-game parameters of a network session.</summary>
internal sealed record NetGameParameters(
    int GameNumber,
    int EnemyCount,
    int ScoreLimit,
    bool CreateEnemies,
    bool RegenEnemies,
    bool RegenObjects);

/// <summary>One row of the network scoreboard.</summary>
internal sealed record NetScore(int Id, string Name, uint Score, int Colour, bool Local);
