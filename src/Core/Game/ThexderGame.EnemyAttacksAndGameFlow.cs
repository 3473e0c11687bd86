/*
 * Runs enemy movement and attacks, and the game's top-level flow from title to level transitions.
 * The enemy helpers work on map cells indexed as row × MapW + column. EnemyFire and
 * EnemySpecialTouch pick per-type conditions that feed FireEvent, SpawnBomb, EnemySpawn and
 * DamagePlayer. The flow runs Start → ShowIntroOrTitle → Login, then play, where Advance reads
 * Player.PlayState and MoviePlaying to choose ScoreScreen, LevelTransition or the end of a movie.
 * ScoreContinue then picks the next level, a world movie or EndOfGame. PauseCount is raised around
 * game selection and transitions, and pendingTransition carries the reason for a transition from
 * Advance into LevelTransition.
 */
using System.IO;

using Thexder.Core.Assets;
using Thexder.Core.Audio;

namespace Thexder.Core.Game;

/// <summary>
/// Enemy moves and attacks, and the flow of a game: title, login, scoring, level transitions, menus and movies.
/// </summary>
internal sealed partial class ThexderGame
{
    /// <summary>True while a movie is playing.</summary>
    public bool MoviePlaying { get; private set; }

    /// <summary>
    /// Raised by TitleScreen after the title graphic is drawn and the session has ended.
    /// </summary>
    public event Action? TitleScreenRequested;

    /// <summary>Moves an enemy box one step in the rotated direction, clamped to the map, unless the target is blocked.</summary>
    private void EnemyStep(int dir, int turn, int w, int h, ref int x, ref int y)
    {
        // Direction codes combine bits: 1 is left, 2 is right, 4 is up and 8 is down, so 5 is
        // up-left and 10 is down-right. Any other code leaves the target equal to the current
        // cell, though that box is still checked.
        int nx = x;
        int ny = y;
        switch (RotateDir(dir, turn))
        {
            case 1: nx--; break;
            case 2: nx++; break;
            case 4: ny--; break;
            case 5: nx--; ny--; break;
            case 6: nx++; ny--; break;
            case 8: ny++; break;
            case 9: nx--; ny++; break;
            case 10: nx++; ny++; break;
        }
        // Keeps the whole box inside the map. For example, with w = 3 and MapW = 100, nx is
        // clamped to at most 97.
        nx = Math.Max(0, Math.Min(nx, MapW - w));
        ny = Math.Max(0, Math.Min(ny, MapH - h));
        // A blocked target rejects the whole step. A diagonal step is not retried along one axis.
        if (!EnemyBoxBlocked(nx, ny, w, h, false, true))
        {
            x = nx;
            y = ny;
        }
    }

    /// <summary>
    /// Scans every cell of the w × h box row by row and stops at the first cell CellBlocked
    /// reports. A zero width or height returns false.
    /// </summary>
    private bool EnemyBoxBlocked(int x, int y, int w, int h, bool strict, bool raw)
    {
        for (int dy = 0; dy < h; dy++)
            for (int dx = 0; dx < w; dx++)
                if (CellBlocked(Map.Wrap16((short)(y + dy) * MapW + x + dx), strict, raw) != 0)
                    return true;
        return false;
    }

    /// <summary>Diagonal slide (down-left 9, down-right 10): the new position if the box below is free, else the old one.</summary>
    private (int, int) EnemySlideProbe(int x, int y, int d, int w, int h)
    {
        // The probe box is one box width to the side and one box height down. For example, x=10,
        // y=4, w=2, h=3 and d=9 give a probe box starting at (8,7), covering columns 8–9 and rows
        // 7–9.
        int nx;
        int ny = y + h;
        if (d == 9)
        {
            nx = x - w;
            // Slides that would touch the outermost column or the last row are refused, and the
            // old position is returned.
            if (nx < 1 || nx + w > MapW - 1 || ny + h > MapH - 1) return (x, y);
        }
        else if (d == 10)
        {
            nx = x + w;
            if (nx == 0 || nx + w > MapW - 1 || ny + h > MapH - 1) return (x, y);
        }
        else
            return (x, y);

        for (int cy = ny; cy < ny + h; cy++)
        {
            for (int cx = nx; cx < nx + w; cx++)
            {
                // A cell blocks the slide if it is solid, or if it has any of the low six bits of
                // B3 or the low seven bits of B2 set.
                int cell = cy * MapW + cx;
                if (Map.IsSolid(cell) || (Map.B3(cell) & 0x3F) != 0 || (Map.B2(cell) & 0x7F) != 0)
                    return (x, y);
            }
        }
        return (nx, ny);
    }

