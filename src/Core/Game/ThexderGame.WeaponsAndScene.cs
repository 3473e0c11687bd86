/*
 * Spawns, moves, draws and resolves shots, area blasts and timed bombs for the game, and records
 * each frame's draw operations and entity positions into a scene. ShotOrigin turns a firing
 * request into start and target points in map pixels, FireSpread and SpawnShot place the shot in
 * the first free slot of the Shots pool, and UpdateShots advances each live shot every frame
 * through TraceLine for lasers or MoveProjectile for the rest. Both paths test cells with
 * CellCollide, which reads tile flags and the occupant mark in the low seven bits of each cell's
 * B2 byte. When a shot ends, UpdateShot applies damage, score or a blast. Lasers are inverted into
 * Screen.Pixels and are traced again by EraseLasers to flip them back, and scene recording is
 * bracketed by SceneBegin and SceneEnd, with SceneTag naming the entity that the ops added in
 * between belong to.
 */
using System;
using System.Collections.Concurrent;
using Thexder.Core.Engine;

namespace Thexder.Core.Game
{
    internal sealed partial class ThexderGame
    {
        // ---------------------------------------------------------------------------------
        //   WEAPONS
        // ---------------------------------------------------------------------------------

        // Where a shot starts and where it is heading, in map pixels.
        (int X, int Y, int TargetX, int TargetY, int Damage) ShotOrigin(
            PlayerState rec, int camX, int camY, int type, int owner, int enemyTarget, int reqX, int reqY)
        {
            // Returns start and target in map pixels. A ship shot (owner 127) starts at its muzzle
            // and aims at the request point or at a random spot on enemyTarget. An enemy shot
            // starts at a per-type muzzle and aims at rec when enemyTarget is nonzero, otherwise
            // at a view edge or the request point. Damage comes from the item table for the ship
            // and from the enemy type's weapon list otherwise.
            int viewW = ViewWidthPx, viewH = ViewHeightPx;
            int damage = 0;

            if (owner == 127)                                   // a ship shot
            {
                damage = Items[type].Damage;
                // Muzzle gives a view-relative point, so adding S times the camera converts it to
                // map pixels; the short casts wrap anything outside −32768..32767.
                var (mx, my) = Muzzle(rec, type, camX, camY);
                short sx = (short)(mx + S * camX);              // 16-bit arithmetic, deliberately
                short sy = (short)(my + S * camY);

                int tx, ty;
                // An enemyTarget of zero means no enemy is aimed at, so the requested point is
                // used as is.
                if (enemyTarget == 0)
                {
                    tx = reqX; ty = reqY;
                }
                else
                {
                    var e = Enemies[enemyTarget];
                    var (ex, ey) = EnemyCell(enemyTarget);
                    // The target is jittered over a box six times the enemy's cell size. For W =
                    // 2, ow is 12, rx lies in 0..11 and tx lands 2..13 view pixels right of the
                    // enemy's left edge, from −6 + 8 + rx. A zero width or height skips the
                    // modulo.
                    int ow = e.W * 6, oh = e.H * 6;
                    int rx = ow != 0 ? Random.Next() % ow : 0;
                    int ry = oh != 0 ? Random.Next() % oh : 0;
                    tx = (short)((ex - camX) * S - (ow >> 1) + e.W * 4 + rx);
                    ty = (short)((ey - camY) * S - (oh >> 1) + e.H * 4 + ry);
                    // Clamping to the view keeps the target on screen before it is shifted back
                    // into map pixels.
                    tx = Math.Max(0, Math.Min(tx, viewW));
                    ty = Math.Max(0, Math.Min(ty, viewH));
                    tx += S * camX; ty += S * camY;
                }
                return (sx, sy, tx, ty, damage);
            }
            else                                                // an enemy shot
            {
                // For an enemy shot, owner is the index into Enemies.
                var e = Enemies[owner];
                var et = TypeOf(e);

                // Damage stays 0 when no weapon of the type matches; both sides are cast to sbyte,
                // so only their low eight bits are compared.
                if (et != null)
                {
                    foreach (var w in et.Weapons)
                        if ((sbyte)w.Shot == (sbyte)type) { damage = w.Dmg; break; }
                }

                var (ex, ey) = EnemyCell(owner);
                int frame = e.Frame;
                int aim = 0;

                int sx, sy;
                // Most cases pick the muzzle from an offset table indexed by the animation frame,
                // in cells, then scale it to pixels; aim keeps a frame-derived value for the edge
                // targeting further down.
                switch (e.Type)
                {
                    case 1:                                     // ALIEN: 16 angles
                        sx = (MuzzleDx16[frame & 15] + ex) * S;
                        sy = (MuzzleDy16[frame & 15] + ey) * S;
                        break;

                    case 20:                                    // DRAGON
                        aim = frame;
                        sx = (DragonDx[frame & 15] + ex) * S;
                        sy = (DragonDy[frame & 15] + ey) * S;
                        break;

                    case 29:                                    // SWIMMER
                    case 49:
                        sx = reqX; sy = reqY;
                        break;

                    case 39:                                    // ORBITER: 2 steps per frame
                        // aim advances two table steps per frame, so frame 3 uses entry 6. It is
                        // not masked to 15, so frames of 8 and above give aims past 15.
                        aim = (frame * 2) & 0xFFFF;
                        sx = (MuzzleDx16[aim & 15] * 2 + ex) * S;
                        sy = (MuzzleDy16[aim & 15] * 2 + ey) * S;
                        break;

                    case 41:                                    // FLYER
                        sx = (FlyerDx[frame & 15] + ex) * S;
                        sy = (FlyerDy[frame & 15] + ey) * S;
                        break;

                    case 42:                                    // WALKER
                        // Three frames share one walker offset entry, and the index is held at the
                        // table's last entry. Without flag bit 4 the offset is mirrored from the
                        // far corner of the enemy's box.
                        int aimIdx = Math.Min(frame / 3, WalkerDx.Length - 1);
                        aim = aimIdx;
                        if ((e.Flags & 4) == 0)
                        {
                            sx = (e.W - WalkerDx[aimIdx] + ex) * S;
                            sy = (e.H - WalkerDy[aimIdx] + ey) * S;
                        }
                        else
                        {
                            sx = (WalkerDx[aimIdx] + ex) * S;
                            sy = (WalkerDy[aimIdx] + ey) * S;
                        }
                        break;

                    default:
                        // Other types fire from a per-type offset on the side given by flag bit 4:
                        // the left edge plus dx when it is set, the right edge minus dx when it is
                        // clear.
                        int dx = et?.ShotDX ?? 0;
                        int dy = et?.ShotDY ?? 0;
                        sx = (e.Flags & 4) != 0 ? S * ex + dx : (ex + e.W) * S - dx;
                        sy = S * ey + dy;
                        break;
                }

                // Shots aimed at the player go to its current position; the rest go where
                // they were requested.
                if (enemyTarget != 0)
                {
                    var p = rec;
                    // The player box is FormW by FormH for its current form. Type 1 aims at its
                    // centre column; other types aim at its right edge when flag bit 4 is clear
                    // and at its left edge when it is set; all aim at the middle row.
                    int vw = FormW[p.Form], vh = FormH[p.Form];
                    int tx = (e.Type == 1 ? (vw >> 1) + p.X
                                          : (e.Flags & 4) == 0 ? vw + p.X : p.X) * S;
                    int ty = ((vh >> 1) + p.Y) * S;
                    return ((short)sx, (short)sy, (short)tx, (short)ty, damage);
                }

                // Dragons and orbiters not aimed at the player shoot toward the border of the view
                // picked by aim, with two aims per edge or corner.
                if (e.Type == 20 || e.Type == 39)
                {
                    // The aim picks an edge of the view as the target.
                    int tx = S * camX, ty = S * camY;
                    // Every case starts from the view's top-left corner in map pixels. Aims 10 and
                    // 11, and any aim above 15, match no case and keep that corner. Cases 0, 1, 8
                    // and 9 keep the muzzle's column, and 4, 5, 12 and 13 keep its row, so those
                    // shots fly straight.
                    switch (aim)
                    {
                        case 0: case 1: ty += viewH; tx = sx; break;
                        case 2: case 3: ty += viewH; tx += viewW; break;
                        case 4: case 5: tx += viewW; ty = sy; break;
                        case 6: case 7: tx += viewW; break;
                        case 8: case 9: tx = sx; break;
                        case 12: case 13: ty = sy; break;
                        case 14: case 15: ty += viewH; break;
                    }
                    return ((short)sx, (short)sy, (short)tx, (short)ty, damage);
                }
                if (e.Type == 42)                               // the walker fires a fan
                {
                    bool faceLeft = (e.Flags & 4) != 0;
                    // The fan aims at the view's edges, in map pixels like the origin.
                    int tx = S * camX, ty = S * camY;
                    // Three frames per direction, as with aimIdx above. A left-facing walker keeps
                    // the left edge where a right-facing one takes the right; frames past 14 keep
                    // the top-left corner.
                    switch (e.Frame)
                    {
                        case 0: case 1: case 2: tx = sx; break;
                        case 3: case 4: case 5: tx += faceLeft ? 0 : viewW; break;
                        case 6: case 7: case 8: tx += faceLeft ? 0 : viewW; ty = sy; break;
                        case 9: case 10: case 11: tx += faceLeft ? 0 : viewW; ty += viewH; break;
                        case 12: case 13: case 14: tx = sx; ty += viewH; break;
                    }
                    return ((short)sx, (short)sy, (short)tx, (short)ty, damage);
                }

                // Remaining enemy shots go to the requested point.
                return ((short)sx, (short)sy, (short)reqX, (short)reqY, damage);
            }
        }

