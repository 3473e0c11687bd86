/*
 * Turns typed codewords into cheat effects, plays a random idle sound once the clock has run past
 * a minute since the last reset, and answers the box-against-map collision queries that MoveSteps
 * strings together into step-by-step movement with sliding, slope climbing and a final clamp to
 * the map. The network half runs a session over an INetLink: NetHost and NetJoin both call
 * NetReset first and only then set NetMode, NetStartGame stitches the shared level from two
 * segment files, NetRespawn places the player on a random platform, and NetTick exchanges state
 * each frame and puts pooled objects, remote bombs and remote fire back into the local game. The
 * link, NetMode, the remote slots, the pools and PauseCount are shared by all of these.
 */
using Thexder.Core.Assets;

namespace Thexder.Core.Game;

internal sealed partial class ThexderGame
{
    // ---- Codewords ---------------------------------------
    public bool ApplyCodeword(string word)
    {
        PlayerState p = Player;
        // Any word not listed returns false and leaves the HUD alone. Every matched word falls
        // through to the shared redraw flag and returns true.
        switch (word)
        {
            // Energy is capped at 220, so 210 + 25 gives 220, not 235.
            case "sol-pumpmeup": p.Energy = Math.Min(p.Energy + 25, 220); break;
            case "sol-moreammo":
            case "sol-muchoammo":
            {
                // WeaponCursor is zero-based and inventory slots are one higher, so cursor 0
                // affects slot 1. Both ammo words mark the weapon owned, then add 10 or 100 up to
                // 999.
                int w = WeaponCursor + 1;
                Inv.Owned[w] = 1;
                Inv.Count[w] = Math.Min(Inv.Count[w] + (word == "sol-moreammo" ? 10 : 100), 999); break;
            }
            case "sol-morestuff":
            {
                // The cursor is clamped into EquipmentList's bounds, so a stale cursor picks the
                // first or last entry instead of throwing. Item 18 gains 1 up to 6, and any other
                // item gains 2 up to 999.
                int e = ItemType.EquipmentList[Math.Clamp(EquipmentCursor, 0, ItemType.EquipmentList.Length - 1)];
                Inv.Owned[e] = 1;
                Inv.Count[e] = e == 18 ? Math.Min(Inv.Count[e] + 1, 6) : Math.Min(Inv.Count[e] + 2, 999); break;
            }
            case "sol-diehard":
                // This is the same slot 18 with the same cap of 6, whatever the equipment cursor
                // points at.
                Inv.Count[18] = Math.Min(Inv.Count[18] + 1, 6); break;
            case "sol-switcheroo":
                ActivatePlatforms(); break;
            case "sol-warp1": p.Speed = 1; break;
            case "sol-warp2": p.Speed = 2; break;
            case "sol-offwego": FormMinWorld[1] = 1; break;
            case "sol-tanksforthememories": FormMinWorld[2] = 1; break;
            // This word toggles PhysicsOn between 0 and 1. With 0, MoveSteps lets the player pass
            // through walls, because noClip is then true.
            case "k9c7m5": p.PhysicsOn = p.PhysicsOn == 0 ? 1 : 0;  break;
            case "sol-howfast": ShowFps = true;  break;
            case "sol-nofps": ShowFps = false;  break;
            case "sol-instantexit": p.PlayState = 2; break;
            default: return false;
        }
        HudFullRedraw = true;
        return true;
    }

    // ---- Demo / idle handling -------------------------------------------

    private void IdleTaunt()
    {
        long now = Clock.Invoke();
        // If the time since idleSince is 60000 or less, nothing happens. Past that, idleSince is
        // reset at the end even when no sound plays, so at most one sound plays per interval.
        if (now - idleSince <= 60000) return;
        if (SessionActive && Player.PlayState == 0)
        {
            // Residues 0 and 1 both give sound 33, so it comes up twice as often as any other.
            // Residue 10 falls to the default 29.
            int sound = (Random.Next() % 11) switch
            {
                0 or 1 => 33,
                2 => 30,
                3 => 31,
                4 => 150,
                5 => 35,
                6 => 36,
                7 => 151,
                8 => 38,
                9 => 37,
                _ => 29
            };
            Sounds.Play(sound, loop: false);
        }
        idleSince = now;
    }

    // ------------------------------------------------------------------ movement collision

    public int CellBlocked(int index, bool checkEnemy, bool raw)
    {
        // The index is wrapped first. Anything still at or past Map.Count reads as open (0), so
        // map edges must be caught by the callers' own bounds tests.
        index = Map.Wrap16(index);
        if (index >= Map.Count) return 0;
        // With raw the tile value itself is returned, so any nonzero tile blocks. Otherwise
        // IsSolid reduces the cell to 0 or 1.
        int blocked = raw ? Map.Tile(index) : (Map.IsSolid(index) ? 1 : 0);
        if (checkEnemy)
        {
            // The low seven bits of B2 hold an enemy id. A live enemy (State 1) ORs its id into
            // the result, so an empty cell holding enemy 5 returns 5 and counts as blocked.
            int id = Map.B2(index) & 0x7F;
            if (id != 0 && id < Enemies.Length && Enemies[id].State == 1)
                blocked |= id;
        }
        return blocked;
    }

