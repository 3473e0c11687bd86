using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

/// <summary>The player: weapons, movement, floor effects, transformation, animation, drawing and damage.</summary>
internal sealed partial class ThexderGame
{
    /// <summary>
    /// Walker with a stocked alternate weapon: primary and alternate swap. Otherwise the first
    /// usable, non-aimable slot from 1 to 16 with stock is chosen. If neither applies, nothing
    /// changes.
    /// </summary>
    private void AutoSwitchWeapon()
    {
        PlayerState p = Player;
        int oldWeapon = p.Weapon;
        int oldAlt = p.AltWeapon;
        int found = -1;
        for (int i = 1; i <= 16; i++)
        {
            if (Usable(i, p.Form) && !Aimable(i) && Inv.Count[i] != 0) { found = i; break; }
        }
        if (p.Form == 0 && p.AltWeapon != 0 && Inv.Count[p.AltWeapon] != 0)
        {
            p.Weapon = p.AltWeapon; p.AltWeapon = oldWeapon; SelectSlot(oldAlt);
        }
        else if (found >= 0)
        {
            p.Weapon = found; SelectSlot(found);
        }
    }

    // Where the weapon's shot leaves the player's sprite, in view pixels.
    private (int X, int Y) Muzzle(PlayerState p, int weapon, int camX, int camY)
    {
        int left = (p.X - camX) * S, top = (p.Y - camY) * S;
        int pw = FormW[p.Form] * S;
        // Values are truncated. S = 3 gives 7, 10 and 19.
        int twoAndHalf = (int)(S * 2.5), threeAndHalf = (int)(S * 3.5), sixAndHalf = (int)(S * 6.5);
        bool planeSprite = p.SpriteSet == 1 || p.SpriteSet == 4;
        if (planeSprite)
        {
            // Frame/2 picks one of eight directions; frame 16 and above gives (0,0).
            return (p.Frame / 2) switch
            {
                0 => (left + 5 * S, top + twoAndHalf),
                1 => (left + 4 * S, top + S),
                2 => (left + twoAndHalf, top),
                3 => (left + S, top + S),
                4 => (left, top + twoAndHalf),
                5 => (left + S, top + 4 * S),
                6 => (left + twoAndHalf, top + 5 * S),
                7 => (left + 4 * S, top + 4 * S),
                _ => (0, 0),
            };
        }
        bool facesLeft = p.SpriteSet switch { >= 0 and <= 2 or 24 or >= 29 and <= 31 or >= 38 and <= 40 => true, _ => false };
        int x = facesLeft ? left + 2 : left + pw - 2, y = top;
        if (!Aimable(weapon))
            return (x, p.Frame <= 12 ? top + twoAndHalf : top + 2 * S);
        if (p.Frame > 14)
            return (x, top + 2 * S); // down-tilt fires flat
        // Frames group in threes, 0–2 through 12–14. Larger frames have already returned above.
        switch (p.Frame / 3)
        {
            case 0: x += facesLeft ? S : -S; y = top + (S >> 1); break;
            case 1: break;
            case 2: x += facesLeft ? -(S >> 1) : (S >> 1); y = top + 2 * S; break;
            case 3: y = top + threeAndHalf; break;
            case 4: x += facesLeft ? 2 * S : -2 * S; y = top + sixAndHalf; break;
        }
        return (x, y);
    }

    private void DropBomb(int type)
    {
        PlayerState p = Player;
        // Facing 1 drops at the left edge, any other facing two cells in from the right edge, both
        // two rows above the bottom.
        int x = p.Facing != 1 ? p.X + FormW[p.Form] - 2 : p.X;
        int y = p.Y + FormH[p.Form] - 2;
        SpawnBomb(x, y, type);
        if (NetActive) NetQueueBomb(x, y, type);
    }

    public int PlayerW => FormW[Player.Form];
    public int PlayerH => FormH[Player.Form];
    private bool PhysicsOn => Player.PhysicsOn != 0;
    private void BodyIn(ref int x, ref int w)
    {
        // A walker that is not transforming collides with a body one cell narrower on each side
        // than its sprite: x=10, w=5 becomes x=11, w=3.
        if ((Player.StateFlags & 1) == 0 && Player.Form == 0) { x++; w -= 2; }
    }
    private void BodyOut(ref int x, int spriteW)
    {
        if ((Player.StateFlags & 1) == 0 && Player.Form == 0)
        {
            // Undoes BodyIn. Near the right edge (spriteW + x > MapW - 1) it shifts back by two,
            // and at x = 0 it leaves x alone.
            if (spriteW + x > MapW - 1) x -= 2;
            else if (x > 0) x--;
        }
    }