    /// <summary>True when a wall stands at the enemy's foot level on the moving side with free cells above it.</summary>
    private bool EnemyCanClimb(EnemyRecord r, int d)
    {
        // An even d looks at the column just right of the box (X+W); an odd d looks at the column
        // just left of it (X−1).
        int cx = r.X + ((d & 1) == 0 ? (short)r.W : -1);
        if (cx > MapW - 1) cx = MapW;
        int cy = r.Y - 1;
        if (cy < 1) cy = 0;
        if (!EnemySolidWall(Map.Wrap16((short)cy * MapW + (short)cx)))
            return false;
        // With Y=10 and H=3, the wall must be at row 9, and rows 8 and 7 must hold no wall,
        // because the loop stops at row 6.
        int top = (short)cy - r.H;
        for (int row = (short)(cy - 1); row > top; row = (short)(row - 1))
        {
            if (EnemySolidWall(Map.Wrap16(row * MapW + (short)cx)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// A wall is an in-range, non-empty tile with the top two bits of B3 clear and bit 7 of B2
    /// clear. Crushable cells, which EnemyCrushCell marks by B2 bit 7, therefore never count as
    /// walls.
    /// </summary>
    private bool EnemySolidWall(int cell)
    {
        return cell < Map.Count && Map.Tile(cell) != 0 && (Map.B3(cell) & 0xC0) == 0 && (Map.B2(cell) & 0x80) == 0;
    }

    /// <summary>Breaks crushable blocks ahead of and above a moving enemy.</summary>
    private void EnemyCrushBlocks(EnemyRecord r, int d)
    {
        bool crushed = false;
        // A direction with bit 1 or bit 2 set has a horizontal part. For each of the enemy's Speed
        // steps, the column that far ahead is cleared from the row above the enemy down to its
        // bottom row.
        if ((d & 3) != 0)
        {
            for (int step = 0; step < r.Speed; step++)
            {
                int cx;
                if ((d & 1) == 0)
                {
                    cx = r.X + r.W + step;
                    if (cx > MapW - 1) cx = MapW;
                }
                else
                {
                    cx = r.X - step - 1;
                    if (cx < 1) cx = 0;
                }
                // The 16-bit mask matters when Y is 0: cy starts at 65535, which is not below Y+H,
                // so that column is skipped entirely.
                for (int cy = (r.Y - 1) & 0xFFFF; cy < r.Y + r.H; cy = (cy + 1) & 0xFFFF)
                    crushed |= EnemyCrushCell(Map.Wrap16((short)cy * MapW + (short)cx), cx, cy);
            }
        }
        // The row directly above the enemy is also cleared across its full width, whatever the
        // direction.
        for (int cx = r.X; cx < r.X + r.W; cx++)
            crushed |= EnemyCrushCell(Map.Wrap16(r.Y * MapW + cx - MapW), cx, r.Y - 1);
        // Only one sound plays per call, however many cells broke. It is picked at random from
        // two.
        if (crushed)
            Sounds.PlayAt((Random.Next() & 1) == 0 ? 0 : 62, 0, -850, false);
    }

    /// <summary>
    /// Only tiles with B2 bit 7 are crushed. The tile is emptied, that bit is cleared, and the
    /// single cell is repainted through MapPlot.
    /// </summary>
    private bool EnemyCrushCell(int cell, int x, int y)
    {
        if (cell >= Map.Count || Map.Tile(cell) == 0 || (Map.B2(cell) & 0x80) == 0)
            return false;
        Map.SetTile(cell, 0);
        Map.SetB2(cell, (byte)(Map.B2(cell) & 0x7F));
        MapPlot(x, y, 1, 1, 0);
        return true;
    }

    private bool EnemyFacesPlayer(EnemyRecord r)
    {
        // Flags bit value 4 clear means the enemy faces right. The result is true only when the
        // player is strictly on the facing side, so equal X gives false.
        return (r.Flags & 4) == 0 ? r.X < Player.X : Player.X < r.X;
    }

    private static bool EnemyOnAttackFrame(EnemyRecord r, int frame)
    {
        // An attack frame needs the attack animation running, AnimTick at 0, and the given frame
        // number.
        return r.Attacking != 0 && r.AnimTick == 0 && r.Frame == frame;
    }

    /// <summary>Per-type attack: decides whether the enemy fires this frame, and spawns bombs or minions.</summary>
    private void EnemyFire(int index, EnemyRecord r, EnemyType type)
    {
        // Each enemy type sets fire under its own condition. FireEvent is called once at the end,
        // using the shot, the aim and the optional target. Cases 23, 27, 29, 30, 35 and 49 also
        // act directly through bombs, spawns or rock rain. aim starts as EnemyAimAtPlayer, and
        // some cases pass 0 instead. targetX and targetY stay 0 unless EnemyEdgeTarget fills them.
        bool fire = false;
        int aim = EnemyAimAtPlayer;
        int targetX = 0;
        int targetY = 0;
        // r.Weapon % 6 maps any weapon index onto the six weapon slots.
        int shot = type.Weapons[r.Weapon % 6].Shot;
        switch (r.Type)
        {
            case 1:
                // This type ignores facing: it fires every sixth frame while the player is in form
                // 1.
                if (Player.Form == 1 && FrameCounter % 6 == 0)
                {
                    fire = true;
                    Sounds.Play(135, false);
                }
                break;
            case 3:
                if (EnemyOnAttackFrame(r, 0))
                {
                    // EnemyPickWeapon may swap the shot before the facing test, even when the
                    // enemy then does not fire.
                    EnemyPickWeapon(ref shot, type.Weapons);
                    if (EnemyFacesPlayer(r))
                    {
                        fire = true;
                        Sounds.Play(45, false);
                    }
                }
                break;
            case 8:
                // Fires only during the second attack (AtkIdx 1), on frames 0 and 5.
                if (r.Attacking != 0 && r.AnimTick == 0 && r.AtkIdx == 1
                    && (r.Frame == 0 || r.Frame == 5) && EnemyFacesPlayer(r))
                {
                    fire = true;
                    Sounds.Play(98, false);
                }
                break;
            case 10:
                if (EnemyOnAttackFrame(r, 0) && EnemyFacesPlayer(r))
                {
                    fire = true;
                    Sounds.Play(113, false);
                }
                break;
            case 20:
                // Fires on every even frame of the attack animation, without a facing test.
                if (r.Attacking != 0 && r.AnimTick == 0 && (r.Frame & 1) == 0)
                {
                    fire = true;
                    aim = 0;
                    Sounds.Play(105, false);
                }
                break;
            case 21:
                if (EnemyOnAttackFrame(r, 0) && EnemyFacesPlayer(r))
                {
                    fire = true;
                    Sounds.Play(16, false);
                }
                break;
            case 23:
                if (r.Attacking != 0 && r.AnimTick == 0)
                {
                    if (r.AtkIdx == 0 && r.Frame == 5)
                    {
                        if (EnemyFacesPlayer(r)) fire = true;
                    }
                    else if (r.AtkIdx == 1 && r.Frame == 11 && r.Aux == 1)
                    {
                        // The bomb lands at the player's bottom row less one. It goes at the
                        // player's left column when Facing is 1, otherwise at the right column.
                        int bombX = Player.Facing != 1 ? Player.X + FormW[Player.Form] - 1 : Player.X;
                        SpawnBomb((ushort)bombX, (byte)(Player.Y + FormH[Player.Form] - 2), 33);
                    }
                }
                break;
            case 24:
                if (r.Attacking != 0 && r.AnimTick == 0 && r.AtkIdx == 1 && r.Frame == 5 && EnemyFacesPlayer(r))
                    fire = true;
                break;
            case 27:
                if (r.AnimTick == 0 && r.Frame == 6)
                {
                    // Spawns a type-12 enemy just left of itself and five rows down. The later
                    // touch handling makes type 12 a rammer.
                    EnemyType minion = EnemyTypes[12];
                    if (minion != null)
                    {
                        int sx = (ushort)(r.X - minion.W);
                        int sy = (ushort)(r.Y + 5);
                        if (!BlockedL(sx + 1, sy, minion.W, minion.H, true, false))
                        {
                            EnemySpawn(12, sx, sy, 19, minion.Hp, ViewWidthCells, 2);
                            Sounds.Play(136, false);
                        }
                    }
                    // AnimTick is reset whenever frame 6 is reached, even if no minion was
                    // spawned.
                    r.AnimTick = type.AnimDelay;
                }
                break;
            case 28:
                if (EnemyOnAttackFrame(r, 5) && EnemyFacesPlayer(r))
                    fire = true;
                break;
            case 29:
                if (EnemyOnAttackFrame(r, 9) && r.AtkIdx == 1)
                    EnemyRockRain(index, type);
                break;
            case 30:
                // Drops a bomb only when the enemy is above the player, within 20 cells on both
                // axes, and a roll below 5 out of 10 succeeds.
                if (r.AnimTick == 0 && r.Frame == 0 && r.Y < Player.Y
                    && Math.Abs(Player.X - r.X) < 20 && Math.Abs(Player.Y - r.Y) < 20
                    && Random.Next() % 10 < 5)
                {
                    // The bomb falls from the enemy's bottom row at its leading column.
                    int bombX = (r.Flags & 4) == 0 ? r.X + r.W - 1 : r.X;
                    SpawnBomb((ushort)bombX, (byte)(r.Y + r.H - 1), 34);
                }
                break;
            case 35:
                if (FrameCounter % 15 == 0)
                {
                    int roll = Random.Next();
                    // Every fifteenth frame, gun = Frame / 3 picks an offset from the 16-entry gun
                    // tables, and a type-25 shell is spawned there.
                    int gun = r.Frame / 3;
                    int gx = (short)(r.X + EnemyMegaGunDX[gun & 15]);
                    int gy = (short)(r.Y + EnemyMegaGunDY[gun & 15]);
                    if (gx < 0) gx = 0;
                    if (gy < 0) gy = 0;
                    EnemyType shell = EnemyTypes[25];
                    if (shell != null && !BlockedL(gx + 1, gy, shell.W, shell.H, true, false))
                    {
                        int spawned = EnemySpawn(25, gx, gy, 20, shell.Hp, ViewWidthCells, 2);
                        // After spawning, the roll moves gun one step forward, one step back
                        // (wrapping from 0 to Frames − 1), or leaves it. For example, Frame 7
                        // gives gun 2; a roll of 5000 makes gun 3 when Frames > 3, so the shell's
                        // Dir becomes 10.
                        if (roll < 10791)
                            gun = gun + 1 < type.Frames ? gun + 1 : 0;
                        else if (roll < 21582)
                            gun = (gun == 0 ? type.Frames : gun) - 1;
                        // Pairs of gun values map to one direction code. The position uses the gun
                        // from before the roll, while the direction uses the gun after it.
                        int dir = (gun & 0xFFFF) switch
                        {
                            0 or 1 => 8,
                            2 or 3 => 10,
                            4 or 5 => 2,
                            6 or 7 => 6,
                            8 or 9 => 4,
                            10 or 11 => 5,
                            12 or 13 => 1,
                            14 or 15 => 9,
                            _ => -1,
                        };
                        // A gun of 16 or more keeps the spawned shell's default Dir.
                        if (dir >= 0)
                            Enemies[spawned].Dir = dir;
                        Sounds.Play(70, false);
                        // The enemy frame advances by one only when a shell was actually spawned.
                        r.Frame = (r.Frame + 1) & 0xFFFF;
                    }
                }
                break;
            case 38:
                if (EnemyOnAttackFrame(r, 7) && EnemyFacesPlayer(r))
                    fire = true;
                break;
            case 39:
                if (Player.Form == 1 && FrameCounter % 6 == 0)
                {
                    fire = true;
                    aim = 0;
                    Sounds.Play(104, false);
                }
                break;
            case 40:
                if (EnemyOnAttackFrame(r, 1) && EnemyFacesPlayer(r))
                    fire = true;
                break;
            case 41:
                // Fires on frames 0 or 8, only within 25 rows and 30 columns of the player, when
                // facing the player, on every fourth frame.
                if (r.AnimTick == 0 && (r.Frame == 0 || r.Frame == 8)
                    && Math.Abs(Player.Y - r.Y) < 25 && Math.Abs(Player.X - r.X) < 30
                    && EnemyFacesPlayer(r) && FrameCounter % 4 == 0)
                {
                    fire = true;
                    Sounds.Play(16, false);
                }
                break;
            case 42:
                // Fires on every third frame of the attack animation.
                if (r.Attacking != 0 && r.AnimTick == 0 && r.Frame % 3 == 0 && EnemyFacesPlayer(r))
                {
                    aim = 0;
                    fire = true;
                }
                break;
            case 49:
                if (EnemyOnAttackFrame(r, 9) && r.AtkIdx == 1)
                {
                    EnemyRockRain(index, type);
                    Sounds.Play(22, false);
                }
                break;
            case 52:
                // This case and case 55 aim at a fixed point on the screen edge the enemy faces,
                // instead of at the player.
                if (EnemyOnAttackFrame(r, 5) && r.AtkIdx == 0)
                {
                    aim = 0;
                    fire = true;
                    (targetX, targetY) = EnemyEdgeTarget(r);
                }
                break;
            case 53:
                if (EnemyOnAttackFrame(r, 5) && EnemyFacesPlayer(r))
                {
                    fire = true;
                    Sounds.Play(106, false);
                }
                break;
            case 55:
                if (EnemyOnAttackFrame(r, 5) && r.Aux == 1 && EnemyFacesPlayer(r))
                {
                    aim = 0;
                    fire = true;
                    (targetX, targetY) = EnemyEdgeTarget(r);
                }
                break;
        }
        if (fire)
            FireEvent(shot & 0xFF, index, aim, targetX, targetY);
    }

    /// <summary>Target point at the screen edge the enemy faces, level with its middle.</summary>
    private (int, int) EnemyEdgeTarget(EnemyRecord r)
    {
        // Facing right targets the right screen edge (CamX + ViewWidthCells); facing left targets
        // CamX. The point is scaled by S, as EnemyRockRain's targets are.
        int edge = (r.Flags & 4) == 0 ? CamX + ViewWidthCells : CamX;
        return ((short)(edge * S), (short)((r.Y + (r.H >> 1)) * S));
    }

    private void EnemyPickWeapon(ref int shot, EnemyWeapon[] weapons)
    {
        // Counts armed slots 1 to 5, those with Shot ≥ 0; slot 0 is ignored. Swapping is only
        // considered with two or more armed slots.
        int armed = 0;
        for (int k = 1; k < 6; k++)
        {
            if (weapons[k].Shot >= 0) armed++;
        }
        if (armed > 1)
        {
            // The alternative is slot 2 when the current shot is 1, otherwise slot 1. It is taken
            // when its Chance is non-zero and a roll reaches Chance × 327, so Chance 50 needs a
            // roll of at least 16350.
            int other = shot == 1 ? 2 : 1;
            if (weapons[other].Chance != 0 && weapons[other].Chance * 327 <= Random.Next())
                shot = other;
        }
    }

    /// <summary>Shakes the screen and drops three to five rocks on distinct columns around the player.</summary>
    private void EnemyRockRain(int index, EnemyType type)
    {
        // A shake already pending is not restarted.
        if (ShakeRequest == 0)
            ShakeRequest = 105;
        Sounds.Play(100, false);
        int top = CamY;
        bool[] used = new bool[5];
        // Drops between three and five rocks. Each takes one of five column slots not used before,
        // so the retry loop always finds a free slot.
        int rocks = Random.Next() % 3 + 3;
        while (rocks-- > 0)
        {
            int shot = type.Weapons[Random.Next() % 6].Shot;
            int column;
            do
                column = Random.Next() % 5;
            while (used[column]);
            used[column] = true;

            // The column is the player X plus the slot offset plus a quarter of the current form's
            // width.
            int rx = (short)(Player.X + EnemyRockColumns[column] + (FormW[Player.Form] >> 2));
            int ry = (Player.Y - 1) & 0xFFFF;
            int cell = Map.Wrap16(ry * MapW + rx);
            // Climbs from the row above the player while the cell is empty (out of range, tile 0,
            // or B3 top bits set), stopping at row 0, at the camera top, or under a ceiling. With
            // the player at Y=20, a ceiling at row 12 and CamY=5, the rock targets row 13.
            while (ry != 0 && ry > top
                && (cell >= Map.Count || Map.Tile(cell) == 0 || (Map.B3(cell) & 0xC0) != 0))
            {
                ry--;
                cell = Map.Wrap16(cell - MapW);
            }
            FireEvent(shot & 0xFF, index, 0, S * rx, (ry + 1) * S);
        }
    }

    /// <summary>Contact damage from special enemies (rammers, flame jets, pulsing emitters).</summary>
    private void EnemySpecialTouch(EnemyRecord r, int index)
    {
        EnemyType type = TypeOf(r);
        int px = Player.X;
        int py = Player.Y;
        int pw = FormW[Player.Form];
        int ph = FormH[Player.Form];
        switch (r.Type)
        {
            case 4:
            case 12:
            case 25:
                // Types 4, 12 and 25 ram. While State is 1, a hit within one cell of the player's
                // box deals TouchDmg, requests a shake, and damages the enemy by its own full Hp.
                if (r.State == 1u && type != null
                    && EnemyRectsIntersect(px - 1, py - 1, px + pw + 1, py + ph + 1, r.X, r.Y, r.X + r.W, r.Y + r.H))
                {
                    DamagePlayer(type.TouchDmg, false);
                    if (ShakeRequest == 0)
                        ShakeRequest = 105;
                    EnemyDamage(index, (short)r.Hp);
                }
                return;
            case 6:
                {
                    // Type 6 is a jet six cells wide on the side the player is on. It damages and
                    // draws a flame sprite on a random frame from 0 to 3.
                    int left, right;
                    if (px < r.X)
                    {
                        right = r.X;
                        left = right - 6;
                    }
                    else
                    {
                        left = r.X + r.W;
                        right = left + 6;
                    }
                    if (type != null && EnemyRectsIntersect(px, py, px + pw, py + ph, left, r.Y, right, r.Y + r.H))
                    {
                        DamagePlayer(type.TouchDmg, false);
                        Sounds.PlayAt(2, 0, -800, false);
                        EnemyDraw(type.SprFlinchR, left, r.Y, 6, 2, Random.Next() % 4, Art.Tints.Identity);
                    }
                    return;
                }
            case 20:
            case 31:
                {
                    // Types 20 and 31 pulse. Aux counts qualifying calls (State 1, Frame 0), and
                    // only every fourth one deals damage, after which Aux returns to 0.
                    if (r.State != 1u || r.Frame != 0)
                        return;
                    if (r.Aux != 3)
                    {
                        r.Aux = (r.Aux + 1) & 0xFFFF;
                        return;
                    }
                    int dx = Math.Abs((ushort)(r.X + (r.W >> 1)) - EnemyPlayerCenterX);
                    int dy = Math.Abs((ushort)(r.Y + (r.H >> 1)) - EnemyPlayerCenterY);
                    int damage = 0;
                    // Either axis being close is enough, because the tests use "or". For example,
                    // dx=3 and dy=40 give 6 damage; both distances at 19 or more give none.
                    if (dx < 5 || dy < 5)
                        damage = 6;
                    else if (dx < 12 || dy < 12)
                        damage = 4;
                    else if (dx < 19 || dy < 19)
                        damage = 2;
                    // Item 24 or 25 halves the damage. Item 29 cancels it only when neither of
                    // those is active.
                    if (Inv.IsActive(24) || Inv.IsActive(25))
                        damage >>= 1;
                    else if (Inv.IsActive(29))
                        damage = 0;
                    if (damage != 0)
                        DamagePlayer(damage, false);
                    r.Aux = 0;
                    return;
                }
        }
    }

    private static bool EnemyRectsIntersect(int l1, int t1, int r1, int b1, int l2, int t2, int r2, int b2)
    {
        // Overlap must be strict: boxes that only share an edge do not intersect.
        return Math.Max(l1, l2) < Math.Min(r1, r2) && Math.Max(t1, t2) < Math.Min(b1, b2);
    }

    /// <summary>Places the enemy in the first free spot beside, above or below the player, slid up against the nearest wall.</summary>
    private void EnemyTeleportNextToPlayer(EnemyRecord r)
    {
        // Tries three spots in turn and commits the first whose start box is free under the strict
        // check; if none is free, the enemy stays put. A committed spot then slides away from the
        // player until the matching Blocked test reports a wall.
        int w = r.W;
        int h = r.H;
        bool Free(int x, int y) => !EnemyBoxBlocked(x, y, w, h, true, false);
        void Commit(int cx, int cy)
        {
            r.X = cx & 0xFFFF;
            r.Y = cy & 0xFFFF;
        }

        int px = Player.X;
        int py = Player.Y;
        int pw = FormW[Player.Form];
        // The enemy counts as on the right when the player's centre is at or left of the enemy's
        // centre.
        bool enemyRight = EnemyPlayerCenterX <= (ushort)(r.X + (w >> 1));

        // First try: the same row as the player, on the opposite side from the enemy, sliding
        // outward along the row.
        int tx = (ushort)(enemyRight ? px - w : px + pw);
        int ty = py;
        if (Free(tx, ty))
        {
            if (enemyRight)
            {
                while (!BlockedL(tx, ty, w, h, true, false))
                    tx = (tx - 1) & 0xFFFF;
            }
            else
            {
                while (!BlockedR(tx, ty, w, h, true, false))
                    tx = (tx + 1) & 0xFFFF;
            }
            Commit(tx, ty);
            return;
        }

        // Second try: the row above the player (clamped to 0), on the enemy's own side, sliding
        // diagonally upward.
        tx = (ushort)(enemyRight ? px + pw : px - w);
        ty = py - h < 1 ? 0 : py - h;
        if (Free(tx, ty))
        {
            if (enemyRight)
            {
                int lastX;
                do
                {
                    lastX = tx;
                    tx = (tx + 1) & 0xFFFF;
                    if (ty != 0) ty--;
                }
                while (!BlockedUR(tx - 1, ty + 1, w, h, true, false));
                if (tx != 0) tx = lastX;
            }
            else
            {
                do
                {
                    if (tx != 0) tx--;
                    if (ty != 0) ty--;
                }
                while (!BlockedUL(tx + 1, ty + 1, w, h, true, false));
                tx = (tx + 1) & 0xFFFF;
            }
            Commit(tx, (ty + 1) & 0xFFFF);
            return;
        }

        // Third try: the row h below the player's top, on the enemy's own side, sliding diagonally
        // downward.
        tx = (ushort)(enemyRight ? px + pw : px - w);
        ty = (ushort)(py + h);
        if (Free(tx, ty))
        {
            int prevY;
            if (enemyRight)
            {
                int lastX;
                do
                {
                    lastX = tx;
                    tx = (tx + 1) & 0xFFFF;
                    prevY = ty;
                    ty = (ty + 1) & 0xFFFF;
                }
                while (!BlockedDR(tx - 1, ty - 1, w, h, true, false));
                if (tx != 0) tx = lastX;
                // The commit again steps back to the last position tested before a block was
                // reported.
                Commit(tx, ty != 0 ? prevY : 0);
                return;
            }
            do
            {
                prevY = ty;
                if (tx != 0) tx--;
                ty = (prevY + 1) & 0xFFFF;
            }
            while (!BlockedDL(tx + 1, ty - 1, w, h, true, false));
            Commit((tx + 1) & 0xFFFF, prevY);
        }
    }

    public void Start()
    {
        // Sets the title screen's tile sheet and background before any level is loaded.
        Header.TileSheet = 7;
        Header.Background = 37;
        Art.SetLevelGraphics(Header.Background, Header.TileSheet);
        // PauseCount is raised before the intro or title is shown.
        PauseCount++;
        ShowIntroOrTitle();
    }

    /// <summary>Between videos: the first time plays the intro, afterwards the title screen.</summary>
    private void ShowIntroOrTitle()
    {
        if (IntroPending)
        {
            // The flag is cleared first, so every later call shows the title. If the movie file is
            // missing, PlayMovie calls Advance, which stops the movie and shows the title because
            // no session is active.
            IntroPending = false;
            PlayMovie("2w0.avi");
        }
        else
            TitleScreen();
    }

    /// <summary>Ends the session and shows the title screen.</summary>
    public void TitleScreen()
    {
        // Clearing SessionActive first makes Advance ignore play states while the title is up.
        SessionActive = false;
        DrawTitleScreen();
        TitleScreenRequested?.Invoke();
    }

    public void Login(string name)
    {
        // The name is cut to 51 characters, other characters become spaces, and the result is
        // trimmed. "a.b" becomes "a b". A blank result starts no session and puts the title back.
        string cleaned = new string(name.Take(51).Select(c =>
            char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : ' ').ToArray()).Trim();
        if (cleaned.Length == 0) { TitleScreen(); return; }
        // The session is marked active before the player data loads and ChooseMode runs. A null
        // name throws in Take before anything changes.
        PlayerName = cleaned;
        SessionActive = true;
        DrawBlack();
        LoadThg();
        LoadThw();
        ChooseMode();
    }

    /// <summary>Picks (or loads) a saved game and starts playing it.</summary>
    private bool GameSelect()
    {
        // Cancelling the chooser returns false with the title shown. Callers lower PauseCount only
        // on true.
        EndProcedural();
        int? chosen = host.ChooseGame(Progress, LastDifficulty);
        if (chosen is null)
        {
            RealGame = false;
            TitleScreen();
            return false;
        }
        Difficulty = chosen.Value;
        // The chosen difficulty is remembered as the default for the next chooser.
        LastDifficulty = Difficulty;
        // A loadable snapshot resumes play. Otherwise a new game starts at W01L01 and its world
        // start and snapshot are saved at once.
        if (LoadSnapshot(true))
            LevelGfxReady = true;
        else
        {
            World = 1; Level = 1;
            LevelGfxReady = true;
            LoadLevel("W01L01.THL", true);
            // A new game starts with energy, max energy and shield (item 1) all at 100.
            Player.Weapon = 1; Player.Energy = 100; Player.MaxEnergy = 100;
            Inv.Count[1] = 100;
            SaveWorldStart();
            SaveSnapshot(false);
        }
        LevelGfxReady = true;
        RealGame = true;
        // The weapon cursors are zero-based, so weapon 1 gives cursor 0, and weapon 0 is clamped
        // to 0.
        WeaponCursor = Math.Max(0, Player.Weapon - 1);
        AltWeaponCursor = Math.Max(0, Player.AltWeapon - 1);
        SaveThg();
        return true;
    }

    /// <summary>From netplay, immediately load the local game.</summary>
    public void NetContinueSinglePlayer()
    {
        // If the player cancels the chooser, the pause stays raised while the title shows.
        PauseCount++;
        if (GameSelect())
            PauseCount--;
    }

    public void Advance()
    {
        // Touch runs even in kiosk mode, which then ignores the request.
        Touch();
        if (KioskMode) return;
        if (!SessionActive)
        {
            // No session: a playing movie is stopped and the title screen shown.
            if (MoviePlaying)
            {
                StopMovie();
                TitleScreen();
            }
            return;
        }
        if (Player.PlayState == 0) return; // nothing pending on this activity
        // A movie ending in EndOfWorld2 (set by EndOfGame) just resumes play, and EndOfWorld
        // becomes Beat. Any other state runs a transition. After ScoreContinue's world movie,
        // pendingTransition is still 2, so that transition moves on to the next level.
        if (MoviePlaying)
        {
            StopMovie();
            if (Player.PlayState == PlayerState.EndOfWorld2) { Player.PlayState = PlayerState.Running; return; }
            if (Player.PlayState == PlayerState.EndOfWorld) { Player.PlayState = PlayerState.Beat; return; }
            LevelTransition(false);
            return;
        }
        if (Player.PlayState == PlayerState.Died && NetActive)
        {
            deathBannerFrames = 0;          // re-arms the respawn timer
            Player.Energy = 100;
            // In netplay, death respawns the player in place with full energy instead of running a
            // level transition.
            NetRespawn(false);
            return;
        }
        if (Player.PlayState == PlayerState.Died)
        {
            deathBannerFrames = 0;          // re-arms the death timer
            // LevelTransition does not test for 1 itself. The Died play state sends it to the
            // HeartDrive branch.
            pendingTransition = 1;
            LevelTransition(false);
        }
        else if (Player.PlayState == PlayerState.Beat)
        {
            // Marks the coming transition as a level advance, which LevelTransition performs
            // through NextLevel.
            pendingTransition = 2;
            ScoreScreen();
        }
    }

    /// <summary>After beating a level, shows the score/bonus screen.</summary>
    public void ScoreScreen()
    {
        Player.PlayState = PlayerState.LevelOver;
        // The bonus is computed once per level, so repeat calls redraw without changing the score
        // again; HideScoreButtons clears the guard.
        if (!scoreComputed)
        {
            scoreBasic = Player.Score;
            uint fc = Player.LevelFrames;
            // Finishing within 4000 frames adds a tenth of the frames left, so 2500 frames gives
            // +150. A slower finish subtracts a tenth of the excess, capped at the score: 5230
            // frames with a score of 80 gives a penalty of 80.
            if (fc <= 4000)
            {
                scorePenalty = false;
                scoreBonus = (int)((4000 - fc) / 10);
                Player.Score += (uint)scoreBonus;
            }
            else
            {
                scorePenalty = true;
                int t = (int)((fc - 4000) / 10);
                if ((int)Player.Score < t) t = (int)Player.Score;
                scoreBonus = t;
                Player.Score -= (uint)t;
            }
            scoreComputed = true;
        }
        DrawScoreScreen(scoreBasic, scoreBonus, scorePenalty);
        ScoreButtonsShown = true;
        host.ShowScoreButtons(true);
    }

    /// <summary>Repaints the score graphic when the score window is exposed.</summary>
    public void RedrawScoreScreen()
    {
        // Redraws only while the level-over screen is up with a computed score.
        if (Player.PlayState == PlayerState.LevelOver && scoreComputed)
            DrawScoreScreen(scoreBasic, scoreBonus, scorePenalty);
    }

    public bool ScoreButtonsShown { get; private set; }

    /// <summary>"Return to Play" on the score screen: replay the level from its starting values.</summary>
    public void ScoreReplay()
    {
        HideScoreButtons();
        // With no pending advance and a Running state, LevelTransition restores the last snapshot
        // instead of advancing.
        pendingTransition = 0;
        Player.PlayState = PlayerState.Running;
        LevelTransition(false);
    }

    /// <summary>"Continue on With Mission!" on the score screen: next level (with HoF/save).</summary>
    public void ScoreContinue()
    {
        HideScoreButtons();
        // A procedural run lets the generator decide. Finished hands control to the host. A new
        // world with briefings plays its movie, and Advance runs the transition when the movie
        // stops.
        if (Procedural is not null)
        {
            ProcStep step = Procedural.Finish(Player.Score);
            if (step == ProcStep.Finished)
            {
                host.ProceduralFinished();
                return;
            }
            if (step == ProcStep.NextWorld && Procedural.PlaysBriefings)
            {
                PlayMovie($"2w{Procedural.World}.avi");
                return;
            }
            LevelTransition(false);
            return;
        }
        // A real game records the level score and shows the hall of fame before moving on.
        if (RealGame)
        {
            SaveLevelScore();
            host.ShowHallOfFame(World, Level);
        }
        // Level 5 closes a world: worlds up to 9 play the next world's movie, and any later world
        // ends the game.
        if (Level == 5)
        {
            if (World <= 9)
                PlayMovie($"2w{World + 1}.avi");
            else
                EndOfGame();
        }
        else
            LevelTransition(false);
    }

    private void HideScoreButtons()
    {
        // Clearing scoreComputed lets the next level's ScoreScreen compute a fresh bonus.
        scoreComputed = false;
        ScoreButtonsShown = false;
        host.ShowScoreButtons(false);
    }

    private void EndOfGame()
    {
        // Answering no quits. Yes then offers a saved game, or else restarts at W01L01 with a
        // chosen difficulty.
        if (!host.AskYesNo("You have completed your mission.\nWould you like to try again at a different difficulty level?", "Thexder"))
        {
            host.Quit();
            return;
        }
        if (host.AskYesNo("Would you like to start a previous saved game?", "Thexder"))
        {
            PauseCount++;
            if (GameSelect())
                PauseCount--;
            return;
        }
        Difficulty = host.ChooseDifficulty(Difficulty);
        World = 1; Level = 1;
        LoadLevel("W01L01.THL", true);
        ResetLevelStart(true);
        Player.Energy = 100;
        Player.MaxEnergy = 100;
        Inv.Count[1] = 100;
        SaveWorldStart();
        SaveSnapshot(false);
        // EndOfWorld2 makes Advance resume play straight after the movie, because the level is
        // already loaded here.
        Player.PlayState = PlayerState.EndOfWorld2;
        PlayMovie("2w1.avi");
    }

    /// <summary>Ends the level: goes on to the next one, restores the snapshot or restarts the world, then resumes play.</summary>
    public void LevelTransition(bool revert)
    {
        // nextLevel means the current level file is reloaded with a full reset. Clearing it keeps
        // a restored snapshot in place. noData marks a failed snapshot load, which later refills
        // energy and shield.
        bool nextLevel = true;
        bool noData = false;
        bool saveSnapshot = false;
        PauseCount++;

        if (!revert && RealGame)
        {
            if (pendingTransition == 2)
            {
                saveSnapshot = true;
                NextLevel();
            }
            else if (Player.PlayState == PlayerState.Running)
            {
                // Restore the last snapshot, no level advance
                if (LoadSnapshot(false))
                    nextLevel = false;
                else
                    noData = true;
            }
            else if (Inv.Count[18] == 0)    // item 19 = HeartDrive countdown
            {
                // With no HeartDrive count left, the world restarts from its stored start values
                // and is saved.
                saveSnapshot = true;
                RestartWorld();
            }
            else if (!LoadSnapshot(false))
                noData = true;
            else
            {
                // Otherwise the snapshot is restored, one HeartDrive count is used, and energy and
                // shield are topped up to at least 100.
                nextLevel = false;
                if (Inv.Count[18] != 0) Inv.Count[18]--;
                if (Player.Energy < 100) Player.Energy = 100;
                if (Inv.Count[1] < 100) Inv.Count[1] = 100; // Shield
                saveSnapshot = true;
            }
        }
        else if (revert)
            RestartWorld();

        // Captured before play state is forced back to Running further down.
        int playState = Player.PlayState;
        if (nextLevel)
        {
            LoadCurrentLevel();
            ResetLevelStart(true);
            // Editor play that was not running, or a missing snapshot, refills energy, max energy
            // and shield to 100.
            if ((!RealGame && playState != PlayerState.Running) || noData)
            {
                Player.Energy = 100;
                Player.MaxEnergy = 100;
                Inv.Count[1] = 100;
            }
        }
        else
            ResetLevelStart(false);

        // Only real games save; on a world's first level, the world start is recorded as well.
        if (RealGame && saveSnapshot)
        {
            SaveSnapshot(false);
            if (Level == 1) SaveWorldStart();
        }
        pendingTransition = 0;
        Player.PlayState = PlayerState.Running;
        PauseCount--;
        // These clear steps run on every path, including the snapshot path, where
        // ResetLevelStart(false) leaves the map marks as they are.
        MapSurface.Clear(0);
        for (int i = 0; i < Map.Count; i++) Map.SetB1(i, (byte)(Map.B1(i) & ~0x80));
    }

    private void NextLevel()
    {
        // A procedural run takes World and Level from the generator instead of from file names.
        if (Procedural is not null)
        {
            World = Procedural.World;
            Level = Procedural.Level;
            UpdateFormsForStage();
            return;
        }
        for (int retry = 0; retry < 60; retry++)
        {
            if (CurrentLevelFile.Length > 0)
            {
                // A current file whose name does not start with W stops the search and keeps World
                // and Level unchanged, so the same level is reloaded.
                if (char.ToUpperInvariant(Path.GetFileName(CurrentLevelFile)[0]) != 'W') break;
                ParseLevelName(Path.GetFileName(CurrentLevelFile));
            }
            // Five levels make a world, and after world 10 play wraps to the start: W03L05 becomes
            // W04L01, and W10L05 becomes W01L01.
            if (++Level > 5) { Level = 1; World++; }
            if (World > 10) { World = 1; Level = 1; }
            CurrentLevelFile = $"W{World:00}L{Level:00}.THL";
            // The search stops at the first level file present in the data directory. After 60
            // misses, the last name built is kept.
            if (File.Exists(Path.Combine(dataDirectory, CurrentLevelFile))) break;
        }
    }

    private void ParseLevelName(string name)
    {
        if (name.Length == 0) { World = 1; Level = 1; return; }
        // "W03L04.THL" gives World 3 and Level 4, read from characters 1–2 and 4–5. Names that do
        // not fit get World 11 and Level 1.
        if (char.ToUpperInvariant(name[0]) != 'W' || name.Length < 6
            || !int.TryParse(name.AsSpan(1, 2), out int w) || !int.TryParse(name.AsSpan(4, 2), out int l))
        {
            World = 11; Level = 1;
            return;
        }
        World = w; Level = l;
    }

    private void RestartWorld()
    {
        if (Procedural is not null)
        {
            // A procedural run restarts through the generator and restores its own saved world
            // start.
            Procedural.RestartWorld();
            Level = Procedural.Level;
            LoadCurrentLevel();
            RestoreProcWorldStart();
            return;
        }
        Level = 1;
        CurrentLevelFile = $"W{World:00}L01.THL";
        LoadLevel(CurrentLevelFile, false);
        // The table index is (World − 1) × 5 + Difficulty, so World 2 with Difficulty 1 reads
        // entry 6. An index out of range keeps the current player values.
        int idx = World * 5 + Difficulty - 5;
        if (idx < 0 || idx >= WorldStarts.Length) return;
        WorldStart ws = WorldStarts[idx];
        Player.Weapon = ws.Weapon;
        Player.Energy = ws.Energy;
        Player.MaxEnergy = ws.MaxEnergy;
        // The alternate weapon is set to the same weapon as the primary.
        Player.AltWeapon = ws.Weapon;
        Inv.CopyFrom(ws.Inventory);
    }

    private void ResetLevelStart(bool full)
    {
        if (full)
        {
            Player.Score = 0;
            Player.LevelFrames = 0;
            // A header StartX of 0 puts the player at (17,14) instead of the header's start point.
            if (Header.StartX == 0)
            {
                Player.X = 17; Player.Y = 14;
            }
            else
            {
                Player.X = Header.StartX; Player.Y = Header.StartY;
            }
            for (int i = 0; i < Map.Count; i++) Map.SetB1(i, (byte)(Map.B1(i) & ~0x80));
            MapSurface.Clear(0);
        }
        // The HUD is fully redrawn on both paths.
        HudFullRedraw = true;
    }

    /// <summary>Editor "replay current map as currently modified".</summary>
    public void MenuReplay()
    {
        // The refill happens after the transition, whatever the play state was.
        LevelTransition(false);
        if (!RealGame)
        {
            Player.Energy = 100;
            Player.MaxEnergy = 100;
            Inv.Count[1] = 100;
        }
    }

    /// <summary>Editor "replay your current world as a real game".</summary>
    public void MenuRevert(int world, int difficulty)
    {
        World = world;
        Difficulty = difficulty;
        // Marking the game real makes LevelTransition's revert run RestartWorld with the given
        // world and difficulty.
        RealGame = true;
        LevelTransition(true);
    }

    /// <summary>Editor "load a new level".</summary>
    public void MenuLoadLevel(string path, int difficulty)
    {
        // A file that does not load throws here, before the game changes.
        var level = LevelFile.Load(path);
        EndProcedural();
        Difficulty = difficulty;
        // World and Level come from the file name, so a name not shaped like W##L## becomes World
        // 11.
        ParseLevelName(Path.GetFileName(path));
        LevelGfxReady = true;
        // The level already loaded above is handed to LoadLevel.
        LoadLevel(path, false, level);
        ResetLevelStart(true);
        Player.Energy = 100;
        // The loaded level is played as a non-real game: no saves, and replays refill energy.
        RealGame = false;
        Player.MaxEnergy = 100;
        Inv.Count[1] = 100;
    }

    /// <summary>Confirms "do you wish to save," then saves and exits to the title screen.</summary>
    public void MenuNewGame()
    {
        // The save question is asked only for an active real session.
        if (RealGame && SessionActive && host.AskYesNo("Do you wish to save this game?", "Thexder"))
            SaveSnapshot(true);
        PauseCount++;
        RealGame = true;
        SessionActive = false;
        EndProcedural();
        // Every tile is emptied before the intro or title is shown.
        for (int i = 0; i < Map.Count; i++) Map.SetTile(i, 0);
        ShowIntroOrTitle();
    }

    /// <summary>Confirms, saves if the player says so, and shows the game select screen.</summary>
    public void MenuChangeMode()
    {
        // The save question is asked only while play is running. Hiding the score buttons keeps
        // them from staying up if the mode is changed from the score screen.
        if (RealGame && SessionActive && Player.PlayState == PlayerState.Running
            && host.AskYesNo("Do you wish to save this game?", "Thexder"))
            SaveSnapshot(true);
        PauseCount++;
        HideScoreButtons();
        ChooseMode();
    }

    /// <summary>The game may exit right now (kiosk mode, no pending play state or no session).</summary>
    public bool CanExit => KioskMode || Player.PlayState == PlayerState.Running || !SessionActive;

    public void SaveOnExit()
    {
        // Saves only a real, running session outside kiosk mode.
        if (RealGame && !KioskMode && SessionActive && Player.PlayState == PlayerState.Running)
            SaveSnapshot(true);
    }

    private void PlayMovie(string name)
    {
        // MoviePlaying is set before the file check. A missing movie therefore reaches Advance as
        // if it had just ended, so the pending transition or title still follows.
        MoviePlaying = true;
        if (!File.Exists(Path.Combine(dataDirectory, name)))
        {
            Serilog.Log.Information("Movie {Name} is missing; skipped", name);
            Advance();
            return;
        }
        DrawBlack();
        Sounds.StopAll();
        host.PlayMovie(name);
    }

    private void StopMovie()
    {
        // The host is stopped first; the flag is then cleared so Advance treats later calls as
        // outside a movie.
        host.StopMovie();
        MoviePlaying = false;
    }
}