        // Fires the shot and, for the spreading types, one or two pairs alongside it.
        void FireSpread(int type, int x0, int y0, int x1, int y1, int damage, int owner, int speed,
                        int netId = 0)
        {
            // The centre shot is spawned first for every type.
            SpawnShot(type, x0, y0, x1, y1, damage, owner, speed, netId);
            // Only types 8, 34 and 30 spread. Type 34 adds two pairs (five shots) and
            // the others add one pair (three shots).
            if (type != 8 && type != 34 && type != 30) return;

            // dx and dy are the span of the centre shot divided by S. With multiplier m, each
            // pair's ends sit m·dx or m·dy pixels from the target, across the line of fire.
            int dx = Math.Abs(x1 - x0) / S, dy = Math.Abs(y1 - y0) / S;
            int count = type == 34 ? 2 : 1;
            for (int k = 0; k < count; k++)
            {
                int m = FanMultiplier[k];
                int ax, ay, bx, by;
                if (y1 == y0) { ax = bx = x1; ay = y1 + m * dx; by = y1 - m * dx; }
                else if (x1 == x0) { ax = x1 + m * dy; bx = x1 - m * dy; ay = by = y1; }
                else
                {
                    // down is true when x and y change in the same direction, so the offset (side,
                    // −m·dx) stays perpendicular to the line in every quadrant. From (0,0) to
                    // (4S,2S) with m = 1, dx is 4 and dy is 2, so the pair aims at (4S+2, 2S−4)
                    // and (4S−2, 2S+4).
                    bool down = (y0 < y1 || x1 < x0) && (y1 < y0 || x0 < x1);
                    int side = down ? m * dy : -m * dy;
                    ax = x1 + side; bx = x1 - side;
                    ay = y1 - m * dx; by = y1 + m * dx;
                }
                // Both side shots start at the centre shot's origin unless type 30 replaces the
                // origins below.
                var lane = (x0, y0);
                if (type == 30)
                {
                    var e = Enemies[owner];
                    int f = e.Frame & 0xFFFF;
                    // A type 30 shot comes from an enemy. Its side shots leave from the muzzles of
                    // the neighbouring frames, taken from the 16-entry table at double steps as
                    // the orbiter does, with frames 0 and 7 wrapping to each other. The frame
                    // decides which neighbour feeds which side.
                    int prev = f != 0 ? f - 1 : 7, next = f < 7 ? f + 1 : 0;
                    int first, second;
                    switch (f)
                    {
                        case 2: case 4: case 5: case 7: (first, second) = (prev, next); break;
                        default: (first, second) = (next, prev); break;
                    }
                    lane = ((e.X + MuzzleDx16[second * 2 & 15] * 2) * S,
                            (e.Y + MuzzleDy16[second * 2 & 15] * 2) * S);
                    SpawnShot(type, (e.X + MuzzleDx16[first * 2 & 15] * 2) * S,
                              (e.Y + MuzzleDy16[first * 2 & 15] * 2) * S,
                              ax, ay, damage, owner, speed, netId);
                }
                else
                    SpawnShot(type, x0, y0, ax, ay, damage, owner, speed, netId);
                SpawnShot(type, lane.Item1, lane.Item2, bx, by, damage, owner, speed, netId);
            }
        }