    private bool OnSlideFloor(int x, int w)
    {
        if (!PhysicsOn) return false;
        for (int i = 0; i < w; i++)
        {
            int t = Map.Wrap16((FormH[Player.Form] + Player.Y) * MapW + i + x);
            if (t <= Map.Count && t < Map.Count && Map.Tile(t) is >= 59 and <= 66) return true;
        }
        return false;
    }
    // Moves the player's body one frame: plans the step, moves the box and records the direction used.
    private void MovePlayer(int x0, int y0, int dir, int speed, int w, int h, bool isPlayer, bool checkEnemy, bool raw)
    {
        int trialDir = dir, trialW = w, x = x0, y = y0;
        bool busy = Player.Busy;
        int steps = speed;
        PlayerState p = Player;
        // BodyIn and the BodyOut call below share this same condition, so x is narrowed and
        // restored together; changing one without the other leaves the stored X one cell off.
        if (LevelGfxReady && !busy)
        {
            BodyIn(ref x, ref trialW);
            // A refused plan leaves X, Y, LastDir and Falling as they were.
            if (!PlanPlayerStep(ref trialDir, ref steps, x, y, trialW, h, checkEnemy, raw)) return;
        }
        // While transforming, teleporting or dying the body makes no move of its own.
        if ((p.StateFlags & (1u | 16 | 32 | 8)) == 0)
            MoveSteps(ref trialDir, steps, ref x, ref y, trialW, h, true, checkEnemy, raw);
        // The plane presses straight up a wall on a fresh command to flip onto it: only an eighth or so
        // of a cell a frame otherwise reads as "no movement" and the turn never comes.
        if (x == x0 && y == y0 && p.Form == 1 && !busy && (p.StateFlags & 1) == 0 && trialDir == dir)
            MoveSteps(ref trialDir, steps, ref x, ref y, trialW, h, true, checkEnemy, raw);

        // Touching ground in the middle of a jump ends it and brings back the speed saved when the
        // jump started.
        if (PhysicsOn && p.Form == 0 && p.Jumping != 0 && BlockedD(x, y, trialW, h, checkEnemy, raw))
        {
            p.Speed = p.SavedSpeed;
            if (p.JumpCount != 0) p.Landed = 1;
            p.Jumping = 0;
        }
        // Records the direction actually used after planning and bouncing; the animation reads it.
        p.LastDir = trialDir;
        p.PrevFacing = p.Facing;
        if (BlockedD(x, y, trialW, h, checkEnemy, raw)) p.Falling = 0;
        if (LevelGfxReady && !busy) BodyOut(ref x, w);
        p.X = x; p.Y = y;
    }