    /// <summary>
    /// Cells are stored row-major, MapW cells per row.
    /// </summary>
    private bool Blocked(int x, int y, bool checkEnemy, bool raw) => CellBlocked(y * MapW + x, checkEnemy, raw) != 0;

    /// <summary>
    /// Checks column x-1 beside each of the h rows. A box already at column 0 counts as blocked by
    /// the map edge.
    /// </summary>
    public bool BlockedL(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x < 1) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x - 1, y + i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// The right edge is reached when x + w would pass MapW. With MapW 320 and w 2, x 318 is
    /// blocked. The probed column is x + w, just past the box.
    /// </summary>
    public bool BlockedR(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x >= MapW - w) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x + w, y + i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// Checks row y-1 above each of the w columns. Row 0 counts as blocked by the top edge.
    /// </summary>
    public bool BlockedU(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (y < 1) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x + i, y - 1, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// Checks row y+h below the box. y &gt;= MapH - h means the box's bottom already touches the
    /// map's last row.
    /// </summary>
    public bool BlockedD(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (y >= MapH - h) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x + i, y + h, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// The two loops probe the top row and left column of the box shifted one cell up-left: the
    /// cells it would newly cover. Cell (x-1, y-1) is tested by both.
    /// </summary>
    public bool BlockedUL(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x < 1 || y < 1) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x - 1 + i, y - 1, checkEnemy, raw)) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x - 1, y - 1 + i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// The cells are the top row x+1..x+w and the right column x+w of the box shifted one cell
    /// up-right.
    /// </summary>
    public bool BlockedUR(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x >= MapW - w || y < 1) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x + w - i, y - 1, checkEnemy, raw)) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x + w, y - 1 + i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// The cells are the bottom row x-1..x+w-2 and the left column x-1 of the box shifted one cell
    /// down-left.
    /// </summary>
    public bool BlockedDL(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x < 1 || y >= MapH - h) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x - 1 + i, y + h, checkEnemy, raw)) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x - 1, y + h - i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// The cells are the bottom row and the right column of the box shifted one cell down-right.
    /// </summary>
    public bool BlockedDR(int x, int y, int w, int h, bool checkEnemy, bool raw)
    {
        if (x >= MapW - w || y >= MapH - h) return true;
        for (int i = 0; i < w; i++)
            if (Blocked(x + w - i, y + h, checkEnemy, raw)) return true;
        for (int i = 0; i < h; i++)
            if (Blocked(x + w, y + h - i, checkEnemy, raw)) return true;
        return false;
    }

    /// <summary>
    /// Moves a box up to <paramref name="steps"/> cells in the given direction,
    /// sliding along walls and slopes, then clamps it to the map.
    /// </summary>
    public void MoveSteps(ref int dir, int steps, ref int x, ref int y, int w, int h, bool isPlayer, bool checkEnemy, bool raw)
    {
        // The low four bits of dir combine 1 left, 2 right, 4 up and 8 down, so 5 is up-left, 6
        // up-right, 9 down-left and 10 down-right. Any other value moves nothing unless physics
        // turns it into a fall.
        int move = dir & 15;
        bool physics = Player.PhysicsOn != 0;
        // Under physics anything but a move direction falls, unless the
        // player's first state flag holds it.
        if (physics && move is not (1 or 2 or 4 or 5 or 6 or 8 or 9 or 10)
            && (!isPlayer || (Player.StateFlags & 1u) == 0u))
            move = 8;
        bool plane = isPlayer && Player.Form == 1;
        // Only the sideways and diagonal cases test canMove. Straight up and down run for every
        // box.
        bool canMove = !isPlayer || Player.Form == 1 || Player.MoveEnable != 0;
        bool noClip = isPlayer && !physics;

        switch (move)
        {
            case 1:
            case 2:
                if (canMove)
                    for (int i = 0; i < steps; i++)
                    {
                        bool left = move == 1;
                        int dx = left ? -1 : 1;
                        // When the side is open, or the player is no-clipping, the box takes one
                        // step. A form-0 player under physics then drops a cell if nothing is
                        // below, so walking follows slopes down one cell per step.
                        if (!(left ? BlockedL(x, y, w, h, checkEnemy, raw) : BlockedR(x, y, w, h, checkEnemy, raw)) || noClip)
                        {
                            x += dx;
                            if (isPlayer && physics && Player.Form == 0 && !BlockedD(x, y, w, h, checkEnemy, raw))
                                y++;
                        }
                        else if (isPlayer)
                        {
                            // When the side is blocked, the player tries to climb diagonally up a
                            // slope. Form 1 also tries diagonally down, and otherwise calls
                            // PlaneStuck. The break there leaves the step loop, while continue
                            // goes on to the next step.
                            bool upBlocked = left ? BlockedUL(x, y, w, h, checkEnemy, raw) : BlockedUR(x, y, w, h, checkEnemy, raw);
                            if (Player.Form == 1)
                            {
                                bool downBlocked = left ? BlockedDL(x, y, w, h, checkEnemy, raw) : BlockedDR(x, y, w, h, checkEnemy, raw);
                                if (!upBlocked) { x += dx; y--; continue; }
                                if (!downBlocked) { x += dx; y++; continue; }
                                PlaneStuck(ref dir, ref x, ref y, w, h, checkEnemy, raw);
                                break;
                            }
                            // Other player forms only climb up, and a successful climb clears
                            // Falling. A non-player box simply stays put against the wall for the
                            // remaining steps.
                            if (!upBlocked) { x += dx; y--; Player.Falling = 0; }
                        }
                    }
                break;
            case 4:
                for (int i = 0; i < steps; i++)
                {
                    if (!BlockedU(x, y, w, h, checkEnemy, raw) || noClip)
                    {
                        y--;
                    }
                    else
                    {
                        // Hitting a ceiling during a form-0 jump pushes JumpCount past jumpMax.
                        if (isPlayer && Player.Form == 0 && Player.Jumping != 0)
                            Player.JumpCount = jumpMax + 1;
                        if (plane)
                        {
                            // Form 1 deflects off a ceiling diagonally, trying up-left before
                            // up-right.
                            if (!BlockedUL(x, y, w, h, checkEnemy, raw)) { x--; y--; }
                            else if (!BlockedUR(x, y, w, h, checkEnemy, raw)) { x++; y--; }
                            else { PlaneStuck(ref dir, ref x, ref y, w, h, checkEnemy, raw); break; }
                        }
                    }
                }
                break;
            case 8:
                for (int i = 0; i < steps; i++)
                {
                    // Falling stops at the floor for every box except form 1, which slides
                    // diagonally down-left first, then down-right.
                    if (!BlockedD(x, y, w, h, checkEnemy, raw) || noClip)
                    {
                        y++;
                    }
                    else if (plane)
                    {
                        if (!BlockedDL(x, y, w, h, checkEnemy, raw)) { x--; y++; }
                        else if (!BlockedDR(x, y, w, h, checkEnemy, raw)) { x++; y++; }
                        else { PlaneStuck(ref dir, ref x, ref y, w, h, checkEnemy, raw); break; }
                    }
                }
                break;
            case 5:
            case 6:
                if (canMove)
                    for (int i = 0; i < steps; i++)
                    {
                        bool left = move == 5;
                        int dx = left ? -1 : 1;
                        // An up-diagonal step falls back to a pure sideways step, then to a pure
                        // up step, rewriting dir to 1/2 or 4. The local move is not changed, so
                        // later steps of this call still try the diagonal first. The whole of dir
                        // is overwritten, dropping any bits above the low four.
                        if (!(left ? BlockedUL(x, y, w, h, checkEnemy, raw) : BlockedUR(x, y, w, h, checkEnemy, raw)) || noClip)
                        {
                            y--;
                            x += dx;
                        }
                        else if (!(left ? BlockedL(x, y, w, h, checkEnemy, raw) : BlockedR(x, y, w, h, checkEnemy, raw)))
                        {
                            x += dx;
                            dir = left ? 1 : 2;
                        }
                        else if (!BlockedU(x, y, w, h, checkEnemy, raw))
                        {
                            y--;
                            dir = 4;
                        }
                        else if (plane)
                        {
                            PlaneStuck(ref dir, ref x, ref y, w, h, checkEnemy, raw);
                            break;
                        }
                    }
                break;
            case 9:
            case 10:
                if (canMove)
                    for (int i = 0; i < steps; i++)
                    {
                        bool left = move == 9;
                        int dx = left ? -1 : 1;
                        // A down-diagonal step falls back the same way to sideways (dir 1/2) or
                        // straight down (dir 8).
                        if (!(left ? BlockedDL(x, y, w, h, checkEnemy, raw) : BlockedDR(x, y, w, h, checkEnemy, raw)) || noClip)
                        {
                            y++;
                            x += dx;
                        }
                        else if (!(left ? BlockedL(x, y, w, h, checkEnemy, raw) : BlockedR(x, y, w, h, checkEnemy, raw)))
                        {
                            x += dx;
                            dir = left ? 1 : 2;
                        }
                        else if (!BlockedD(x, y, w, h, checkEnemy, raw))
                        {
                            y++;
                            dir = 8;
                        }
                        else
                        {
                            // When all three are blocked, form 1 clears Jumping and calls
                            // PlaneStuck. Any other box tries to climb the up-diagonal on the same
                            // side.
                            if (plane)
                            {
                                Player.Jumping = 0;
                                PlaneStuck(ref dir, ref x, ref y, w, h, checkEnemy, raw);
                                break;
                            }
                            if (!(left ? BlockedUL(x, y, w, h, checkEnemy, raw) : BlockedUR(x, y, w, h, checkEnemy, raw)))
                            {
                                x += dx;
                                y--;
                            }
                        }
                    }
                break;
        }

        // The final clamp holds the box inside the map even after no-clip steps. With MapW 320 and
        // w 3, x ends at 317 at most.
        if (x > MapW - w) x = MapW - w;
        if (x < 0) x = 0;
        if (y > MapH - h) y = MapH - h;
        if (y < 0) y = 0;
    }

    public ValueTuple<int, int> MoveBox(int x, int y, int dir, int steps, int w, int h, bool checkEnemy, bool raw)
    {
        // Runs as a non-player on copies: no no-clip and no canMove gate, but physics can still
        // turn an odd direction into a fall. Any dir rewrite is discarded.
        int dirCopy = dir;
        MoveSteps(ref dirCopy, steps, ref x, ref y, w, h, false, checkEnemy, raw);
        return (x, y);
    }

    /// <summary>
    /// Is any cell of the rectangle solid? Edges outside the map read as solid.
    /// </summary>
    public bool AreaSolid(int x, int y, int w, int h)
    {
        // Unlike CellBlocked, cells outside the map count as solid and enemies are ignored. A box
        // with w or h of 0 or less returns false.
        for (int yy = y; yy < y + h; yy++)
            for (int xx = x; xx < x + w; xx++)
                if (xx < 0 || xx >= MapW || yy < 0 || yy >= MapH ||
                    Map.IsSolid(yy * MapW + xx))
                    return true;
        return false;
    }

    public int NetMode { get; private set; } // 0 = none, 1 = host, 3 = client
    public bool NetActive => NetMode != 0;
    public NetGameParameters NetParameters { get; private set; }
    /// <summary>
    /// Without a link the local id reads as 0.
    /// </summary>
    public int NetLocalId => netLink?.LocalId ?? 0;

    public event Action<string>? NetEnded;
    public event Action? NetStarted;
    public event Action<string, string>? NetChatReceived;
    public event Action<string>? NetGameWon;
    public event Action? NetPlayersChanged;

    public void NetHost(INetLink link, NetGameParameters parameters)
    {
        // The reset runs before the new link is stored, so the old session is torn down first.
        // NetMode becomes 1 only after the level is built, and stays 0 during NetStartGame.
        NetReset();
        netLink = link;
        NetParameters = parameters;
        NetStartGame(parameters.GameNumber);
        NetMode = 1;
    }

    public void NetJoin(INetLink link, IEnumerable<(int Id, string Name)> players)
    {
        // The players passed in are registered only after the new link is stored, because
        // NetPlayerJoined ignores calls without a link or for the local id.
        NetReset();
        netLink = link;
        foreach ((int id, string name) in players) NetPlayerJoined(id, name);
        NetMode = 3;
        // This increment pairs with the decrement in NetReset, which happens only while NetMode is
        // 3. Setting the mode and raising the count together keeps them balanced.
        PauseCount++;   // hold the local simulation until the host's segment lands
        // The setup request carries no payload, since the writer callback writes nothing.
        NetSend(NetHostId, MsgRequestSetup, static _ => { });
    }

    public void NetPlayerJoined(int id, string name)
    {
        // Calls with no link, for the local id, or for an id already seated are ignored. A new
        // player takes the first slot whose Id is 0. When every slot is taken the player is not
        // seated, but NetPlayersChanged still fires. Names are cut to 20 characters.
        if (netLink == null || id == netLink.LocalId || netRemotes.Any(r => r.Id == id)) return;
        NetRemote? slot = netRemotes.FirstOrDefault(r => r.Id == 0);
        if (slot != null)
        {
            slot.Clear();
            slot.Id = id;
            slot.Name = name.Length > 20 ? name[..20] : name;
            slot.LastHeard = Clock.Invoke();
        }
        NetPlayersChanged?.Invoke();
    }

    public void NetPlayerLeft(int id)
    {
        // Every slot with a matching id is cleared, and an unknown id only raises the event.
        foreach (NetRemote r in netRemotes.Where(r => r.Id == id)) r.Clear();
        NetPlayersChanged?.Invoke();
    }

    public void NetLeave()
    {
        if (netLink == null) return;
        // Only the host tells everyone (target 0) that the session is over before resetting. A
        // client just drops its side.
        if (NetMode == 1)
        {
            NetSend(0, MsgSessionOver, static _ => { });
        }
        NetReset();
    }

    private void NetReset()
    {
        // A live, unfinished procedural run is saved into the continue slot before the procedural
        // level is ended.
        if (Procedural != null)
        {
            if (SessionActive && Player.PlayState == 0) SaveSnapshot(continueSlot: true);
            EndProcedural();
        }
        if (NetMode == 3) PauseCount--;
        NetMode = 0;
        netLink = null;
        netSeq = 0;
        netLocalColour = 0;
        foreach (NetRemote r in netRemotes) r.Clear();
        foreach (NetFire f in netFires) f.Used = false;
        foreach (NetBomb b in netBombs) b.Used = false;
        Array.Clear(netEnemyDeathTick);
        Array.Clear(netObjPresent);
        Array.Clear(netObjGuard);
        // The map has four bytes per cell. Cells whose B2 low seven bits equal 126 get those bits
        // cleared, keeping the top bit.
        for (int i = 0; i < Map.Data.Length / 4; i++)
            if ((Map.B2(i) & 0x7F) == 126)
                Map.SetB2(i, (byte)(Map.B2(i) & 0x80));
    }

    /// <summary>
    /// Drains the link while the client waits for the host's segment.
    /// </summary>
    public void NetPoll()
    {
        // The host drains its link inside NetTick. This call only pumps the client.
        if (NetMode == 3) NetReceive();
    }

    // ---- Network: scoreboard -------------------

    /// <summary>
    /// Local player plus every remote player, highest score first.
    /// </summary>
    public IReadOnlyList<NetScore> NetScores()
    {
        var scores = new List<NetScore>();
        // Without a link the list is empty. The local player is always added first, with colour 0
        // when hosting.
        if (netLink == null) return scores;
        scores.Add(new NetScore(netLink.LocalId, PlayerName, Player.Score,
            NetMode == 1 ? 0 : netLocalColour, true));
        for (int i = 0; i < NetSlots; i++)
        {
            NetRemote r = netRemotes[i];
            if (r.Id != 0)
                scores.Add(new NetScore(r.Id, r.Name, r.Score, NetColourOf(i), false));
        }
        // OrderByDescending is stable, so on a tied score the local entry stays ahead of remotes
        // and remotes keep slot order.
        return scores.OrderByDescending(n => n.Score).ToList();
    }

    /// <summary>Remote positions for the renderer: (id, X, Y, score).</summary>
    internal IReadOnlyList<(int Id, int X, int Y, uint Score)> NetRemotes()
        => netRemotes.Where(r => r.Id != 0)
                     .Select(r => (r.Id, r.Rec.X, r.Rec.Y, r.Score))
                     .ToList();

    public void NetSendChat(int to, string text)
    {
        // Blank text is not sent, longer text is cut to 80 characters, and nothing is sent unless
        // NetMode is 1 or 2.
        if ((NetMode is 1 or 2) && !string.IsNullOrWhiteSpace(text))
        {
            string line = text.Length > 80 ? text[..80] : text;
            NetSend(to, MsgChat, w => w.Write(line));
        }
    }

    // ---- Network: player sprites --------

    private int NetColourOf(int slot) => NetMode == 1 ? slot + 1 : netRemotes[slot].Colour;

    // ---- Network: the shared level ----

    /// <summary>
    /// Builds the shared level: sixteen blocks picked at random from the two
    /// segment files are stitched onto a 320x68 map, and the enemies, objects
    /// and platforms inside each block move along with it.
    /// </summary>
    private void NetStartGame(int gameNumber)
    {
        // Block picks, the enemy and object draws and the tile sheet and background that follow
        // all come from this seed, so the same game number replays the same choices.
        Random.Reseed((uint)gameNumber);
        var seg = new[]
        {
            Thexder.Core.Assets.LevelFile.Load(Path.Combine(dataDirectory, "SEG01.THL")),
            Thexder.Core.Assets.LevelFile.Load(Path.Combine(dataDirectory, "SEG02.THL"))
        };
        NetGameParameters p = NetParameters;
        // The header comes from the first segment file. The map is 320 cells wide and 68 tall,
        // holding two rows of eight 40-cell-wide blocks.
        Header.Load(seg[0].Header);
        SetMapSize(320, 68);
        LevelGenerated = false;
        EnemyReserve.Clear();
        // Live enemies, objects and platforms and both pools are blanked before refilling. Records
        // are read from zeroed 50- and 18-byte buffers.
        foreach (EnemyRecord e in Enemies) { e.State = 0; e.Type = 6; }
        foreach (LevelObject o in Objects) o.Kind = 0;
        foreach (EnemyRecord platform in Platforms) platform.Read(new byte[50]);
        foreach (EnemyRecord o in netEnemyPool) o.Read(new byte[50]);
        foreach (LevelObject o in netObjPool) o.Read(new byte[18]);

        // Each segment file holds 100 enemies, 100 objects and 30 platforms.
        var encs = new EnemyRecord[2][];
        var objs = new LevelObject[2][];
        var plats = new EnemyRecord[2][];
        for (int f = 0; f < 2; f++)
        {
            // Enemy and platform records are 50 bytes and object records 18, read by index from
            // each file's raw block.
            encs[f] = Enumerable.Range(0, EnemyCount).Select(i => Record<EnemyRecord>(seg[f].Enemies, i, 50)).ToArray();
            objs[f] = Enumerable.Range(0, LevelFile.ObjectCount).Select(i => Record<LevelObject>(seg[f].Objects, i, 18)).ToArray();
            plats[f] = Enumerable.Range(0, LevelFile.PlatformCount).Select(i => Record<EnemyRecord>(seg[f].Platforms, i, 50)).ToArray();
        }

        var picked = new List<int>();
        // Enemy numbering starts at 1 in both the pool and Enemies, so index 0 is never filled
        // from a segment.
        int eIdx = 1, oIdx = 0, pIdx = 0;
        for (int slot = 0; slot < 16; slot++)
        {
            int block;
            // Draws repeat until an unused block turns up, giving 16 distinct blocks out of 32.
            do { block = Random.Next() & 31; } while (picked.Contains(block));
            picked.Add(block);
            // Destination slots run eight across and two down. For slot = 11, dstX = 3 * 40 = 120
            // and dstY = ViewHeightCells.
            int dstX = (slot & 7) * 40, dstY = slot < 8 ? 0 : ViewHeightCells;
            // Blocks 0-15 come from the first file and 16-31 from the second. For block 21, file
            // is 1 and blk is 5, so srcX is 200 and srcY is 0.
            int file = block >= 16 ? 1 : 0, blk = block & 15;
            int srcX = (blk & 7) * 40, srcY = blk < 8 ? 0 : ViewHeightCells;
            // The ushort casts treat coordinates as 16-bit values, and the window is 40 cells wide
            // and 34 tall.
            bool InBlock(int x, int y) => (ushort)x - srcX is >= 0 and <= 39 && (ushort)y - srcY is >= 0 and <= 33;

            // Each row copies 40 cells of four bytes. Source and map both use a stride of 320
            // cells.
            for (int yy = 0; yy < ViewHeightCells; yy++)
                Array.Copy(seg[file].Cells, ((srcY + yy) * 320 + srcX) * 4,
                    Map.Data, ((dstY + yy) * 320 + dstX) * 4, 40 * 4);

            // Source enemy 0 is skipped and the pool stops at 99 entries. Positions move by the
            // block's offset: an enemy at (215, 10) in block 21 placed in slot 11 lands at (135,
            // 10 + ViewHeightCells).
            if (p.CreateEnemies)
                for (int i = 1; i < EnemyCount && eIdx <= 99; i++)
                {
                    EnemyRecord e = encs[file][i];
                    if (!InBlock(e.X, e.Y)) continue;
                    netEnemyPool[eIdx].CopyFrom(e);
                    netEnemyPool[eIdx].X = (e.X + dstX - srcX) & 0xFFFF;
                    netEnemyPool[eIdx].Y = (e.Y + dstY - srcY) & 0xFFFF;
                    eIdx++;
                }
            for (int i = 0; i < LevelFile.ObjectCount && oIdx <= 99; i++)
            {
                LevelObject o = objs[file][i];
                if (!InBlock(o.X, o.Y)) continue;
                LevelObject dest = netObjPool[oIdx++];
                dest.CopyFrom(o);
                dest.X = (o.X + dstX - srcX) & 0xFFFF;
                dest.Y = (o.Y + dstY - srcY) & 0xFFFF;
            }
            // Only the first 16 platform records of a file are scanned, and copies stop when
            // Platforms is full.
            for (int i = 0; i < 16 && pIdx < Platforms.Length; i++)
            {
                EnemyRecord plat = plats[file][i];
                if (!InBlock(plat.X, plat.Y)) continue;
                Platforms[pIdx].CopyFrom(plat);
                Platforms[pIdx].X = (plat.X + dstX - srcX) & 0xFFFF;
                Platforms[pIdx].Y = (plat.Y + dstY - srcY) & 0xFFFF;
                pIdx++;
            }
        }
        if (eIdx == EnemyCount) netEnemyPool[EnemyCount].CopyFrom(plats[0][0]);

        // Pick the live enemy set: the requested count first, the rest copied
        // in dead.
        int enemies = Math.Min(p.EnemyCount, eIdx);
        // The live count is capped by what the pool holds and by NetEnemySlots.
        if (enemies > NetEnemySlots) enemies = NetEnemySlots;
        int avail = Enumerable.Range(1, eIdx).Count(k => netEnemyPool[k].State != 0);
        int n = 1;
        // State 42 marks a picked record, and draws repeat until they find one that is live and
        // unpicked. The n - 1 < avail guard ends picking before live records run out, so the draw
        // loop can always finish.
        for (int k = 1; k < enemies && n - 1 < avail; k++)
        {
            int r;
            do { r = Random.Next() % eIdx + 1; }
            while (netEnemyPool[r].State is 0 or 42);
            Enemies[n++].CopyFrom(netEnemyPool[r]);
            netEnemyPool[r].State = 42;
        }
        int extra = 0;
        for (int k = 1; k < eIdx; k++)
        {
            // Picked records get State 1 back in the pool. The remaining live records are appended
            // after the picked ones with State 0, as far as Enemies has room.
            if (netEnemyPool[k].State == 42) { netEnemyPool[k].State = 1; continue; }
            if (netEnemyPool[k].State != 0 && enemies + extra < Enemies.Length)
            {
                Enemies[enemies + extra].CopyFrom(netEnemyPool[k]);
                Enemies[enemies + extra].State = 0;
                extra++;
            }
        }

        // At most 60 objects start live. Picked pool records are reset to Kind 1 afterwards,
        // whatever kind they had, and the rest are appended with Kind 0.
        int pickObjs = Math.Min(oIdx, 60);
        int availObjects = Enumerable.Range(0, oIdx).Count(k => netObjPool[k].Kind != 0);
        for (int k = 0; k < pickObjs && k < availObjects; )
        {
            int r = Random.Next() % oIdx;
            // Kind 42 marks a picked object. A rejected draw retries without advancing k, and k <
            // availObjects ends the loop before the live objects run out.
            if (netObjPool[r].Kind is 0 or 42) continue;
            Objects[k].CopyFrom(netObjPool[r]);
            netObjPool[r].Kind = 42;
            k++;
        }
        extra = 0;
        for (int k = 0; k < oIdx; k++)
        {
            if (netObjPool[k].Kind == 42) { netObjPool[k].Kind = 1; continue; }
            if (netObjPool[k].Kind != 0 && pickObjs + extra < Objects.Length)
            {
                Objects[pickObjs + extra].CopyFrom(netObjPool[k]);
                Objects[pickObjs + extra].Kind = 0;
                extra++;
            }
        }
        // NetTick restores or removes the first 100 objects according to this flag.
        for (int k = 0; k < LevelFile.ObjectCount; k++) netObjPresent[k] = Objects[k].Kind != 0;

        // The tile sheet and background are drawn after all picks, so they also follow the game
        // number.
        Header.TileSheet = Random.Next() % 9;
        Header.Background = Random.Next() % 51;
        // These fields are set before PostLoad and ApplyDifficulty run: world 12, difficulty 4 and
        // an empty level-file name.
        Header.World = 12;
        Header.SavedFlag = 0;
        World = Header.World;
        RealGame = false;
        Difficulty = 4;
        CurrentLevelFile = "";
        objectsMissing = false;
        SessionActive = true;
        LevelGfxReady = true;
        PostLoad(fresh: true);
        ApplyDifficulty();
        PlayerState pl = Player;
        pl.Form = 0;
        pl.Speed = FormSpeed[0];
        pl.StateFlags = 0u;
        Header.ExitOpen = 0;
        pl.Facing = 2;
        pl.Score = 0;
        pl.Energy = 100;
        pl.MaxEnergy = 100;
        HudFullRedraw = true;
        // The player starts in form 0 with 100 energy and no score, and is placed at once on a
        // random platform.
        NetRespawn(instant: true);
    }

    private static T Record<T>(byte[] block, int index, int size) where T : new()
    {
        var item = new T();
        // The slice is size bytes at index * size, and AsSpan throws if the block is too short. A
        // type other than the two handled cases comes back default-constructed.
        Span<byte> record = block.AsSpan(index * size, size);
        switch (item)
        {
            case EnemyRecord e: e.Read(record); break;
            case LevelObject o: o.Read(record); break;
        }
        return item;
    }

    /// <summary>
    /// Moves the player to a random platform and resets the inventory,
    /// keeping the carried ammunition.
    /// </summary>
    private void NetRespawn(bool instant)
    {
        PlayerState pl = Player;
        // Slot-1 ammo is read before Inv.Clear wipes it.
        int carried = Inv.Count[1];
        Inv.Clear();
        // Reseeding from the clock means the spawn platform and every later draw no longer follow
        // the game number. Only the first 16 platforms can be chosen.
        Random.Reseed((uint)Clock.Invoke());
        EnemyRecord spawn = Platforms[Random.Next() & 15];
        // When the form has a transport sprite and the respawn is not instant, facing flips, state
        // flags 4 and 16 are set, and the destination is stored. Otherwise old marks are erased
        // and the player jumps straight to the platform.
        if (!instant && TransportSprite(pl.Form) != null)
        {
            if (pl.Facing == 1) { pl.Facing = 2; pl.Frame = 0; }
            else { pl.Facing = 1; pl.Frame = 5; }
            pl.StateFlags |= 20u;
            transportDestX = spawn.X;
            transportDestY = spawn.Y;
        }
        else
        {
            EraseMarks(pl.X, pl.Y, FormW[pl.Form], FormH[pl.Form]);
            pl.X = spawn.X;
            pl.Y = spawn.Y;
        }
        // Form 2 always gets 10 in slot 6 and 25 in slot 1. Other forms keep the carried slot-1
        // ammo, up to 100.
        if (pl.Form == 2)
        {
            Inv.Count[6] = 10; Inv.Count[1] = 25; pl.Weapon = 6;
        }
        else { Inv.Count[1] = Math.Min(carried, 100); pl.Weapon = 1; }
        // Both cursors are one below the weapon slot, matching ApplyCodeword: weapon 6 gives
        // cursor 5.
        WeaponCursor = AltWeaponCursor = pl.Weapon - 1;
        pl.PlayState = 0;
        pl.AltWeapon = 0;
        Sounds.Play(141, loop: false);
        // Clears the top bit of B1 in every cell before the map surface is wiped and redrawn.
        for (int i = 0; i < Map.Count; i++)
            Map.SetB1(i, (byte)(Map.B1(i) & 0x7F));
        MapSurface.Clear(0);
        HudFullRedraw = true;
    }

    /// <summary>
    /// Escape during a network game: costs 10 points and respawns the player
    /// on another platform.
    /// </summary>
    public void NetEscape()
    {
        if (NetMode is 1 or 2)
        {
            // Costs 10 points, floored at zero: 25 becomes 15 and 7 becomes 0.
            Player.Score = Player.Score >= 10 ? (uint)((int)Player.Score - 10) : 0;
            NetRespawn(instant: false);
        }
    }

    /// <summary>
    /// Runs each frame in a session: exchanges state over the link, restores
    /// hosted objects, and replays remote fire and bombs.
    /// </summary>
    private void NetTick()
    {
        if (netLink == null || NetMode == 0) return;
        // Every 41 frames the player list is refreshed and a winner is checked.
        if (FrameCounter % 41 == 0)
        {
            NetPlayersChanged?.Invoke();
            NetCheckWinner();
        }
        // The host reads before sending world state and checks timeouts. A client sends its own
        // state first, then reads.
        if (NetMode == 1)
        {
            NetReceive();
            NetSendWorldState();
            NetCheckTimeouts();
        }
        else
        {
            NetSendClientState();
            NetReceive();
        }
        if (netLink == null) return; // a packet may have ended the session

        // Objects present in the pool are put back on the map and marked;
        // absent ones are taken off.
        for (int i = 0; i < LevelFile.ObjectCount; i++)
        {
            LevelObject o = Objects[i];
            if (netObjPresent[i])
            {
                // Object i is refilled from pool record i. Its type goes into the low six bits of
                // B3 (keeping the top two) and its amount into the low seven bits of B1 (keeping
                // the top bit). The index check skips positions off the map.
                if (o.Kind == 0)
                {
                    o.CopyFrom(netObjPool[i]);
                    int p = Map.Index(o.X, o.Y);
                    if (p >= 0 && p < Map.Count)
                    {
                        Map.SetB3(p, (byte)((Map.B3(p) & 0xC0) | (o.Type & 0x3F)));
                        Map.SetB1(p, (byte)((Map.B1(p) & 0x80) | (o.Amount & 0x7F)));
                    }
                    o.Kind = 1;
                }
            }
            else if (o.Kind == 1)
            {
                o.Kind = 0;
                int p = Map.Index(o.X, o.Y);
                if (p >= 0 && p < Map.Count) Map.SetB3(p, (byte)(Map.B3(p) & 0xC0));
            }
        }

        // Entries from other players are replayed. Every entry is marked unused afterwards, so
        // each received bomb or shot runs at most once.
        foreach (NetBomb b in netBombs)
        {
            if (b.Used && b.Owner != netLink.LocalId) SpawnBomb(b.X, b.Y, b.Type);
            b.Used = false;
        }
        foreach (NetFire f in netFires)
        {
            if (f.Used && f.Owner != netLink.LocalId) ExecuteRemoteFire(f);
            f.Used = false;
        }
    }
}