        void SpawnShot(int type, int x0, int y0, int x1, int y1, int damage, int owner, int speed,
                       int netId = 0)
        {
            // Takes the first free slot in the Shots pool; when every slot is busy, the shot is
            // dropped without notice.
            ShotRecord s = null;
            foreach (var candidate in Shots)
                if (candidate.State == 0) { s = candidate; break; }
            if (s == null) return;

            var t = ShotTypes[type];

            s.State       = 1;
            s.ViewBusy    = 0;
            s.Type        = type;
            s.Reserved    = 0;
            s.Owner       = owner;
            s.Damage      = damage;
            // A random explosion variant is fixed at spawn. A type without explosions keeps 0,
            // which is out of range, and such a shot ends without exploding.
            s.ExplVariant = t.Explosions.Length == 0 ? 0 : Random.Next() % t.Explosions.Length;
            // Yf keeps the fractional height that MoveProjectile accumulates, and Y is its
            // truncated copy.
            s.X0 = s.X = x0; s.Y0 = s.Y = y0;
            s.X1 = x1;       s.Y1 = y1;
            s.Yf         = y0;
            s.FaceRight  = 0;
            s.ArcCounter = 0;
            s.HitTarget  = 0;
            s.HitEnemy   = -1;
            s.NetCounter = 0;
            s.Speed      = speed;
            s.Frame      = 0;
            s.NetPlayer  = netId;
            // The serial is also recorded with the shot's scene position, so a new shot in a
            // reused slot can be told apart from the old one.
            s.Serial     = ++shotSerial;     // ship or enemy, the creation order decides

            // A straight shot moves one pixel across per step and its slope down. A drifting
            // one moves straight down whatever the aim said.
            bool trueLine = type is >= 2 and <= 5 or >= 18 and <= 20 or >= 27 and <= 33 or 36;
            // Dy is the slope per pixel across. From (0,0) to (10,5) this gives Dx = 1 and Dy =
            // 0.5. From (0,0) to (0,−7) the division is by 1, Dx is 0 and Dy becomes −1. A target
            // on the origin itself also gives Dy −1.
            if (trueLine)
            {
                int denom = Math.Abs(x1 - x0); if (denom == 0) denom = 1;
                var dy = (float)(y1 - y0) / denom;
                s.Dy = dy;
                s.Dx = x1 < x0 ? -1 : x0 < x1 ? 1 : 0;
                if (s.Dx == 0) s.Dy = dy > 0 ? 1 : -1;
            }
            else if (type is >= 21 and <= 26)
            {
                // A drifter drops straight down through the target column.
                s.X0 = s.X1 = s.X = x1; s.Y0 = s.Y = y1; s.Yf = y1; s.Y1 = ViewHeightPx + y1; s.Dx = 0; s.Dy = 1;
            }

            // Directional missiles store their heading in Frame, which MoveProjectile uses to pick
            // sprite offsets. FaceRight is set only when a right-facing sprite exists and the
            // target lies to the right.
            if (IsDirectionalShot(type)) s.Frame = Direction8(s.Dx, s.Dy);
            if (t.FlySpriteR != null && x0 < x1) s.FaceRight = 1;
        }

        static bool IsDirectionalShot(int type) =>
            Thexder.Core.Game.ShotTypes.IsDirectionalMissile(type);

        // Eight directions clockwise from 0 straight up: 2 right, 4 down, 6 left.
        static int Direction8(int dx, float dy)
        {
            // The comparisons are exact: with dx 0, only a Dy of exactly −1 counts as up and
            // anything else as down. dx 1 with Dy 0.5 gives 3, down-right; dx −1 with Dy −2 gives
            // 7.
            if (dx == 0) return dy == -1 ? 0 : 4;
            if (dx == -1)                                        // left
            {
                if (dy == 0) return 6;
                return dy > 0 ? 5 : 7;
            }
            if (dy == 0) return 2;                               // right
            return dy > 0 ? 3 : 1;
        }

        void ClearShots()
        {
            foreach (var s in Shots) s.Reset();
        }

