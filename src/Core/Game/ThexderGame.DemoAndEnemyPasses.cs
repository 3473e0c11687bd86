/*
 * Runs the attract-mode demo from a byte script and moves the enemies in two passes per frame.
 * DemoInput and DemoFire read the script at demoPosition and turn its bytes into player commands,
 * weapon changes and transform requests. EnemyLevelSetup picks the enemy types and death
 * explosions a level needs, prepares each record and marks its map cells. EnemyThinkAll lets
 * nearby enemies choose pending positions in enemyNewX/Y/Dir; EnemyAnimateDrawAll then commits
 * them, draws each enemy by state and advances its animation. Both passes share those arrays,
 * where zero X and Y mean no move, and the map's B2 layer, whose low seven bits hold a slot index.
 */
using System;

namespace Thexder.Core.Game;

/// <summary>
///     Attract-mode demo playback and the per-frame enemy logic.
/// </summary>
internal sealed partial class ThexderGame
{
    /// <summary>
    ///     Scripted input for the attract-mode demo. Returns true when a
    ///     script step was consumed, false when there is no script or the script has ended.
    /// </summary>
    private bool DemoInput()
    {
        // Returning false with no script lets the caller use its normal input path instead.
        if (demoScript == null)
        {
            return false;
        }

        // Byte 0xff or reaching ScriptLimit ends the demo: the rest of the frame is skipped, the
        // demo is stopped and listeners are told before any command is applied.
        if (demoPosition >= ScriptLimit || demoScript[demoPosition] == 0xff)
        {
            skipRestOfFrame = true;
            StopDemo();
            DemoFinished?.Invoke();
            return false;
        }

        var p = Player;
        var fireScripted = false;
        // The command direction is cleared first, so a step that sets no direction leaves the
        // player without one for this step.
        p.CmdDir = 0;

        switch (demoScript[demoPosition])
        {
            // Bytes 12, 45 and 46 ask for transforms 2, 1 and 0.
            case 12:
                RequestTransform(2);
                break;
            case 33:
            case 34:
            case 35:
            case 36:
            case 37:
            case 39:
                // CmdDir is a bit set where 1 and 2 are the horizontal bits (2 draws the
                // right-facing sprite) and 4 and 8 the vertical ones; for example 33 gives 6,
                // which is 2 or 4, and 35 gives 9, which is 1 or 8.
                p.CmdDir = demoScript[demoPosition] switch
                {
                    33 => 6,
                    34 => 10,
                    35 => 9,
                    36 => 5,
                    37 => 1,
                    _ => 2
                };

                // These six bytes also mark the step as fire-scripted, so the facing fix-up after
                // the switch runs.
                fireScripted = true;
                p.MoveEnable = 1;
                break;
            case 38:
                p.MoveEnable = 1;
                p.CmdDir = 4;
                break;
            case 40:
                p.MoveEnable = 1;
                p.CmdDir = 8;
                break;
            case 45:
                RequestTransform(1);
                break;
            case 46:
                RequestTransform(0);
                break;
            case 65:
                // Searches downward from the slot below the cursor for the first weapon usable in
                // the current form; weapon numbers are slot index plus one, so a cursor of 3 tries
                // weapons 3, 2 and 1. With a cursor of 0 no slot is tried.
                for (var i = WeaponCursor - 1;
                     WeaponCursor != 0 && i >= 0;
                     i--)
                {
                    if (Usable(i + 1, p.Form))
                    {
                        p.Weapon = i + 1;
                        SelectSlot(p.Weapon);
                        break;
                    }
                }

                break;
            case 83:
                // Searches upward through slots above the cursor up to slot 7, taking the first
                // weapon usable in the current form.
                for (var i = WeaponCursor + 1; i < 8; i++)
                {
                    if (Usable(i + 1, p.Form))
                    {
                        p.Weapon = i + 1;
                        SelectSlot(p.Weapon);
                        break;
                    }
                }

                break;
        }

        // After the main byte, up to three transform bytes are consumed in the same call, only in
        // the order 45, 12, 46; a 12 followed by 45 leaves the 45 for the next call.
        demoPosition++;

        if (demoScript[demoPosition] == 45)
        {
            RequestTransform(1);
            demoPosition++;
        }

        if (demoScript[demoPosition] == 12)
        {
            RequestTransform(2);
            demoPosition++;
        }

        if (demoScript[demoPosition] == 46)
        {
            RequestTransform(0);
            demoPosition++;
        }

        // For a fire-scripted step, if the horizontal bits of the command differ from the current
        // facing, movement is cancelled and only the facing changes; for example byte 35 gives 9,
        // whose low bits are 1, so a player facing 2 stops and turns to face 1.
        if (fireScripted)
        {
            var pairedAxis = p.CmdDir & 3;
            if (pairedAxis != p.Facing)
            {
                p.MoveEnable = 0;
            }

            p.Facing = (p.CmdDir & 2) != 0 ? 2 : 1;
        }

        return true;
    }

    /// <summary>
    ///     Scripted fire for the attract-mode demo. Returns true and consumes the
    ///     step when the script calls for a shot.
    /// </summary>
    private bool DemoFire()
    {
        // Byte 32 stands for a shot and is consumed only here, so DemoInput's switch leaves it
        // untouched.
        if (demoScript != null && demoScript[demoPosition] == 32)
        {
            demoPosition++;
            return true;
        }

        return false;
    }

    public EnemyType TypeOf(EnemyRecord t)
    {
        // Only type ids 0 to 55 have table entries; any higher id, such as a record reset outside
        // the table, yields null and callers skip drawing or firing.
        return t.Type >= 56 ? null : EnemyTypes[t.Type];
    }

    public bool ExplosionUsed(int id)
    {
        return explosionUsed[id];
    }