    // Decides the direction, for the plane, a grounded tank, a falling tank and the fighter's jump,
    // and works the falling and jumping out of it; false when the body makes no move of its own.
    private bool PlanPlayerStep(ref int dir, ref int steps, int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        PlayerState p = Player;
        // A body standing on slide floor makes no move of its own here; FloorEffects carries it
        // instead.
        if (p.Form != 1 && BlockedD(x, y, w, h, checkEnemy, raw) && OnSlideFloor(x, w)) return false;

        if (p.Form == 1)
        {
            if (Inv.IsActive(30))    // autopilot holds the heading it was set up with
            {
                if (dir == 0) return false;
            }
            else if (dir == 0) dir = p.PlaneDir != 0 ? p.PlaneDir : p.LastDir;
            else p.PlaneDir = dir;   // steering the level sets the heading
        }
        // The down bit 8 replaces the up bit 4.
        if (p.Form == 2 && PhysicsOn) dir = (dir & ~4) | 8; // the tank can never take off

        // Cleared on every plan and set again only when nothing is below.
        p.Falling = 0;
        if (p.Form != 1 && p.Jumping == 0 && PhysicsOn && !BlockedD(x, y, w, h, checkEnemy, raw))
        {
            p.Falling = 1;
            dir = (dir & ~4) | 8;
        }
        if (PhysicsOn && p.Form == 0)
        {
            if (p.Jumping != 0)
            {
                // With no input, or an up move against a ceiling, JumpCount jumps past jumpMax so
                // the check below turns the arc downward at once.
                if (dir == 0 || ((dir & 4) != 0 && BlockedU(x, y, w, h, checkEnemy, raw))) p.JumpCount = jumpMax + 1;
                else p.JumpCount++;
                // Past jumpMax the up bit is swapped for the down bit. A body 6 cells tall gives
                // jumpMax 9 before any jump bonus.
                if (p.JumpCount > jumpMax) dir = (dir & ~4) | 8;
            }
            p.Landed = 0;
            if (BlockedD(x, y, w, h, checkEnemy, raw))
            {
                if (p.Jumping != 0) { p.Landed = 1; p.Speed = p.SavedSpeed; steps = p.SavedSpeed; }
                p.Jumping = 0;
            }
            if ((dir & 4) != 0 && p.Jumping == 0 && BlockedD(x, y, w, h, checkEnemy, raw))
            {
                // Pressing the direction opposite to the previous facing cancels the jump for this
                // move.
                if ((p.PrevFacing == 2 && (dir & 1) != 0) || (p.PrevFacing == 1 && (dir & 2) != 0)) dir &= ~4;
                if ((dir & 4) != 0)
                {
                    // The ascent runs one step per move at Speed 1. SavedSpeed brings the old
                    // speed back on landing, both here and in MovePlayer.
                    steps = 1;
                    p.JumpCount = 0;
                    p.Jumping = 1;
                    p.SavedSpeed = p.Speed;
                    // The jump rises FormH + 3 cells, plus the jump bonus of item 20.
                    jumpMax = FormH[p.Form] + 3;
                    p.Speed = 1;
                    if (Inv.IsActive(20)) jumpMax += Items[20].JumpBonus;
                }
            }
        }

        if (PhysicsOn && p.Jumping == 0 && Inv.IsActive(17))
        {
            steps += Items[17].JetpackBonus;
            // Jetpack steps are capped at 10.
            if (steps >= 10) steps = 10;
        }
        return true;
    }

    // A plane jammed against a wall tries to change back to the fighter; failing that it bounces off.
    private void PlaneStuck(ref int dir, ref int x, ref int y, int w, int h, bool t, bool r)
    {
        // RequestTransform reads and may shift Player.X/Y, so the working position is written back
        // first. If the transform starts, the shifted position is taken back and no bounce
        // happens.
        Player.X = x; Player.Y = y; // so the actor's drawn position is right
        RequestTransform(0);
        if ((Player.StateFlags & 1) != 0) { x = Player.X; y = Player.Y; return; }
        PlaneBounce(ref dir, x, y, w, h, t, r);
    }
    private void PlaneBounce(ref int dir, int x, int y, int w, int h, bool t, bool r)
    {
        // If the reverse direction is blocked too, the plane keeps its last direction. An unknown
        // direction stops it with 0.
        int hold = Player.LastDir;
        dir = dir switch
        {
            1 => BlockedR(x, y, w, h, t, r) ? hold : 2,
            2 => BlockedL(x, y, w, h, t, r) ? hold : 1,
            4 => BlockedD(x, y, w, h, t, r) ? hold : 8,
            5 => BlockedDR(x, y, w, h, t, r) ? hold : 10,
            6 => BlockedDL(x, y, w, h, t, r) ? hold : 9,
            8 => BlockedU(x, y, w, h, t, r) ? hold : 4,
            9 => BlockedUR(x, y, w, h, t, r) ? hold : 6,
            10 => BlockedUL(x, y, w, h, t, r) ? hold : 5,
            _ => 0,
        };
        Player.PlaneDir = dir;
    }

    // Shoves the player n steps in dir; false when it did not move at all.
    private bool PushPlayer(int dir, int n)
    {
        PlayerState p = Player;
        int x = p.X, y = p.Y;
        int w = FormW[p.Form], h = FormH[p.Form];
        if ((p.StateFlags & 1) != 0)
        {
            // Mid-transform, the box comes from the transformation table indexed Form*3 + target,
            // so form 1 changing to 2 uses entry 5.
            int t = p.Form * 3 + p.TransformTarget;
            w = TransformW[t];
            h = TransformH[t];
        }
        BodyIn(ref x, ref w);
        MoveSteps(ref dir, n, ref x, ref y, w, h, true, true, false);
        // BodyOut is given the form's width, not the transformation width used for the move.
        BodyOut(ref x, FormW[p.Form]);
        // Compared against the stored position. A false result lets FloorEffects reverse a slide.
        if (p.X == x && p.Y == y) return false;
        p.X = x; p.Y = y;
        return true;
    }

