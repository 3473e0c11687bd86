/*
 * Applies inventory item effects to the map overlay, draws and hit-tests the weapon, equipment and
 * enemy-info panels, reads per-frame movement and selection input, and fires the player's weapon.
 * ReadInput clears the player's map marks, then calls ReadMoveKeys, which stores fireHeld and
 * firePressed and builds CmdDir; PlayerFire later reads those stored fire values. Firing picks a
 * target in order: a visible enemy in round-robin order, then a marked map cell from a scan that
 * resumes where it last stopped, then a straight or directional shot. The panels and SelectSlot
 * share the cursor and list-window fields WeaponCursor, WeaponListFirst, EquipmentCursor and
 * EquipmentListFirst.
 */
namespace Thexder.Core.Game;

internal sealed partial class ThexderGame
{
    /// <summary>
    /// Passing true draws the item's overlay on MapSurface and passing false erases it; item ids
    /// other than 27, 28, 31 and 32 do nothing.
    /// </summary>
    private void ItemEffect(int item, bool on)
    {
        switch (item)
        {
            case 27:
                MapPlot(Header.ExitX, Header.ExitY, 6, 6, on ? (byte)115 : (byte)0);
                // Map indexes are row-major, so with MapW 100, i = 250 plots at x 50, y 2.
                for (int i = 0; i < Map.Count; i++)
                {
                    if ((Map.B3(i) & 63) != 0) MapPlot(i % MapW, i / MapW, 2, 2, on ? (byte)16 : (byte)0);
                }

                ViewObjectsActive = on;
                // Starts at 1, so slot 0 of Enemies is never drawn or flagged.
                for (int i = 1; i < Enemies.Length; i++)
                {
                    EnemyRecord e = Enemies[i];
                    if (e.State != 0u && e.State != 3u)
                    {
                        MapPlot(e.X, e.Y, e.W, e.H, on ? (byte)38 : (byte)0);
                        // Bit 0 of Flags follows whether the enemy's box is currently plotted;
                        // enemies in state 0 or 3 keep their flag.
                        e.Flags = on ? e.Flags | 1 : e.Flags & ~1;
                    }
                }

                return;
            case 28:
                // When turned off, solid cells with B1 bit 7 set keep colour 69 so they match what
                // RebuildMapFromSeen draws.
                for (int i = 0; i < Map.Count; i++)
                {
                    if (!Map.IsSolid(i))
                    {
                        continue;
                    }

                    if (on) MapSurface.Pixels[i] = 69;
                    else if ((Map.B1(i) & 128) == 0) MapSurface.Pixels[i] = 0;
                }

                return;
            case 31:
                RevealCells(on, 53, i => (Map.B2(i) & 128) != 0);
                return;
            case 32:
                RevealCells(on, 129, i => (Map.B3(i) & 64) != 0);
                return;
        }
    }
    /// <summary>
    /// Paints each cell with a nonzero tile that passes match; turning off restores 69 for cells
    /// with B1 bit 7 set and 0 for the rest.
    /// </summary>
    private void RevealCells(bool on, byte color, Func<int, bool> match)
    {
        for (int i = 0; i < Map.Count; i++)
        {
            if (Map.Tile(i) != 0 && match(i)) MapSurface.Pixels[i] = on ? color : ((Map.B1(i) & 128) != 0 ? (byte)69 : (byte)0);
        }
    }
    /// <summary>
    /// Redraws the overlay from scratch, showing only cells whose B1 bit 7 is set.
    /// </summary>
    private void RebuildMapFromSeen()
    {
        MapSurface.Clear(0);
        for (int i = 0; i < Map.Count; i++) if ((Map.B1(i) & 128) != 0) MapSurface.Pixels[i] = 69;
    }

