/*
 * Enemy behaviour for the game: applying shot damage and choosing between a hit reaction, a dying
 * animation or a removal animation; deciding which shots and which attack frames hurt; taking a
 * free slot from the enemy pool on spawn; and moving and animating each enemy once per tick in
 * EnemyAI. EnemyAI copies the record and the player's centre into an EnemyAIFrame and picks a
 * behaviour by mode, where a running attack's own mode can replace the record's. It returns the
 * proposed position, heading and frame through its ref parameters. Headings are bit masks (1 left,
 * 2 right, 4 up, 8 down, added together for diagonals), tested through EnemyProbe and moved
 * through MoveBox. Aux, Timer, AtkLatch and flag bit 16 carry per-mode state from one tick to the
 * next.
 */
using System;
using System.Runtime.CompilerServices;
using Thexder.Core.Assets;

namespace Thexder.Core.Game;

internal sealed partial class ThexderGame
{
    // Damage accumulates; FlinchAcc builds to the flinch threshold (hit
    // reaction), and once Damage reaches Hp the enemy dies.
    public void EnemyDamage(int index, int damage)
    {
        EnemyRecord e = Enemies[index];
        // Only state 1 takes damage. Spawning sets 1, a lethal hit sets 2 or 3, and state 0 marks
        // a free slot, so dying, removing and free records ignore hits.
        if (e.State != 1) return;
        EnemyType? t = TypeOf(e);
        if (t == null) return;
        // Damage wraps at 16 bits and FlinchAcc at 8 bits, so an accumulator of 250 hit for 10
        // becomes 4.
        e.Damage = e.Damage + damage & 0xFFFF;
        // Bit 32 is set on every accepted hit, whether lethal or not.
        e.Flags |= 32;
        e.FlinchAcc = e.FlinchAcc + damage & 0xFF;
        // The accumulator restarts from zero on a flinch and drops any excess. With a threshold of
        // 20 and hits of 8, the third hit (24) raises bit 512 and the leftover 4 is lost.
        if (t.FlinchThr <= e.FlinchAcc)
        {
            e.Flags |= 512;
            e.FlinchAcc = 0;
        }
        // For type 0x2A, Aux counts the hits it has taken.
        if(e.Type == 0x2A)
            e.Aux = e.Aux + 1 & 0xFFFF;
        // A hit that is not lethal only plays the type's hit sound at the enemy's position.
        // Everything below runs once Damage reaches Hp.
        if (e.Damage < e.Hp)
        {
            EnemyPlaySound(t.HitSnd, e.X, e.Y);
            return;
        }
        // The kill is reported before the state changes.
        NetEnemyKilled(index);
        // A type with neither a left death sprite nor an explosion skips the dying state. With
        // RemFrame 0 it frees the slot at once and returns early, so no death sound, blast or boss
        // count update follows.
        if (!EnemyHasBitmap(t.SprDieL) && !t.HasExpl)
        {
            if (t.RemFrame == 0)
            {
                e.State = 0;
                return;
            }
            // State 3 plays the type's removal animation. It takes RemFrames frames, offsets the
            // box by RemDX/RemDY (wrapped to 16 bits) and resizes it to RemW by RemH.
            e.State = 3;
            e.Frame = 0;
            e.NFrames = t.RemFrames & 0xFF;
            e.X = e.X + t.RemDX & 0xFFFF;
            e.Y = e.Y + t.RemDY & 0xFFFF;
            e.H = t.RemH;
            e.W = t.RemW;
        }
        else
        {
            // State 2 switches Mode to the type's DieMode, so EnemyAI keeps moving the dying enemy
            // with that behaviour.
            e.State = 2;
            e.Mode = t.DieMode;
            e.Range = 0x280;
            e.Frame = 0;
            // Bit 8 is set only when the type has turn frames and both death sprites share one
            // bitmap; otherwise it is cleared. Type 0x1A always ends up with bits 8 and 256 set.
            if (t.TurnFrames == 0 || !EnemySameBitmap(t.SprDieR, t.SprDieL))
            {
                if (e.Type == 0x1A)
                {
                    e.Flags |= 256 | 8;
                    e.Frame = 0;
                }
                else
                    e.Flags &= ~8;
            }
            else
            {
                e.Flags |= 8;
                e.Frame = 0;
                if (e.Type == 0x1A)
                    e.Flags |= 256;
            }
        }
        EnemyPlaySound(t.DieSnd, e.X, e.Y);
        // The blast is centred on the sprite and is skipped for type 0x2E even when the type has
        // blast damage.
        if (t.BlastDmg != 0 && e.Type != 0x2E)
            // Hit position = sprite centre.
            AreaBlast((ushort)((e.W >> 1) + e.X), (ushort)((e.H >> 1) + e.Y), (short)t.BlastRad, t.BlastDmg, true, true);
        if (t.IsBoss)
        {
            // The count is masked to 16 bits, so decrementing a count already at zero gives 65535
            // rather than opening the exit.
            Header.BossCount = Header.BossCount - 1 & 0xFFFF;
            if (Header.BossCount == 0) Header.ExitOpen = 1;
        }
    }