        void UpdateShots()
        {
            // Free slots are skipped. SceneTag attributes the scene ops each shot adds to that
            // shot, with its owner as fallback, and the tag is cleared afterwards so that later
            // ops do not inherit it.
            for (int i = 0; i < Shots.Length; i++)
                if (Shots[i].State != 0)
                {
                    SceneTag(EntityShot | i, ShotOwnerEntity(Shots[i]));
                    UpdateShot(Shots[i]);
                }
            SceneTag(0);
        }

        void UpdateShot(ShotRecord s)
        {
            var t = ShotTypes[s.Type];
            // The sound pan follows the flight: 1000 when moving right and −1000 otherwise,
            // including straight up or down.
            bool movingRight = s.X0 < s.X1;
            int pan = movingRight ? 1000 : -1000;

            if (s.State == 2)                                   // exploding
            {
                // An out-of-range explosion variant ends the shot at once instead of indexing past
                // the table.
                if (s.ExplVariant >= t.Explosions.Length) { s.State = 0; return; }
                var expl = t.Explosions[s.ExplVariant];

                if (s.Frame == 0 && expl.Sound != 0xFFFF)
                    Sounds.PlayAt(expl.Sound, pan, -800, false);

                // The explosion is placed by its offsets and clamped at the map's top-left edge;
                // its sound plays only on its first frame.
                int rx = Math.Max(0, s.X - expl.XOff), ry = Math.Max(0, s.Y - expl.YOff);
                DrawSpritePixels(Art.Sprite(expl.Sprite), rx, ry, expl.W, expl.H, s.Frame,
                    Art.Tints.Identity);

                if (++s.Frame >= expl.Frames) s.State = 0;
                return;
            }
            if (s.State != 1) return;

            bool ended = true;
            // The shot sits at its origin only before its first step, so the fire sound and muzzle
            // flash belong to the firing itself.
            if (s.X == s.X0 && s.Y == s.Y0)                     // first step: fire, muzzle flash
            {
                if (t.FireSound != 0xFFFF)
                    Sounds.PlayAt(t.FireSound, pan, -800, false);
                if (t.MuzzleFrames != 0)
                {
                    int mx = s.X0 - t.MuzzleW / 2;
                    // A leftward flash is clamped at x 0; a rightward one is not clamped.
                    if (!movingRight) mx = Math.Max(0, mx);
                    DrawSpritePixels(Art.Sprite(t.MuzzleSprite), mx, s.Y0 - t.MuzzleH / 2,
                        t.MuzzleW, t.MuzzleH, 0, Art.Tints.Identity);
                }
            }

            // Lasers leave ended true, so their impact is handled in this same call, and their
            // State stays 1 until EraseLasers ends them.
            if (Thexder.Core.Game.ShotTypes.IsHitscan(s.Type))
                TraceLine(s, false);                            // drawn and kept
            else if (Thexder.Core.Game.ShotTypes.IsArc(s.Type))
                ended = MoveProjectile(s, arc: true, trail: false);
            else if (Thexder.Core.Game.ShotTypes.IsTrail(s.Type))
                ended = MoveProjectile(s, arc: false, trail: true);
            else
                ended = MoveProjectile(s, arc: false, trail: false);

            if (ended)
            {
                if (t.ImpactSound != 0xFFFF)
                    Sounds.PlayAt(t.ImpactSound, pan, -800, false);

                // The blast works in cells, hence the division by S. Here it never hurts enemies,
                // and it hurts the player only for shot types above 16.
                if (t.BlastRadius != 0)
                    AreaBlast(s.X / S, s.Y / S, t.BlastRadius, s.Damage,
                              hitEnemies: false, hitPlayer: s.Type > 16);

                // An enemy recorded by CellCollide takes damage only if EnemyCanBeHitBy allows it
                // for this shot type.
                if (s.HitEnemy >= 1)
                {
                    if (EnemyCanBeHitBy(s.HitEnemy, s.Type))
                        EnemyDamage(s.HitEnemy, s.Damage);
                }
                else if (s.Owner != 127)
                {
                    // Enemy shots hurt the player only when CellCollide recorded mark 127. Owner
                    // 53 deals a fifth of its damage by integer division (12 becomes 2) while item
                    // 25 or 24 is active, and none while item 29 is active without them; other
                    // owners deal full damage.
                    if (s.HitTarget == 127)                      // a shot stopped by the player
                    {
                        if (s.Owner == 53)
                        {
                            if (Inv.IsActive(25) || Inv.IsActive(24))
                                DamagePlayer(s.Damage / 5);
                            else if (!Inv.IsActive(29)) DamagePlayer(s.Damage);
                        }
                        else DamagePlayer(s.Damage);
                    }
                }
                else                                            // a ship shot
                {
                    // A ship shot that ended on mark 126 adds its damage to the score. Any other
                    // ending counts as a miss. CellCollide resets missCounter on destroyable
                    // tiles, enemies and mark 126, so one of four random sounds plays once the
                    // count passes 15, and the count restarts.
                    if (s.HitTarget == 126) Player.Score += (uint)s.Damage;
                    else if (++missCounter > 15)                // a ship shot that missed
                    {
                        missCounter = 0;
                        Sounds.Play(161 + Random.Next() % 4, false);
                    }
                }
            }
        }