    /// <summary>
    /// Builds a rectangle from edges, so R(10, 20, 30, 25) gives X 10, Y 20, width 20, height 5.
    /// </summary>
    static Thexder.Core.Engine.Rect R(int l, int t, int r, int b) => new(l, t, r - l, b - t);
    /// <summary>
    /// Item names sit at string id 309 + id and are empty when missing; planets 1 to 10 use 299 +
    /// world, and any other world shows "Thexder".
    /// </summary>
    public string ItemName(int id) => ExeStrings.TryGetValue(309 + id, out string s) ? s : "";
    public string PlanetName(int world) => world >= 1 && world <= 10 && ExeStrings.TryGetValue(299 + world, out string s) ? s : "Thexder";
    /// <summary>
    /// The fallback is 1-based, so d = 0 shows "Difficulty 1".
    /// </summary>
    public string DifficultyName(int d) => ExeStrings.TryGetValue(400 + d, out string s) ? s : $"Difficulty {d + 1}";
    public string MapTitle
    {
        get
        {
            return NetActive
                ? "Map of Planet - Network game"
                : "Map of Planet " + LevelLabel;
        }
    }
    void PreparePanelColors()
    {
        // The latch means the colours are matched against BasePalette once, on the first panel
        // draw.
        if (panelColorsReady) return;
        panelColorsReady = true;
        var p = Art.BasePalette;
        colorWhite = Nearest(p, 0xFF, 0xFF, 0xFF);
        colorGreen = Nearest(p, 0x13, 0x8B, 0x13);
        colorYellow = Nearest(p, 0xFF, 0xFF, 0x00);
        colorGold = Nearest(p, 0xFF, 0xE3, 0x00);
        colorYellowGreen = Nearest(p, 0x7F, 0xBB, 0x00);
        colorDarkGray = Nearest(p, 0x40, 0x40, 0x40);
    }
    /// <summary>
    /// Picks the palette index with the smallest squared RGB distance; since only a strictly
    /// smaller distance replaces the best, ties go to the lowest index.
    /// </summary>
    internal static byte Nearest(Thexder.Core.Assets.Palette pal, int r, int g, int b)
    {
        int best = 0, bestD = int.MaxValue;
        for (int i = 0; i < 256; i++)
        {
            var (cr, cg, cb) = Thexder.Core.Assets.Palette.Unpack(pal[i]);
            int d = (cr - r) * (cr - r) + (cg - g) * (cg - g) + (cb - b) * (cb - b);
            if (d < bestD) { bestD = d; best = i; }
        }
        return (byte)best;
    }
    /// <summary>
    /// Draws a one-pixel outline with four fills; the corner pixels are written twice.
    /// </summary>
    static void FrameRect(Thexder.Core.Engine.FrameBuffer s, Thexder.Core.Engine.Rect r, byte color)
    {
        s.FillRect(r.X, r.Y, r.Width, 1, color); s.FillRect(r.X, r.Bottom - 1, r.Width, 1, color);
        s.FillRect(r.X, r.Y, 1, r.Height, color); s.FillRect(r.Right - 1, r.Y, 1, r.Height, color);
    }

    /// <summary>
    /// Shows eight slots for ids WeaponListFirst + 1 through WeaponListFirst + 8 in SlotRects 2 to
    /// 9; with WeaponListFirst 0, id 3 uses SlotRects[4] and is outlined white when WeaponCursor is
    /// 2.
    /// </summary>
    public void DrawWeaponsPanel()
    {
        PreparePanelColors();
        var s = WeaponsPanel; var t = Art.Text; s.Clear(0);
        s.BlitFrame(Art.UiBitmap2, 27, 16, 92, 16, 0);
        for (int n = WeaponListFirst + 1; n < WeaponListFirst + 9; n++)
        {
            var f = SlotRects[(n - WeaponListFirst) + 1];
            s.FillRect(f.X + 7, f.Y + 3, 16, 16, 0);
            // Ids above 32 get no icon and a count of 0.
            if (n < 32 + 1) s.BlitFrame(Art.ObjectsLowRes, f.X + 7, f.Y + 3, 16, 16, n);
            int c = n < 32 + 1 ? Inv.Count[n] : 0;
            // The alternate weapon is outlined yellow only in form 0, the only form in which
            // PlayerFire swaps weapons.
            if (WeaponCursor == n - 1) { t.DrawNumber(s, c, f.X + 3, f.Y + 23, 3, true, true, true); FrameRect(s, f, colorWhite); }
            else if (AltWeaponCursor == n - 1 && Player.Form == 0) { t.DrawNumber(s, c, f.X + 3, f.Y + 23, 3, true, true, true); FrameRect(s, f, colorYellow); }
            else { t.DrawNumber(s, c, f.X + 3, f.Y + 23, 3, false, true, true); FrameRect(s, f, colorGreen); }
        }
        // Clears the name strip before writing the current weapon's name.
        s.FillRect(30, 4, 105, 8, 0);
        t.DrawTextFit(s, ItemName(Player.Weapon), 30, 4, 110, 8, true);
    }