    /// <summary>
    /// Per-type immunity to the player's shots. Immune enemies are expected to be left alone by the
    /// caller.
    /// </summary>
    public bool EnemyCanBeHitBy(int index, int shotType)
    {
        // Types 21-26 are enemy shot types.
        if (shotType is > 20 and < 27) return false;
        EnemyRecord e = Enemies[index];
        int t = e.Type;
        // 0x0F, 0x1E and 0x2A ignore shot types 1, 2 and 8. 0x13 and 0x26 ignore only type 1. 0x16
        // is hit unless it is attacking with its latch set, and 0x1A only while it is not
        // attacking. 0x1C is hit only while flag bits 64 and 128 are both clear. 0x24 is never
        // hit, and 0x29 ignores types 1 and 2.
        switch (t)
        {
            case 0x0F or 0x1E or 0x2A:
                return shotType is not (1 or 2 or 8);
            case 0x13 or 0x26:
                return shotType != 1;
            case 0x16:
                return e.Attacking == 0 || e.AtkLatch == 0;
            case 0x1A:
                return e.Attacking == 0;
            case 0x1C:
                return (e.Flags & 192) == 0;
            case 0x24:
                return false;
            case 0x29:
                return shotType is not (1 or 2);
            default:
                return true;
        }
    }

    // Attack frames that inflict contact damage.  Enemies with no per-type
    // rule hurt every ninth frame.
    public bool EnemyContactHurts(EnemyRecord t)
    {
        // Types 4, 12 and 25 never hurt on contact. Type 9 hurts on frames 3 and 9 of attack 0.
        // Type 52 is the only one keyed to attack 1.
        switch (t.Type)
        {
            case 4 or 12 or 25:
                return false;
            case 5:
                return EnemyAttackFrame(t, 0, 4);
            case 7:
                return EnemyAttackFrame(t, 0, 3);
            case 8:
                return EnemyAttackFrame(t, 0, 6);
            case 9:
                return EnemyAttackFrame(t, 0, 9) || EnemyAttackFrame(t, 0, 3);
            case 13 or 14 or 16 or 18 or 34 or 37 or 50 or 54:
                return EnemyAttackFrame(t, 0, 3);
            case 17 or 19:
                return EnemyAttackFrame(t, 0, 1);
            case 22:
                return EnemyAttackFrame(t, 0, 7);
            case 26 or 36:
                return EnemyAttackFrame(t, 0, 4);
            case 27 or 49:
                return EnemyAttackFrame(t, 0, 5);
            case 29 or 51:
                return EnemyAttackFrame(t, 0, 2);
            case 52:
                return EnemyAttackFrame(t, 1, 3);
            default:
                return FrameCounter % 9 == 0;
        }
    }

    /// <summary>
    /// Requiring AnimTick 0 makes a frame that is held for several ticks count only on its first
    /// tick, because EnemyAttackScan and modes 22 and 25 reset AnimTick to 0 when they advance the
    /// frame.
    /// </summary>
    private static bool EnemyAttackFrame(EnemyRecord t, int attack, int frame)
        => t.Attacking != 0 && t.AnimTick == 0 && t.AtkIdx == attack && t.Frame == frame;

    // Returns the new slot, 0 if the pool is full.
    public int EnemySpawn(int type, int x, int y, int mode, int hp, int range, int speed)
    {
        // The search starts at 1, so slot 0 is never handed out and 0 can double as the "pool
        // full" result. The lowest free index wins.
        int slot = 0;
        for (int i = 1; i < EnemyCount; i++)
        {
            // The flyer / walker boss slots are never reused by normal spawns.
            if (i == PrimusFlyerSlot || i == PrimusWalkerSlot) continue;
            if (Enemies[i].State == 0) { slot = i; break; }
        }
        if (slot == 0)
            return 0;

        EnemyRecord e = Enemies[slot];
        // Types 56 and above have no table entry, and EnemyAI treats them as platforms. For them
        // W, H, NFrames, NDieFrames, Flags and Weapon are not set here.
        EnemyType? t = type < 56 ? EnemyTypes[type] : null;
        e.State = 1;
        e.X = x & 0xFFFF;
        e.Y = y & 0xFFFF;
        e.Type = type;
        e.Mode = mode & 0xFFFF;
        e.Hp = hp & 0xFFFF;
        e.Range = range & 0xFFFF;
        e.Speed = speed & 0xFFFF;
        // The record keeps the Difficulty that was current when it spawned.
        e.DiffMask = Difficulty;
        if (t != null)
        {
            e.W = t.W;
            e.H = t.H;
            e.NFrames = t.Frames & 0xFF;
            e.NDieFrames = t.DieFrames & 0xFF;
            e.Flags = t.Flags;
            e.Weapon = t.Weapon;
        }

        // A new enemy starts heading left (1), not attacking and undamaged.
        e.Dir = 1;
        e.Attacking = 0;
        e.AtkLatch = 0;
        e.AtkIdx = 0;
        e.AnimTick = 0;
        e.Aux = 0;
        e.Damage = 0;
        e.Frame = 0;
        e.Animate = 0;
        e.AtkCooldown = 0;
        e.FlinchAcc = 0;

        // Occupancy is registered only after the position and size have been filled in.
        EnemyOccupancy(slot, true, true);
        return slot;
    }