        // Lasers are drawn pixel by pixel straight into the screen. Plot can stop the trace
        // part way.
        void TraceLine(ShotRecord s, bool destroy)
        {
            // stoppedByHit records whether Plot refused a pixel, and it goes into the recorded
            // Laser op.
            bool stoppedByHit = false;
            bool Plot(int px, int py)
            {
                bool kept = PlotPixel(px, py, destroy, s);
                stoppedByHit |= !kept; return kept;
            }
            int x0 = s.X0, y0 = s.Y0, x1 = s.X1, y1 = s.Y1;
            int dx = x1 - x0, dy = y1 - y0;
            // Integer Bresenham stepping along the major axis. From (0,0) to (4,2): e1 is 8, e2 is
            // 4 and h starts at −4, so the pixels plotted are (0,0), (1,1), (2,1), (3,2) and
            // (4,2), stopping when x reaches 4.
            int e1 = 2 * Math.Abs(dx), e2 = 2 * Math.Abs(dy);
            int sdx = Math.Sign(dx), sdy = Math.Sign(dy);

            if (e2 < e1)
            {
                int h = -(e1 >> 1);
                while (true)
                {
                    h += e2;
                    // A refused pixel breaks out before the end check, so x0 and y0 stay on the
                    // blocked pixel, which becomes the shot's stopping point.
                    if (!Plot(x0, y0)) break;
                    if (x0 == x1) break;
                    if (h >= 0) { y0 += sdy; h -= 2 * Math.Abs(dx); }
                    x0 += sdx;
                }
            }
            else
            {
                int h = -(e2 >> 1);
                while (true)
                {
                    h += e1;
                    if (!Plot(x0, y0)) break;
                    if (y0 == y1) break;
                    if (h >= 0) { x0 += sdx; h -= 2 * Math.Abs(dy); }
                    y0 += sdy;
                }
            }
            // The op records the origin, the point where the beam stopped, whether it was cut
            // short, and the requested end.
            SceneAdd(new SceneOp(SceneOpKind.Laser, 0, 0, null, s.X0, s.Y0, x0, y0,
                stoppedByHit ? 1 : 0, null, s.X1, s.Y1));
            // The stopping point becomes the shot's position, which UpdateShot then uses for the
            // impact and the blast.
            s.X = x0; s.Y = y0;
        }

        // Screen pixels are flipped bit for bit: the laser is left in the framebuffer, so
        // repeating the exact operation lets the previous laser erase itself.
        bool PlotPixel(int x, int y, bool destroy, ShotRecord s)
        {
            // Points off the map stop the trace.
            if (x >= S * MapW || y > S * MapH || x < 0 || y < 0) return false;
            if (CellCollide(x, y, destroy, s)) return false;

            // Only pixels inside the view are inverted. Pixels outside it still count as plotted,
            // so the beam carries on past the view edge.
            int px = x - CamX * S, py = y - CamY * S;
            if (px >= 0 && px < ViewWidthPx && py >= 0 && py < ViewHeightPx)
            {
                int st = py * Screen.Width + px;
                Screen.Pixels[st] = (byte)~Screen.Pixels[st];
            }
            return true;
        }

        // Collision is per cell. Returns true when the shot should stop here.
        bool CellCollide(int x, int y, bool destroy, ShotRecord s)
        {
            int cx = x / S, cy = y / S;
            // The cell number passes through Map.Wrap16, and anything at or past Map.Count is
            // treated as open space that lets the shot through.
            int position = Map.Wrap16(cy * MapW + cx);           // 16-bit wrap of cell number
            if (position >= Map.Count) return false;

            bool keepGoing = true;

            // A nonzero tile stops the shot when its B2 high bit marks it destroyable, or when
            // both top bits of B3 are clear; a tile with either B3 bit set lets the shot pass.
            if (Map.Tile(position) != 0)
            {
                if ((Map.B2(position) & 0x80) != 0)             // destroyable
                {
                    missCounter = 0;
                    // Only callers passing destroy clear the tile and its destroyable bit. Either
                    // way the shot stops here and missCounter resets.
                    if (destroy)
                    {
                        if (Map.Tile(position) == 138)
                            Sounds.PlayPositional(50, cx, cy,
                                                  Player.X, Player.Y);
                        Map.SetTile(position, 0);
                        Map.SetB2(position, (byte)(Map.B2(position) & 0x7F));
                    }
                    keepGoing = false;
                }
                else if ((Map.B3(position) & 0xC0) == 0) keepGoing = false;
            }

            // The low seven bits of B2 hold an occupant mark: 127, 126 or an enemy index. The mark
            // is consulted only while keepGoing still holds.
            int mark = Map.B2(position) & 0x7F;
            if (keepGoing && mark != 0)
            {
                // A cell marked with the shot's own owner is passed through. Mark 127 stops only
                // shots not owned by 127, and mark 126 stops only shots not owned by 126.
                if (mark == 127 || mark == 126 || mark == s.Owner)
                {
                    if ((s.Owner != 127 && mark == 127)
                     || (s.Owner != 126 && mark == 126))
                    {
                        // For mark 127 the cell test is refined per pixel by PlayerPixelHit; a
                        // miss returns false, so the shot flies on through the gap.
                        if (mark != 126 && !PlayerPixelHit(x, y))
                            return false;                       // near a drawn player cell,
                                                                // but not on one of its ink
                        if ((s.Owner != 127 && mark == 127)
                         || (s.Owner != 126 && mark == 126))
                        {
                            keepGoing = false;
                            s.HitTarget = mark;
                            if (mark == 126) missCounter = 0;
                        }
                    }
                }
                else if (mark < Enemies.Length)
                {
                    var e = Enemies[mark];
                    // An enemy cell stops the shot when the enemy's State is 1, or when it is type
                    // 6 or in State 2 with flag 0x20 set; other enemies let it pass.
                    if (e.State == 1u ||
                        (e.Type == 6 && (e.Flags & 0x20) != 0) ||
                        (e.State == 2u && (e.Flags & 0x20) != 0))
                    {
                        keepGoing = false;
                        s.HitEnemy = mark;
                        missCounter = 0;
                    }
                }
            }
            return !keepGoing;
        }