    // ------------------------------ init / load ------------------------------

    public void ReloadEnemyTypes()
    {
        // Rebuilds only the slots that are already loaded, using the current S, so unloaded types
        // stay null.
        for (var i = 0; i < 56; i++)
        {
            if (EnemyTypes[i] != null)
            {
                // Slot 26 is never built from its own id here: it becomes the flying sphinx when
                // slot 36 is loaded, otherwise a placeholder.
                EnemyTypes[i] = i == 26
                    ? EnemyTypes[36] != null ? EnemyTypeTable.BuildFlyingSphinx(S) : EnemyTypeTable.Placeholder(i)
                    : EnemyTypeTable.Build(i, S);
            }
        }
    }

    /// <summary>
    ///     Loads or unloads an enemy type, including the flying sphinx's pairing onto slot 26.
    /// </summary>
    private void EnemyTypeLoad(int id, bool load)
    {
        // Ids outside 0 to 55 are ignored, which lets callers pass any id up to 63.
        if (id < 0 || id >= 56)
        {
            return;
        }

        if (!load)
        {
            // Slot 26 cannot be unloaded on its own; it goes only when slot 36 is unloaded,
            // because it is built as 36's partner.
            if (EnemyTypes[id] != null && id != 26)
            {
                EnemyTypes[id] = null;
                if (id == 36)
                {
                    EnemyTypes[26] = null;
                }
            }

            return;
        }

        // Loading is a no-op when the slot is already filled, so an existing type is never rebuilt
        // here.
        if (EnemyTypes[id] != null)
        {
            return;
        }

        EnemyTypes[id] = EnemyTypeTable.Build(id, S);
        if (id == 36)
        {
            EnemyTypes[26] = EnemyTypeTable.BuildFlyingSphinx(S);
        }
    }

    private void EnemyLevelSetup(bool fresh)
    {
        // Usage flags for types and explosions are rebuilt from scratch on every setup.
        Array.Clear(enemyTypeUsed);
        Array.Clear(explosionUsed);

        // Slot 0 is skipped here and in every enemy loop below.
        for (var i = 1; i < EnemyCount; i++)
        {
            var r = Enemies[i];
            if (r.State == 1)
            {
                // An alive enemy with an id past the table is forced to type 0 so it still has a
                // loaded type.
                if (r.Type < 56)
                {
                    enemyTypeUsed[r.Type] = true;
                }
                else
                {
                    r.Type = 0;
                    enemyTypeUsed[0] = true;
                }
            }
            else if (!fresh && (r.State == 2 || r.State == 3) && r.Type < 64)
            {
                enemyTypeUsed[r.Type] = true;
            }

            // Only in world 10 level 5 are the slots of types 41 and 42 recorded, so that the
            // deaths of types 30 and 41 can activate them later.
            if (World == 10 && Level == 5)
            {
                if (r.Type == 41)
                {
                    enemyTypeUsed[41] = true;
                    PrimusFlyerSlot = i;
                }

                if (r.Type == 42)
                {
                    enemyTypeUsed[42] = true;
                    PrimusWalkerSlot = i;
                }
            }
        }

        MarkReserveTypes();

        // Unloading 12 and 25 first forces them to be rebuilt, because loading skips slots that
        // are already filled.
        EnemyTypeLoad(12, false);
        EnemyTypeLoad(25, false);
        for (var i = 0; i < 64; i++)
        {
            // Each id from 0 to 63 is loaded or unloaded by its flag; ids 56 to 63 fall through
            // EnemyTypeLoad's range check.
            EnemyTypeLoad(i, enemyTypeUsed[i]);
        }

        // Type 27 also needs type 12 and type 35 needs type 25, so those are loaded and flagged as
        // used, which also brings in their explosions below.
        if (enemyTypeUsed[27])
        {
            EnemyTypeLoad(12, true);
            enemyTypeUsed[12] = true;
        }

        if (enemyTypeUsed[35])
        {
            EnemyTypeLoad(25, true);
            enemyTypeUsed[25] = true;
        }

        for (var i = 0; i < 56; i++)
        {
            var t = EnemyTypes[i];
            if (!enemyTypeUsed[i] || t == null)
            {
                continue;
            }

            // Negative explosion entries mean no explosion and are skipped; every other entry
            // marks its explosion as needed for this level.
            for (var j = 0; j < t.ExplCount; j++)
            {
                if (t.Expl[j] >= 0)
                {
                    explosionUsed[t.Expl[j]] = true;
                }
            }
        }

        for (var i = 1; i < EnemyCount; i++)
        {
            var r = Enemies[i];
            // Occupancy is marked at the current position for alive and dying enemies; empty (0)
            // and remains (3) records take no cells.
            EnemyPrepare(r, fresh);
            if (r.State != 0 && r.State != 3)
            {
                EnemyOccupancy(i, true, true);
            }
        }
    }

    private void EnemyPrepare(EnemyRecord r, bool fresh)
    {
        // A fresh setup copies size, frame counts, flags and weapon from the type and zeroes all
        // animation and attack counters; otherwise only the direction fix-up below runs.
        if (fresh)
        {
            var t = TypeOf(r);
            if (r.State != 0 && t != null)
            {
                r.W = t.W;
                r.H = t.H;
                r.NFrames = (byte)t.Frames;
                r.NDieFrames = (byte)t.DieFrames;
                r.Flags = t.Flags;
                r.Weapon = t.Weapon;
            }

            r.Attacking = 0;
            r.AtkLatch = 0;
            r.AtkIdx = 0;
            r.AnimTick = 0;
            r.Timer = 0;
            r.Aux = 0;
            r.Frame = 0;
            r.Animate = 1;
            r.AtkCooldown = 0;
            r.AtkCount = 0;
            r.FlinchAcc = 0;
        }

        // Movement modes 7 and 8 need a direction on one axis, so an invalid one falls back to 1
        // or 4; modes 9 and 10 are forced to the diagonal 5 (1 or 4) and 6 (2 or 4).
        switch (r.Mode)
        {
            case 7:
                if (r.Dir is not (1 or 2))
                {
                    r.Dir = 1;
                }

                break;
            case 8:
                if (r.Dir is not (4 or 8))
                {
                    r.Dir = 4;
                }

                break;
            case 9:
                r.Dir = 5;
                break;
            case 10:
                r.Dir = 6;
                break;
        }
    }