    /// <summary>
    /// nx and ny come in as the current candidate position and are only overwritten by modes that
    /// move. Modes 0, 15, 16 and 25, mode 14 outside frames 1 to 6, mode 19 on frame 0 and mode 20
    /// once stopped leave them as passed. dir and frame likewise come back changed only where a
    /// mode writes them.
    /// </summary>
    public void EnemyAI(EnemyRecord r, ref int nx, ref int ny, ref int dir, ref int frame)
    {
        var fc = new EnemyAIFrame
        {
            r = r,
            x = r.X,
            y = r.Y,
            w = r.W,
            h = r.H,
            speed = r.Speed,
            tcx = (ushort)((r.W >> 1) + r.X),
        };
        // The target point sits near the enemy's bottom edge. For h = 32, h/4 = 8 is raised to h -
        // 3 = 29, so tcy = y + 29.
        int targetCenterY = r.H >> 2;
        if (targetCenterY <= fc.h - 3)
            targetCenterY = fc.h - 3;
        fc.tcy = (ushort)(targetCenterY + fc.y);
        // The player's true sprite rect, for the overlap test below.
        int pw = FormW[Player.Form];
        int ph = FormH[Player.Form];
        // The player's centre is used by every aiming and facing decision below.
        fc.pcx = EnemyPlayerCenterX;
        fc.pcy = EnemyPlayerCenterY;

        // Strict overlap of the enemy rect with the player's rect.
        bool enemyHit = System.Math.Max(fc.x, Player.X) < System.Math.Min(fc.x + fc.w, Player.X + pw) && System.Math.Max(fc.y, Player.Y) < System.Math.Min(fc.y + fc.h, Player.Y + ph);

        EnemyType? typeEntry = null;
        fc.isPlatform = false;
        // Mode is read as a signed 16-bit value. While a live enemy attacks, the current attack
        // entry (AtkIdx & 1) supplies the mode, unless that entry's Mode is -1.
        int attackMode = (short)r.Mode;
        if (r.Type < 56)
        {
            typeEntry = EnemyTypes[r.Type];
            if (typeEntry != null && r.State == 1 && r.Attacking != 0)
            {
                var atk = typeEntry.Attacks[r.AtkIdx & 1];
                if (atk.Mode != -1)
                    attackMode = atk.Mode;
            }
        }
        else
        {
            // Platforms.
            if (fc.speed != 1)
                fc.speed = fc.speed - 1 & 0xFFFF;
            fc.isPlatform = true;
        }

        // Animate defaults to 1. Modes that set the frame themselves clear it.
        r.Animate = 1;

        // Only live enemies pass the enemy check to MoveBox and the Blocked probes.
        fc.checkEnemy = r.State == 1;
        // At least 1, so the AnimTick % animDelay tests below never divide by zero.
        fc.animDelay = Math.Max(1, typeEntry?.AnimDelay ?? 1);
        int atkFrames = typeEntry?.Attacks[r.AtkIdx & 1].Frames ?? 0;

        switch (attackMode)
        {
            case 0:
            {
                bool aim = false;
                // Types 1 and 39 aim only while the player's Form is 1. Type 35 alternates: on
                // frames where frame % 3 == 1 it steps the frame by one instead of aiming.
                if ((Player.Form == 1 && (r.Type == 1 || r.Type == 39)) && r.State == 1)
                    aim = true;
                if (r.Type == 35 && r.State == 1)
                {
                    if (r.Frame % 3 == 1)
                    {
                        frame = frame + 1 & 0xFFFF;
                        r.Animate = 0;
                        r.Frame = frame;
                    }
                    else
                        aim = true;
                }

                if (aim)
                {
                    // The 16-way index maps through EnemyDir16Frame. Type 35 has three frames per
                    // direction, so the index is tripled, and type 39 uses its own table.
                    int d16Frame = Dir16(fc.tcx, fc.tcy, fc.pcx, fc.pcy);
                    frame = EnemyDir16Frame[d16Frame];
                    r.Animate = 0;
                    if (r.Type == 35)
                        frame *= 3;
                    else if (r.Type == 39)
                        frame = EnemyTriTurretFrame[d16Frame];
                    r.Frame = frame;
                }

                // Only types whose left and right sprites differ turn their heading toward the
                // player.
                if (typeEntry != null && !EnemySameBitmap(typeEntry.SprL, typeEntry.SprR))
                    EnemyMirrorDir(ref dir, ref fc);
                break;
            }
            case 1:
            {
                // Type 0x1A's Timer rises each tick in the type switch at the end. Past 150 it
                // resets, sets bit 256 and drops straight down on frame 2.
                if (r.Type == 0x1A && r.Timer > 150)
                {
                    r.Timer = 0;
                    r.Flags |= 256;
                    frame = 2;
                    r.Frame = 2;
                    dir = 8;
                    (nx, ny) = EnemyStep(8, fc);
                }
                else
                {
                    // Away from the player it wanders to a random open heading. While the boxes
                    // overlap it heads away on both axes (player left of centre gives right,
                    // player below gives up). Types with turn frames then hold that heading while
                    // Aux counts down by speed. With W = 24 and speed 4 that is six more ticks.
                    if (!enemyHit && r.Aux == 0)
                        EnemyRandomDir(ref dir, ref fc);
                    else if (r.Aux == 0)
                    {
                        dir = fc.pcx < fc.tcx ? 2 : 1;
                        if (fc.tcy < fc.pcy)
                            dir |= 4;
                        if (fc.pcy < fc.tcy)
                            dir |= 8;
                        if (typeEntry != null && typeEntry.TurnFrames != 0)
                            r.Aux = r.W;
                    }
                    else
                        r.Aux = r.Aux - fc.speed < 1 ? 0 : r.Aux - fc.speed;
                    (nx, ny) = EnemyStep(dir, fc);
                }
                break;
            }
            case 2:
            {
                // Random.Next() is compared against fixed thresholds. Otherwise a random left or
                // right may replace the heading, and up or down may be added to whatever the
                // heading then is.
                if (Random.Next() < 10922)
                    EnemyRandomDir(ref dir, ref fc);
                else
                {
                    int b = Random.Next();
                    if (b < 10922) dir = 2; else if (b < 21845) dir = 1;
                    b = Random.Next();
                    if (b < 10922) dir |= 8; else if (b < 21845) dir |= 4;
                }
                (nx, ny) = EnemyStep(dir, fc);
                break;
            }
            case 3:
            {
                // The heading is chosen only when not attacking or on frame 0. It always keeps the
                // down bit, so the enemy falls as it walks. Away from the player it walks toward
                // them. On overlap, types without turn frames reverse away.
                if (r.Attacking == 0 || frame == 0)
                {
                    if (!enemyHit)
                    {
                        if (fc.tcx < fc.pcx) dir = 2;
                        if (fc.pcx < fc.tcx) dir = 1;
                        dir |= 8;
                    }
                    else if (typeEntry == null)
                        dir |= 8;
                    else
                    {
                        if (typeEntry.TurnFrames == 0)
                        { if (fc.tcx < fc.pcx) dir = 1; if (fc.pcx < fc.tcx) dir = 2; }
                        dir |= 8;
                    }
                }
                (nx, ny) = EnemyStep(dir, fc);
                break;
            }
            case 4:
            {
                // Type 0x24 falls until its Timer, advanced in the type switch below, passes 150.
                // It then sets bit 256 and rises at speed 6, and this code never clears that bit.
                if (r.Type == 0x24)
                {
                    if (r.Timer > 150)
                    {
                        r.Timer = 0;
                        r.Flags |= 256;
                        frame = 0;
                        fc.speed = 6;
                        r.Frame = 0;
                    }
                    dir = ((r.Flags & 256) == 0) ? 8 : 4;
                    (nx, ny) = EnemyStep(dir, fc);
                    EnemyMirrorDir(ref dir, ref fc);
                }
                else
                {
                    dir = 8;
                    (nx, ny) = EnemyStep(8, fc);
                }
                break;
            }
            case 5:
            {
                dir = 8;
                (int px, int py) = EnemyStep(8, fc);
                // An unchanged y after the downward step means something is below it.
                if (py == fc.y)
                {
                    // Blocked below: probe both lower diagonals.
                    dir = 9;
                    (int lx, int ly) = EnemySlideProbe(fc.x, fc.y, 9, fc.w, fc.h);
                    // A diagonal counts as free only when both coordinates changed. When both
                    // sides are free, a random draw chooses between them.
                    bool leftFree = lx != fc.x && ly != fc.y;
                    dir = 10;
                    (int rx, int ry) = EnemySlideProbe(fc.x, fc.y, 10, fc.w, fc.h);
                    bool rightFree = rx != fc.x && ry != fc.y;
                    (px, py) = (fc.x, fc.y);
                    if (leftFree && rightFree)
                    {
                        (px, py) = Random.Next() >= 15000 ? (rx, ry) : (lx, ly);
                    }
                    else if (leftFree)
                        (px, py) = (lx, ly);
                    else if (rightFree)
                        (px, py) = (rx, ry);
                }
                (nx, ny) = (px, py);
                break;
            }
            case 6:
            {
                // The flyer heads toward the player on each axis. On overlap, types without turn
                // frames flee instead, and other types keep their heading.
                if (!enemyHit)
                {
                    if (fc.tcx < fc.pcx) dir = 2;
                    else if (fc.pcx < fc.tcx) dir = 1;
                    if (fc.tcy < fc.pcy) dir |= 8;
                    else if (fc.pcy < fc.tcy) dir |= 4;
                }
                else if (typeEntry != null && typeEntry.TurnFrames == 0)
                {
                    dir = fc.pcx < fc.tcx ? 2 : 1;
                    if (fc.tcy < fc.pcy) dir |= 4;
                    else if (fc.pcy < fc.tcy) dir |= 8;
                }
                (int px, int py) = EnemyStep(dir, fc);
                // Accept the probe only when both axes moved.
                if (px != fc.x && py != fc.y)
                    (nx, ny) = (px, py);
                break;
            }
            case 7:
            case 8:
            case 9:
            case 10:
                // Patrol modes walk their heading and, when the step moves nothing, reverse and
                // retry once. Type 0x6E with bit 8 set only clears the bit on that tick and stays
                // in place. The 0x1A drop uses the type's own Speed, not the frame's speed.
                if (r.Type == 0x1A && r.Timer > 150)
                {
                    r.Timer = 0;
                    r.Flags |= 256;
                    frame = 2;
                    r.Frame = 2;
                    dir = 8;
                    (nx, ny) = MoveBox(fc.x, fc.y, 8,
                        typeEntry?.Speed ?? fc.speed, fc.w, fc.h, fc.checkEnemy, fc.isPlatform);
                }
                else
                {
                    (int px, int py) = EnemyStep(dir, fc);
                    if (px == fc.x && py == fc.y)
                    {
                        dir = ReverseDir(dir);
                        if (r.Type == 0x6E && (r.Flags & 8) != 0)
                            r.Flags &= ~8;
                        else
                            (px, py) = EnemyStep(dir, fc);
                    }
                    (nx, ny) = (px, py);
                }
                break;
            case 11:
            case 12:
            {
                int d = (short)dir;
                int px = nx, py = ny;
                // Mode 12 turns corners by one position in the clockwise list and mode 11 by two.
                // The crawl starts from the caller's nx/ny, not from the record's position.
                int cornerTurn = (short)r.Mode == 12 ? 1 : 2;
                // If the turned probe is open, the crawler steps. It takes the new heading only
                // when some wall touches it in one of the eight directions.
                if (!EnemyProbeTurned(d, cornerTurn, px, py, fc.w, fc.h, false, fc.isPlatform))
                {
                    bool wall = EnemyNearWall(px, py, fc.w, fc.h);
                    EnemyStep(d, cornerTurn, fc.w, fc.h, ref px, ref py);
                    if (wall) dir = RotateDir(d, cornerTurn);
                }
                else
                {
                    // Otherwise the three EnemyCrawlerTurns are tried in order from the record's
                    // position, and 8 is used when all three are blocked.
                    int i = 0;
                    for (; i < 3; i++)
                        if (!EnemyProbeTurned(d, EnemyCrawlerTurns[i], fc.x, fc.y, fc.w, fc.h, false, fc.isPlatform))
                            break;
                    int turn = i == 3 ? 8 : EnemyCrawlerTurns[i];
                    EnemyStep(d, turn, fc.w, fc.h, ref px, ref py);
                    dir = RotateDir(d, turn);
                }
                (nx, ny) = (px, py);
                break;
            }
            case 13:
            {
                // Mode 13 hops. Aux is the current height gained. Bit 16 means the hop cycle is
                // running and counts the frame up, and the up bit (4) means the enemy is rising.
                bool fallOnly = false;
                r.Animate = 0;
                int newDir = dir;
                int stepDir = newDir;
                if (r.Attacking != 0 && r.AtkLatch == 0) r.AtkLatch = 1;
                // Frame 0 starts a cycle: bit 16 is set and the enemy faces the player.
                if (frame == 0)
                {
                    r.Flags |= 16;
                    EnemyMirrorDir(ref newDir, ref fc);
                    stepDir = newDir;
                }
                int hopHeight = typeEntry?.HopHeight ?? 4;
                if (r.Aux < hopHeight)
                {
                    if (r.Aux == 0)
                    {
                        // A hop starts only when flag 16 is set and the animation is two frames
                        // from its end. Otherwise the enemy just falls (fallOnly).
                        if ((r.Flags & 16) == 0 || r.NFrames - frame != 2)
                        {
                            fallOnly = true;
                            stepDir = 8;
                        }
                        else
                        {
                            // A hop launches with the up bit in place of down and Aux set to one
                            // step of speed. While rising, Aux grows by speed until it reaches
                            // HopHeight (default 4). While falling it shrinks, floored at 0.
                            stepDir = stepDir & ~8 | 4;
                            newDir = stepDir;
                            r.Aux = fc.speed;
                        }
                    }
                    else if ((newDir & 4) == 0) r.Aux = r.Aux - fc.speed < 1 ? 0 : r.Aux - fc.speed;
                    else r.Aux = r.Aux + fc.speed & 0xFFFF;
                }
                else
                {
                    // At the top of the hop the heading flips to down and bit 16 clears, so the
                    // frames start counting back.
                    stepDir = stepDir & ~4 | 8;
                    newDir = stepDir;
                    r.Flags &= ~16;
                    r.Aux = r.Aux - fc.speed < 1 ? 0 : r.Aux - fc.speed;
                }
                (int stepX, int stepY) = EnemyStep(stepDir, fc);
                // A blocked step means landing when falling (Aux cleared, last frame shown) or
                // hitting a ceiling when rising, which switches to falling at once.
                if (stepX == fc.x && stepY == fc.y && !fallOnly)
                {
                    if ((stepDir & 4) == 0)
                    {
                        r.Aux = 0;
                        frame = r.NFrames - 1 & 0xFFFF;
                    }
                    else
                    {
                        stepDir = stepDir & ~4 | 8;
                        newDir = stepDir;
                        r.Aux = r.Aux - fc.speed & 0xFFFF;
                        (stepX, stepY) = EnemyStep(stepDir, fc);
                    }
                }
                // The ground test uses the type's own size when there is one. In the air the last
                // frame is held.
                bool grounded = BlockedD(stepX, stepY, typeEntry?.W ?? fc.w, typeEntry?.H ?? fc.h, fc.checkEnemy, fc.isPlatform);
                if (!grounded)
                {
                    frame = r.NFrames - 1 & 0xFFFF;
                }
                else if ((r.Flags & 16) == 0)
                {
                    // Counting down from 0 gives 0xFFFF, which is past NFrames - 1 and so returns
                    // to 0. Both directions wrap to 0 at NFrames - 1.
                    frame = frame - 1 & 0xFFFF;
                    if (r.NFrames - 1 <= frame) frame = 0;
                }
                else
                {
                    frame = frame + 1 & 0xFFFF;
                    if (r.NFrames - 1 <= frame) frame = 0;
                }
                r.Frame = frame;
                // Each return to frame 0 releases the attack latch and faces the player again.
                if (frame == 0)
                {
                    r.AtkLatch = 0;
                    EnemyMirrorDir(ref newDir, ref fc);
                }
                dir = newDir;
                (nx, ny) = (stepX, stepY);
                break;
            }
            case 14:
            {
                // The heading is picked only on frame 0, and the enemy moves only during frames 1
                // to 6.
                if (frame == 0)
                {
                    if (fc.tcx < fc.pcx) dir = 2;
                    if (fc.pcx < fc.tcx) dir = 1;
                    dir |= 8;
                }
                if (frame != 0 && frame < 7)
                    (nx, ny) = EnemyStep(dir, fc);
                break;
            }
            case 15:
                {
                    int heading = dir;
                    // Outside an attack start, bit 16 set advances the frame until atkFrames. It
                    // then holds the last frame while Aux counts up to HopHeight, and at that
                    // point bit 16 clears. With bit 16 clear the frame counts down, and the latch
                    // is released once the stored frame reads 0.
                    if (r.Attacking == 0 || r.AtkLatch != 0)
                    {
                        if ((r.Flags & 16) == 0)
                        {
                            frame = frame - 1 & 0xFFFF;
                            if (r.Frame == 0) r.AtkLatch = 0;
                        }
                        else
                        {
                            int prev = frame;
                            frame = frame + 1 & 0xFFFF;
                            if (frame >= atkFrames)
                            {
                                frame = prev;
                                if (r.Aux < (typeEntry?.HopHeight ?? 0)) r.Aux += 1;
                                else r.Flags &= ~16;
                            }
                        }
                    }
                    else
                    {
                        // An attack start latches, restarts at frame 0, faces the player and
                        // begins the up-count phase with Aux at 0.
                        r.AtkLatch = 1;
                        frame = 0;
                        EnemyMirrorDir(ref heading, ref fc);
                        r.Flags |= 16;
                        r.Aux = 0;
                    }
                    r.Animate = 0;
                    r.Frame = frame;
                    dir = heading;
                }
                break;
            case 16:
                // Type 0x14 alternates: an even frame steps to the next odd frame and frees the
                // latch. An odd frame aims, rounding the 16-way index down to even before the
                // EnemyPulsarCzarFrame lookup.
                if (r.Type != 0x14)
                {
                    int heading = dir;
                    EnemyAttackScan(ref frame, ref heading, true, fc);
                    r.Animate = 0;
                    // The latch frees on the attack's last frame (atkFrames - 1), so the next tick
                    // can start a new attack.
                    if (atkFrames - frame == 1) r.AtkLatch = 0;
                    r.Frame = frame;
                    dir = heading;
                }
                else
                {
                    if ((frame & 1) == 0)
                    {
                        frame = frame + 1 & 0xFFFF;
                        r.AtkLatch = 0;
                    }
                    else
                    {
                        int pulsarIdx = Dir16(fc.tcx, fc.tcy, fc.pcx, fc.pcy);
                        if ((pulsarIdx & 1) != 0) pulsarIdx--;
                        frame = EnemyPulsarCzarFrame[pulsarIdx];
                        r.AtkLatch = 1;
                    }
                    r.Animate = 0;
                    r.Frame = frame;
                }
                break;
            case 17:
            {
                int heading = dir;
                // A new attack resets Aux, which type 55 uses below as a hold counter.
                if (r.Attacking != 0 && r.AtkLatch == 0) r.Aux = 0;
                EnemyAttackScan(ref frame, ref heading, true, fc);
                r.Animate = 0;
                // Type 55 stops at frame 5 and holds it for three ticks while Aux goes 0 to 3,
                // then releases the latch on the fourth.
                if (r.Type == 55 && frame > 4)
                {
                    frame = 5;
                    if (r.Aux == 3) r.AtkLatch = 0;
                    else r.Aux += 1;
                }
                else if (atkFrames - frame == 1) r.AtkLatch = 0;
                r.Frame = frame;
                (nx, ny) = EnemyStep(8, fc);
                dir = heading;
                break;
            }
            case 18:
            {
                int heading = dir;
                EnemyAttackScan(ref frame, ref heading, true, fc);
                r.Animate = 0;
                if (atkFrames - frame == 1) r.AtkLatch = 0;
                r.Frame = frame;
                // The turret also falls each tick and walks toward the player, with no sideways
                // motion while they overlap.
                int side = 0;
                if (!enemyHit)
                {
                    if (fc.tcx < fc.pcx) side = 2;
                    if (fc.pcx < fc.tcx) side = 1;
                }
                (nx, ny) = EnemyStep(side | 8, fc);
                dir = heading;
                break;
            }
            case 19:
                // Frames 0 to 3 head up-left (5) and later frames down-left (9). There is no move
                // on frame 0, and the frame rises by one each tick without wrapping.
                dir = (frame < 4 ? 4 : 8) | 0x1;
                if (frame != 0)
                    (nx, ny) = EnemyStep(dir, fc);
                frame = frame + 1 & 0xFFFF;
                r.Animate = 0;
                r.Frame = frame;
                break;
            case 20:
                // Aux counts ticks. After the third tick a random draw can stop the enemy, and
                // nothing in this mode sets dir non-zero again.
                r.Aux = r.Aux + 1 & 0xFFFF;
                if (dir != 0 && Random.Next() < 3270 && r.Aux > 3)
                    dir = 0;
                if (dir != 0)
                    (nx, ny) = EnemyStep(dir, fc);
                break;
            case 21:
                // When not climbing, the enemy heads toward the player. It starts a climb (Aux 0,
                // bit 16, straight up) if EnemyCanClimb allows it, and otherwise walks with the
                // down bit.
                if ((r.Flags & 16) == 0)
                {
                    dir = fc.pcx < fc.tcx ? 1 : 2;
                    if (EnemyCanClimb(r, dir & 0xFF))
                    {
                        r.Aux = 0;
                        r.Flags |= 16;
                        dir = 4;
                    }
                    else
                        dir |= 8;
                }
                else if (r.Aux < fc.h + 1)
                {
                    // During a climb Aux adds speed each tick until it exceeds h + 1. The enemy
                    // then resumes its stored Dir and clears bit 16.
                    r.Aux = fc.speed + r.Aux & 0xFFFF;
                    dir = 4;
                }
                else
                {
                    r.Aux = 0;
                    dir = r.Dir;
                    r.Flags &= ~16;
                }
                // Blocks are crushed along the chosen heading before the step.
                EnemyCrushBlocks(r, dir);
                (nx, ny) = EnemyStep(dir, fc);
                break;
            case 22:
            {
                bool doStep = true;
                // Outside an attack start the frame advances every animDelay ticks, and the enemy
                // stands still while overlapping the player. An attack start restarts at frame 0
                // with a random open heading.
                if (r.Attacking == 0 || r.AtkLatch != 0)
                {
                    r.AnimTick = r.AnimTick + 1 & 0xFFFF;
                    if (r.AnimTick % fc.animDelay == 0)
                    {
                        r.AnimTick = 0;
                        frame = frame + 1 & 0xFFFF;
                    }
                    if (enemyHit) doStep = false;
                }
                else
                {
                    r.AtkLatch = 1;
                    frame = 0;
                    EnemyRandomDir(ref dir, ref fc);
                }
                if (doStep)
                    (nx, ny) = EnemyStep(dir, fc);
                // The latch frees on the tick just before the last attack frame would advance.
                // With animDelay 3 and atkFrames 4 that is AnimTick 2 on frame 3.
                if (r.AnimTick - fc.animDelay == -1 && atkFrames - frame == 1) r.AtkLatch = 0;
                r.Animate = 0;
                r.Frame = frame;
                break;
            }
            case 23:
            {
                // Aux grows by 1 to 3 each tick during the horizontal phase. Once it passes 99,
                // bit 16 starts a vertical phase with the down bit added.
                if ((r.Flags & 16) == 0 && r.Aux > 99)
                {
                    dir = dir | 8;
                    r.Flags |= 16;
                }
                int stepX = nx, stepY = ny;
                if ((r.Flags & 16) == 0)
                {
                    r.Aux = r.Aux + Random.Next() % 3 + 1 & 0xFFFF;
                    (stepX, stepY) = EnemyStep(dir, fc);
                    // Blocked sideways, the enemy turns left, or right if it was already heading
                    // left.
                    if (stepX == fc.x && stepY == fc.y)
                    {
                        dir = dir != 1 ? 1 : 2;
                        (stepX, stepY) = EnemyStep(dir, fc);
                    }
                }
                else
                {
                    // The vertical phase is bounded by y: it moves down only while y is below 0x2C
                    // and up only while y is above 0x0E.
                    if ((dir & 8) == 0) { if (fc.y > 0x0E) (stepX, stepY) = EnemyStep(dir, fc); }
                    else { if (fc.y < 0x2C) (stepX, stepY) = EnemyStep(dir, fc); }
                    if (stepX == fc.x && stepY == fc.y)
                    {
                        // Stuck while rising ends the phase: the up bit is dropped and Aux resets.
                        // Stuck while falling turns it upward.
                        if ((dir & 8) == 0)
                        {
                            dir &= ~4;
                            r.Flags &= ~16;
                            r.Aux = 0;
                        }
                        else
                            dir = dir & ~8 | 4;
                        (stepX, stepY) = EnemyStep(dir, fc);
                    }
                }
                // The frame follows the heading, for example 9 (down-left) shows frame 10. Any
                // other heading keeps the current frame.
                switch (dir)
                {
                    case 1: frame = 8; break;
                    case 2: frame = 0; break;
                    case 4: frame = 4; break;
                    case 5: frame = 6; break;
                    case 6: frame = 2; break;
                    case 8: frame = 12; break;
                    case 9: frame = 10; break;
                    case 10: frame = 14; break;
                }
                r.Animate = 0;
                r.Frame = frame;
                (nx, ny) = (stepX, stepY);
                break;
            }
            case 24:
            {
                int held = r.Flags & 16;
                int stepX = nx, stepY = ny;
                // A dive down-right starts only from idle, when Aux is a non-zero multiple of 3
                // and y is below 0x3A. If the dive is blocked at once it is cancelled, with the
                // heading set left and Aux moved on.
                if (held == 0 && r.Aux != 0 && r.Aux % 3 == 0 && fc.y < 0x3A)
                {
                    r.Flags |= 16;
                    dir = 10;
                    (stepX, stepY) = EnemyStep(10, fc);
                    if (stepX == fc.x && stepY == fc.y)
                    {
                        r.Flags &= ~16;
                        dir = 1;
                        r.Aux = r.Aux + 1 & 0xFFFF;
                    }
                }
                else if (held == 0)
                {
                    // Idle shows frame 12 facing the player.
                    frame = 12;
                    EnemyMirrorDir(ref dir, ref fc);
                    r.Animate = 0;
                    r.Frame = frame;
                }
                else
                {
                    dir = 10;
                    (stepX, stepY) = EnemyStep(10, fc);
                    // During a dive, bit 0x400 is set once y has increased. The dive ends when the
                    // step is fully blocked or, after descending, on a tick with no vertical
                    // movement. Either way the heading goes left and Aux goes up by one.
                    if (stepX == fc.x && stepY == fc.y)
                    {
                        r.Flags &= ~(16 | 0x400);
                        dir = 1;
                        r.Aux = r.Aux + 1 & 0xFFFF;
                    }
                    else if ((r.Flags & 0x400) == 0 && fc.y < stepY)
                        r.Flags |= 0x400;
                    else if ((r.Flags & 0x400) != 0 && stepY == fc.y)
                    {
                        r.Flags &= ~(16 | 0x400);
                        dir = 1;
                        r.Aux = r.Aux + 1 & 0xFFFF;
                    }
                }
                nx = stepX;
                ny = stepY;
                break;
            }
            case 25:
                // Like mode 22 but without movement. An attack start jumps to a random multiple of
                // three between 0 and 12.
                if (r.Attacking == 0 || r.AtkLatch != 0)
                {
                    r.AnimTick = r.AnimTick + 1 & 0xFFFF;
                    if (r.AnimTick % fc.animDelay == 0)
                    {
                        r.AnimTick = 0;
                        frame = frame + 1 & 0xFFFF;
                    }
                }
                else
                {
                    r.AtkLatch = 1;
                    frame = Random.Next() % 5 * 3;
                }
                r.Animate = 0;
                // The latch frees on frames 2, 5, 8 and so on, the last of each three-frame group.
                if ((frame + 1) % 3 == 0) r.AtkLatch = 0;
                r.Frame = frame;
                break;
        }

        // Types 26 and 36 advance Timer here, and that drives the Timer > 150 checks in modes 1, 4
        // and 7 to 10.
        switch (r.Type)
        {
            case 4:
                r.Range = 0x280;
                break;
            case 10:
                r.Range = 0x32;
                break;
            case 26:
            case 36:
                r.Range = 0x280;
                r.Timer = r.Timer + 1 & 0xFFFF;
                break;
        }
    }