    public void DrawEquipmentPanel()
    {
        PreparePanelColors();
        var s = EquipmentPanel; var t = Art.Text; s.Clear(0);
        // SlotRects 0 and 1 are the scroll arrows; frames 2 and 3 show them lit after a click.
        s.BlitFrame(Art.UiBitmap, 20, 16, 44, 16, equipLeftLit ? 2 : 0);
        s.BlitFrame(Art.UiBitmap, 79, 16, 44, 16, equipRightLit ? 3 : 1);
        for (int n = EquipmentListFirst + 1; n < EquipmentListFirst + 9; n++)
        {
            var f = SlotRects[(n - EquipmentListFirst) + 1];
            s.FillRect(f.X, f.Y, f.Width, f.Height, 0);
            // Slots past index 10 of EquipmentList stay blank.
            if (n >= 12) continue;
            int item = ItemType.EquipmentList[n - 1];
            s.BlitFrame(Art.ObjectsLowRes, f.X + 7, f.Y + 3, 16, 16, item);
            int shown; bool white; byte border;
            bool inactive = Inv.Owned[item] == 0 || Items[item].Timer == 0 || Inv.Active[item] == 0;
            // Running items show remaining time and turn gold below a fifth of their timer: with
            // Timer 500, 99 left is gold and 100 is yellow-green.
            if (!inactive) { shown = Inv.Active[item]; white = true; border = shown < Items[item].Timer / 5 ? colorGold : colorYellowGreen; }
            else { shown = Inv.Count[item]; white = EquipmentCursor == n - 1; border = white ? colorWhite : colorGreen; if (white) { s.FillRect(30, 4, 105, 8, 0); t.DrawTextFit(s, ItemName(item), 30, 4, 110, 8, true); } }
            t.DrawNumber(s, shown, f.X + 3, f.Y + 23, 3, white, true, true);
            FrameRect(s, f, border);
        }
    }

    /// <summary>
    /// Only a click inside one of SlotRects 2 to 9 counts, and only that resets the idle timer;
    /// selection also needs StateFlags bit 0 clear.
    /// </summary>
    public void ClickWeaponsPanel(int x, int y)
    {
        for (int i = 0; i < 8; i++)
        {
            if (!SlotRects[i + 2].Contains(x, y)) continue;
            int id = WeaponListFirst + i + 1;
            if (Usable(id, Player.Form) && (Player.StateFlags & 1u) == 0u) { Player.Weapon = id; SelectSlot(id); }
            else { Sounds.Play(67, false); }
            Touch();
            return;
        }
    }

    public void ClickEquipmentPanel(int x, int y, bool doubleClick)
    {
        Touch();
        // The arrows move the window two entries at a time, clamped to 0 through 4, so 4 goes to 2
        // and then 0.
        if (SlotRects[0].Contains(x, y)) { EquipmentListFirst = Math.Max(0, EquipmentListFirst - 2); equipLeftLit = true; equipRightLit = false; Sounds.Play(66, false); return; }
        if (SlotRects[1].Contains(x, y)) { EquipmentListFirst = Math.Min(4, EquipmentListFirst + 2); equipRightLit = true; equipLeftLit = false; Sounds.Play(66, false); return; }
        for (int i = 0; i < 8; i++)
        {
            if (!SlotRects[i + 2].Contains(x, y)) continue;
            // The slot maps to an EquipmentList index, which is also what EquipmentCursor holds; a
            // double-click selects and uses it at once.
            int n = EquipmentListFirst + i;
            if (n >= ItemType.EquipmentList.Length) return;
            int id = ItemType.EquipmentList[n];
            if (Usable(id, Player.Form)) { EquipmentCursor = n; Sounds.Play(68, false); if (doubleClick) UseEquipment(n); }
            else { Sounds.Play(67, false); }
            return;
        }
    }

    public bool SmartAim { get; set; }

    /// <summary>
    /// Line-of-fire checks apply only when the player turned them on and no demo script or kiosk
    /// mode is running.
    /// </summary>
    private bool SmartAiming => SmartAim && demoScript is null && !KioskMode;

    /// <summary>
    /// Passing false switches to the stats view; passing true advances to the next type with a name
    /// other than "NA", wrapping at 56 and giving up after 64 tries.
    /// </summary>
    public void ClickEnemyPanel(bool nextType)
    {
        Touch();
        if (!nextType) { enemyStats = true; return; }
        for (int guard = 0; guard < 64; guard++)
        {
            enemyType = (enemyType + 1) % 56;
            if (EnemyTypes[enemyType] is { Name.Length: > 0 } named && named.Name != "NA") break;
        }

        enemyStats = false;
        enemyAnimPhase = enemyAnimFrame = 0;
        enemyAnimNext = 0;
    }