    // What the floor under the player does to it: belts carry it, slides push it along, teleport pads send it away.
    private void FloorEffects()
    {
        PlayerState p = Player;
        p.MoveEnable = 1;
        int x = p.X, w = FormW[p.Form], h = FormH[p.Form];
        BodyIn(ref x, ref w);
        if (!BlockedD(x, p.Y, w, h, true, false)) return;
        // Belts and slides never act on the plane.
        if (p.Form != 1)
        {
            bool pushRight = false, pushLeft = false;
            for (int i = 0; i < w; i++)
            {
                int t = Map.Wrap16((h + p.Y) * MapW + i + x);
                // Tiles 67 to 69 push in direction 2 and tiles 70 to 72 in direction 1.
                if (t < Map.Count + 1 && t < Map.Count)
                {
                    int tile = Map.Tile(t);
                    if (tile is >= 67 and <= 69) { pushRight = true; break; }
                    if (tile is >= 70 and <= 72) { pushLeft = true; break; }
                }
            }
            // A belt takes priority over a slide and moves the body one step per call.
            if (pushRight | pushLeft) PushPlayer(pushLeft ? 1 : 2, 1);
            else if (OnSlideFloor(x, w))
            {
                // A slide only goes left or right. After a still or diagonal move, the facing
                // picks the direction.
                if (p.LastDir != 1 && p.LastDir != 2) p.LastDir = p.Facing;
                // When blocked, both the slide direction and the facing flip for the next call.
                if (!PushPlayer(p.LastDir, 2))
                {
                    p.LastDir = p.LastDir == 2 ? 1 : 2;
                    p.Facing = p.LastDir;
                }
            }
        }
        // No new teleport starts while one is already under way.
        if (PhysicsOn && (p.StateFlags & (16 | 32)) == 0)
        {
            int fw = FormW[p.Form];
            for (int row = 0; row < h; row++)
                for (int col = 0; col < fw; col++)
                {
                    int i = Map.Wrap16((row + p.Y) * MapW + col + p.X);
                    // A cell whose low six bits of B3 equal 19 is a teleport pad.
                    if (i >= Map.Count || (Map.B3(i) & 63) != 19) continue;
                    int o = FindLevelObject(p.X + col, row + p.Y);
                    if (o < 0) continue;
                    // Destination coordinates are stored one-based.
                    int destX = Objects[o].DestX1 - 1, destY = Objects[o].DestY1 - 1;
                    int bx = destX, bw = fw;
                    BodyIn(ref bx, ref bw);
                    bool clear = true;
                    // Each of the h rows at the destination is tested, and any blocked row rejects
                    // this pad.
                    for (int j = 0; j < h; j++)
                        if (BlockedD(bx, destY + j, bw, 0, true, false)) { clear = false; break; }
                    if (!clear) continue;
                    // Forms with a transport sprite only start the animation here. The actual move
                    // happens in PlayerDraw once the frame passes 11. The plane moves at once.
                    if (TransportSprite(p.Form) != null)
                    {
                        if (p.Facing == 1) { p.Facing = 2; p.Frame = 0; } else { p.Facing = 1; p.Frame = 5; }
                        p.StateFlags |= 4 | 16;
                        transportDestX = destX;
                        transportDestY = destY;
                    }
                    else { p.X = destX; p.Y = destY; }
                    Sounds.Play(141, false);
                    return;
                }
        }
    }

    private int FindLevelObject(int x, int y)
    {
        for (int i = 0; i < Objects.Length; i++)
            if (Objects[i].Kind != 0 && (short)Objects[i].X == (short)x && (short)Objects[i].Y == (short)y) return i;
        return -1;
    }

    private int FreeLevelObject()
    {
        for (int i = 0; i < Objects.Length; i++)
            if (Objects[i].Kind == 0) return i;
        return -1;
    }

    // Solid terrain (1) or another body's marks inside a 5x6 box; off the map counts as solid.
    private int AreaBlocked5x6(int x, int y)
    {
        // The solid bit is ORed with any body mark. 127 is the player's own mark and is left out,
        // so the player never blocks its own transformation.
        int blocked = 0;
        for (int row = y; row < y + 6; row++)
            for (int col = x; col < x + 5; col++)
            {
                if (col >= 0 && col < MapW && row >= 0 && row * MapW < Map.Count)
                {
                    int i = row * MapW + col;
                    if (Map.IsSolid(i)) blocked |= 1;
                    int mark = Map.B2(i) & 127;
                    if (mark != PlayerMark) blocked |= mark;
                }
                else blocked = 1;
            }
        return blocked;
    }