    // Returns the 16-way direction index 0..15 from point b to point a.
    public static int Dir16(int ax, int ay, int bx, int by)
    {
        // dx 0 is forced to 1 so the division cannot fault. q is the slope dy/dx.
        int dx = ax - bx;
        if (dx == 0) dx = 1;
        float q = (float)((ay - by) / (double)dx);
        // The base of 8 or 0 chooses the half-circle, and each slope threshold passed adds one.
        // Example: a = (10,10), b = (0,0) gives dx 10 and q 1.0, so 8 + 6 = 14. Passing all eight
        // thresholds gives 16, which the mask wraps to 0.
        int idx = bx <= ax ? 8 : 0;
        if (q > -4f) idx++;
        if (q > -1.4) idx++;
        if (q > -0.714) idx++;
        if (q > -0.25) idx++;
        if (q > 0.25) idx++;
        if (q > 0.714) idx++;
        if (q > 1.4) idx++;
        if (q > 4) idx++;
        return idx & 0xF;
    }

    /// <summary>
    /// Both axes are mirrored. A value with no entry, including 0, comes back unchanged with any
    /// bits above 15 intact.
    /// </summary>
    public static int ReverseDir(int dir) => (dir & 15) switch
    {
        1 => 2, 2 => 1, 4 => 8, 5 => 10, 6 => 9, 8 => 4, 9 => 6, 10 => 5, _ => dir
    };