    /// <summary>
    /// Sets EnemyPanelArea to the part of EnemyPanel that holds content, or 1 by 1 when no session
    /// is in play.
    /// </summary>
    public void DrawEnemyPanel()
    {
        var s = EnemyPanel;
        s.FillRect(0, 0, EnemyPanelSize, EnemyPanelSize, 31);
        if (!SessionActive || Player.PlayState != 0) { s.Clear(0); EnemyPanelArea = new(0, 0, 1, 1); return; }
        // An out-of-range or missing type is replaced by advancing once before drawing.
        if (enemyType < 0 || enemyType >= EnemyTypes.Length || EnemyTypes[enemyType] is null) ClickEnemyPanel(true);
        if (enemyType < 0 || enemyType >= EnemyTypes.Length || EnemyTypes[enemyType] is not EnemyType def) return;
        if (enemyStats)
        {
            s.Clear(0);
            var t = Art.Text;
            t.DrawTextFit(s, def.Name, 2, 2, 124, 10, true);
            t.DrawText(s, "Speed", 2, 20, true);
            // Modes 0, 4 and 5 always show a speed of 0.
            int panelSpeed = def.Mode is 0 or 4 or 5 ? 0 : def.Speed;
            t.DrawNumber(s, panelSpeed, 65, 20, 3, false, false, true);
            t.DrawText(s, "Hits", 2, 30, true);
            t.DrawNumber(s, def.Hp, 65, 30, 3, false, false, true);
            t.DrawText(s, "Damage", 2, 40, true);
            if (enemyType == 6) t.DrawText(s, "Lots", 65, 40, true);
            else t.DrawNumber(s, def.TouchDmg, 65, 40, 3, false, false, true);
            if (def.Weapon >= 0)
            {
                int max = 0;
                // Shows the largest Dmg among weapons whose Shot is not negative.
                foreach (var w in def.Weapons) if (w.Shot >= 0) max = Math.Max(max, w.Dmg);
                t.DrawText(s, "Weapon", 2, 50, true);
                t.DrawNumber(s, max, 65, 50, 3, false, false, true);
            }

            EnemyPanelArea = new(0, 0, 124, 72); return;
        }

        // Scales the sprite by S and centres it in a square at least 6 cells wide, capped at
        // EnemyPanelSize: with S 2, W 8 and H 4, tw is 16, th 8, side 16, ox 0 and oy 4.
        int tw = def.W * S, th = def.H * S;
        int side = Math.Min(EnemyPanelSize, Math.Max(Math.Max(tw, th), 6 * S));
        int ox = (side - tw) / 2, oy = (side - th) / 2;
        long now = Clock();
        // Steps once per 100 clock units through four phases: walking frames, 2 × TurnFrames turn
        // frames, the right-facing frames when that sprite differs (else the phase ends on the
        // next step), then 9 steps on frame 0.
        if (now >= enemyAnimNext)
        {
            enemyAnimNext = now + 100;
            enemyAnimFrame += 1;
            int limit = enemyAnimPhase switch { 0 => Math.Max(1, def.Frames), 1 => 2 * def.TurnFrames, 2 => def.SprR != def.SprL ? Math.Max(1, def.Frames) : 0, _ => 9 };
            if (enemyAnimFrame >= limit) { enemyAnimFrame = 0; enemyAnimPhase = (enemyAnimPhase + 1) % 4; }
        }

        string name = enemyAnimPhase switch { 1 => def.SprTurn, 2 when def.SprR != def.SprL => def.SprR, _ => def.SprL };
        int frame = enemyAnimPhase is 0 or 1 or 2 ? enemyAnimFrame : 0;
        // A type without turn frames shows left frame 0 during the turn phase.
        if (enemyAnimPhase == 1 && def.TurnFrames == 0) { name = def.SprL; frame = 0; }
        var image = Art.Sprite(name) ?? Art.Sprite(def.SprL);
        if (image is not null)
        {
            // Clips to the square so the blit stays inside it, then restores the full panel clip.
            s.Clip = new(0, 0, side, side);
            s.BlitFrame(image, ox, oy, tw, th, frame);
            s.Clip = new(0, 0, EnemyPanelSize, EnemyPanelSize);
        }
        EnemyPanelArea = new(0, 0, side, side);
    }

    /// <summary>
    /// Samples the pixel line from the muzzle to the box centre every half cell; with S 8 and a
    /// 10-cell gap that is 80 / 4 + 1 = 21 samples. Entering the box wins before a solid or off-map
    /// cell on the same sample stops the shot.
    /// </summary>
    private bool LineOfFire(int mx, int my, int camX, int camY, int bx, int by, int bw, int bh)
    {
        double sx = camX * S + mx, sy = camY * S + my;
        double tx = (bx + bw / 2d) * S, ty = (by + bh / 2d) * S;
        int steps = (int)(Math.Max(Math.Abs(tx - sx), Math.Abs(ty - sy)) / (S / 2d)) + 1;
        for (int step = 1; step <= steps; step++)
        {
            int x = (int)Math.Floor((sx + (tx - sx) * step / steps) / S), y = (int)Math.Floor((sy + (ty - sy) * step / steps) / S);
            if (x >= bx && x < bx + bw && y >= by && y < by + bh) return true;
            if (x < 0 || y < 0 || x >= MapW || y >= MapH || Map.IsSolid(Map.Index(x, y))) return false;
        }
        return true;
    }

