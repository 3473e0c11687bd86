/*
 * Runs the per-frame player checks against the tile map, sets up procedural levels, and draws the
 * playfield and HUD. Hazard and pickup checks read the map cell bytes: tile, B1 amount and high
 * bit, B2 enemy slot and high bit, and B3 item icon and flag bits. Each hit becomes damage, an
 * item, a broken wall or a change of play state. Generated levels fill the same header, map,
 * enemy, platform and object tables as disk levels, and keep far-off enemies in a reserve list.
 * UpdateEnemyReserve moves reserve enemies in and out of the enemy slots as the player travels,
 * and the snapshot helpers write and read that list. Drawing paints the background and tiles cell
 * by cell into the screen buffer, records scene operations and marks the automap; Present then
 * applies shake and draws the HUD, which redraws only the parts whose values changed unless
 * HudFullRedraw is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

/// <summary>Hazards and pickups, game modes and generated levels, and drawing of the playfield and HUD.</summary>
sealed partial class ThexderGame
{
    // ==================================================================
    //  Hazards, enemy contact and pickups
    // ==================================================================

    /// <summary>Lava, acid, enemy contact, breakable walls and the exit.</summary>
    private void PlayerHazards()
    {
        // Nothing is checked until the level graphics are ready.
        if (!LevelGfxReady)
            return;
        PlayerState p = Player;
        int w = FormW[p.Form];
        int h = FormH[p.Form];
        // Lava and acid are tested only on every fourth frame, which spaces out terrain damage.
        // Enemy contact, wall breaking and the exit test run on every call.
        if (FrameCounter % 4 == 0)
        {
            // Form 0 is tested one cell in from each side and one row below its body, and form 2
            // one row below. For example, form 0 with width 6 tests columns 1 to 4.
            int left = 0, width = w, height = h;
            if (p.Form == 0)
            {
                left = 1;
                width = w - 2;
                height = h + 1;
            }
            else if (p.Form == 2)
            {
                height = h + 1;
            }
            bool hit = false;
            // The outer loop stops after the first hit and the inner break ends the row, so one
            // test gives at most one damage and one sound.
            for (int y = 0; y < height && !hit; y++)
            {
                for (int x = left; x < left + width; x++)
                {
                    int idx = (p.Y + y) * MapW + p.X + x;
                    // An index past the map count counts as a hit with no damage and ends the
                    // scan. An index equal to the count reads as tile 0.
                    if (idx > Map.Count)
                    {
                        hit = true;
                        break;
                    }
                    int tile = idx >= Map.Count ? 0 : Map.Tile(idx);
                    // Lava is ignored while item 24 or 29 is active, and acid while item 25 or 29
                    // is active.
                    if (IsLava(tile) && !Inv.IsActive(24) && !Inv.IsActive(29))
                    {
                        DamagePlayer(2, true);
                        Sounds.Play(20, false);
                        hit = true;
                        break;
                    }
                    if (IsAcid(tile) && !Inv.IsActive(25) && !Inv.IsActive(29))
                    {
                        DamagePlayer(5, true);
                        Sounds.Play(19, false);
                        hit = true;
                        break;
                    }
                }
            }
        }
        // Contact uses the plain body size, not the widened terrain box.
        EnemyContact(p, w, h);
        // In form 2 with physics on, the column the body faces is tested. Cells with a tile whose
        // B2 high bit is set are cleared. Only that bit is removed from B2, so its enemy-slot bits
        // stay.
        if (p.Form == 2 && PhysicsOn)
        {
            // This is the column just outside the body on the side it faces, kept inside the map:
            // facing 1 looks left, and any other facing looks right.
            int col = p.Facing == 1 ? Math.Max(p.X - 1, 0) : Math.Min(p.X + FormW[2], MapW - 1);
            bool broke = false;
            for (int y = 0; y < FormH[2]; y++)
            {
                int idx = (p.Y + y) * MapW + col;
                if (idx < Map.Count && Map.Tile(idx) != 0 && (Map.B2(idx) & 0x80) != 0)
                {
                    Map.SetTile(idx, 0);
                    Map.SetB2(idx, (byte)(Map.B2(idx) & 0x7f));
                    broke = true;
                }
            }
            // One sound plays for the whole column, picked at random from two, however many cells
            // broke.
            if (broke)
                Sounds.PlayAt(Random.Next() % 2 == 0 ? 0 : 62, 0, -850, false);
        }
        // The exit is a 6 by 6 cell box. Any overlap with the body sets play state 2, and the test
        // is skipped in network play.
        if (Header.ExitOpen != 0 && !NetActive)
        {
            Rect body = new Rect(p.X, p.Y, w, h);
            Rect exit = new Rect(Header.ExitX, Header.ExitY, 6, 6);
            if (!body.Intersect(exit).IsEmpty)
                p.PlayState = 2;
        }
    }

    /// <summary>Damage from the first live enemy found around the player.</summary>
    private void EnemyContact(PlayerState p, int w, int h)
    {
        // The scan covers the body plus a one-cell border, clamped at the map's top and left
        // edges. For example, a 4 by 4 body at (10,5) scans columns 9 to 14 and rows 4 to 9.
        int top = Math.Max(p.Y - 1, 0);
        int left = Math.Max(p.X - 1, 0);
        for (int y = 0; y < h + 2; y++)
        {
            for (int x = 0; x < w + 2; x++)
            {
                int idx = (top + y) * MapW + left + x;
                // An index past the map count ends the whole scan.
                if (idx > Map.Count)
                    return;
                if (idx < Map.Count)
                {
                    // The low seven bits of B2 give an enemy slot. Slot 0 means no enemy, and only
                    // enemies in state 1 count.
                    int slot = Map.B2(idx) & 0x7f;
                    if (slot != 0 && slot < Enemies.Length && Enemies[slot].State == 1)
                    {
                        EnemyRecord e = Enemies[slot];
                        // Against a form-0 player, type 48 only counts in scan columns 1 to 4.
                        // Found in any other column, it ends the scan without damage.
                        if (e.Type == 48 && p.Form == 0 && (x < 1 || x > 4))
                            return;
                        // The first live enemy found ends the scan whether or not it hurts, so at
                        // most one enemy deals contact damage per call. An enemy with no type
                        // deals 0.
                        if (EnemyContactHurts(e))
                            DamagePlayer(TypeOf(e)?.TouchDmg ?? 0, false);
                        return;
                    }
                }
            }
        }
    }

    private void PlayerPickups()
    {
        if (!LevelGfxReady)
            return;
        PlayerState p = Player;
        for (int y = 0; y < FormH[p.Form]; y++)
        {
            for (int x = 0; x < FormW[p.Form]; x++)
            {
                int idx = (p.Y + y) * MapW + p.X + x;
                // The low six bits of B3 hold the item icon, and each body cell is collected on
                // its own.
                if (idx < Map.Count && (Map.B3(idx) & 0x3f) != 0)
                {
                    Collect(idx);
                    // Icons 26 and 19 stay in the map, so they act again on every pass over them.
                    // Other icons are removed from B3, keeping its top two bits, erased from the
                    // automap, and their level object slot is emptied.
                    int icon = Map.B3(idx) & 0x3f;
                    if (icon != 26 && icon != 19)
                    {
                        Map.SetB3(idx, (byte)(Map.B3(idx) & 0xc0));
                        MapPlot(p.X + x, p.Y + y, 2, 2, 0);
                        Sounds.PlayAt(10, 0, -600, false);
                        int slot = FindLevelObject(p.X + x, p.Y + y);
                        if (slot >= 0)
                        {
                            // In network play, slots below the level file's object count are
                            // reported as taken.
                            if (NetActive && slot < LevelFile.ObjectCount)
                                NetObjectTaken(slot);
                            Objects[slot].Kind = 0;
                        }
                    }
                }
            }
        }
    }

    /// <summary>Apply the item in a map cell; what cannot be taken stays in the cell.</summary>
    private void Collect(int idx)
    {
        // KeepRest writes a leftover amount into B1's low seven bits and keeps its high bit.
        void KeepRest(int rest)
            => Map.SetB1(idx, (byte)((Map.B1(idx) & 0x80) | (rest & 0x7f)));

        PlayerState p = Player;
        int kind = Map.B3(idx) & 0x3f;
        int amount = Map.B1(idx) & 0x7f;
        switch (kind)
        {
            // Kinds 1 to 8 are counted items capped at 999. For example, 990 held plus 20 in the
            // cell gives 999, with 11 left in the cell.
            case >= 1 and <= 8:
            {
                int total = Inv.Count[kind] + amount;
                if (total > 999)
                {
                    Inv.Count[kind] = 999;
                    KeepRest(total - 999);
                }
                else
                {
                    Inv.Count[kind] = total;
                    KeepRest(0);
                }
                Sounds.Play(kind switch
                {
                    1 => 165,
                    2 => 167,
                    3 => 168,
                    4 => 169,
                    5 => 170,
                    6 => 171,
                    7 => 172,
                    _ => 166,
                }, false);
                break;
            }
            // For these kinds the owned flag is set and the count rises by one, whatever the cell
            // amount, and nothing is left behind.
            case 17 or 20 or 23 or 24 or 25 or (>= 27 and <= 32):
                Inv.Owned[kind] = 1;
                Inv.Count[kind]++;
                KeepRest(0);
                Sounds.Play(kind switch
                {
                    17 => 177,
                    20 => 176,
                    23 or 24 or 25 => 178,
                    27 => 189,
                    28 => 188,
                    29 => 183,
                    30 => 182,
                    31 => 185,
                    _ => 186,
                }, false);
                break;
            // Kind 18 adds the whole cell amount with no cap.
            case 18:
                Inv.Count[18] += amount;
                KeepRest(0);
                Sounds.Play(207, false);
                Sounds.Play(173, false);
                break;
            case 19:
                Sounds.Play(180, false);
                break;
            // Energy refills only up to MaxEnergy. For example, 80 of 100 with 50 in the cell adds
            // 20 and leaves 30.
            case 21:
            {
                int room = Math.Max(0, p.MaxEnergy - p.Energy);
                int used = Math.Min(amount, room);
                p.Energy += used;
                KeepRest(amount - used);
                Sounds.Play(124, false);
                Sounds.Play(174, false);
                break;
            }
            // Kind 22 raises MaxEnergy toward 220 and leaves what did not fit in the cell. Energy
            // rises by the full amount within the new maximum. For example, max 200 with 30 in the
            // cell grows to 220, energy rises by up to 30, and 10 remains.
            case 22:
            {
                // A maximum already above 220 grows by zero instead of shrinking.
                int grow = Math.Min(amount, 220 - p.MaxEnergy);
                if (grow < 0)
                    grow = 0;
                p.MaxEnergy += grow;
                p.Energy = Math.Min(p.Energy + amount, p.MaxEnergy);
                KeepRest(amount - grow);
                Sounds.Play(206, false);
                Sounds.Play(175, false);
                break;
            }
            // Kind 26 starts platforms, and its extra sound plays only if at least one platform
            // changed.
            case 26:
                if (ActivatePlatforms())
                    Sounds.Play(69, false);
                Sounds.Play(179, false);
                break;
        }
    }

    private bool ActivatePlatforms()
    {
        // Sets flag 8 on each platform that is in use, has Attacking set and lacks the flag, and
        // reports whether any changed.
        bool any = false;
        foreach (EnemyRecord t in Platforms)
        {
            if (t.State != 0 && t.Attacking != 0 && (t.Flags & 8) == 0)
            {
                t.Flags |= 8;
                any = true;
            }
        }
        return any;
    }

    // ==================================================================
    //  Gameplay flow: game modes and generated levels
    // ==================================================================

    /// <summary>True while the loaded level was generated rather than read from disk.</summary>
    public bool LevelGenerated { get; private set; }

    /// <summary>
    /// Let the frontend choose Es Fendis or a procedural game.
    /// </summary>
    public void ChooseMode()
    {
        // The host returns the chosen mode. A procedural choice without a game object falls
        // through to the normal path.
        GameModeChoice choice = host.ChooseGameMode();
        if (choice.Kind == GameModeKind.Procedural && choice.Game != null)
        {
            StartProcedural(choice.Game, choice.Resume);
            // After a start, PauseCount drops by one but not below 0.
            PauseCount = Math.Max(0, PauseCount - 1);
            return;
        }

        // Every non-procedural choice first leaves procedural mode, which restores the normal form
        // limits.
        EndProcedural();
        if (choice.Kind == GameModeKind.Cancel)
        {
            RealGame = false;
            // Cancel keeps PauseCount at 1 or more and returns to the title screen.
            PauseCount = Math.Max(1, PauseCount);
            TitleScreen();
            return;
        }
        // GameSelect reports whether a game was started. The movie and play state 5 apply only
        // when that start is world 1 level 1.
        if (GameSelect())
        {
            if (World == 1 && Level == 1)
            {
                Player.PlayState = 5;
                PlayMovie("2w1.avi");
            }
            PauseCount = Math.Max(0, PauseCount - 1);
            Sounds.Play(141, false);
        }
    }

    /// <summary>The active procedural source, or null for normal ES levels.</summary>
    public IProceduralGame Procedural { get; private set; }

    /// <summary>Enter a procedural game, resuming its snapshot if asked.</summary>
    public void StartProcedural(IProceduralGame game, bool resume)
    {
        // The first-visit flag is taken up front and decides both the starting stats and the
        // briefing movie.
        bool firstVisit = game.IsNew;
        Procedural = game;
        SnapshotPrefix = game.SavePrefix;
        Difficulty = game.Difficulty;
        RealGame = true;
        LevelGfxReady = true;
        UpdateFormsForStage();

        // A new level is built when no resume is asked or the snapshot fails to load. A loaded
        // snapshot skips the build and the save that follows it.
        if (!resume || !LoadSnapshot(true))
        {
            World = game.World;
            Level = game.Level;
            LoadGenerated(game.BuildLevel(), true);
            // A first visit sets fixed starting stats and records them as the world start. Later
            // visits restore that saved world start.
            if (firstVisit)
            {
                Player.Weapon = 1;
                Player.Energy = 100;
                Player.MaxEnergy = 100;
                Inv.Count[1] = 100;
                SaveWorldStart();
            }
            else
            {
                RestoreProcWorldStart();
            }
            SaveSnapshot(false);
        }
        // The weapon cursors are zero-based and follow the player's weapons, whether restored or
        // newly set.
        WeaponCursor = Math.Max(0, Player.Weapon - 1);
        AltWeaponCursor = Math.Max(0, Player.AltWeapon - 1);
        HudFullRedraw = true;
        if (firstVisit && game.PlaysBriefings)
        {
            Player.PlayState = 5;
            // The movie name follows the world number; for example, world 3 gives 2w3.avi.
            PlayMovie("2w" + World + ".avi");
        }
    }

    /// <summary>Return to Es Fendis and the original level names.</summary>
    public void EndProcedural()
    {
        Procedural = null;
        SnapshotPrefix = "";
        UpdateFormsForStage();
    }

    private void UpdateFormsForStage()
    {
        // Sets the first world in which forms 1 and 2 can be used. Normal play sets worlds 2 and
        // 3. Procedural play sets world 1 once the stage reaches 2 or 3, and 99 otherwise.
        int stage = Procedural?.Stage ?? 0;
        FormMinWorld[1] = Procedural == null ? 2 : stage >= 2 ? 1 : 99;
        FormMinWorld[2] = Procedural == null ? 3 : stage >= 3 ? 1 : 99;
    }

    private void RestoreProcWorldStart()
    {
        WorldStart start = ProcWorldStart;
        // A stored energy of 0 is handled as no saved start: default stats apply, and the weapon
        // and inventory stay as they are.
        if (start.Energy == 0)
        {
            Player.Energy = 100;
            Player.MaxEnergy = 100;
            Inv.Count[1] = 100;
            return;
        }
        Player.Weapon = start.Weapon;
        Player.Energy = start.Energy;
        Player.MaxEnergy = start.MaxEnergy;
        Player.AltWeapon = start.Weapon;
        Inv.CopyFrom(start.Inventory);
    }

    /// <summary>Load the level the player is on: generated or on disk.</summary>
    private void LoadCurrentLevel()
    {
        // Procedural levels are rebuilt with fullReset false, so energy and inventory carry over.
        // Otherwise the current file is reloaded, or W01L01.THL when none is set.
        if (Procedural != null)
            LoadGenerated(Procedural.BuildLevel(), false);
        else
            LoadLevel(CurrentLevelFile.Length > 0
                ? CurrentLevelFile : "W01L01.THL", false);
    }

    /// <summary>
    /// Generated levels show their own title when it is not empty; otherwise the planet name and
    /// level number are shown.
    /// </summary>
    public string LevelLabel => LevelGenerated && GeneratedTitle.Length > 0
        ? GeneratedTitle
        : $"{PlanetName(World)} - Level {Level}";

    /// <summary>
    /// Load a generated level: no file, no solution record, and an exact
    /// enemy count.
    /// </summary>
    public void LoadGenerated(LevelData data, bool fullReset)
    {
        CurrentLevelFile = "";
        LevelGenerated = true;
        GeneratedTitle = data.Title;

        // The header is loaded from a zeroed 98-byte block, and only the fields below are then set
        // from the level data.
        Header.Load(new byte[98]);
        Header.Version = LevelFileVersion;
        Header.StartX = data.StartX;
        Header.StartY = data.StartY;
        Header.ExitX = data.ExitX;
        Header.ExitY = data.ExitY;
        Header.TileSheet = data.TileSheet;
        Header.Background = data.Background;
        SetMapSize(data.Width, data.Height);
        // Cells are copied up to the smaller of the data length and the map size, so extra data is
        // dropped.
        int cells = Math.Min(data.Cells.Length, Map.ByteSize);
        data.Cells.AsSpan(0, cells).CopyTo(Map.Data);

        // activity windows for generated levels, like the original's
        // screen-based loading: bosses and enemies near the start come
        // live, the rest wait until the player is close
        foreach (EnemyRecord e in Enemies) e.Read(new byte[50]);
        // Every enemy slot is zeroed and the reserve emptied before the new enemies are placed.
        EnemyReserve.Clear();
        int viewW = ViewWidthCells;
        int sx = data.StartX, sy = data.StartY;
        // keep a few slots free; the rest of the enemies wait in the
        // reserve and are promoted as play approaches.
        int slot = 1;
        // Bosses sort first, then other enemies by distance from the start, with vertical distance
        // counted double. For example, an enemy 10 cells right and 3 down scores 16.
        foreach (EnemyRecord wanted in data.Enemies
            .OrderBy(t => EnemyTypeIsBoss(t.Type) ? 0 : Math.Abs(t.X - sx) + 2 * Math.Abs(t.Y - sy)))
        {
            // While the slot number is below 94, a boss, or an enemy within three view widths of
            // the start horizontally, goes into the next live slot from 1 up. Every other enemy is
            // copied into the reserve.
            if (slot < 94 && (EnemyTypeIsBoss(wanted.Type) || Math.Abs(wanted.X - sx) < 3 * viewW))
            {
                Enemies[slot++].CopyFrom(wanted);
                continue;
            }
            EnemyRecord r = new EnemyRecord();
            r.CopyFrom(wanted);
            EnemyReserve.Add(r);
        }

        PlayerState gen = new PlayerState();
        gen.Read(data.PlayerRecord);
        // A full reset takes the whole player record from the level and clears the inventory.
        if (fullReset)
        {
            Player.Read(data.PlayerRecord);
            Inv.Clear();
        }
        else
        {
            // a fresh departure: inventory and energy carry over,
            // direction and form come from the new level
            int oldForm = Player.Form;
            Player.Facing = gen.Facing;
            Player.Form = gen.Form;
            Player.LastDir = gen.LastDir;
            // Form weapons are reset only when the new level changes the form.
            if (Player.Form != oldForm)
                SetFormWeapons(Player.Form);
        }

        // Platforms and objects past the level's lists are cleared with zeroed records of 50 and
        // 18 bytes.
        for (int i = 0; i < Platforms.Length; i++)
        {
            if (i < data.Platforms.Count)
                Platforms[i].CopyFrom(data.Platforms[i]);
            else
                Platforms[i].Read(new byte[50]);
        }
        for (int i = 0; i < Objects.Length; i++)
        {
            if (i < data.Objects.Count)
                Objects[i].CopyFrom(data.Objects[i]);
            else
                Objects[i].Read(new byte[18]);
        }

        objectsMissing = false;
        PostLoad(true);
        // a fresh level gets the difficulty scaling; a restored one
        // keeps what the snapshot held
        if (LevelGfxReady && Header.SavedFlag == 0)
            ApplyDifficulty();
        // Music restarts for the current world and level once loading is done.
        host.StopMusic();
        host.StartLevelMusic(World, Level);
    }

    /// <summary>
    /// Types 56 and above are never treated as bosses here.
    /// </summary>
    private static bool EnemyTypeIsBoss(int type)
        => type < 56 && EnemyTypeTable.IsBossType(type);

    /// <summary>
    /// The difficulty scaling for the un-activated enemies in a
    /// freshly-loaded level: wrong-difficulty creatures are dropped,
    /// easy mode cuts the rest to a third, and the parscore budget is
    /// topped up with their points.
    /// </summary>
    private void ApplyDifficultyToReserve(int mask, ref int par)
    {
        // Empty records, and those whose DiffMask shares any bit with the mask, are removed before
        // the rest are scaled.
        EnemyReserve.RemoveAll(t => t.State == 0
            || (mask & t.DiffMask) != 0);
        foreach (EnemyRecord t in EnemyReserve)
        {
            if (Difficulty == 0)
            {
                // Easy mode divides HP by three and keeps at least 1. For example, 10 becomes 3,
                // and 5 becomes 1 because 5/3 is 1.
                int r = t.Hp / 3;
                t.Hp = r < 2 ? 1 : r;
            }
            // For types other than 1 and 6, each HP point adds PointsPerHit to par.
            if (t.Type != 1 && t.Type != 6)
                par += t.Hp * Header.PointsPerHit;
            if (EnemyTypeIsBoss(t.Type))
            {
                // waiting bosses count too - the exit waits for them
                Header.BossCount++;
                Header.ExitOpen = 0;
            }
        }
    }

    private void MarkReserveTypes()
    {
        // Marks the types of waiting enemies in state 1 as used, counting only types below 56.
        foreach (EnemyRecord t in EnemyReserve)
            if (t.State == 1 && t.Type < 56)
                enemyTypeUsed[t.Type] = true;
    }

    /// <summary>
    /// Activate reserve enemies as the player approaches, and retire
    /// distant ones back to the reserve. A compatibility layer over the
    /// original's screen-based loading - quiet enemies only.
    /// </summary>
    private void UpdateEnemyReserve()
    {
        // Runs only in generated single-player levels, and only on every fourth frame.
        if (!LevelGenerated || NetActive || (FrameCounter & 3) != 0)
            return;
        // Distances are measured between centres. For example, a body 4 wide at X 10 has its
        // centre at column 12.
        int px = Player.X + FormW[Player.Form] / 2;
        int py = Player.Y + FormH[Player.Form] / 2;
        int halfW = ViewWidthCells / 2, halfH = ViewHeightCells / 2;
        // active enemies outside the window go back to waiting. The
        // landing enemy hands its slot back; an established enemy
        // parks - unless it is what the player is fighting, or owns
        // a shot still in the air.
        for (int slot = 1; slot < EnemyCount; slot++)
        {
            EnemyRecord t = Enemies[slot];
            if (t.State == 0) continue;
            int dx = Math.Abs(t.X + t.W / 2 - px);
            int dy = Math.Abs(t.Y + t.H / 2 - py);
            // Enemies within half the view plus the park margin on both axes are left alone.
            if (dx <= halfW + ReserveParkX && dy <= halfH + ReserveParkY)
                continue;
            if (t.State == 3)
            {
                t.State = 0;
            }
            else if (t.State == 1 && !(TypeOf(t)?.IsBoss ?? false)
                && t.Attacking == 0 && !ShotOwnedBy(slot))
            {
                // The enemy's map occupancy is removed before its slot is freed, and its reserve
                // copy has flags 1 and 32 cleared.
                EnemyOccupancy(slot, false, true);
                EnemyRecord r = new EnemyRecord();
                r.CopyFrom(t);
                r.Flags &= ~33;
                EnemyReserve.Add(r);
                t.State = 0;
                // Pending moves for the slot are zeroed so the next occupant does not start with
                // them.
                enemyNewX[slot] = enemyNewY[slot] = 0;
            }
        }
        // wake close enemies only while more than six slots are free,
        // and at most six per pass, so they cannot all open fire on the
        // same frame.
        int freeSlots = 0;
        // Waking stops once only six slots are left free.
        for (int slot = 1; slot < EnemyCount; slot++)
            if (Enemies[slot].State == 0) freeSlots++;
        // ReserveFreeSlots serves both as the number of slots kept free and as the cap on enemies
        // woken per pass.
        int bringLimit = ReserveFreeSlots;
        int brought = 0;
        // The reserve is walked in order. A record that is too far away, or whose spot is blocked,
        // is skipped and keeps waiting.
        for (int i = 0; i < EnemyReserve.Count && freeSlots > bringLimit && brought < bringLimit; i++)
        {
            EnemyRecord t = EnemyReserve[i];
            int dx = Math.Abs(t.X + t.W / 2 - px);
            int dy = Math.Abs(t.Y + t.H / 2 - py);
            if (dx > halfW + ReserveBringX || dy > halfH + ReserveBringY || !ReserveSpotClear(t))
                continue;
            // The lowest slot from 1 that is empty and owns no shot in flight is taken, so a woken
            // enemy never picks up a live shot's owner number.
            int slot = 1;
            while (Enemies[slot].State != 0 || ShotOwnedBy(slot)) slot++;
            if (slot >= EnemyCount) break;
            Enemies[slot].CopyFrom(t);
            // The enemy is prepared, its pending moves cleared and its cells marked in the map
            // before it leaves the reserve.
            EnemyPrepare(Enemies[slot], true);
            enemyNewX[slot] = enemyNewY[slot] = 0;
            EnemyOccupancy(slot, true, true);
            // i is stepped back after the removal so the record that shifts into this index is not
            // skipped.
            EnemyReserve.RemoveAt(i--);
            freeSlots--;
            brought++;
        }
    }

    private bool ShotOwnedBy(int enemy)
    {
        // Any shot not in state 0 whose owner is this slot counts.
        foreach (ShotRecord s in Shots)
            if (s.State != 0 && s.Owner == enemy)
                return true;
        return false;
    }

    private bool ReserveSpotClear(EnemyRecord t)
    {
        PlayerState p = Player;
        // The enemy's box must not overlap the player's body. Each of its cells must also lie
        // inside the map with no enemy slot in B2.
        if (t.X < p.X + FormW[p.Form] && p.X < t.X + t.W
            && t.Y < p.Y + FormH[p.Form] && p.Y < t.Y + t.H)
            return false;
        for (int y = t.Y; y < t.Y + t.H; y++)
            for (int x = t.X; x < t.X + t.W; x++)
                if (x < 0 || y < 0 || x >= MapW || y >= MapH
                    || (Map.B2(Map.Index(x, y)) & 0x7f) != 0)
                    return false;
        return true;
    }

    // generated levels keep their title and reserve in the snapshot
    private byte[] GeneratedSnapshotBlock()
    {
        // Layout: a 4-byte magic, a 16-bit little-endian title length, the UTF-8 title, a 32-bit
        // little-endian reserve count, then 50 bytes per record. For example, a 5-byte title and 2
        // records take 4+2+5+4+100 = 115 bytes.
        byte[] title = System.Text.Encoding.UTF8.GetBytes(GeneratedTitle);
        byte[] r = new byte[4 + 2 + title.Length + 4 + EnemyReserve.Count * 50];
        Span<byte> s = r.AsSpan();
        GeneratedMagic.CopyTo(s);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16LittleEndian(s[4..], (ushort)title.Length);
        title.CopyTo(s[6..]);
        int o = 6 + title.Length;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(s[o..], EnemyReserve.Count);
        o += 4;
        foreach (EnemyRecord t in EnemyReserve)
        {
            t.Write(s.Slice(o, 50));
            o += 50;
        }
        return r;
    }

    private bool ReadGeneratedSnapshotBlock(ReadOnlySpan<byte> r)
    {
        // The reserve is emptied first, so a rejected block leaves no waiting enemies.
        EnemyReserve.Clear();
        // A block shorter than 10 bytes, or without the magic, marks the level as not generated
        // and clears its title.
        if (r.Length < 10 || !r[..4].SequenceEqual(GeneratedMagic))
        {
            LevelGenerated = false;
            GeneratedTitle = "";
            return false;
        }
        int titleLen = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(r[4..]);
        GeneratedTitle = System.Text.Encoding.UTF8.GetString(r.Slice(6, titleLen));
        int o = 6 + titleLen;
        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(r[o..]);
        o += 4;
        // Records are read only while a full 50 bytes remain, so a short block loads fewer records
        // than its count.
        for (int i = 0; i < count && o + 50 <= r.Length; i++, o += 50)
        {
            EnemyRecord t = new EnemyRecord();
            t.Read(r.Slice(o, 50));
            EnemyReserve.Add(t);
        }
        LevelGenerated = true;
        return true;
    }

    // ==================================================================
    //  Drawing services used by the cross-platform frontend
    // ==================================================================

    public bool ViewObjectsActive { get; set; }

    private Rect PlayfieldClip => new Rect(0, 0, ViewWidthPx, ViewHeightPx);

    /// <summary>
    /// Draw a named sprite strip at cell coordinates (map-relative),
    /// on the playfield, clipped at the view.
    /// </summary>
    public Rect DrawSpriteCells(IndexedImage strip, int cellX, int cellY,
        int wCells, int hCells, int frame, byte[] remap)
    {
        // A null strip or an empty size draws nothing and returns an empty rect.
        if (strip == null || wCells <= 0 || hCells <= 0)
            return default;
        // The scene op keeps map-pixel coordinates (cells times S), while the blit uses screen
        // pixels relative to the camera. For example, cell 20 with camera 15 and S 8 draws at x
        // 40.
        SceneAdd(new SceneOp(SceneOpKind.Sprite, 0, 0, strip,
            cellX * S, cellY * S, wCells * S, hCells * S, frame, remap,
            0, 0, false, false, 0, 0));
        Screen.Clip = PlayfieldClip;
        Rect b = Screen.BlitFrameRemap(strip,
            (cellX - CamX) * S, (cellY - CamY) * S,
            wCells * S, hCells * S, frame, remap);
        // The clip is narrowed to the playfield for the blit and then reset to the whole screen.
        Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
        return b;
    }

    /// <summary>Draw a sprite frame at a pixel position on the playfield.</summary>
    public Rect DrawSpritePixels(IndexedImage strip, int px, int py,
        int wPx, int hPx, int frame, byte[] remap)
    {
        if (strip == null || wPx <= 0 || hPx <= 0)
            return default;
        SceneAdd(new SceneOp(SceneOpKind.Sprite, 0, 0, strip,
            px, py, wPx, hPx, frame, remap,
            0, 0, false, false, 0, 0));
        Screen.Clip = PlayfieldClip;
        // px and py are map pixels; the camera's cell position is scaled by S to move into screen
        // space.
        Rect b = Screen.BlitFrameRemap(strip,
            px - CamX * S, py - CamY * S, wPx, hPx, frame, remap);
        Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
        return b;
    }

    public void DrawPopupNumber(int value, int x, int y, int digits,
        bool alt, bool zeroPad = false)
    {
        // x and y are screen pixels. A number whose 8-pixel height would reach the bottom of the
        // view is not drawn, and the scene op stores the position shifted by the camera.
        if (y + 8 >= ViewHeightPx)
            return;
        SceneAdd(new SceneOp(SceneOpKind.Number, 0, 0, null,
            x + CamX * S, y + CamY * S, digits, 0, value, null,
            0, 0, alt, zeroPad, 0, 0));
        Screen.Clip = PlayfieldClip;
        Art.Text.DrawNumber(Screen, value, x, y, digits, alt, zeroPad, true);
        Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
    }

    /// <summary>
    /// The automap surface has one pixel per map cell.
    /// </summary>
    public void MapPlot(int x, int y, int w, int h, byte color = 0)
        => MapSurface.FillRect(x, y, w, h, color);

    /// <summary>
    /// Cells outside the map are ignored.
    /// </summary>
    private void MapPlotCell(int x, int y, byte color)
    {
        if (x >= 0 && x < MapW && y >= 0 && y < MapH)
            MapSurface.Pixels[y * MapW + x] = color;
    }

    private void DrawTiles()
    {
        // Opens the frame's scene record, then paints every visible cell starting from the camera
        // corner.
        SceneBegin();
        int camX = CamX, camY = CamY;
        for (int row = 0; row < ViewHeightCells; row++)
        {
            for (int col = 0; col < ViewWidthCells; col++)
            {
                int idx = (camY + row) * MapW + camX + col;
                int tile = Map.Tile(idx);
                DrawCell(tile, col, row, camX, camY);
                // visible tiles are painted into the automap and marked seen
                if (tile != 0 && (Map.B3(idx) & 0x80) == 0)
                {
                    // Cells with the B2 high bit set get colour 53 only while item 31 is active;
                    // all others get 69.
                    bool fg = (Map.B2(idx) & 0x80) != 0
                        && Inv.IsActive(31);
                    MapPlotCell(camX + col, camY + row, (byte)(fg ? 53 : 69));
                    Map.SetB1(idx, (byte)(Map.B1(idx) | 0x80));
                }
            }
        }
        // The exit sprite is drawn only in play state 0, with the exit open and no network game.
        if (SessionActive && Player.PlayState == 0 && Header.ExitOpen != 0 && !NetActive)
            DrawSpriteCells(Art.Exit, Header.ExitX, Header.ExitY, 6, 6, 0, Art.Tints.Identity);
    }

    /// <summary>Offset into the background art for a level cell.</summary>
    private int BackgroundOffset(int sx, int sy, int camX, int camY, IndexedImage bg)
    {
        // A scrolling background follows the camera: rows move one pixel per camera cell, and
        // columns by Parallax times camX, halved. A fixed background uses the cell position alone,
        // scaled by S.
        if (ScrollingBackground)
            return (S * sy + camY) * bg.Width
                + ((Parallax * camX) >> 1) + S * sx;
        return (bg.Width * sy + sx) * S;
    }

    /// <summary>
    /// Twice the spare background width per scrollable cell, truncated. For example, S 8, 30 view
    /// cells and 130 map cells give (640 - 240) / 100 * 2 = 8, so each camera cell moves the
    /// background 4 pixels.
    /// </summary>
    private int Parallax => (short)Math.Truncate(
        (double)(640 - S * ViewWidthCells) / (MapW - ViewWidthCells) * 2);

    private void DrawCell(int tile, int sx, int sy, int camX, int camY)
    {
        IndexedImage bg = Art.Background;
        IndexedImage ti = Art.TileSheet;
        byte[] screen = Screen.Pixels;
        int screenWidth = Screen.Width;
        // Each cell is S by S pixels written straight into the screen buffer at its view position.
        int screenOff = sy * S * screenWidth + sx * S;
        int bgOff = BackgroundOffset(sx, sy, camX, camY, bg);
        // For tile 0 at S 8 the background offset is rounded down to a multiple of 4, and tile 250
        // takes its background 4 pixels further on.
        if (tile == 0 && S == 8)
            bgOff &= ~3;
        if (tile == 250)
            bgOff += 4;
        int tilesPerRow = ti.Width / S;
        // The tile sheet is a grid of S-pixel tiles. For example, S 8 and a 128-wide sheet hold 16
        // per row, so tile 35 starts at row 2, column 3.
        int tileOff = (tile / tilesPerRow) * ti.Width * S
            + (tile % tilesPerRow) * S;
        // Tiles 0, 255 and 250 show only background. Other tiles draw their nonzero pixels over
        // it, and pixel value 0 lets the background through.
        bool opaque = tile is 0 or 255 or 250;
        byte[] bgPix = bg.Pixels, tiPix = ti.Pixels;
        for (int y = 0; y < S; y++)
        {
            int d = screenOff + y * screenWidth;
            int b = bgOff + y * bg.Width;
            int t = tileOff + y * ti.Width;
            for (int x = 0; x < S; x++)
            {
                // Background reads past the end of the art give colour 0.
                byte px = (uint)(b + x) < (uint)bgPix.Length ? bgPix[b + x] : (byte)0;
                if (opaque) { screen[d + x] = px; continue; }
                byte fg = tiPix[t + x];
                screen[d + x] = fg != 0 ? fg : px;
            }
        }
    }

    private void DrawObjects()
    {
        int camX = CamX, camY = CamY;
        for (int r = 0; r < ViewHeightCells; r++)
        {
            for (int c = 0; c < ViewWidthCells; c++)
            {
                // Each visible cell with an icon in B3 draws a 2 by 2 object sprite, using the
                // icon as its frame, and marks the automap with colour 16.
                int icon = Map.B3((camY + r) * MapW + camX + c) & 0x3f;
                if (icon == 0) continue;
                // While a scene is recording, the sprite is tagged with its level object slot, or
                // 0 when none matches. The tag is reset after the loop.
                if (sceneOpen)
                {
                    int slot = FindLevelObject(camX + c, camY + r);
                    SceneTag(slot >= 0 ? EntityObject | slot : 0, 0);
                }
                DrawSpriteCells(Art.Objects, camX + c, camY + r,
                    2, 2, icon, Art.Tints.Identity);
                MapPlot(camX + c, camY + r, 2, 2, 16);
            }
        }
        SceneTag(0, 0);
        SceneObjectsAround(camX, camY);
    }

    /// <summary>Redraw the foreground layer over sprites.</summary>
    private void DrawForeground()
    {
        SceneForeground();
        int camX = CamX, camY = CamY;
        IndexedImage ti = Art.TileSheet;
        int tilesPerRow = ti.Width / S;
        for (int r = 0; r < ViewHeightCells; r++)
        {
            for (int c = 0; c < ViewWidthCells; c++)
            {
                int idx = (camY + r) * MapW + camX + c;
                // Only cells with the B3 bit 0x40 are redrawn, with tile colour 0 transparent,
                // over whatever was drawn after DrawTiles.
                if ((Map.B3(idx) & 0x40) == 0) continue;
                int tile = Map.Tile(idx);
                Screen.Clip = PlayfieldClip;
                Screen.BlitTransparent(ti, tile % tilesPerRow * S, tile / tilesPerRow * S,
                    S, S, c * S, r * S, 0);
                Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
                if (tile != 0)
                {
                    // Foreground cells use automap colour 129 while item 32 is active, and 69
                    // otherwise.
                    MapPlotCell(camX + c, camY + r, (byte)(Inv.IsActive(32) ? 129 : 69));
                    Map.SetB1(idx, (byte)(Map.B1(idx) | 0x80));
                }
            }
        }
    }

    private void DrawFps()
    {
        long now = Clock();
        fpsCount++;
        // The shown count is updated once Clock has advanced 1000 since the last update, using the
        // frames counted in between.
        if (now - fpsSecond >= 1000)
        {
            fpsShown = fpsCount; fpsCount = 0; fpsSecond = now;
        }
        Art.Text.DrawNumber(Screen, fpsShown, 152, 0, 2, true, true, true);
    }

    /// <summary>Present a completed frame.</summary>
    private void Present()
    {
        int dx = 0, dy = 0;
        if (ShakeRequest != 0)
        {
            // On the first shaking frame, the frame count is set from the request mod 100, at
            // least 2. The request is then replaced by its tenth, clamped to 2..16. For example,
            // 305 gives 5 frames with offsets 0 to 15.
            if (shakeFrames == 0)
            {
                shakeFrames = Math.Max(2, ShakeRequest % 100);
                ShakeRequest = Math.Clamp(ShakeRequest / 10, 2, 16);
            }
            dx = Random.Next() % ShakeRequest;
            dy = Random.Next() % ShakeRequest;
            // The request clears after the last frame, so a later request starts a new count.
            if (--shakeFrames == 0) ShakeRequest = 0;
        }
        ShakeOffset = (dx, dy);
        // The HUD is drawn before the scene closes and before listeners are told the frame is
        // done.
        DrawHud();
        SceneEnd();
        FramePresented?.Invoke();
    }

    private void DrawHud()
    {
        int hudY = ViewHeightPx;
        GlyphText text = Art.Text;
        Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
        // The clip is reset to the full screen even when nothing is drawn.
        if (!LevelGfxReady || !SessionActive) return;

        int cells = Inv.Count[18];
        int charge = Player.Energy;
        // A change in the cell count forces a full redraw, because greyed cells are only ever
        // drawn over the art and never removed.
        if (cells != hudCellsDrawn) HudFullRedraw = true;
        if (HudFullRedraw)
        {
            Screen.FillRect(0, hudY, Screen.Width, HudHeight, 0);
            Screen.BlitFrame(Art.Energy, 0, hudY, 320, 34, 0);
            // The boss panel is clipped at the bottom of the HUD.
            Screen.Clip = new Rect(0, 0, Screen.Width, hudY + HudHeight);
            Screen.BlitFrame(Art.BossEnergy, 0, hudY + 35, 320, 34, 0);
            Screen.Clip = new Rect(0, 0, Screen.Width, Screen.Height);
        }
        // Each warning sound plays once, when energy drops below 60 or below 30 compared with the
        // value last drawn.
        if (charge < 60 && hudChargeDrawn >= 60) Sounds.Play(26, false);
        if (charge < 30 && hudChargeDrawn >= 30) Sounds.Play(25, false);
        if (charge != hudChargeDrawn || HudFullRedraw)
        {
            DrawBar(hudY + 15, charge, false);
            text.DrawNumber(Screen, charge, 149, hudY + 18, 3, true, true, true);
        }
        hudChargeDrawn = charge;
        text.DrawNumber(Screen, Player.Score, 7, hudY + 18, 6, false, true, true);
        if (cells != hudCellsDrawn || HudFullRedraw)
        {
            // Cell slots from 5 down to the cell count are greyed. For example, 3 cells greys
            // slots 3, 4 and 5, and 6 or more greys none.
            for (int i = 5; i >= cells && i >= 0; i--)
                Screen.BlitFrame(Art.UnavailableEnergyCell,
                    60 + 12 * i, hudY + 16, 12, 12, 0);
            hudCellsDrawn = cells;
        }

        if (BossShown == 0)
        {
            // With no boss shown, a full redraw shows 0 and blanks the bar area.
            if (HudFullRedraw)
            {
                text.DrawNumber(Screen, 0, 149, hudY + 53, 3, true, true, true);
                Screen.FillRect(191, hudY + 50, 110, 6, 0);
            }
        }
        else
        {
            EnemyRecord boss = Enemies[BossShown];
            // Remaining boss HP is HP minus damage, not below 0, and the bar is capped at 220.
            int left = Math.Max(0, boss.Hp - boss.Damage);
            EnemyType type = TypeOf(boss);
            // The boss name is drawn on every call, fitted into a 138 by 16 box.
            if (type != null) text.DrawTextFit(Screen, type.Name, 3, hudY + 47, 138, 16, false);
            if (left != hudBossHpDrawn || HudFullRedraw)
            {
                text.DrawNumber(Screen, left, 149, hudY + 53, 3, true, true, true);
                DrawBar(hudY + 50, Math.Min(left, 220), true);
                hudBossHpDrawn = left;
            }
        }
        // Cleared last, so every part above sees the same redraw request.
        HudFullRedraw = false;
    }
}