        // One projectile step per frame. Returns true once the shot has struck something.
        bool MoveProjectile(ShotRecord s, bool arc, bool trail)
        {
            var t = ShotTypes[s.Type];
            bool hit = true;
            int x = s.X;
            float y = s.Yf;

            // Only arcing shots bump ArcCounter, and the bend comes when its low 16 bits reach a
            // multiple of 6. A shot fired with Dy −1 and Dx 1 flies level after six steps, falls
            // at Dy 1 after twelve, and from eighteen drops straight down; a fractional Dy such as
            // 0.5 jumps to 1 at the first bend.
            if (arc && (++s.ArcCounter & 0xFFFF) % 6 == 0)
            {
                // Every sixth step the arc bends: a rising shot levels off, a level one
                // falls, and a falling one loses its forward motion.
                if (s.Dy == 1)
                {
                    if (s.Dx != 0) s.Dx = 0;
                }
                else s.Dy = s.Dy == -1 ? 0 : 1;
            }

            // Up to Speed sub-steps are taken per call, stopping at the first collision; the
            // do-while takes at least one step even when Speed is 0 or less.
            int steps = 0;
            do
            {
                y += s.Dy; x += s.Dx;

                // Leaving the map ends the flight at once without storing x and y, so the
                // explosion sits at the last stored position.
                if (x >= S * MapW || y > S * MapH || x < 0 || y < 0) // out of the cell map
                {
                    EndFlight(s, t);
                    return true;
                }

                hit = CellCollide(x, (int)y, destroy: true, s);
                steps++;
            } while (steps < s.Speed && !hit);

            // The sprite is not drawn when the step ended in a wall or an enemy, but a shot that
            // struck mark 127 or 126 is still drawn on its last step.
            if (!hit || s.HitTarget != 0)
            {
                int lx, ly;
                if (Thexder.Core.Game.ShotTypes.IsDirectionalMissile(s.Type))
                {
                    // Directional missiles use per-heading offsets indexed by Frame, which holds
                    // the Direction8 value.
                    lx = Math.Max(0, x - MissileOffX[s.Frame & 7]);
                    ly = Math.Max(0, (int)y - MissileOffY[s.Frame & 7]);
                }
                else
                {
                    // Other sprites are centred on the shot, and a corner that would land below 1
                    // is set to 0.
                    lx = x - t.FlyW / 2; if (lx < 1) lx = 0;
                    ly = (int)y - t.FlyH / 2; if (ly < 1) ly = 0;
                }

                var sprite = Art.Sprite(s.FaceRight != 0 ? t.FlySpriteR : t.FlySpriteL);
                DrawSpritePixels(sprite, lx, ly, t.FlyW, t.FlyH, s.Frame,
                    Art.Tints.Identity);

                if (trail)                                      // gas: the whole tail is redrawn
                    for (int tail = s.Frame; tail != 0; tail--)
                    {
                        // Each tail copy is one sprite width further back: to the right when Dx is
                        // below 1 (leftward or vertical), to the left when the shot moves right.
                        // Its frame counts down, so the tail ends on frame 0.
                        lx += s.Dx < 1 ? t.FlyW : -t.FlyW;
                        DrawSpritePixels(sprite, lx, ly, t.FlyW, t.FlyH, tail - 1, Art.Tints.Identity);
                    }

                // The flying animation wraps to 0, except for trails, which stay on the last frame
                // so that the tail holds FlyFrames − 1 copies.
                if (t.FlyFrames > 1 && ++s.Frame >= t.FlyFrames)
                    s.Frame = trail ? t.FlyFrames - 1 : 0;
            }

            // Yf keeps the fractional height for the next call, and Y gets its truncated 16-bit
            // value.
            s.X = x; s.Y = (short)(int)y; s.Yf = y;
            if (!hit) return false;
            EndFlight(s, t);
            return true;
        }

        static void EndFlight(ShotRecord s, ShotType t)
        {
            // Only a flying shot (State 1) is changed, so a second call leaves the shot as it is.
            // The end point is moved to where the shot stopped.
            if (s.State == 1)
            {
                // A shot with explosions starts exploding where it stopped.
                if (t.Explosions.Length == 0) s.State = 0;
                else { s.Frame = 0; s.State = 2; }
                s.X1 = s.X;
                s.Y1 = s.Y;
            }
        }

        // Erases all the lasers at once and ends them.
        void EraseLasers()
        {
            // A laser is retraced with destroy set. This clears the destroyable cell that stopped
            // it, and the beam still stops there, so the same pixels flip back as long as the map
            // along the line is unchanged.
            foreach (var s in Shots)
                if (s.State != 0 && Thexder.Core.Game.ShotTypes.IsHitscan(s.Type))
                {
                    // Tracing the same line again flips its pixels back.
                    TraceLine(s, destroy: true);
                    s.State = 0;
                }
        }

        // ---------------------------------------------------------------------------------
        //   BLASTS, BOMBS AND TIMED OBJECTS
        // ---------------------------------------------------------------------------------