    /// <summary>
    /// Raised once per cheat combo, since ReadInput clears the combo flag first, and never in a
    /// network game.
    /// </summary>
    public event Action? CodewordRequested;

    /// <summary>
    /// Tests held state, so these actions repeat each frame the key stays down.
    /// </summary>
    bool Key(GameAction action) => Input.Held(action);

    /// <summary>
    /// Resets the idle timer that every input path here updates.
    /// </summary>
    public void Touch() => idleSince = Clock();

    /// <summary>
    /// Ids outside Items count as unusable, so callers need no bounds check of their own.
    /// </summary>
    private bool Usable(int item, int form) => item >= 0 && item < Items.Length && Items[item].Usable[form];

    private bool Aimable(int weapon) => weapon >= 0 && weapon < ShotTypes.Length && ShotTypes[weapon].Aimed;

    private void ReadInput()
    {
        var p = Player;
        // Saves the player's box before this frame's move for use later in the frame.
        prevBoxX = p.X; prevBoxY = p.Y; prevBoxW = FormW[p.Form]; prevBoxH = FormH[p.Form];
        skipRestOfFrame = false;
        if (NetActive) NetClearRemoteMarks();
        // Clears this player's mark from B2's low seven bits over the body box while keeping bit
        // 7.
        for (int y = p.Y; y < p.Y + FormH[p.Form]; y++)
        {
            for (int x = p.X; x < p.X + FormW[p.Form]; x++)
            {
                int i = y * MapW + x;
                if (i < Map.Count && (Map.B2(i) & 127) == PlayerMark) Map.SetB2(i, (byte)(Map.B2(i) & 128));
            }
        }
        if (deferredTankY is not 0) { p.Y = deferredTankY; deferredTankY = 0; }

        p.CmdDir = 0;
        ReadMoveKeys(p);
        // Demo mode keeps its movement but skips the codeword request and the weapon and equipment
        // keys.
        if (DemoMode) return;
        if (Input.Active && Input.CheatCombo && !NetActive) { Input.CheatCombo = false; CodewordRequested?.Invoke(); }
        if (LevelGfxReady && Input.Active && (p.StateFlags & 1u) == 0u)
        {
            // Weapon cycling stays within ids 1 to 8, skipping unusable ones; at either end
            // nothing changes.
            if (Key(GameAction.PreviousWeapon)) { Touch(); for (int i = WeaponCursor - 1; i >= 0; i--) if (Usable(i + 1, p.Form)) { p.Weapon = i + 1; SelectSlot(p.Weapon); break; } }
            if (Key(GameAction.NextWeapon)) { Touch(); for (int i = WeaponCursor + 1; i < 8; i++) if (Usable(i + 1, p.Form)) { p.Weapon = i + 1; SelectSlot(p.Weapon); break; } }
            if (Key(GameAction.PreviousEquipment)) { Touch(); for (int i = EquipmentCursor - 1; i >= 0; i--) if (Usable(ItemType.EquipmentList[i], p.Form)) { SelectSlot(ItemType.EquipmentList[i]); break; } }
            if (Key(GameAction.NextEquipment)) { Touch(); for (int i = EquipmentCursor + 1; i < ItemType.EquipmentList.Length; i++) if (Usable(ItemType.EquipmentList[i], p.Form)) { SelectSlot(ItemType.EquipmentList[i]); break; } }
            if (Key(GameAction.UseEquipment)) { Touch(); UseEquipment(EquipmentCursor); }
        }
    }