    // Rotate direction a by direction b's position in the clockwise list;
    // unknown directions count as position 8.
    public static int RotateDir(int a, int b)
    {
        // Positions are added modulo 8. A direction at index 7 rotated by one at index 2 lands on
        // index 1.
        int ia = Array.IndexOf(EnemyClockwise, (short)a), ib = Array.IndexOf(EnemyClockwise, (short)b);
        return EnemyClockwise[((ia < 0 ? 8 : ia) + (ib < 0 ? 8 : ib)) & 7];
    }

    private bool EnemyProbe(int d, int x, int y, int w, int h, bool t, bool raw)
    {
        // Only the low 16 bits are matched, and any value not in the table counts as blocked.
        // EnemyRandomDir therefore never picks 0 or a combined up-and-down value.
        return (d & 0xFFFF) switch
        {
            1 => BlockedL(x, y, w, h, t, raw),
            2 => BlockedR(x, y, w, h, t, raw),
            4 => BlockedU(x, y, w, h, t, raw),
            5 => BlockedUL(x, y, w, h, t, raw),
            6 => BlockedUR(x, y, w, h, t, raw),
            8 => BlockedD(x, y, w, h, t, raw),
            9 => BlockedDL(x, y, w, h, t, raw),
            10 => BlockedDR(x, y, w, h, t, raw),
            _ => true
        };
    }