        // Every destroyable cell within the square is cleared, the player takes the damage if
        // it is caught, and so do the enemies the square reaches.
        public void AreaBlast(int cx, int cy, int radius, int damage,
                              bool hitEnemies, bool hitPlayer)
        {
            // The square spans 2·(radius+1) cells, from cx − r to cx + r − 1. Radius 2 at cell
            // (10,10) covers cells 7 to 12 on both axes. bounds is that square clipped to the map
            // and is used for the player and enemy tests.
            int r = radius + 1;
            var bounds = new Rect(Math.Max(0, cx - r), Math.Max(0, cy - r),
                                  Math.Min(MapW, cx + r) - Math.Max(0, cx - r),
                                  Math.Min(MapH, cy + r) - Math.Max(0, cy - r));

            for (int x = cx - r; x < cx + r; x++)
                for (int y = cy - r; y < cy + r; y++)
                {
                    // Cells on row 0 or column 0, and cells outside the map, are left alone.
                    if (x <= 0 || x >= MapW || y <= 0 || y >= MapH) continue;
                    int pos = y * MapW + x;
                    if (Map.Tile(pos) != 0 && (Map.B2(pos) & 0x80) != 0)
                    {
                        Map.SetTile(pos, 0);
                        Map.SetB2(pos, (byte)(Map.B2(pos) & 0x7F));
                        MapPlot(x, y, 1, 1);
                    }
                }

            var p = Player;
            // The player is tested by rectangle overlap of its current form's box with bounds.
            if (hitPlayer && p.Form != 2 &&                     // form 2 cannot be hit
                !bounds.Intersect(new Rect(p.X, p.Y, FormW[p.Form], FormH[p.Form])).IsEmpty)
                DamagePlayer(damage);

            if (hitEnemies)
                for (int k = 1; k < Enemies.Length; k++)
                {
                    var e = Enemies[k];
                    if (!bounds.Intersect(new Rect(e.X, e.Y, e.W, e.H)).IsEmpty)
                        EnemyDamage(k, damage);
                }
        }

        public void SpawnBomb(int x, int y, int type)
        {
            // Type 0 places nothing. The first inactive Timed slot is taken; if none is free, or
            // no level object is free, no bomb appears and the slot stays free.
            if (type == 0) return;
            TimedObject slot = null;
            foreach (var t in Timed)
                if (t.Active == 0) { slot = t; break; }
            if (slot == null) return;

            var item = Items[type];
            slot.Active = 1; slot.Type = type; slot.NetOwner = 0; slot.ExplLeft = 0; slot.Triggered = 0;
            // Fuse starts at the item's timer and counts down in InventoryTimersAndBombs.
            slot.Fuse      = item.Timer;
            slot.Variant   = item.Explosions.Length == 0 ? 0 : Random.Next() % item.Explosions.Length;

            int obj = FreeLevelObject();
            if (obj < 0) { slot.Active = 0; return; }
            // The level object holds the bomb's position, and its nonzero Kind keeps it in the
            // recorded scene until the slot frees it.
            Objects[obj].Kind = 2;                              // a timed object
            Objects[obj].X = x; Objects[obj].Y = y;
            slot.ObjSlot = obj;
        }

        void InventoryTimersAndBombs()
        {
            // Every tenth frame, each owned and active item among the first 33 loses one tick. At
            // zero one unit is used up, ownership is dropped when none remain, and ItemEffect is
            // called with false.
            for (int i = 0; i < 33; i++)
                if (Inv.Owned[i] != 0 && Inv.Active[i] != 0 && FrameCounter % 10 == 0)
                {
                    if (--Inv.Active[i] == 0)
                    {
                        if (--Inv.Count[i] <= 0) { Inv.Count[i] = 0; Inv.Owned[i] = 0; }
                        ItemEffect(i, false);
                    }
                }

            // Each active bomb is drawn first and its fuse advanced after, so an explosion starts
            // drawing on the call after the fuse runs out. With three explosion frames, the next
            // three calls draw frames 0, 1 and 2, and the slot is freed on the third.
            foreach (var slot in Timed)
            {
                if (slot.Active == 0) continue;
                var obj = Objects[slot.ObjSlot];
                var item = Items[slot.Type];

                int explLeft = slot.ExplLeft;
                // The bomb's draw ops are tagged with its level object.
                SceneTag(EntityObject | slot.ObjSlot);
                DrawBomb(slot.Type, obj.X, obj.Y, slot.Fuse, ref explLeft, slot.Variant);
                SceneTag(0);
                slot.ExplLeft = explLeft;

                if (slot.Fuse == 0)
                {
                    // Once the fuse is out, the slot and its object are freed as soon as DrawBomb
                    // has used up ExplLeft.
                    if (slot.ExplLeft == 0) { slot.Active = 0; obj.Kind = 0; }
                    continue;
                }

                // The fuse ticks every sixth frame, or on every frame once Triggered is nonzero.
                if (FrameCounter % 6 != 0 && slot.Triggered == 0) continue;
                if (--slot.Fuse != 0) continue;

                // The fuse ran out
                if (item.Explosions.Length == 0) { slot.Active = 0; obj.Kind = 0; continue; }

                // The variant is clamped to the table, as in DrawBomb.
                var expl = item.Explosions[Math.Min(slot.Variant, item.Explosions.Length - 1)];
                slot.ExplLeft = expl.Frames;

                // Only damaging items request a shake (when none is pending), play the explosion
                // sound and blast; a harmless item still shows its explosion. Type 34 blasts spare
                // enemies, and the player is always exposed.
                if (item.Damage != 0)
                {
                    if (ShakeRequest == 0) ShakeRequest = 209;
                    if (expl.Sound != 0xFFFF) Sounds.Play(expl.Sound);
                    AreaBlast(obj.X, obj.Y, item.BlastRadius, item.Damage,
                              hitEnemies: slot.Type != 34, hitPlayer: true);
                }
            }
        }

        // Draws a bomb while its fuse burns, then its explosion one frame per call.
        void DrawBomb(int type, int x, int y, int fuse, ref int explLeft, int variant)
        {
            var item = Items[type];

            // While the fuse is nonzero, the bomb itself is drawn.
            if (fuse != 0)
            {
                // An item without its own bomb art is drawn from the object sheet.
                if (item.BombSprite == null)
                    DrawSpriteCells(Art.Objects, x, y, 2, 2, type, Art.Tints.Identity);
                else
                    DrawSpriteCells(Art.Sprite(item.BombSprite), x, y, item.BombW, item.BombH, 0,
                        Art.Tints.Identity);
                return;
            }

            // Nothing is drawn once explLeft reaches 0, or for an item without explosions.
            if (explLeft == 0 || item.Explosions.Length == 0) return;
            var expl = item.Explosions[Math.Min(variant, item.Explosions.Length - 1)];

            int rx = Math.Max(0, x - expl.XOff), ry = Math.Max(0, y - expl.YOff);
            if (type == 6 || type == 7)
                ry = y + item.BombH - expl.H;               // grows upward from the mine base

            // Frames − explLeft counts up: with Frames 3 and explLeft going 3, 2, 1, the frames
            // drawn are 0, 1 and 2. The decrement reaches the caller through ref.
            DrawSpriteCells(Art.Sprite(expl.Sprite), rx, ry, expl.W, expl.H, expl.Frames - explLeft,
                Art.Tints.Identity);
            explLeft = explLeft - 1;
        }