    /// <summary>Cell of an enemy: its pending move clamped to the map, else its current cell.</summary>
    private (int X, int Y) EnemyCell(int i)
    {
        var r = Enemies[i];
        // Zero in both pending arrays means no move, so the current cell is returned.
        if (enemyNewX[i] == 0 && enemyNewY[i] == 0)
        {
            return (r.X, r.Y);
        }

        // The pending cell is clamped so the enemy box stays inside the map; with MapW 100, W 4
        // and a pending X of 98 the result is 96.
        return (Math.Min(enemyNewX[i], MapW - r.W), Math.Min(enemyNewY[i], MapH - r.H));
    }

    private void EnemyOccupancy(int i, bool mark, bool useCurrent)
    {
        var r = Enemies[i];
        var cellX = r.X;
        var cellY = r.Y;
        // With useCurrent false and a pending move, the pending cell is used; otherwise the
        // current cell.
        if (!useCurrent && (enemyNewX[i] != 0 || enemyNewY[i] != 0))
        {
            cellX = enemyNewX[i];
            cellY = enemyNewY[i];
        }

        var pixels = MapSurface.Pixels;
        for (var y = cellY; y < cellY + r.H; y++)
        {
            for (var x = cellX; x < cellX + r.W; x++)
            {
                var cell = y * MapW + x;
                // The unsigned compare skips both negative and too-large cell indexes.
                if ((uint)cell >= (uint)Map.Count)
                {
                    continue;
                }

                // Unmarking clears the slot index but keeps bit 128 of B2, and removes the 38
                // marker pixel; if ViewObjectsActive is false it also clears the enemy's on-screen
                // flag 1.
                if (!mark)
                {
                    Map.SetB2(cell, (byte)(Map.B2(cell) & 128));
                    if (pixels[cell] == 38)
                    {
                        pixels[cell] = 0;
                    }

                    if (!ViewObjectsActive)
                    {
                        r.Flags &= ~1;
                    }
                }
                else
                {
                    // Marking stores the slot index in B2's low seven bits while keeping bit 128;
                    // the 38 marker pixel is drawn only on empty pixels, at the current position,
                    // and for enemies flagged on screen.
                    Map.SetB2(cell, (byte)((Map.B2(cell) & 128) | (i & 127)));
                    if (useCurrent && (r.Flags & 1) != 0 && pixels[cell] == 0)
                    {
                        pixels[cell] = 38;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Center of the player's box in cells, half the current form's size added to its position and
    /// cut to 16 bits.
    /// </summary>
    private int EnemyPlayerCenterX => (ushort)((FormW[Player.Form] >> 1) + Player.X);
    private int EnemyPlayerCenterY => (ushort)((FormH[Player.Form] >> 1) + Player.Y);

    private void EnemyPlaySound(int id, int x, int y)
    {
        // The sound is placed relative to the player's position, not the player's center.
        Sounds.PlayPositional(id, x, y, Player.X, Player.Y);
    }

    private bool EnemySameBitmap(string a, string b)
    {
        return Art.Sprite(a) == Art.Sprite(b);
    }

    private bool EnemyHasBitmap(string name)
    {
        return Art.Sprite(name) != null;
    }

    private void EnemyDraw(string sprite, int x, int y, int w, int h, int frame, byte[] lut)
    {
        DrawSpriteCells(Art.Sprite(sprite), (ushort)x, (ushort)y, (ushort)w, (ushort)h, (ushort)frame, lut);
    }

// ------------------------------ pass 1 ------------------------------

    private void EnemyThinkAll()
    {
        // Zeroing the pending arrays marks every enemy as having no move until its AI runs this
        // frame.
        Array.Clear(enemyNewX);
        Array.Clear(enemyNewY);
        Array.Clear(enemyNewDir);

        for (var i = 1; i < EnemyCount; i++)
        {
            var r = Enemies[i];
            if (r.State == 0)
            {
                continue;
            }

            var x = r.X;
            var y = r.Y;
            var h = r.H;
            var w = r.W;
            var range = r.Range;
            // When the view is 60 cells wide, the horizontal activity range is widened by 10
            // cells.
            var halfW = ViewWidthCells == 60
                ? (range + 10) & 0xffff
                : range;
            var frame = r.Frame;
            // Flags 8, 64, 128 and 256 (turning, the two teleport phases and the flame change)
            // block the AI for this frame.
            var death = (r.Flags & 456) != 0;

            // The enemy's own cells are cleared before its AI runs, so it does not block itself;
            // remains (3) hold no cells to clear.
            if (r.State != 3)
            {
                EnemyOccupancy(i, false, true);
            }

            var dir = r.Dir;
            var newX = x;
            var newY = y;
            var cx = (ushort)((w >> 1) + x);
            // The vertical probe point is half the height, raised to 3 cells above the bottom for
            // tall boxes; height 10 gives 7, height 4 keeps 2.
            var cy = h >> 1;
            if (cy <= h - 3)
            {
                cy = h - 3;
            }

            if (LevelGfxReady)
            {
                if (Math.Abs(cx - EnemyPlayerCenterX) > halfW ||
                    Math.Abs((ushort)(cy + y) - EnemyPlayerCenterY) > range)
                {
                    // An enemy outside the activity box loses its attack latch and gets no AI
                    // step.
                    if (r.AtkLatch != 0)
                    {
                        r.AtkLatch = 0;
                    }
                }
                else if (!death)
                {
                    EnemyAI(r, ref newX, ref newY, ref dir, ref frame);
                    enemyNewX[i] = (ushort)newX;
                    enemyNewY[i] = (byte)newY;
                    // The pending direction keeps the direction in its low bits and adds 32 for a
                    // dying enemy or 64 for remains.
                    enemyNewDir[i] = (byte)(dir & 255) |
                                     (r.State == 2 ? 32 : r.State == 3 ? 64 : 0);
                }
            }

            var t = TypeOf(r);
            // Only alive enemies with a weapon fire, and only when their pending position is on
            // screen.
            if (r.State == 1 && OnScreen(newX, newY, w, h) && r.Weapon >= 0 && t != null)
            {
                EnemyFire(i, r, t);
            }

            if (r.State != 3 && r.State != 2)
            {
                // Alive enemies claim their pending cells at once, so enemies handled later in
                // this loop see them as taken; no marker pixel is drawn because useCurrent is
                // false.
                EnemyOccupancy(i, true, false);
            }
        }
    }

// ------------------------------ pass 2 ------------------------------

    private void EnemyAnimateDrawAll()
    {
        var pixels = MapSurface.Pixels;

        // Pass 2 first wipes every B2 slot index from 1 to 116, together with its pixel, so
        // occupancy can be rebuilt from committed positions.
        for (var i = 0; i < Map.Count; i++)
        {
            var v = Map.B2(i) & 127;
            if (v != 0 && v < 117)
            {
                Map.SetB2(i, (byte)(Map.B2(i) & 128));
                pixels[i] = 0;
            }
        }

        for (var i = 1; i < EnemyCount; i++)
        {
            var r = Enemies[i];
            if (r.State == 0)
            {
                // An empty record only loses its hit-tint flag 32.
                r.Flags &= ~32;
                continue;
            }

            var t = TypeOf(r);
            if (t != null)
            {
                EnemyAnimateDraw(i, r, t);
            }
        }

        // Resets the scene tag set by each enemy's draw.
        SceneTag(0, 0);
    }

    private void EnemyAnimateDraw(int i, EnemyRecord r, EnemyType type)
    {
        // Tags the drawing that follows with this enemy's slot.
        SceneTag(EntityEnemy | i, 0);

        var x = r.X;
        var y = r.Y;
        var w = r.W;
        var h = r.H;
        var frame = r.Frame;
        var range = r.Range;
        var halfW = ViewWidthCells == 60
            ? (range + 10) & 0xffff
            : range;
        // Flag 32 makes this frame use the hit tint.
        var lut = (r.Flags & 32) != 0 ? Art.Tints.Hit : Art.Tints.Identity;
        var death = (r.Flags & 456) != 0;

        var direction = r.Dir;
        var oldX = x;
        var oldY = y;
        // A pending move is committed here, clamped to the map, together with its pending
        // direction.
        if (LevelGfxReady && (enemyNewX[i] != 0 || enemyNewY[i] != 0))
        {
            x = enemyNewX[i];
            y = enemyNewY[i];
            direction = enemyNewDir[i];
            if (MapW - r.W < x)
            {
                x = (ushort)(MapW - r.W);
            }

            if (MapH - r.H < y)
            {
                y = (ushort)(MapH - r.H);
            }
        }

        if (NetActive && LevelGfxReady)
        {
            // In a network game the committed position and direction may be changed by
            // NetEnemyUpdate before they are stored.
            NetEnemyUpdate(i, r, enemyNewX[i], enemyNewY[i], ref direction);
        }

        r.X = x;
        r.Y = y;

        /* turn animation kicks in when the AI reversed horizontal direction */
        if (r.State == 1 && r.AtkLatch == 0 && !death &&
            ((r.Dir & 1) != 0 && (direction & 2) != 0 ||
             (r.Dir & 2) != 0 && (direction & 1) != 0))
        {
            if (type.TurnFrames != 0)
            {
                // A reversal starts the turn animation from one end: turning toward direction 2
                // starts at frame 0 and counts up, otherwise it starts at 2*TurnFrames-1, such as
                // 5 for 3 turn frames, and counts down.
                frame = (direction & 2) == 0 ? ((type.TurnFrames * 2) - 1) & 0xffff : 0;
                r.Flags |= 8;
            }
        }

        var preAttack = false;
        if (r.State == 1 && r.Attacking != 0 && r.AtkLatch == 0)
        {
            // An enemy already attacking rolls now, before its direction is updated, whether to
            // start its next attack; the result reaches EnemyDrawAlive as chain.
            preAttack = EnemyAttackDecide(r, type);
        }

        r.Dir = direction;

        var cx = (ushort)((w >> 1) + x);
        var cy = h >> 1;
        if (cy <= h - 3)
        {
            cy = h - 3;
        }

        cy = (ushort)(cy + y);

        var pcx = EnemyPlayerCenterX;
        var pcy = EnemyPlayerCenterY;

        if (LevelGfxReady && Math.Abs(cx - pcx) <= halfW && Math.Abs(cy - pcy) <= range)
        {
            // Special touch effects are checked with the same activity box, measured from the
            // committed position.
            EnemySpecialTouch(r, i);
        }

        if (OnScreen(x, y, w, h))
        {
            r.Flags |= 1;
            // The first time a boss comes on screen alive, its slot is recorded and the HUD is
            // fully redrawn; it is not redone while that boss stays shown.
            if (type.IsBoss && BossShown != i && r.State == 1)
            {
                HudFullRedraw = true;
                BossShown = i;
            }
        }

        if (r.State != 3 && r.State != 2)
        {
            // Occupancy is marked again at the committed position, now with the marker pixel if
            // the enemy is on screen.
            EnemyOccupancy(i, true, true);
        }

        var advanceFrame = frame;
        if (r.State == 1)
        {
            advanceFrame = EnemyDrawAlive(r, type, x, y, w, h, oldX, oldY, frame, direction, preAttack,
                cx, cy, pcx, pcy, lut);
        }
        else if (r.State == 2)
        {
            advanceFrame = EnemyDrawDying(r, type, x, y, frame, lut);
        }
        else if (r.State == 3)
        {
            EnemyDraw(type.SprDieL, x, y, w, h, type.RemFrame, lut);
        }

        // Hit flag 32 and flinch flag 512 last only for the frame in which they are drawn.
        r.Flags &= ~(32 | 512);

        // Dying and remains enemies step their frames inside EnemyDrawDying, so only other live
        // states advance here.
        if (r.State != 2 && r.State != 3 && r.Animate != 0)
        {
            EnemyAdvanceAnimation(r, type, advanceFrame);
        }
    }

    private int EnemyDrawAlive(EnemyRecord r, EnemyType type, int x, int y, int w, int h, int ox, int oy,
        int frame, int dir, bool chain, int tcx, int tcy, int pcx, int pcy, byte[] lut)
    {
        var drawX = x;
        var drawY = y;
        var drawW = r.W;
        var drawH = r.H;
        string sprite = null;
        var facingLeft = false;

        var f = r.Flags;
        int drawFrame;
        // Flag 0x100 draws the flame change using type 26's death sprites, picked by facing flag
        // 4.
        if ((f & 0x100) != 0)
        {
            var flame = EnemyTypes[26];
            if ((f & 4) == 0)
            {
                sprite = flame?.SprDieR;
            }
            else
            {
                sprite = flame?.SprDieL;
            }
        }
        else if ((f & 8) != 0)
        {
            sprite = type.SprTurn;
            var turnDone = false;
            // A turn toward direction 2 counts up until 2*TurnFrames-1, the other way counts down
            // to 0; when it ends, flag 8 is cleared. Animate is set to 0 so EnemyAdvanceAnimation
            // does not also step the frame.
            if ((dir & 1) == 0)
            {
                frame = (frame + 1) & 0xffff;
                if (type.TurnFrames * 2 - 1 <= frame)
                {
                    turnDone = true;
                }
            }
            else if (frame == 0 || (frame = (frame - 1) & 0xffff) == 0)
            {
                turnDone = true;
            }

            if (turnDone)
            {
                r.Flags = f & ~8;
            }

            r.Frame = frame;
            r.Animate = 0;
        }
        else if (r.AtkLatch == 0 && (f & 512) != 0 && EnemyHasBitmap(type.SprFlinchL))
        {
            r.Flags = f | 4; // face left
            sprite = type.SprFlinchL;
            if ((dir & 2) != 0)
            {
                sprite = type.SprFlinchR;
                r.Flags = f & ~4;
            }

            frame = 1;
        }
        else if ((f & 192) == 0)
        {
            // Outside the square attack range, with no attacks or before level graphics are ready,
            // an unlatched attacker goes back to its walking frames with no cooldown, and a walker
            // wraps its frame when it runs past NFrames.
            if (!LevelGfxReady || type.AtkCount == 0 ||
                Math.Abs(tcx - pcx) > type.AtkRange || Math.Abs(tcy - pcy) > type.AtkRange)
            {
                if (r.Attacking != 0)
                {
                    if (r.AtkLatch == 0)
                    {
                        r.Frame = 0;
                        r.NFrames = (byte)type.Frames;
                        r.Attacking = 0;
                        r.AtkCooldown = 0;
                    }
                }
                else if (r.AtkLatch == 0 && r.NFrames <= frame)
                {
                    r.Frame = 0;
                }
            }
            else if (r.Attacking == 0)
            {
                // In range and not attacking, a successful roll starts the chosen attack from
                // frame 0 with that attack's frame count.
                if (EnemyAttackDecide(r, type))
                {
                    r.Frame = 0;
                    r.NFrames = (byte)type.Attacks[r.AtkIdx].Frames;
                    r.Attacking = 1;
                }
            }
            else if (chain)
            {
                r.Frame = 0;
                r.NFrames = (byte)type.Attacks[r.AtkIdx].Frames;
            }
            else if (r.AtkLatch == 0 && r.NFrames <= frame)
            {
                r.Frame = 0;
            }

            frame = r.Frame;
            if (r.Attacking == 0)
            {
                // regular walking frame
                r.Flags |= 4; // face left
                sprite = type.SprL;
                facingLeft = true;
                if ((dir & 2) != 0)
                {
                    r.Flags &= ~4;
                    sprite = type.SprR;
                    facingLeft = false;
                }

                // An enemy that did not move shows its stand frame; for direction 2 it is
                // mirrored, so with 8 frames and stand frame 2 the right-facing frame is 5.
                if (type.HasStand && x == ox && y == oy)
                {
                    frame = (dir & 2) != 0 ? type.Frames - type.StandFrame - 1 & 0xffff : type.StandFrame;
                }

                if (LevelGfxReady && type.IdleSnd != -1 && OnScreen(x, y, w, h))
                {
                    if (type.IdleSndMode == 1)
                    {
                        // The random chance grows by 327 per unit of the sound argument; an
                        // argument of 50 gives a threshold of 16350.
                        if (Random.Next() < type.IdleSndArg * 327)
                        {
                            EnemyPlaySound(type.IdleSnd, r.X, r.Y);
                        }
                    }
                    else if (type.IdleSndMode == 2 && r.AtkIdx == 0 && type.IdleSndArg == frame)
                    {
                        EnemyPlaySound(type.IdleSnd, r.X, r.Y);
                    }
                }
            }
            else
            {
                var e = type.Attacks[r.AtkIdx];
                sprite = e.SprL;
                // During a latched attack the facing flag is left as it is while the sprite still
                // follows the direction.
                if (r.AtkLatch == 0)
                {
                    r.Flags |= 4;
                }

                if ((dir & 2) != 0)
                {
                    sprite = e.SprR;
                    if (r.AtkLatch == 0)
                    {
                        r.Flags &= ~4;
                    }
                }

                // An attack frame with a different height is drawn with the attack's size and
                // moved up so its bottom stays in line; with y 20, height 4 and attack height 6 it
                // is drawn at 18.
                if (drawH != e.H)
                {
                    drawW = e.W;
                    drawY = drawY - e.H + drawH & 0xffff;
                    drawH = e.H;
                }

                if (e.Snd != -1)
                {
                    if (e.SndMode == 1 &&
                        Random.Next() < e.SndArg * 327)
                    {
                        EnemyPlaySound(e.Snd, r.X, r.Y);
                    }
                    else if (e.SndMode == 2 && r.AtkIdx == 0 && r.AnimTick == 0 && e.SndArg == r.Frame)
                    {
                        /* spinner oddball: frame-scripted sound, not positional */
                        if (r.Type == 8)
                        {
                            Sounds.Play(e.Snd);
                        }
                        else
                        {
                            EnemyPlaySound(e.Snd, r.X, r.Y);
                        }
                    }
                }
            }
        }
        else
        {
            // Flags 64 or 128 show the teleport using the second attack's left sprite.
            var e = type.Attacks[1];
            sprite = e.SprL;
            r.Animate = 1; // teleport overrides other animation
        }

        drawFrame = frame;

        {
            // Type 12 in mode 19 is drawn with its first attack sprite; at frame 5 it returns to
            // its type's mode and speed, and type.Frames is returned as the frame to advance from.
            if (r.Type == 12 && r.Mode == 19)
            {
                EnemyDraw(type.Attacks[0].SprL, drawX, drawY, drawW, drawH, frame, lut);
                if (drawFrame == 5)
                {
                    r.Mode = type.Mode;
                    r.Speed = type.Speed;
                    drawFrame = type.Frames;
                }
            }
            else if (r.Type == 27)
            {
                // Type 27 is drawn as a 5-cell-wide left piece plus a body from frame 0 of SprL;
                // when it faces left, the left piece uses frame 0 of the flinch sprite.
                var leftPieceFrame = drawFrame;
                var leftPieceSprite = sprite;
                if (facingLeft)
                {
                    leftPieceFrame = 0;
                    leftPieceSprite = type.SprFlinchL;
                }

                EnemyDraw(leftPieceSprite, drawX, drawY, 5, drawH, leftPieceFrame, lut);
                EnemyDraw(type.SprL, drawX + 5, drawY, drawW - 5, drawH, 0, lut);
            }
            else
            {
                EnemyDraw(sprite, drawX, drawY, drawW, drawH, frame, lut);
                // A flinching type 28 starts its teleport: flag 64 is set, and unless it is
                // turning its frame is held at 0 for this frame.
                if (r.Type == 28 && (r.Flags & 512) != 0)
                {
                    if ((r.Flags & 8) == 0)
                    {
                        r.Frame = 0;
                        r.Animate = 0;
                    }

                    r.Flags |= 64;
                }
            }
        }

        return drawFrame;
    }

    private int EnemyDrawDying(EnemyRecord r, EnemyType type, int x, int y, int frame, byte[] lut)
    {
        var f = r.Flags;

        // The flame change while dying shows three frames, reversed when facing direction 2 (2, 1,
        // 0), and then the record goes on dying as type 36.
        if ((f & 0x100) != 0)
        {
            var flame = EnemyTypes[26];
            string spr;
            int fr;
            if ((f & 4) == 0)
            {
                fr = (2 - r.Frame) & 0xffff;
                spr = flame?.SprDieR;
            }
            else
            {
                fr = r.Frame;
                spr = flame?.SprDieL;
            }

            EnemyDraw(spr, x, y, r.W, r.H, fr, lut);
            r.Frame = (r.Frame + 1) & 0xffff;
            if (r.Frame > 2)
            {
                r.Flags &= ~0x100;
                r.Type = 36;
                r.Frame = 0;
            }

            return fr;
        }

        if ((f & 8) != 0)
        {
            // A turn caught by death keeps playing its first TurnFrames frames, mirrored for
            // direction 2; with 3 turn frames and frame 0 that draws frame 5.
            var fr = (f & 4) == 0
                ? (type.TurnFrames * 2 - r.Frame - 1) & 0xffff
                : r.Frame;
            EnemyDraw(type.SprTurn, x, y, r.W, r.H, fr, lut);
            r.Frame = (r.Frame + 1) & 0xffff;
            if (type.TurnFrames <= r.Frame)
            {
                r.Flags &= ~8;
                r.Frame = 0;
            }

            return fr;
        }

        var expDelay = 0;
        // The death sprite is offset from the enemy's position, and any result below 1 becomes 0.
        var dx = x - type.DieDX;
        if (dx < 1)
        {
            dx = 0;
        }

        var dy = y - type.DieDY;
        if (dy < 1)
        {
            dy = 0;
        }

        if (r.Frame < type.DieFrames)
        {
            var dying = (f & 4) == 0 ? type.SprDieR : type.SprDieL;
            // Types 30 and 41 play their death frames in reverse.
            var dyFrame = r.Type == 30 || r.Type == 41 ? type.DieFrames - r.Frame - 1 : r.Frame;
            EnemyDraw(dying, dx, dy, type.DieW, type.DieH, dyFrame, lut);
            // Type 46 sets off an area blast from its center on its last death frame.
            if (r.Type == 46 && type.DieFrames - r.Frame == 1)
            {
                AreaBlast((ushort)((r.W >> 1) + r.X), (ushort)((r.H >> 1) + r.Y),
                    (short)type.BlastRad, type.BlastDmg, true, true);
            }
        }
        else if (type.RemFrame != 0)
        {
            var remX = x + type.RemDX;
            if (remX < 1)
            {
                remX = 0;
            }

            var remY = y + type.RemDY;
            if (remY < 1)
            {
                remY = 0;
            }

            EnemyDraw(type.SprDieL, remX, remY, type.RemW, type.RemH, type.RemFrame, lut);
        }

        if (type.HasExpl)
        {
            expDelay = EnemyDrawDeathExplosions(r, type, dx, dy);
        }

        // The popup sits above the middle of the death box, cut to the map edge and turned into
        // screen pixels through the camera offset and the scale S.
        var cx = (type.DieW >> 1) + dx;
        if (cx > MapW - 1)
        {
            cx = MapW;
        }

        var cy = dy - 1;
        if (cy < 1)
        {
            cy = 0;
        }

        var popX = (short)(((cx - CamX) - 1) * S);
        var popY = (short)((cy - CamY) * S);
        var hitPoints = r.Hp * Header.PointsPerHit;

        // No score popup and no score award while a network game runs.
        if (!NetActive && popX >= 0 && popY >= 0)
        {
            DrawPopupNumber(hitPoints, popX, popY, 5, FrameCounter % 2 != 0);
        }

        // The score is added once, on the first death frame, as the enemy's Hp times the level's
        // points per hit.
        if (r.Frame == 0 && !NetActive)
        {
            Player.Score += (uint)hitPoints;
            // An enemy with Hp over 4 and a non-zero type mode gets a taunt when the roll modulo
            // 10 is 5, chosen from 15 taunts.
            if (r.Hp > 4 && type.Mode != 0 && Random.Next() % 10 == 5)
            {
                Sounds.Play(EnemyKillTaunts[Random.Next() % 15]);
            }
        }

        r.Frame = (r.Frame + 1) & 0xffff;
        // Death ends only when both the death frames and the longest explosion have played.
        if (r.NDieFrames <= r.Frame && expDelay <= r.Frame)
        {
            if (type.IsBoss)
            {
                Sounds.Play(210);
            }

            // Without remains the record is emptied; the death of type 30 activates the recorded
            // type 41 slot and the death of type 41 the type 42 slot.
            if (type.RemFrame == 0)
            {
                r.State = 0;
                if (r.Type == 30 && PrimusFlyerSlot != 0)
                {
                    Enemies[PrimusFlyerSlot].State = 1; /* Primus flyer appears */
                    Sounds.Play(141);
                }
                else if (r.Type == 41 && PrimusWalkerSlot != 0)
                {
                    Enemies[PrimusWalkerSlot].State = 1; /* Primus walker appears */
                    Sounds.Play(141);
                }
            }
            else
            {
                // With remains the record becomes state 3 and takes the remains box and position,
                // so later passes draw its fixed remains frame.
                frame = 0;
                r.State = 3;
                r.Frame = 0;
                r.NFrames = (byte)type.RemFrames;
                r.X = (ushort)(x + type.RemDX);
                r.Y = (ushort)(y + type.RemDY);
                r.H = type.RemH;
                r.W = type.RemW;
                if (r.Type == 42)
                {
                    EnemyPrimusWalkerDefeated();
                }
            }
        }

        return frame;
    }

    /// <summary>Turns the player, or resets it to walker form.</summary>
    private void EnemyPrimusWalkerDefeated()
    {
        // In form 0 the player starts a turn; in any other form the player is held to Y 59 or
        // less, stops jumping, gets state bit 1 and is set to turn into form 0. State bit 64 is
        // set in both cases.
        if (Player.Form == 0)
        {
            StartTurn();
        }
        else
        {
            if (Player.Y > 59)
            {
                Player.Y = 59;
            }

            Player.Jumping = 0;
            Player.StateFlags |= 1;
            Player.Frame = 0;
            Player.TransformTarget = 0;
        }

        Player.StateFlags |= 64;
    }

    private int EnemyDrawDeathExplosions(EnemyRecord r, EnemyType type, int dx, int dy)
    {
        // A boss with more than one explosion runs them all as a chain; other enemies play one of
        // their explosions.
        var bossChain = type.IsBoss && type.ExplCount > 1;
        if (r.Frame == 0 && !bossChain)
        {
            // The variant is chosen once, on the first death frame, and kept in Aux: 0 for a
            // single explosion, otherwise 0 or 1 at random.
            r.Aux = type.ExplCount == 1 ? 0 : Random.Next() & 1;
        }

        if (!bossChain)
        {
            var ei = type.Expl[r.Aux & 3];
            // Returning 0 for an entry of -1 means death length rests only on NDieFrames.
            if (ei == -1)
            {
                return 0;
            }

            var ex = DeathExplosions.Table[ei];
            // The explosion's own center is placed on the center of the death box, with negative
            // results pulled to 0.
            var ox = (short)((type.DieW >> 1) + dx) - ex.CX;
            var oy = (short)((type.DieH >> 1) + dy) - ex.CY;
            EnemyDrawDeathExplosion(ei, r.Frame, type.ExplDelay0, ox < 1 ? 0 : ox, oy < 1 ? 0 : oy);
            return ex.Frames + type.ExplDelay0 & 0xffff;
        }

        // The chain lasts as long as its latest-ending explosion; 8 frames with delay 4 and 6
        // frames with delay 10 give 16.
        var worst = 0;
        for (var n = 0; n < type.ExplCount; n++)
        {
            var ei = type.Expl[n];
            var ex = DeathExplosions.Table[ei];
            if (worst < ex.Frames + type.ExplDelay[n])
            {
                worst = ex.Frames + type.ExplDelay[n] & 0xffff;
            }

            var ox = (short)(type.ExplDX[n] + dx) - ex.CX;
            var oy = (short)(type.ExplDY[n] + dy) - ex.CY;
            EnemyDrawDeathExplosion(ei, r.Frame, type.ExplDelay[n], ox < 1 ? 0 : ox, oy < 1 ? 0 : oy);
        }

        return worst;
    }

    private void EnemyDrawDeathExplosion(int e, int timer, int delay, int x, int y)
    {
        var ex = DeathExplosions.Table[e];
        // The explosion frame is the timer minus its delay, so nothing is drawn before the delay
        // or after the last frame.
        var f = (ushort)(timer - delay);
        if (delay <= timer && (short)f < ex.Frames)
        {
            EnemyDraw(ex.Sprite, x, y, ex.W, ex.H, f, Art.Tints.Identity);
            // The sound plays only on the explosion's first frame, unless it is 0xffff.
            if (f == 0 && ex.Sound != 0xffff)
            {
                Sounds.Play(ex.Sound);
            }
        }
    }

    private void EnemyAdvanceAnimation(EnemyRecord r, EnemyType type, int frame)
    {
        var f = r.Flags;

        // The flame change plays three frames: type 26 counts down to 0 and becomes 36; any other
        // type counts up past 2, becomes 26 and takes the direction of its facing flag. Both clear
        // flags 0x100, 0x200 and 32 and take the new type's mode.
        if ((f & 0x100) != 0)
        {
            bool done;
            if (r.Type == 26)
            {
                frame = (frame - 1) & 0xffff;
                done = frame == 0;
            }
            else
            {
                frame = (frame + 1) & 0xffff;
                done = frame > 2;
            }

            if (done)
            {
                r.Flags = f & 0xfcdf;
                if (r.Type == 26)
                {
                    r.Type = 36;
                }
                else
                {
                    r.Type = 26;
                    r.Dir = (r.Flags & 4) == 0 ? (byte)2 : (byte)1; /* match direction to spark */
                }

                var nt = TypeOf(r);
                if (nt != null)
                {
                    r.Mode = nt.Mode;
                }

                frame = 0;
            }
        }
        else if ((f & 192) == 0)
        {
            // Frames change only every AnimDelay ticks; a delay of 0 freezes the frame, and a
            // missing type counts as delay 1. Past NFrames the frame wraps to 0.
            r.AnimTick = (r.AnimTick + 1) & 0xffff;
            var delay = TypeOf(r)?.AnimDelay ?? 1;
            if (delay == 0 || r.AnimTick % delay != 0)
            {
                return;
            }

            frame = (frame + 1) & 0xffff;
            r.AnimTick = 0;
            if (r.NFrames <= frame)
            {
                frame = 0;
            }
        }
        else if ((f & 64) == 0)
        {
            if (frame == 0)
            {
                r.Flags = f & 0xfd5f;
            }
            else
            {
                frame--;
            }
        }
        else
        {
            // The first teleport phase, flag 64, plays the second attack forward, moves the enemy
            // next to the player, holds the last frame and switches to the flag 128 phase.
            frame = (frame + 1) & 0xffff;
            if (type.Attacks[1].Frames <= frame)
            {
                EnemyTeleportNextToPlayer(r);
                frame = type.Attacks[1].Frames - 1 & 0xffff;
                r.Flags = (r.Flags & ~0x40) | 0x80;
            }
        }

        r.Frame = frame;
    }

    private bool EnemyAttackDecide(EnemyRecord r, EnemyType type)
    {
        // The roll is drawn before any early return.
        var roll = Random.Next();
        // Type 42 with flag 0x10 never starts an attack and leaves its cooldown alone.
        if (r.Type == 42 && (r.Flags & 0x10) != 0)
        {
            return false;
        }

        if (type.AtkCount < 2)
        {
            var a = type.Attacks[0];
            // A chance of 100 always attacks and skips both cooldown and the three-attack limit.
            if (a.Chance == 100)
            {
                r.AtkIdx = 0;
                return true;
            }

            if (r.AtkCooldown == 0 && r.AtkCount < 3 && roll < a.Chance * 327)
            {
                r.AtkIdx = 0;
                r.AtkCount = (r.AtkCount + 1) & 0xff;
                return true;
            }
        }
        else
        {
            if (r.AtkCooldown == 0 && r.AtkCount < 3)
            {
                // One roll serves both attacks: below the first chance it attacks, and if also
                // below the second chance it uses attack 1. With chances 50 and 20, a roll of 5000
                // picks attack 1, 10000 attack 0 and 20000 none.
                if (roll < type.Attacks[0].Chance * 327)
                {
                    r.AtkIdx = roll < type.Attacks[1].Chance * 327 ? 1 : 0;
                    r.AtkCount = (r.AtkCount + 1) & 0xff;
                    return true;
                }
            }
        }

        // A failed roll with no cooldown sends the enemy back to walking, resets the attack count
        // and starts a cooldown of type.Frames; an active cooldown counts down only on ticks where
        // AnimTick is 0.
        if (r.AtkCooldown == 0)
        {
            r.Frame = 0;
            r.NFrames = (byte)type.Frames;
            r.Attacking = 0;
            r.AtkLatch = 0;
            r.AtkCount = 0; /* reset attack count */
            r.AtkCooldown = (byte)type.Frames;
        }
        else if (r.AnimTick == 0)
        {
            r.AtkCooldown--;
        }

        return false;
    }
}