    // The next Form to change into, once this one's animation is done.
    public void RequestTransform(int to)
    {
        PlayerState p = Player;
        // A change needs no transformation under way, a form other than the current one, and World
        // at least the form's minimum.
        if ((p.StateFlags & 1) == 0 && to != p.Form && FormMinWorld[to] <= World)
        {
            // The tallest form (the fighter, 5x6) needs room to fit.
            bool blocked = AreaBlocked5x6(p.X, p.Y) != 0;
            if (blocked)
            {
                // Try sliding the sprite a little, else the change is refused.
                for (int i = 0; i < TransformDx.Length; i++)
                {
                    // Offsets are tried in table order and the first clear box wins. The player is
                    // moved before the animation begins.
                    int x = p.X + TransformDx[i], y = p.Y + TransformDy[i];
                    if (AreaBlocked5x6(x, y) == 0) { p.X = x; p.Y = y; blocked = false; break; }
                }
            }
            if (!blocked)
            {
                p.StateFlags |= 1;
                p.Jumping = 0;
                p.Frame = 0;
                p.TransformTarget = to;
                Sounds.PlayChannel(65, 0, false);
                // Weapons switch when the change starts, not when it finishes.
                SetFormWeapons(to);
            }
        }
        else if (to != p.Form && World < FormMinWorld[to])
        {
            if (to == 1) Sounds.Play(146, false);
            else if (to == 2) Sounds.Play(147, false);
        }
        // Refused, or already the form asked for: the scene carries on as it is.
    }

    private void SetFormWeapons(int form)
    {
        PlayerState p = Player;
        p.Weapon = FormDefaultWeapon[form];
        if (form == 1)
        {
            // The plane's alternate weapon follows its default: 1 pairs with 8 if stocked, else 6;
            // 8 pairs with 1, else 6; anything else pairs with 1, else 8.
            if (p.Weapon == 1) p.AltWeapon = Inv.Count[8] != 0 ? 8 : 6;
            else if (p.Weapon == 8) p.AltWeapon = Inv.Count[1] != 0 ? 1 : 6;
            else p.AltWeapon = Inv.Count[1] != 0 ? 1 : 8;
        }
        // Cursors are zero-based, while weapon numbers start at 1.
        WeaponCursor = p.Weapon - 1;
        AltWeaponCursor = p.AltWeapon - 1;
    }
    private void TransformComplete()
    {
        PlayerState p = Player;
        p.Frame = 0;
        p.StateFlags &= ~1u;
        // Marks are erased with the old form's box before Form changes and stamped with the new
        // box after it. Swapping the order leaves stale marks or uncovers cells.
        EraseMarks(p.X, p.Y, FormW[p.Form], FormH[p.Form]);
        p.Form = p.TransformTarget;
        p.Speed = FormSpeed[p.Form];
        // Only the two horizontal bits of CmdDir are replaced from the facing, and the plane keeps
        // that heading.
        if (p.Form == 1) { p.CmdDir = (p.CmdDir & ~3) | (p.Facing == 2 ? 2 : 1); p.PlaneDir = p.CmdDir; p.Frame = PlaneFrame[p.CmdDir & 15]; }
        else if (p.Form == 2) { deferredTankY = p.Y + 3; } // a taller ground hull sinks into the floor
        StampMarks(p.X, p.Y, FormW[p.Form], FormH[p.Form]);
        if ((p.StateFlags & 64) != 0) StartTurn(); // walked into the exit portal
    }

    // Change which way the player faces.
    public void StartTurn()
    {
        PlayerState p = Player;
        if (TurnSprite(p.Form) != null)
        {
            p.StateFlags |= 4;
            // Turning to 2 starts at frame 0 and counts up. Turning to 1 starts at 5 and counts
            // down.
            if (p.Facing == 1) { p.Facing = 2; p.Frame = 0; } else { p.Facing = 1; p.Frame = 5; }
        }
    }