        // ---------------------------------------------------------------------------------
        //   SCENE RECORDING
        // ---------------------------------------------------------------------------------

        public bool RecordScene { get; set; }

        // The smoothed camera the last recorded frame was drawn at, in game pixels.
        public (int X, int Y, double Vertical) LastSmoothCamera { get; private set; }

        // Whether a complete, matching frame scene exists for the next drawn frame.
        public bool SceneValid => RecordScene && sceneCurrent.Valid;

        void SceneBegin()
        {
            // RecordScene is sampled here once per frame, and SceneAdd checks only sceneOpen, so
            // toggling it mid-frame takes effect at the next SceneBegin.
            sceneOpen = RecordScene;
            if (!sceneOpen) return;
            sceneBuilding.Ops.Clear();
            // The scene camera and the foreground camera both start at the frame's camera in
            // pixels; SceneForeground can move the foreground camera later.
            sceneBuilding.CamPxX = sceneBuilding.ForegroundCamX = CamX * S;
            sceneBuilding.CamPxY = sceneBuilding.ForegroundCamY = CamY * S;
            sceneEntity = sceneFallback = 0;
        }

        void SceneAdd(SceneOp op)
        {
            if (!sceneOpen) return;
            // Each op is copied with the current tag and the camera at the moment it is added, so
            // ops added after a camera change carry the new camera.
            sceneBuilding.Ops.Add(op with
            {
                Entity = sceneEntity, Fallback = sceneFallback, OpCamX = CamX * S, OpCamY = CamY * S
            });
        }

        void SceneTag(int entity, int fallback = 0)
        {
            // The tag stays until it is changed, and callers reset it with SceneTag(0).
            sceneEntity = entity; sceneFallback = fallback;
        }

        void SceneForeground()
        {
            if (sceneOpen) { sceneBuilding.ForegroundCamX = CamX * S; sceneBuilding.ForegroundCamY = CamY * S; }
        }

        /// <summary>
        /// Owner 127 maps to the player entity and owners 1..EnemyCount−1 map to that enemy; any
        /// other owner gives 0.
        /// </summary>
        static int ShotOwnerEntity(ShotRecord s) => s.Owner == 127
            ? EntityPlayer : s.Owner > 0 && s.Owner < EnemyCount ? EntityEnemy | s.Owner : 0;
        void SceneEnd()
        {
            // Ending without an open scene invalidates the current one, so SceneValid stays false
            // until a full frame is recorded.
            if (!sceneOpen) { sceneCurrent.Valid = false; return; }
            sceneOpen = false;
            sceneEntity = sceneFallback = 0;
            // The finished scene becomes current, the old current becomes previous, and the old
            // previous buffer is reused for the next frame's building, so no buffer is allocated
            // per frame.
            var f = sceneBuilding;
            f.Valid = true;
            f.Generation = sceneGeneration;

            // All moving entities of this frame, in pixel positions for velocity.
            f.Positions.Clear();
            f.Platforms.Clear();
            // Positions are keyed by entity kind or-ed with the slot index and are in pixels.
            // Shots are already in pixels and carry their Serial as the third value, so a new shot
            // in a reused slot can be told apart from the old one.
            f.Positions[EntityPlayer] = (Player.X * S, Player.Y * S, 0);
            for (int i = 1; i < Enemies.Length; i++)
                if (Enemies[i].State != 0)
                    f.Positions[EntityEnemy | i] = (Enemies[i].X * S, Enemies[i].Y * S, 0);
            for (int i = 0; i < Shots.Length; i++)
                if (Shots[i].State != 0)
                    f.Positions[EntityShot | i] = (Shots[i].X, Shots[i].Y, Shots[i].Serial);
            for (int i = 0; i < Objects.Length; i++)
                if (Objects[i].Kind != 0)
                    f.Positions[EntityObject | i] = (Objects[i].X * S, Objects[i].Y * S, 0);
            for (int i = 0; i < Platforms.Length; i++)
            {
                var p = Platforms[i];
                // Only active platforms with a positive size are recorded, and their raw box is
                // kept for the scene.
                if (p.State != 0 && p.W > 0 && p.H > 0)
                {
                    f.Positions[EntityPlatform | i] = (p.X * S, p.Y * S, 0);
                    f.Platforms[EntityPlatform | i] = new ScenePlatform(p.X, p.Y, p.W, p.H);
                }
            }
            for (int i = 0; i < netRemotes.Length; i++)
            {
                var remote = netRemotes[i];
                // Remote slots whose Id is 0 are skipped.
                if (remote.Id != 0)
                    f.Positions[EntityRemote | i] = (remote.Rec.X * S, remote.Rec.Y * S, 0);
            }
            (scenePrevious, sceneCurrent, sceneBuilding) = (sceneCurrent, f, scenePrevious);
        }

        /// <summary>
        /// Drops the open recording and the current scene; SceneValid stays false until the next
        /// complete SceneBegin and SceneEnd pair.
        /// </summary>
        void SceneInvalidate() { sceneOpen = false; sceneCurrent.Valid = false; }
    }
}