    private void ReadMoveKeys(PlayerState p)
    {
        // Because && binds tighter than ||, StateFlags bit 8 alone forces CmdDir 8, while bit 4
        // needs level graphics and physics too.
        if (LevelGfxReady && PhysicsOn && (p.StateFlags & 4u) != 0 || (p.StateFlags & 8u) != 0) { p.CmdDir = 8; return; }
        if ((p.StateFlags & 1u) != 0 || (p.StateFlags & 16u) != 0 || (p.StateFlags & 32u) != 0) return;
        // These stored values are what PlayerFire reads later in the frame.
        fireHeld = Input.Held(GameAction.Fire); firePressed = Input.PressedSincePoll(GameAction.Fire);
        if (LevelGfxReady)
        {
            int boxX = p.X, boxW = FormW[p.Form];
            BodyIn(ref boxX, ref boxW);
            // Outside plane form, standing on a slide floor blocks all keyboard movement and
            // transformation.
            if (p.Form != 1 && BlockedD(boxX, p.Y, boxW, FormH[p.Form], true, false) && OnSlideFloor(boxX, boxW)) return;
        }
        keyboardAllowed = true;
        if (!keyboardAllowed || DemoInput() || !Input.Active) return;
        bool arrow = false;
        // Holding fire with an aimed weapon stops movement, and the direction keys then aim
        // through PlayerFire.
        if (Aimable(p.Weapon) && fireHeld) p.MoveEnable = 0;
        else arrow = ReadDirectionKeys(p);

        if (Key(GameAction.ToPlane)) { Touch(); RequestTransform(1); }
        else if (Key(GameAction.ToTank)) { Touch(); RequestTransform(2); }
        else if (Key(GameAction.ToWalker)) { Touch(); RequestTransform(0); }
        if (arrow)
        {
            // Turning to the other side resets MoveEnable before Facing switches to 2 for right or
            // 1 for left.
            if ((p.CmdDir & 3) != p.Facing) p.MoveEnable = 0;
            p.Facing = (p.CmdDir & 2) != 0 ? 2 : 1; // a vertical press keeps the last facing
        }

    }

    /// <summary>
    /// CmdDir bits are 1 left, 2 right, 4 up and 8 down; the diagonal keys win first, and when both
    /// sides are held right replaces left, as down replaces up.
    /// </summary>
    private bool ReadDirectionKeys(PlayerState p)
    {
        bool arrow = false;
        if (Key(GameAction.UpLeft)) { p.CmdDir = 5; arrow = true; }
        else if (Key(GameAction.UpRight)) { p.CmdDir = 6; arrow = true; }
        else if (Key(GameAction.DownLeft)) { p.CmdDir = 9; arrow = true; }
        else if (Key(GameAction.DownRight)) { p.CmdDir = 10; arrow = true; }
        else
        {
            if (Key(GameAction.Up)) { p.MoveEnable = 1; p.CmdDir = (p.CmdDir & ~8) | 4; Touch(); }
            if (Key(GameAction.Left)) { arrow = true; p.CmdDir = (p.CmdDir & ~2) | 1; p.MoveEnable = 1; Touch(); }
            if (Key(GameAction.Right)) { p.CmdDir = (p.CmdDir & ~1) | 2; arrow = true; p.MoveEnable = 1; Touch(); }
            // Returns true only when a horizontal component was pressed; Up alone returns false.
            if (!Key(GameAction.Down)) return arrow;
            p.CmdDir = (p.CmdDir & ~4) | 8;
        }

        p.MoveEnable = 1; Touch(); return arrow;
    }

    /// <summary>
    /// Ids below 17 are weapons with cursor id − 1; the eight-slot window moves in even steps to
    /// reveal it, so cursor 9 with WeaponListFirst 0 moves the window to 2.
    /// </summary>
    public void SelectSlot(int id)
    {
        if (id < 17)
        {
            int c = Math.Max(id - 1, 0);
            WeaponCursor = c;
            if (c < WeaponListFirst) WeaponListFirst = Math.Max(c & ~1, 0);
            else if (c >= WeaponListFirst + 8) WeaponListFirst = Math.Min((c & ~1) - 6, 8);
        }
        else
        {
            int c = Array.IndexOf(ItemType.EquipmentList, id);
            if (c < 0) return;
            if (c < EquipmentListFirst) EquipmentListFirst = Math.Max(c & ~1, 0);
            else if (c >= EquipmentListFirst + 8) EquipmentListFirst = Math.Min((c & ~1) - 6, 8);
            EquipmentCursor = c;
        }

        Sounds.Play(68, false);
    }

    /// <summary>
    /// Starts the item's timer and overlay only when it is owned, counted, not running and has a
    /// nonzero timer; the count is not reduced here.
    /// </summary>
    public void UseEquipment(int listIndex)
    {
        if (listIndex < 0 || listIndex >= ItemType.EquipmentList.Length) return;
        int item = ItemType.EquipmentList[listIndex];
        if (Inv.Owned[item] == 0) return;
        if (Inv.Count[item] != 0 && Inv.Active[item] == 0 && Items[item].Timer != 0)
        {
            Inv.Active[item] = Items[item].Timer;
            ItemEffect(item, true);
        }
    }