    // "Erase every tile for the given sprite area" — the terrain the player leaves behind.
    private void EraseMarks(int x, int y, int w, int h)
    {
        for (int row = y; row < y + h; row++)
            for (int col = x; col < x + w; col++)
            {
                if (col >= MapW || row < 0 || row * MapW >= Map.Count || col < 0) continue;
                int i = row * MapW + col;
                // Only the player's own mark (127) is cleared; the top bit is kept.
                if ((Map.B2(i) & 127) == PlayerMark) Map.SetB2(i, (byte)(Map.B2(i) & 128));
                MapSurface.Pixels[i] = 0;
            }
    }
    private void StampMarks(int x, int y, int w, int h)
    {
        for (int row = y; row < y + h; row++)
            for (int col = x; col < x + w; col++)
            {
                if (col >= MapW || row < 0 || row * MapW >= Map.Count || col < 0) continue;
                int i = row * MapW + col;
                // Only empty cells take the 127 mark, so another body's mark is never overwritten.
                // Pixel 16 shows the player on the map surface.
                if ((Map.B2(i) & 127) == 0) Map.SetB2(i, (byte)(Map.B2(i) | PlayerMark));
                MapSurface.Pixels[i] = 16;
            }
    }

    private IndexedImage? TurnSprite(int form) => form != 1 ? Art.Sprite(PlayerSprites[26 + form].Name) : null;

    private IndexedImage? TransportSprite(int form) => form != 1 ? Art.Sprite(PlayerSprites[45 + form].Name) : null;

    private void SetSpriteSet(int mode)
    {
        PlayerState p = Player;
        // Transformation sets run from 6 to 23: Form*3 + target + 6, plus 9 when Facing is 2. Form
        // 0 to 2 facing 2 gives 17. DrawPlayerSprite relies on this range.
        if ((p.StateFlags & 1) != 0) { p.SpriteSet = p.Form * 3 + p.TransformTarget + 6 + (p.Facing == 2 ? 9 : 0); return; }
        p.SpriteSet = mode switch
        {
            1 => p.Form + (p.Facing != 1 ? 41 : 38),
            2 => p.Form + 26,
            3 => p.Form + (p.Facing != 1 ? 32 : 29),
            4 => p.Form + 35,
            5 => 44,
            6 => p.Form + 45,
            _ => p.Form + (p.Facing != 1 ? 3 : 0),
        };
    }

    private void PlayerAnimate()
    {
        PlayerState p = Player;
        int mode = 0; // normal
        if ((p.StateFlags & 1) != 0) SetSpriteSet(0);
        else if ((p.StateFlags & 4) != 0) SetSpriteSet(2);
        else if ((p.StateFlags & 8) != 0) SetSpriteSet(4);
        else if ((p.StateFlags & (16 + 32)) != 0) SetSpriteSet(6);
        else if ((p.StateFlags & 64) != 0) SetSpriteSet(5);
        else
        {
            // normal behaviour
            if (p.Form == 0)
            {
                // The walk cycle uses even frames 2 to 10 and wraps to 0. Frame 12 is standing.
                if (p.Frame > 12) p.Frame = 0;
                p.Frame += 2;
                if (p.Frame > 11) p.Frame = 0;
                if (p.LastDir == 0) p.Frame = 12;
                else if ((((p.LastDir & 8) != 0) && p.Jumping != 0) || p.Falling != 0) { mode = 1; p.Frame = Random.Next() % 2 == 0 ? 7 : 6; }
                else if ((p.LastDir & 4) != 0 && p.Jumping != 0) { mode = 1; p.Frame = Random.Next() % 2 == 0 ? 7 : 6; }
                else if (p.X == lastAnimX) p.Frame = 12;
                if (p.Landed != 0) { p.Frame = 2; mode = 1; }
                int x = prevBoxX, w = prevBoxW;
                BodyIn(ref x, ref w); // the body's feet, not its sprite box
                if (BlockedD(x, prevBoxY, w, prevBoxH, true, false) && OnSlideFloor(x, w)) { mode = 1; p.Frame = 1; }
                // Flag 2 is the hurt pose and is cleared below once shown.
                if ((p.StateFlags & 2) != 0)
                {
                    if (mode == 0) { p.Frame = 0; mode = 3; }
                    else if (mode == 1 && (p.Frame == 6 || p.Frame == 7)) p.Frame = 8;
                }
            }
            else if (p.Form == 1)
            {
                p.Frame = PlaneFrame[p.LastDir & 15];
            }
            else if (p.Form == 2)
            {
                p.Frame++;
                if (p.Frame > 2) p.Frame = 0;
                if (p.Falling == 0) { if ((p.StateFlags & 2) != 0) { mode = 3; p.Frame = 0; } }
                else { mode = 1; p.Frame = Random.Next() % 2 == 0 ? 1 : 0; }
            }
            SetSpriteSet(mode);
            p.StateFlags &= ~2u; // hurt was consumed
        }
        lastAnimX = p.X;
        // Wipe the previous frame's marks inside their sprite box from the terrain tiles, then stamp the
        // current box.
        for (int y = prevBoxY; y < prevBoxY + prevBoxH; y++)
            for (int x = prevBoxX; x < prevBoxX + prevBoxW; x++)
                if (x < MapW && x >= 0 && y >= 0 && y * MapW < Map.Count)
                    MapSurface.Pixels[y * MapW + x] = 0;
        for (int y = p.Y; y < p.Y + FormH[p.Form]; y++)
            for (int x = p.X; x < p.X + FormW[p.Form]; x++)
            {
                if (x >= MapW || y * MapW >= Map.Count) continue;
                int i = y * MapW + x;
                if ((Map.B2(i) & 127) == 0) Map.SetB2(i, (byte)(Map.B2(i) | PlayerMark));
                MapSurface.Pixels[i] = 16;
            }
        if (NetActive) NetStampRemoteMarks(); // other players mark the terrain the same way
    }