    private bool EnemyProbeTurned(int d, int turn, int x, int y, int w, int h, bool t, bool raw)
        => EnemyProbe(RotateDir(d, turn), x, y, w, h, t, raw);

    // Blocked in any of the eight directions.
    private bool EnemyNearWall(int x, int y, int w, int h)
        => BlockedR(x, y, w, h, false, false) || BlockedUR(x, y, w, h, false, false)
           || BlockedU(x, y, w, h, false, false) || BlockedUL(x, y, w, h, false, false)
           || BlockedL(x, y, w, h, false, false) || BlockedDL(x, y, w, h, false, false)
           || BlockedD(x, y, w, h, false, false) || BlockedDR(x, y, w, h, false, false);

    /// <summary>One step of the frame's box in direction dir, at the frame's speed.</summary>
    private (int, int) EnemyStep(int dir, EnemyAIFrame fc)
        => MoveBox(fc.x, fc.y, dir, fc.speed, fc.w, fc.h, fc.checkEnemy, fc.isPlatform);

    /// <summary>Turns the heading's horizontal part toward the player; the vertical part stays.</summary>
    private static void EnemyMirrorDir(ref int dir, ref EnemyAIFrame fc)
        => dir = dir & ~3 | (fc.pcx < fc.tcx ? 1 : 2);