    private void PlayerFire()
    {
        var p = Player;
        int aimDir = 0;
        if (p.Busy) return;
        if (Input.PressedSincePoll(GameAction.SwapWeapons) && p.Form == 0) { (WeaponCursor, AltWeaponCursor) = (AltWeaponCursor, WeaponCursor); (p.Weapon, p.AltWeapon) = (p.AltWeapon, p.Weapon); }

        // Detonation picks the active type 6 or 7 timed object with the smallest nonzero fuse
        // below 32767 and sets it to go off next tick.
        if (Key(GameAction.Detonate) && LevelGfxReady && SessionActive && Player.PlayState == 0) {
            int target = -1, best = 32767;
            for (int i = 0; i < Timed.Length; i++) { var t = Timed[i]; if (t.Active == 0 || t.Type is not (6 or 7) || t.Fuse == 0 || t.Fuse >= best) continue; best = t.Fuse; target = i; }
            // The unsigned cast turns −1, meaning none found, into a value that fails the bound
            // check.
            if ((uint)target < Timed.Length) { Timed[target].Fuse = 1; Timed[target].Triggered = 1; } }
        // Held fire shoots only on odd frames, once every two frames.
        bool canShootHold = fireHeld && FrameCounter % 2 != 0;
        if (canShootHold && Aimable(p.Weapon))
        {
            aimDir = Key(GameAction.Up) ? 4
                : Key(GameAction.UpRight) ? 6
                : Key(GameAction.Right) ? 2
                : Key(GameAction.DownRight) ? 10
                : Key(GameAction.Down) ? 8
                : Key(GameAction.DownLeft) ? 9
                : Key(GameAction.Left) ? 1
                : Key(GameAction.UpLeft) ? 5
                : 0;
            if (aimDir == 0) canShootHold = false;
            // Aiming backwards cancels the shot: facing right (2) with Left (1) has bit 0 set,
            // while straight up or down is allowed either way.
            if ((p.Facing == 2 && (aimDir & 1) != 0) || (p.Facing == 1 && (aimDir & 2) != 0)) canShootHold = false;
        }

        // A demo shot fires even when the held-fire check failed.
        if ((!canShootHold || !Input.Active) && !DemoFire()) return;

        Touch();
        FireWeapon(p, aimDir);
        // Switches weapon after running dry only on a fresh press or in demo mode, not while fire
        // is held.
        if (Inv.Count[p.Weapon] == 0 && (firePressed || DemoMode)) AutoSwitchWeapon();
    }

    private void FireWeapon(PlayerState p, int aimDir)
    {
        if (!Usable(p.Weapon, p.Form)) return;
        // A shot with none left only plays a sound and uses nothing.
        if (Inv.Count[p.Weapon] == 0) { Sounds.Play(95, false); return; }
        if (Inv.Count[p.Weapon] == 10) Sounds.Play(152, false);
        Inv.Count[p.Weapon] -= 1;
        // Weapons 6 and 7 are dropped as bombs and skip targeting.
        if (p.Weapon is 6 or 7) { DropBomb(p.Weapon); return; }

        int camX = CamX, camY = CamY;
        int viewW = ViewWidthCells, viewH = ViewHeightCells;
        int scanL, scanR;
        // The scan spans from the player's right edge to the view's right edge when facing right,
        // else from the view's left edge to the player's x.
        if (p.Form == 1 && (p.LastDir & 6) != 0 || p.Form != 1 && p.Facing == 2) { scanL = p.X + FormW[p.Form] - 1; scanR = camX + viewW; }
        else { scanL = camX; scanR = p.X; }

        if (p.Form == 0)
        {
            if (p.SpriteSet < 6)
            {
                if (!Aimable(p.Weapon)) p.Frame += 13;
                else { p.SpriteSet = p.Facing == 2 ? 25 : 24; p.Frame = aimDir switch
                {
                    1 or 2 => 6,
                    4 => 0,
                    5 or 6 => 3,
                    8 => 12,
                    9 or 10 => 9,
                    _ => p.Frame,
                }; }
            }
            else if (p.SpriteSet is 38 or 41) p.Frame = 9;
        }

        var (mx, my) = Muzzle(p, p.Weapon, camX, camY);
        int tx = 0, ty = 0;
        // Non-aimed weapons in form 0, and weapon 8 in form 1, try an enemy, then a marked cell,
        // then a straight or directional shot.
        if (p.Form == 0 && !Aimable(p.Weapon) || p.Form == 1 && p.Weapon == 8)
        {
            if (FireAtTargetInFront(p, mx, my, scanL, scanR, camX, camY, viewH)) return;
            if (!TryShootAwayCell(p, mx, my, camX, camY, viewW, viewH, out tx, out ty)) { tx = p.Facing == 2 ? ViewWidthPx : 0; ty = my; if (p.Form == 1) AimAlong(p.LastDir, mx, my, ref tx, ref ty); }
        }
        else if (p.Form == 1) AimAlong(p.LastDir, mx, my, ref tx, ref ty);
        else if (p.Form != 0 || !Aimable(p.Weapon)) { tx = p.Facing == 2 ? ViewWidthPx : 0; ty = my; }
        else AimAlong(aimDir, mx, my, ref tx, ref ty);

        // Targets are view pixels here, so the camera offset times S turns them into world pixels.
        FireEvent(p.Weapon, 127, 0, S * camX + tx, S * camY + ty);
    }

