namespace Thexder.Core.Game;

/// <summary>
/// The scratch state of one EnemyAI call: the enemy's box and speed, its target centre (tcx, tcy),
/// the player's centre (pcx, pcy), and the flags its modes test.
/// </summary>
internal struct EnemyAIFrame
{
    public EnemyRecord r;
    public int x, y, w, h, speed;
    public int tcx, tcy, pcx, pcy;
    public int animDelay;
    public bool isPlatform;
    /// <summary>Whether the enemy is live (State 1), so that steps check other enemies.</summary>
    public bool checkEnemy;
}