    /// <summary>
    /// A random one of the eight headings that the probe finds open for the box, tried clockwise
    /// from a random start. When all eight are blocked the heading stays.
    /// </summary>
    private void EnemyRandomDir(ref int dir, ref EnemyAIFrame fc)
    {
        // The start position is taken from the low three bits of one random draw.
        int start = Random.Next() & 7;
        for (int i = 0; i < 8; i++)
        {
            int d = EnemyClockwise[(start + i) & 7];
            if (!EnemyProbe(d, fc.x, fc.y, fc.w, fc.h, fc.checkEnemy, fc.isPlatform))
            {
                dir = d;
                return;
            }
        }
    }

    /// <summary>
    /// Turret frames. Out of an attack the frame points at the player: the 16-way direction's
    /// frame (EnemyDir16Frame) scaled to the enemy's frame count. An attack starts at frame 0 and
    /// sets the latch, then the frames advance once per animDelay ticks until the caller releases
    /// the latch at the attack's last frame. With face, the heading turns toward the player, which
    /// sets the side the shots leave from.
    /// </summary>
    private void EnemyAttackScan(ref int frame, ref int dir, bool face, EnemyAIFrame fc)
    {
        // Only the latch and AnimTick are written to the record. The frame and heading go back
        // through the refs, and the caller stores them.
        EnemyRecord r = fc.r;
        if (face) EnemyMirrorDir(ref dir, ref fc);
        if (r.Attacking == 0)
            frame = EnemyDir16Frame[Dir16(fc.tcx, fc.tcy, fc.pcx, fc.pcy)] * Math.Max(1, r.NFrames) / 16;
        else if (r.AtkLatch == 0)
        {
            r.AtkLatch = 1;
            r.AnimTick = 0;
            frame = 0;
        }
        else if ((r.AnimTick = r.AnimTick + 1 & 0xFFFF) % fc.animDelay == 0)
        {
            r.AnimTick = 0;
            frame = frame + 1 & 0xFFFF;
        }
    }
}