    /// <summary>
    /// Cycles enemy slots 1 to 99 from the one after lastTarget, so repeated shots rotate among
    /// visible enemies; from start 5 it checks 6 to 99, then 1 to 5.
    /// </summary>
    private bool FireAtTargetInFront(PlayerState p, int mx, int my, int scanL, int scanR, int camX, int camY, int viewH)
    {
        if (NetActive && NetAutoAim(p.Weapon, scanL, scanR, camY, viewH)) return true;
        int start = lastTarget;
        do
        {
            if (++lastTarget > 99) lastTarget = 1;
            var e = Enemies[lastTarget];
            if (e.State == 1 && scanL < e.X + e.W && camY < e.Y + e.H && e.X < scanR && e.Y < camY + viewH &&
                (!SmartAiming || LineOfFire(mx, my, camX, camY, e.X, e.Y, e.W, e.H)))
            {
                FireEvent(p.Weapon, 127, lastTarget, 0, 0);
                return true;
            }
        } while (lastTarget != start);
        // On a miss lastTarget ends one below where it started, 99 when it started at 1.
        if (--lastTarget == 0) lastTarget = 99;
        return false;
    }

    private bool TryShootAwayCell(PlayerState p, int mx, int my, int camX, int camY, int viewW, int viewH, out int tx, out int ty)
    {
        int facing = p.Facing;
        bool resetScan = true;
        int startX = 0;
        // A saved scan point outside the view is reset to the player's column, or four cells right
        // of it when facing right.
        if (scanY < camY || camY + viewH <= scanY || scanX < camX || camX + viewW <= scanX) { scanX = p.X; scanY = camY; if (facing == 2) scanX = p.X + 4; }
        // The scan sweeps columns outward from the player in the facing direction, top to bottom in
        // each, and resumes just below the last hit kept in scanX/scanY.
        int col = scanX, row = scanY;
        for (int guard = 0; guard < 100000; guard++)
        {
            if (facing == 2) startX = 4;
            row += 1;
            if (scanFacing != facing) { col = p.X + startX; scanFacing = facing; row = camY; scanX = col; scanY = camY; }
            if (camY + viewH <= row) { col += facing == 2 ? 1 : -1; row = camY; if (camX + viewW <= col || col < camX) { col = p.X + startX; row = camY; } }
            if (!(facing == 2 && col >= p.X + startX && col < camX + viewW && row >= camY && row <= camY + viewH || facing != 2 && col >= camX && col <= p.X && row >= camY && camY + viewH > row))
            { col = p.X + startX; scanFacing = facing; row = camY; scanX = col; scanY = camY; }
            while (row < camY + viewH)
            {
                int offset = row * MapW + col;
                // Only cells with B2 bit 7 set are targets; with smart aim they also need a tile
                // and a clear line of fire.
                if (offset >= 0 && offset < Map.Count && (Map.B2(offset) & 128) != 0 && (!SmartAiming || Map.Tile(offset) != 0 && LineOfFire(mx, my, camX, camY, col, row, 1, 1)))
                {
                    // Aims two pixels into the cell and saves it so the next shot resumes the scan
                    // from there.
                    tx = (col - camX) * S + 2; ty = (row - camY) * S + 2;
                    scanFacing = facing; scanX = col; scanY = row; return true;
                }
                row += 1;
            }

            // The loop stops once the sweep wraps back to the saved column and row; the guard caps
            // it at 100000 passes.
            row = resetScan || col != scanX ? camY + viewH - 1 : scanY;
            if (col == scanX && row == scanY) break;
            resetScan = false;
        }
        tx = ty = 0; return false;
    }

    /// <summary>
    /// Maps a direction to a view edge or corner in pixels; vertical shots keep the muzzle's x or
    /// y, and any other value leaves tx and ty as they were.
    /// </summary>
    private void AimAlong(int dir, int mx, int my, ref int tx, ref int ty)
    {
        switch (dir)
        {
            case 1: tx = 0; ty = my; break;
            case 2: tx = ViewWidthPx; ty = my; break;
            case 4: tx = mx; ty = 0; break;
            case 5: tx = 0; ty = 0; break;
            case 6: tx = ViewWidthPx; ty = 0; break;
            case 8: tx = mx; ty = ViewHeightPx; break;
            case 9: tx = 0; ty = ViewHeightPx; break;
            case 10: tx = ViewWidthPx; ty = ViewHeightPx; break;
        }
    }
}
