/*
 * Holds the game's fixed lookup tables and the renderer that draws a recorded scene between two
 * simulation ticks. RenderSmooth blends the previous and current SceneFrame by alpha and can pass
 * the camera through EaseCamera's spring. It then draws tiles and moving platforms through
 * DrawWorldAt and DrawCellAt and replays the recorded scene ops, each shifted by its entity's
 * interpolated movement. The bit-6 foreground cells are drawn last with DrawForegroundAt.
 * SceneObjectsAround adds object sprites from the margin outside the view into the scene being
 * recorded. The eased camera position, velocity and generation persist between RenderSmooth calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Text.Json;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

sealed partial class ThexderGame
{
    /// <summary>Width in cells of each form: Thexder, flying plane, and tank.</summary>
    public static readonly int[] FormW = [4, 5, 4];
    /// <summary>Height in cells of each form.</summary>
    public static readonly int[] FormH = [6, 5, 3];
    /// <summary>Speed of each form.</summary>
    public static readonly int[] FormSpeed = [2, 2, 1];
    /// <summary>Divisor of the damage taken by Thexder, plane, tank.</summary>
    public static readonly int[] FormDamageDivisor = [1, 1, 3];
    /// <summary>Default weapon of each form.</summary>
    public static readonly int[] FormDefaultWeapon = [1, 1, 6];

    static readonly byte[] SwapSignature = "SWAPGAME1\0"u8.ToArray();
    /// <summary>Demo object form/frame rows.</summary>
    static readonly (int Form, int Frame)[] DemoGraphics =
        [(22, 3), (2, 1), (7, 4), (12, 2), (27, 0), (37, 7), (32, 6), (17, 5), (42, 8), (47, 9)];
    /// <summary>Message numbers shown for enemy kills.</summary>
    static readonly int[] EnemyKillTaunts =
        [40, 154, 78, 155, 34, 156, 28, 42, 39, 157, 158, 77, 159, 160, 41];
    /// <summary>
    /// Frame for each of 16 directions, counting down from 8 and wrapping: direction 0 gives 8,
    /// direction 9 gives 15, so frame = (8 - dir) mod 16.
    /// </summary>
    static readonly int[] EnemyDir16Frame = [8, 7, 6, 5, 4, 3, 2, 1, 0, 15, 14, 13, 12, 11, 10, 9];
    /// <summary>
    /// Each two adjacent directions share one of eight frames, descending from 4 and wrapping from
    /// 0 to 7.
    /// </summary>
    static readonly int[] EnemyTriTurretFrame = [4, 4, 3, 3, 2, 2, 1, 1, 0, 0, 7, 7, 6, 6, 5, 5];
    /// <summary>
    /// Each entry is twice the matching EnemyTriTurretFrame entry, giving even frames of a 16-frame
    /// sheet.
    /// </summary>
    static readonly int[] EnemyPulsarCzarFrame = [8, 8, 6, 6, 4, 4, 2, 2, 0, 0, 14, 14, 12, 12, 10, 10];
    static readonly int[] EnemyClockwise = [4, 6, 2, 10, 8, 9, 1, 5];
    static readonly int[] EnemyCrawlerTurns = [4, 2, 1];
    /// <summary>
    /// Paired by direction with EnemyMegaGunDY, which equals this table rotated by four entries:
    /// DY[i] == DX[(i + 4) % 16], e.g. DY[0] = DX[4] = 6.
    /// </summary>
    static readonly int[] EnemyMegaGunDX = [2, 3, 5, 6, 6, 6, 5, 4, 2, 0, -1, -2, -2, -2, -1, 0];
    static readonly int[] EnemyMegaGunDY = [6, 6, 5, 4, 2, 0, -1, -2, -2, -2, -1, 0, 2, 4, 5, 6];
    static readonly int[] EnemyRockColumns = [-7, -3, 0, 3, 7];
    public static readonly string[] NetColourNames =
        ["White", "Gold", "Light green", "Cyan", "Magenta", "Aqua", "Green", "Blue", "Violet", "Dark green"];
    static readonly Rect[] SlotRects =
    [
        R(20, 16, 64, 31), R(79, 16, 123, 31),
        R(9, 37, 38, 70), R(9, 73, 38, 106),
        R(41, 37, 70, 70), R(41, 73, 70, 106),
        R(73, 37, 102, 70), R(73, 73, 102, 106),
        R(105, 37, 134, 70), R(105, 73, 134, 106),
    ];
    /// <summary>
    /// The Transform size tables have nine entries, and indexes 0, 4 and 8 have zero size.
    /// </summary>
    static readonly int[] TransformW = [0, 5, 4, 5, 0, 5, 4, 5, 0];
    static readonly int[] TransformH = [0, 6, 6, 6, 0, 5, 6, 5, 0];
    static readonly bool[] TransformReversed = [false, false, false, true, false, false, true, true, false];
    /// <summary>
    /// TransformDx and TransformDy are paired by index and have 14 entries; the first nine step Dy
    /// through -1, -2, -3, and the last five keep Dy at 0.
    /// </summary>
    static readonly int[] TransformDx = [0, 0, 0, -1, -2, -3, 1, 2, 3, 1, 2, -1, -2, -3];
    static readonly int[] TransformDy = [-1, -2, -3, -1, -2, -3, -1, -2, -3, 0, 0, 0, 0, 0];

    /// <summary>
    /// Returns false without drawing when there is no valid scene or the target is smaller than the
    /// view. Otherwise it draws the scene at fraction alpha between the previous and current frame
    /// and returns true.
    /// </summary>
    public bool RenderSmooth(double alpha, FrameBuffer target, double elapsedMs = 0d)
    {
        SceneFrame cur = this.sceneCurrent;
        if (!this.SceneValid || target.Width < this.ViewWidthPx || target.Height < this.ViewHeightPx)
            return false;
        SceneFrame prev = this.scenePrevious;
        // back is how far to draw behind the current frame: alpha 0.25 gives 0.75, alpha 1 or more
        // gives 0.
        double back = 1.0 - Math.Clamp(alpha, 0.0, 1.0);
        int limit = MaxStepCells * this.S; // teleports snap instead of sweeping the map
        // Interpolation needs a valid previous frame of the same generation and a camera jump
        // within limit on both axes; otherwise the current frame is drawn as is and EaseCamera
        // resets.
        bool continuous = prev.Valid && prev.Generation == cur.Generation
            && Math.Abs(cur.CamPxX - prev.CamPxX) <= limit && Math.Abs(cur.CamPxY - prev.CamPxY) <= limit;
        bool glide = back > 0 && continuous;

        // Example: current 100, previous 92, back 0.75 gives 100 - round(8 * 0.75) = 94.
        int camX = glide
            ? cur.CamPxX - (int)Math.Round((cur.CamPxX - prev.CamPxX) * back) : cur.CamPxX;
        int camY = glide
            ? cur.CamPxY - (int)Math.Round((cur.CamPxY - prev.CamPxY) * back) : cur.CamPxY;
        // The spring follows the interpolated camera, so its target already sits between the two
        // ticks.
        if (this.SmoothCamera)
            (camX, camY) = this.EaseCamera(camX, camY, continuous, cur.Generation, elapsedMs);
        this.LastSmoothCamera = (camX, camY, alpha);

        // Interpolated offsets of the moving platforms.
        var visible = new List<(ScenePlatform Value, int Dx, int Dy)>();
        // Each platform is keyed by its entity, so it gets that entity's interpolated offset, or
        // zero when not gliding.
        foreach (var p in cur.Platforms)
        {
            var platform = p.Value; var (dx, dy) = SceneFallback(p.Key);
            visible.Add((platform, dx, dy));
        }
        // Limits drawing to the view; the clip is reset to the whole target before returning.
        target.Clip = new Rect(0, 0, this.ViewWidthPx, this.ViewHeightPx);

        this.DrawWorldAt(target, camX, camY, visible);
        // How far the drawn camera sits from the current frame's camera; adding it moves ops
        // recorded against the current camera onto the drawn one.
        int camLagX = cur.CamPxX - camX, camLagY = cur.CamPxY - camY;
        foreach (var op in cur.Ops)
        {
            var (sx, sy) = SceneFallback(op.Entity, op.Fallback);
            // The op shift is the entity's interpolation offset plus the camera lag, less the op's
            // own OpCamX/OpCamY.
            int dx = sx - op.OpCamX + camLagX, dy = sy - op.OpCamY + camLagY;
            switch (op.Kind)
            {
                case SceneOpKind.Sprite:
                    // Alt sprites, which include the margin objects from SceneObjectsAround, are
                    // drawn only when SmoothCamera is on.
                    if (!op.Alt || this.SmoothCamera)
                        target.BlitFrameRemap(op.Image, op.X + dx, op.Y + dy, op.W, op.H, op.Frame, op.Remap);
                    break;
                case SceneOpKind.Number:
                    // For number ops, Frame carries the value drawn.
                    Art.Text.DrawNumber(target, op.Frame, op.X + dx, op.Y + dy, op.W, op.Alt, op.ZeroPad, true);
                    break;
                case SceneOpKind.Laser:
                    this.InvertTrace(target, op, dx, dy);
                    break;
                case SceneOpKind.Flash:
                    // A flash covers the whole view with colour index 255, ignoring the op
                    // position and offsets.
                    target.FillRect(0, 0, this.ViewWidthPx, this.ViewHeightPx, 255);
                    break;
            }
        }
        // Door layer drawn with the current frame's foreground camera.
        this.DrawForegroundAt(target, cur.ForegroundCamX - camLagX, cur.ForegroundCamY - camLagY);
        if (this.ShowFps) Art.Text.DrawNumber(target, this.fpsShown, 152, 0, 2, true, true, true);
        // Restores the full-target clip for later drawing.
        target.Clip = new Rect(0, 0, target.Width, target.Height);
        return true;

        // Fails when the entity is missing from either frame or its third component changed. A
        // move beyond limit returns true with a zero offset, so the entity snaps and no fallback
        // is tried. Example: moved 4 px right with back 0.5 gives offset (-2, 0).
        bool TryEntityOffset(int entity, out (int X, int Y) offset)
        {
            offset = (0, 0);
            if (!cur.Positions.TryGetValue(entity, out var now) || !prev.Positions.TryGetValue(entity, out var before)
                || before.Item3 != now.Item3)
                return false;
            int moveX = now.Item1 - before.Item1, moveY = now.Item2 - before.Item2;
            if (Math.Abs(moveX) <= limit && Math.Abs(moveY) <= limit)
                offset = (-(int)Math.Round(moveX * back), -(int)Math.Round(moveY * back));
            return true;
        }

        (int X, int Y) SceneFallback(int entity, int fallback = 0)
        {
            if (!glide || entity == 0) return (0, 0);
            if (TryEntityOffset(entity, out var offset)) return offset;
            if (fallback == 0 || !TryEntityOffset(fallback, out var other)) return (0, 0);
            return other;
        }
    }

    (int X, int Y) EaseCamera(int targetX, int targetY, bool continuous, int generation, double elapsedMs)
    {
        int limit = CameraSnapCells * this.S;
        if (!this.camEaseValid || !continuous || this.camEaseGeneration != generation
            || Math.Abs(targetX - this.camEaseX) > limit || Math.Abs(targetY - this.camEaseY) > limit)
        {
            this.camEaseX = targetX; this.camEaseY = targetY; this.camVelX = this.camVelY = 0;
            this.camEaseValid = true; this.camEaseGeneration = generation;
        }
        else
        {
            // Elapsed time is clamped to 0–100 ms and converted to seconds, so a long stall moves
            // the camera at most one 100 ms step; 0 ms leaves it in place.
            double dt = Math.Clamp(elapsedMs, 0, 100) / 1000.0;
            this.camEaseX = Spring(this.camEaseX, targetX, ref this.camVelX, dt);
            this.camEaseY = Spring(this.camEaseY, targetY, ref this.camVelY, dt);
        }
        // Keeps the eased camera inside the map, from 0 to (map size minus view size) in pixels.
        this.camEaseX = Math.Clamp(this.camEaseX, 0, (this.MapW - ViewWidthCells) * this.S);
        this.camEaseY = Math.Clamp(this.camEaseY, 0, (this.MapH - ViewHeightCells) * this.S);
        return ((int)Math.Round(this.camEaseX), (int)Math.Round(this.camEaseY));
    }

    /// <summary>Critically damped spring step per axis; velocity carries over between steps.</summary>
    static double Spring(double current, double target, ref double velocity, double dt)
    {
        if (dt <= 0) return current;
        // omega = 1 / 0.045 s, about 22.2 per second.
        double omega = 1.0 / (45.0 / 1000.0); // 45 ms time constant
        double p = omega * dt;
        // decay approximates e^-p with a polynomial. For dt = 1/60 s, p ≈ 0.37 and decay ≈ 1/1.448
        // ≈ 0.691, close to e^-0.37.
        double decay = 1.0 / (1.0 + p + 0.48 * p * p + 0.235 * p * p * p);
        double diff = current - target;
        // Worked step: velocity 0, diff 10, dt 1/60 gives k ≈ 3.70. The position becomes target +
        // 13.70 * 0.691 ≈ target + 9.47, and velocity ≈ -56.9.
        double k = (velocity + omega * diff) * dt;
        velocity = (velocity - omega * k) * decay;
        return target + (diff + k) * decay;
    }

    /// <summary>Adds the map objects in a margin around the visible window to the scene.</summary>
    void SceneObjectsAround(int camX, int camY)
    {
        // Does nothing unless a scene is being recorded.
        if (!this.sceneOpen) return;
        // camX and camY are in cells here. The loops cover a band ObjectMarginCells wide around
        // the view, and the next line skips cells inside it.
        for (int y = camY - ObjectMarginCells; y < camY + ViewHeightCells + ObjectMarginCells; y++)
            for (int x = camX - ObjectMarginCells; x < camX + ViewWidthCells + ObjectMarginCells; x++)
            {
                if (x >= camX && x < camX + ViewWidthCells && y >= camY && y < camY + ViewHeightCells) continue;
                if (x < 0 || y < 0 || x >= MapW || y >= MapH) continue;
                int b3 = Map.B3(y * this.MapW + x);
                // The low six bits of B3 give the object type, and 0 means no object. Nothing is
                // added when the object sheet is not loaded.
                if ((b3 & 63) == 0 || Art.Objects == null) continue;      // bit 6 is drawn by the foreground layer
                int objectLink = this.FindLevelObject(x, y);
                int type = b3 & 63;
                // Tags the op with the level object's entity when one is found, so it moves with
                // that object's interpolation; otherwise it is tagged 0 and not interpolated.
                this.SceneTag(objectLink >= 0 ? EntityObject | objectLink : 0, 0);
                // The sprite covers two cells square at the cell's world pixel position, uses the
                // type as the frame, and is marked Alt, so RenderSmooth draws it only with the
                // smooth camera.
                this.SceneAdd(new SceneOp(SceneOpKind.Sprite, 0, 0, Art.Objects,
                    x * this.S, y * this.S, 2 * this.S, 2 * this.S, type, Art.Tints.Identity, Alt: true));
            }
        // Clears the tag so later scene ops are not tied to the last object.
        this.SceneTag(0, 0);
    }

    /// <summary>Ordinary tile/platform depth; bit-6 foreground doors are added later over every moving body.</summary>
    void DrawWorldAt(FrameBuffer target, int camPxX, int camPxY,
        List<(ScenePlatform Value, int Dx, int Dy)> platforms)
    {
        // Tests in cell units whether a cell lies inside any platform's rectangle.
        bool InPlatform(int x, int y)
        {
            foreach (var (Value, _, _) in platforms)
                if (x >= Value.X && x < Value.X + Value.W && y >= Value.Y && y < Value.Y + Value.H) return true;
            return false;
        }
        // Floor division keeps negative camera positions on the correct cell; with S = 8, -3 px
        // gives cell -1, not 0.
        int firstX = FloorDiv(camPxX, this.S), firstY = FloorDiv(camPxY, this.S);
        // Horizontal background shift is Parallax * camPx / (2 * S). For example, Parallax 1, 80
        // px and S = 8 give 5.
        int bgShiftX = this.ScrollingBackground ? FloorDiv(this.Parallax * camPxX, 2 * this.S) : 0;
        int bgShiftY = this.ScrollingBackground ? FloorDiv(camPxY, this.S) : 0;
        // The inclusive bound adds one row and one column to cover a partly scrolled cell.
        for (int y = firstY; y <= firstY + ViewHeightCells; y++)
            for (int x = firstX; x <= firstX + ViewWidthCells; x++)
            {
                if (x < 0 || y < 0 || x >= this.MapW || y >= this.MapH) continue;
                int t = Map.Tile(y * this.MapW + x);
                // Cells under a platform are drawn as tile 0, showing background only, so the
                // platform appears only at its offset position.
                bool covered = platforms.Count > 0 && InPlatform(x, y);
                this.DrawCellAt(target, covered ? 0 : t, x * this.S - camPxX, y * this.S - camPxY,
                    bgShiftX, bgShiftY, tileOnly: false);
            }
        // The second pass draws platform tiles at their offsets with tileOnly, so only nonzero
        // sheet pixels overwrite what the first pass drew.
        foreach (var (platform, dx, dy) in platforms)
            for (int y = platform.Y; y < platform.Y + platform.H; y++)
                for (int x = platform.X; x < platform.X + platform.W; x++)
                {
                    if (x < 0 || y < 0 || x >= this.MapW || y >= this.MapH) continue;
                    int t = Map.Tile(y * this.MapW + x);
                    if (t == 0) continue;
                    this.DrawCellAt(target, t, x * this.S - camPxX + dx, y * this.S - camPxY + dy,
                        bgShiftX, bgShiftY, tileOnly: true);
                }
    }

    /// <summary>One cell of background plus TileSheet. Tiles 0, 250 and 255 show only the background;
    /// tile 250 samples it four pixels further right.</summary>
    void DrawCellAt(FrameBuffer target, int tile, int sx, int sy, int bgShiftX, int bgShiftY, bool tileOnly)
    {
        // Clips the cell to the view and returns when nothing of it is visible.
        int left = Math.Max(0, sx), right = Math.Min(this.ViewWidthPx, sx + this.S);
        int top = Math.Max(0, sy), bottom = Math.Min(this.ViewHeightPx, sy + this.S);
        if (left >= right || top >= bottom) return;
        var bg = Art.Background; var sheet = Art.TileSheet;
        byte[] pixels = target.Pixels; byte[] bgPixels = bg.Pixels; byte[] tilePixels = sheet.Pixels;
        int columns = sheet.Width / this.S;
        bool solid = tile == 0 || tile == 255 || tile == 250;
        // Start pixel of the tile in the sheet. With a 128 px sheet and S = 8 there are 16
        // columns, so tile 35 is row 2, column 3: 2*128*8 + 3*8 = 2072.
        int tilePos = tile / columns * sheet.Width * this.S + tile % columns * this.S;
        int rightSkew = tile == 250 ? 4 : 0;
        if (tile == 0 && this.S == 8 && !tileOnly)
        {
            // With S=8 empty cells align the background sample to a multiple of four.
            int first = (sy + bgShiftY) * bg.Width + bgShiftX + sx;
            // Clears the two low bits of the first sample index by lowering the shift. For
            // example, 1027 becomes 1024, so the shift drops by 3.
            bgShiftX -= first - (first & ~3);
        }
        for (int y = top; y < bottom; y++)
        {
            int d = y * target.Width;
            // Background sample index of the row, before adding the screen x. The vertical shift
            // moves rows and the horizontal shift and skew move columns.
            int bgY = (y + bgShiftY) * bg.Width + bgShiftX + rightSkew;
            // Subtracting sx lets the screen x index straight into the tile's row.
            int tileRow = tilePos + (y - sy) * sheet.Width - sx;
            for (int x = left; x < right; x++)
            {
                if (!solid)
                {
                    byte index = tilePixels[tileRow + x];
                    // Sheet index 0 is transparent; any other index is written and the background
                    // is not sampled.
                    if (index != 0) { pixels[d + x] = index; continue; }
                }
                // In tileOnly mode transparent pixels keep what is already in the target.
                if (tileOnly) continue;
                int bgX = bgY + x;
                // The unsigned compare also rejects negative indexes, and samples outside the
                // background give 0.
                pixels[d + x] = (uint)bgX < (uint)bgPixels.Length ? bgPixels[bgX] : (byte)0;
            }
        }
    }

    /// <summary>Draws the bit-6 cells (walkway doors) over every body.</summary>
    void DrawForegroundAt(FrameBuffer target, int camPxX, int camPxY)
    {
        int firstX = FloorDiv(camPxX, this.S), firstY = FloorDiv(camPxY, this.S);
        var sheet = Art.TileSheet;
        int columns = sheet.Width / this.S;
        for (int y = firstY; y <= firstY + ViewHeightCells; y++)
            for (int x = firstX; x <= firstX + ViewWidthCells; x++)
            {
                if (x < 0 || y < 0 || x >= this.MapW || y >= this.MapH) continue;
                int i = y * this.MapW + x;
                // Only cells with bit 6 of B3 set are drawn here.
                if ((Map.B3(i) & 64) == 0) continue;
                int tile = Map.Tile(i);
                target.BlitTransparent(sheet, tile % columns * this.S, tile / columns * this.S,
                    this.S, this.S, x * this.S - camPxX, y * this.S - camPxY, 0);
            }
    }

    /// <summary>
    /// Each pixel is replaced by its bitwise complement, so tracing the same line twice restores
    /// it. Pixels outside the view are skipped after offsetting.
    /// </summary>
    void InvertTrace(FrameBuffer target, SceneOp op, int dx, int dy)
    {
        void Invert(int px, int py)
        {
            px += dx; py += dy;
            if (px < 0 || px >= this.ViewWidthPx || py < 0 || py >= this.ViewHeightPx) return;
            int i = py * target.Width + px;
            target.Pixels[i] = (byte)~target.Pixels[i];
        }
        // W and H hold the stop point, and a nonzero Frame leaves that stop point undrawn.
        int x0 = op.X, y0 = op.Y, x1 = op.X1, y1 = op.Y1, x2 = op.W, y2 = op.H; bool twoPt = op.Frame != 0;
        // Bresenham walk towards (X1,Y1) that stops at (W,H), at most 8192 steps.
        int dxTrace = x1 - x0, dyTrace = y1 - y0;
        int doubleAbsDx = 2 * Math.Abs(dxTrace), doubleAbsDy = 2 * Math.Abs(dyTrace);
        int stepX = Math.Sign(dxTrace), stepY = Math.Sign(dyTrace);
        // Starts the error term at minus half the doubled major-axis length. From (0,0) towards
        // and stopping at (4,2), the walk inverts (0,0), (1,1), (2,1), (3,2) and (4,2).
        int accumulator = doubleAbsDy < doubleAbsDx ? -(doubleAbsDx >> 1) : -(doubleAbsDy >> 1);
        // If the stop point never lies on the walk, the loop ends after 8192 pixels.
        for (int guard = 0; guard < 8192; guard++)
        {
            bool lastPoint = x0 == x2 && y0 == y2;
            if (lastPoint && twoPt) return;             // the end point is left out when Frame is set
            Invert(x0, y0);
            if (lastPoint) return;
            if (doubleAbsDy < doubleAbsDx)
            {
                accumulator += doubleAbsDy;
                // Here 2 * |dxTrace| equals doubleAbsDx, the step taken off when the minor axis
                // advances.
                if (accumulator >= 0) { y0 += stepY; accumulator -= 2 * Math.Abs(dxTrace); }
                x0 += stepX;
            }
            else
            {
                accumulator += doubleAbsDx;
                if (accumulator >= 0) { x0 += stepX; accumulator -= 2 * Math.Abs(dyTrace); }
                y0 += stepY;
            }
        }
    }

    /// <summary>Integer division rounding towards negative infinity. .NET integer division truncates toward zero.</summary>
    static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// <summary>One visual sequence plus its cell footprint for placement/clamping.</summary>
    readonly record struct SpriteSet(string Name, int W, int H);

    /// <summary>Player sprite sets by state; null entries are unused states.</summary>
    static readonly SpriteSet[] PlayerSprites =
    [
        new("ThexderL", 4, 6),
        new("Plane", 5, 5),
        new("ThexderTankL", 4, 3),
        new("ThexderR", 4, 6),
        new("Plane", 5, 5),
        new("ThexderTankR", 4, 3),
        new(null, 0, 0),
        new("W2PLeft", 5, 6),
        new("W2CLeft", 4, 6),
        new("W2PLeft", 5, 6),
        new(null, 0, 0),
        new("P2CLeft", 5, 5),
        new("W2CLeft", 4, 6),
        new("P2CLeft", 5, 5),
        new(null, 0, 0), new(null, 0, 0),
        new("W2PRight", 5, 6),
        new("W2CRight", 4, 6),
        new("W2PRight", 5, 6),
        new(null, 0, 0),
        new("P2CRight", 5, 5),
        new("W2CRight", 4, 6),
        new("P2CRight", 5, 5),
        new(null, 0, 0),
        new("ThexderShootL", 4, 6),
        new("ThexderShootR", 4, 6),
        new("ThexderTurn", 4, 6),
        new(null, 0, 0),
        new("ThexderTankTurn", 4, 3),
        new("ThexderFlinchL", 4, 6),
        new(null, 0, 0),
        new("ThexderTankFlinchL", 4, 3),
        new("ThexderFlinchR", 4, 6),
        new(null, 0, 0),
        new("ThexderTankFlinchR", 4, 3),
        new("ThexderDie", 4, 6),
        new("PlaneDie", 5, 5),
        new("ThexderTankDie", 4, 3),
        new("ThexderJumpL", 4, 6),
        new(null, 0, 0),
        new("ThexderTankLandL", 4, 3),
        new("ThexderJumpR", 4, 6),
        new(null, 0, 0),
        new("ThexderTankLandR", 4, 3),
        new("ThexderExpressions", 4, 6),
        new("ThexderTransport", 4, 6),
        new(null, 0, 0),
        new("ThexderTankTransport", 4, 3),
    ];
    /// <summary>
    /// Sixteen entries, and most give frame 0; the others are even frames up to 14.
    /// </summary>
    static readonly int[] PlaneFrame = [0, 8, 0, 0, 4, 6, 2, 0, 12, 10, 14, 0, 0, 0, 0, 0];

    static readonly byte[] GeneratedMagic = "TXGN"u8.ToArray();
    public static readonly int[] DefaultKeyBindings =
    [
        5, 49, 48, 51, 9,
        3, 59, 61, 58, 60,
        57, 54, 56, 55, 40,
        22, 38, 44, 26,
    ];
    static readonly int[] MuzzleDx16 = [2, 3, 4, 4, 4, 4, 3, 2, 1, 0, 0, 0, 0, 0, 0, 1];
    static readonly int[] MuzzleDy16 = [4, 4, 4, 3, 2, 1, 0, 0, 0, 0, 0, 1, 2, 3, 4, 4];
    /// <summary>Dragon frame -> muzzle offset.</summary>
    static readonly int[] DragonDx = [6, 6, 10, 10, 12, 12, 10, 10, 6, 6, 2, 2, 0, 0, 2, 2];
    /// <summary>
    /// Each muzzle offset covers two adjacent frames, giving eight distinct offsets.
    /// </summary>
    static readonly int[] DragonDy = [12, 12, 10, 10, 6, 6, 2, 2, 0, 0, 2, 2, 6, 6, 10, 10];
    /// <summary>Flyer frame -> muzzle offset.</summary>
    static readonly int[] FlyerDx = [8, 8, 7, 7, 4, 4, 2, 2, 0, 0, 1, 1, 4, 4, 7, 7];
    static readonly int[] FlyerDy = [3, 3, 2, 2, 0, 0, 2, 2, 3, 3, 6, 6, 8, 8, 6, 6];
    /// <summary>Walker frame -> muzzle offset.</summary>
    static readonly int[] WalkerDx = [4, 2, 1, 2, 4];
    static readonly int[] WalkerDy = [1, 0, 3, 5, 6];
    /// <summary>Missile frame -> muzzle, 8-cell sheet.</summary>
    static readonly int[] MissileOffX = [8, 16, 16, 16, 8, 0, 0, 0];
    /// <summary>
    /// The eight muzzle points go around the border of a 0–16 square, starting at (8,0): top
    /// middle, top right, right middle, bottom right, bottom middle, bottom left, left middle, top
    /// left.
    /// </summary>
    static readonly int[] MissileOffY = [0, 0, 8, 16, 16, 16, 8, 0];
    static readonly int[] FanMultiplier = [4, 2];

    /// <summary>
    /// Per-remote-player record.
    /// </summary>
    sealed class NetRemote
    {
        public int Id;
        public uint Score;
        public int Colour;
        public int Seq;
        public long LastHeard;
        public bool HasPosition;
        public string Name = "";
        public readonly PlayerState Rec = new PlayerState();

        /// <summary>
        /// Resets every field except LastHeard.
        /// </summary>
        public void Clear()
        {
            Id = 0;
            Name = "";
            // Rec is readonly, so it is reset by reading 66 zero bytes into it rather than being
            // replaced.
            Rec.Read(new byte[66]);
            Score = 0;
            Colour = 0;
            Seq = 0;
            HasPosition = false;
        }
    }

    sealed class NetFire
    {
        public bool Used;
        public int Type;
        public int Shooter;
        public int Target;
        public int Tx;
        public int Ty;
        public int Owner;
    }

    sealed class NetBomb
    {
        public bool Used;
        public int X;
        public int Y;
        public int Type;
        public int Owner;
    }

    readonly partial record struct SceneOp(SceneOpKind Kind, int Entity, int Fallback, Assets.IndexedImage Image,
        int X, int Y, int W, int H, int Frame, byte[] Remap, int X1 = 0, int Y1 = 0, bool Alt = false,
        bool ZeroPad = false, int OpCamX = 0, int OpCamY = 0);
}