    private void DrawPlayerSprite(PlayerState p, byte[] remap)
    {
        var set = p.SpriteSet >= 0 && p.SpriteSet < PlayerSprites.Length ? PlayerSprites[p.SpriteSet] : default;
        int frame = p.Frame;
        // Reversed transformations play backwards, so frame 3 shows as 8. The modulo lets both
        // facings share one entry.
        if (p.SpriteSet >= 6 && p.SpriteSet <= 23 && TransformReversed[(p.SpriteSet - 6) % 9]) frame = 11 - frame;
        var img = Art.Sprite(set.Name);
        if (img == null) return;
        DrawSpriteCells(img, p.X, p.Y, set.W, set.H, frame, remap);
        if (p == Player)
        {
            // The strip's row width and frame origin are kept for the pixel test.
            p.SpriteStride = img.Width;
            drawnStrip = img;
            (drawnFrameX, drawnFrameY) = Thexder.Core.Engine.FrameBuffer.FrameOrigin(img, set.W * S, set.H * S, frame);
        }
    }

    private void PlayerDraw()
    {
        PlayerState p = Player;
        byte[] remap = Art.Tints.Identity;
        // The hit tint overrides everything, the network colour overrides item tints, and items
        // are checked in the order 29, 23, 24, 25.
        if (p.HitFlash != 0) { p.HitFlash--; remap = Art.Tints.Hit; }
        else if (NetActive) remap = Art.Tints.PlayerColour(NetMode == 2 ? netLocalColour : 0);
        else if (Inv.IsActive(29)) remap = Art.Tints.Gold;
        else if (Inv.IsActive(23)) remap = Art.Tints.Cyan;
        else if (Inv.IsActive(24)) remap = Art.Tints.Magenta;
        else if (Inv.IsActive(25)) remap = Art.Tints.LightGreen;
        SceneTag(EntityPlayer, 0);
        DrawPlayerSprite(p, remap);
        SceneTag(0, 0);

        uint st = p.StateFlags;
        // A transformation lasts 12 frames.
        if ((st & 1) != 0) { if (++p.Frame > 11) TransformComplete(); }
        else if ((st & 4) != 0) // turn
        {
            // Facing left the turn counts the frames down, otherwise up.
            if (p.Facing == 1)
            {
                // During dying or transport the turn stops at frame 3.
                int tf = (st & 56) != 0 ? 3 : 0;
                if (p.Frame > tf) { p.Frame--; return; }
            }
            else
            {
                int tf = (st & 56) != 0 ? 3 : 6;
                if (++p.Frame < tf) return;
            }
            p.StateFlags &= ~4u;
            // Arriving from a teleport ends at frame 11, winning at 12, anything else at 0.
            p.Frame = (st & 32) != 0 ? 11 : (st & 64) != 0 ? 12 : 0;
        }
        else if ((st & 8) != 0) { if (++p.Frame > (p.Form == 0 ? 23 : 11)) { p.StateFlags &= ~8u; p.PlayState = 1; } } // dying
        else if ((st & 16) != 0 && (st & 32) == 0)
        {
            if (++p.Frame > 11)
            {
                // At frame 11 leaving becomes arriving, and arriving then counts down to 0.
                p.StateFlags = (p.StateFlags & ~16u) | 32;
                p.Frame = 11;
                EraseMarks(p.X, p.Y, FormW[p.Form], FormH[p.Form]);
                p.X = transportDestX;
                p.Y = transportDestY;
                Screen.FillRect(0, 0, ViewWidthPx, ViewHeightPx, 255);
                SceneAdd(new SceneOp(SceneOpKind.Flash, 0, 0, null, 0, 0, 0, 0, 0, null, 0, 0, false, false, 0, 0));
                // In a network game marks are not stamped here.
                if (!NetActive) StampMarks(p.X, p.Y, FormW[p.Form], FormH[p.Form]); // old tiles restored on arrival
            }
        }
        else if ((st & 32) != 0) // arriving: waiting for the platforms to clear
        {
            if (p.Frame > 0) { p.Frame--; return; }
            p.StateFlags &= ~32u;
            if (TurnSprite(p.Form) != null)
            {
                p.StateFlags |= 4;
                if (p.Facing != 1) { p.Facing = 1; p.Frame = 2; } else { p.Facing = 2; p.Frame = 3; }
            }
        }
        else if ((st & 64) != 0) { if (++p.Frame > 17) { p.PlayState = 4; PlayMovie("2Home.avi"); } } // won
    }

    // Sprites are left-to-right interlaced: the left 8-pixel half and the right
    // 9-pixel half start at the same column, so pairs of frame pixels share every byte.
    public bool PlayerPixelHit(int x, int y)
    {
        // In a network game every point in the box counts as a hit.
        if (NetActive) return true; // the interlaced origin below describes the local player only
        int col = x - S * Player.X, row = y - S * Player.Y;
        // The first column and row of the box never register.
        if (col <= 0 || row <= 0 || drawnStrip == null) return false;
        var set = PlayerSprites[Math.Clamp(Player.SpriteSet, 0, PlayerSprites.Length - 1)];
        if (col >= set.W * S || row >= set.H * S) return false;
        int sx = drawnFrameX + col, sy = drawnFrameY + row;
        return sx < drawnStrip.Width && sy < drawnStrip.Height && drawnStrip[sx, sy] != 0;
    }

    // Damages the player, energy clamped at 0; item 29 and a teleport let the hit pass by.
    public void DamagePlayer(int damage, bool raw = false)
    {
        PlayerState p = Player;
        uint st = p.StateFlags;
        if (!PhysicsOn) return;
        // A hit is ignored when damage is 0, energy is already 0, item 29 is active, or a teleport
        // is under way. With energy at 0, dying still starts once here.
        if (damage == 0 || p.Energy == 0 || Inv.IsActive(29) || (p.StateFlags & (16 | 32)) != 0)
        {
            if (p.Energy != 0 || p.PlayState != 0 || (p.StateFlags & 8) != 0) return;
            p.StateFlags |= 8;
            if (TurnSprite(p.Form) != null) { p.StateFlags = st | 8 | 4; if (p.Facing != 1) { p.Frame = 5; p.Facing = 1; } else { p.Facing = 2; p.Frame = 0; } }
            return;
        }
        int divisor = FormDamageDivisor[p.Form];
        if (Inv.IsActive(23)) divisor = 3;
        // Integer division: 10/3 is 3 and 2/3 is 0, so small hits vanish unless raw.
        if (!raw) damage /= divisor;
        if (damage == 0) return;
        // Energy is clamped at 0 and never wraps.
        p.Energy = p.Energy > damage ? p.Energy - damage : 0;
        p.HitFlash = 1;
        // The hurt sound follows energy bands: 61 and above, 31 to 60, 1 to 30.
        if (p.Energy != 0) { Sounds.PlayChannel(p.Energy >= 61 ? 74 : p.Energy >= 31 ? 75 : 76, 1, false); p.StateFlags |= 2; return; }
        // Out of life; in a network game the death costs 25 points.
        if (p.PlayState != 0) { p.HitFlash = 1; return; } // already finished
        Sounds.Play(Random.Next() % 2 == 0 ? 27 : 32, false);
        if (NetActive) p.Score = (uint)(p.Score >= 25 ? (int)p.Score - 25 : 0);
        p.StateFlags |= 8;
        // Built from st captured on entry, so flags set since then are dropped.
        if (TurnSprite(p.Form) != null) { p.StateFlags = st | 8 | 4; if (p.Facing != 1) { p.Facing = 1; p.Frame = 5; } else { p.Facing = 2; p.Frame = 0; } }
        else p.Frame = 0;
    }

    /// <summary>
    /// Lava is tiles 73–75, 79–81 and 85–87; acid is 76–78, 82–84 and 88–90.
    /// </summary>
    private static bool IsLava(int t) => t is > 72 and < 76 or > 78 and < 82 or > 84 and < 88;
    private static bool IsAcid(int t) => t is > 75 and < 79 or > 81 and < 85 or > 87 and < 91;
}
