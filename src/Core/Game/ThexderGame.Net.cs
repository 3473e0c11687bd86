/*
 * Runs network multiplayer, along with the falling of level objects and the moving platforms.
 * Local fires and bombs go into fixed pools through NetQueueFire and NetQueueBomb. A client sends
 * them with NetSendClientState and the host with NetSendWorldState, together with the enemy
 * position changes in enemyNewX/Y/Dir and a bit field of which objects are present. NetReceive
 * drains the link, skips stale packets and dispatches by message type: OnClientState runs in mode
 * 1, OnWorldState in mode 2, and a setup message in mode 3 switches the game to mode 2. Every
 * Write helper must keep the field order of its matching Read code. ObjectsFall and
 * UpdatePlatforms move cells on the map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Thexder.Core.Assets;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

sealed partial class ThexderGame
{
    // ===================================================================================
    //  Network multiplayer
    //
    //  The host runs the game and sends the world state to every client: all ships with
    //  their scores and colours, the queued fires, the enemy position changes, which
    //  objects are present and the queued bombs.  Each client sends the host its own ship
    //  and score together with the same fire, enemy, object and bomb data.
    // ===================================================================================

    /// <summary>Replays a fire made by another player, seen from that player's ship and view.</summary>
    void ExecuteRemoteFire(NetFire fire)
    {
        // Id 0 marks an empty slot, so a fire whose owner is 0 never finds a ship and is ignored.
        NetRemote remote = netRemotes.FirstOrDefault(r => r.Id == fire.Owner && r.Id != 0);
        // The shot type must lie between 0 and 40 and be defined in ShotTypes before it is
        // replayed.
        if (remote == null || fire.Type < 0 || fire.Type >= 41 || !ShotTypes[fire.Type].Defined)
            return;
        PlayerState ship = remote.Rec;
        // Rebuilds the camera as the remote player would see it: the ship sits (ViewWidthCells -
        // 4) / 2 cells from the left edge and 14 rows from the top. The clamps keep the view
        // inside the map, so with ship.X = 3 the camera X becomes 0.
        int camX = Math.Clamp(ship.X - (ViewWidthCells - 4) / 2, 0, MapW - ViewWidthCells);
        int camY = Math.Clamp(ship.Y - 14, 0, MapH - ViewHeightCells);
        // Shooter 127 is the value NetAutoAim uses for a remote target. It is mapped to 126, the
        // occupant code that NetStampRemoteMarks writes, and both the raw and the mapped values
        // are passed on.
        int shooter = fire.Shooter == 127 ? 126 : fire.Shooter;
        // Fire coordinates travel divided by S, so multiplying here restores them only to a
        // multiple of S.
        ExecuteShot(ship, camX, camY, fire.Type, fire.Shooter, shooter, fire.Target,
            (short)(fire.Tx * S), (short)(fire.Ty * S), fire.Owner);
    }

    /// <summary>Queues a local fire for the next state message; false when the queue is full.</summary>
    bool NetQueueFire(int type, int shooter, int target, int x, int y)
    {
        // The pool has a fixed size and this takes the first free entry. When every entry is Used
        // the fire is not sent, and the method returns false.
        NetFire fire = netFires.FirstOrDefault(e => !e.Used);
        if (fire == null)
            return false;
        fire.Used = true;
        fire.Type = type;
        fire.Shooter = shooter;
        fire.Target = target;
        // Dividing by S keeps the coordinate small enough for the 16-bit field that WriteFires
        // writes.
        fire.Tx = x / S;
        fire.Ty = y / S;
        // Owner is the local link id, or 0 when there is no link, and ExecuteRemoteFire never
        // replays owner 0.
        fire.Owner = netLink?.LocalId ?? 0;
        return true;
    }

    /// <summary>Queues a local bomb for the next state message.</summary>
    void NetQueueBomb(int x, int y, int type)
    {
        // When the pool is full the bomb is dropped without notice.
        NetBomb bomb = netBombs.FirstOrDefault(e => !e.Used);
        if (bomb == null)
            return;
        bomb.Used = true;
        bomb.X = x;
        bomb.Y = y;
        bomb.Type = type;
        bomb.Owner = netLink?.LocalId ?? 0;
    }

    /// <summary>Removes every remote-ship mark from the map.</summary>
    void NetClearRemoteMarks()
    {
        // The low 7 bits of byte 2 hold an occupant code, and 126 marks a remote ship. Clearing
        // keeps only the top bit of that byte.
        for (int cell = 0; cell < Map.Count; cell++)
        {
            if ((Map.B2(cell) & 127) == 126)
                Map.SetB2(cell, (byte)(Map.B2(cell) & 128));
        }
    }

    /// <summary>Marks the cells covered by each remote ship so they collide like an enemy.</summary>
    void NetStampRemoteMarks()
    {
        foreach (NetRemote remote in netRemotes)
        {
            if (remote.Id == 0 || !remote.HasPosition)
                continue;
            // The stamped box is the FormW by FormH size of the ship's form, measured from its
            // top-left cell.
            int form = FormOfSpriteSet(remote.Rec.SpriteSet);
            for (int y = remote.Rec.Y; y < remote.Rec.Y + FormH[form]; y++)
            {
                for (int x = remote.Rec.X; x < remote.Rec.X + FormW[form]; x++)
                {
                    // Cells outside the map are skipped, so a ship at the map edge is stamped only
                    // in part.
                    if (x < 0 || x >= MapW || y < 0 || y >= MapH)
                        continue;
                    int cell = y * MapW + x;
                    // Only cells with no occupant get the mark, so an occupant already in a cell
                    // is never overwritten.
                    if ((Map.B2(cell) & 127) == 0)
                        Map.SetB2(cell, (byte)((Map.B2(cell) & 128) | 126));
                }
            }
        }
    }

    /// <summary>The form (0, 1 or 2) a sprite set belongs to.</summary>
    static int FormOfSpriteSet(int spriteSet) => spriteSet switch
    {
        1 or 4 or 27 or 30 or 33 or 36 or 46 => 1,
        2 or 5 or 28 or 31 or 34 or 37 or 47 => 2,
        _ => 0,
    };

    /// <summary>
    /// Draws each connected remote ship in the colour of its slot. The draw is tagged with
    /// EntityRemote combined with the slot number, and the tag is reset to 0 afterwards.
    /// </summary>
    void DrawRemotePlayers()
    {
        for (int slot = 0; slot < NetSlots; slot++)
        {
            NetRemote remote = netRemotes[slot];
            if (remote.Id == 0 || !remote.HasPosition)
                continue;
            // A position of exactly (0, 0) counts as not yet placed, so nothing is drawn for it.
            if (remote.Rec.X == 0 && remote.Rec.Y == 0)
                continue;
            SceneTag(EntityRemote | slot, 0);
            DrawPlayerSprite(remote.Rec, Art.Tints.PlayerColour(NetColourOf(slot)));
            SceneTag(0, 0);
        }
    }

    /// <summary>Aims the weapon at the next remote ship inside the scan window, taking turns
    /// between the slots.</summary>
    bool NetAutoAim(int weapon, int scanL, int scanR, int camY, int viewH)
    {
        // The search starts at the slot after the one aimed at last, so repeated calls take turns
        // among the remote ships. The slot index wraps from 9 back to 0.
        int start = netAimSlot;
        do
        {
            if (++netAimSlot > 9)
                netAimSlot = 0;
            NetRemote remote = netRemotes[netAimSlot];
            if (remote.Id != 0 && remote.HasPosition)
            {
                int x = remote.Rec.X;
                int y = remote.Rec.Y;
                // Treats the ship as 4 cells wide and 6 tall and tests whether that box overlaps
                // the scan window, which runs from scanL to scanR across and from camY down viewH
                // rows.
                if (scanL < x + 4 && camY < y + 6 && x < scanR && y < camY + viewH)
                {
                    // Aims at the ship's far edge (x + 4) unless Facing is 1, and at row y + 3,
                    // the middle of its 6 rows.
                    int aimX = Player.Facing != 1 ? x + 4 : x;
                    // Shooter 127 tells ExecuteRemoteFire on other machines that the target was a
                    // remote ship.
                    FireEvent(weapon, 127, 0, aimX * S, (y + 3) * S);
                    return true;
                }
            }
        } while (netAimSlot != start);
        // After a full circle without a hit, netAimSlot is back at start. Stepping back one makes
        // the next call test start first.
        if (--netAimSlot < 0)
            netAimSlot = 9;
        return false;
    }

    /// <summary>
    /// When the host has object regeneration on, a replacement object appears in a free slot with a
    /// guard of 8 before the taken object is marked absent.
    /// </summary>
    void NetObjectTaken(int obj)
    {
        if (NetMode == 1 && (NetParameters?.RegenObjects ?? false))
        {
            int slot = PickFreeObjectSlot();
            netObjPresent[slot] = true;
            netObjGuard[slot] = 8;
        }
        netObjPresent[obj] = false;
    }

    int PickFreeObjectSlot()
    {
        // Reseeding from the current Unix second means that calls made in the same second start
        // from the same seed.
        Random.Reseed((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        for (int tries = 0; tries < 50; tries++)
        {
            // Tries up to 50 random slots, then falls back to the first absent entry. If every
            // entry is present it returns 99.
            int slot = Random.Next() % LevelFile.ObjectCount;
            if (!netObjPresent[slot])
                return slot;
        }
        int free = Array.IndexOf(netObjPresent, false);
        return free >= 0 ? free : 99;
    }

    /// <summary>Applies a received enemy position: brings a dead enemy back from the pool,
    /// or kills a live one when the death bits are set.</summary>
    void NetEnemyUpdate(int index, EnemyRecord rec, int x, int y, ref int dir)
    {
        // Bits 32 and 64 of dir (mask 96) carry a death notice. With neither set, the record is a
        // position update.
        if ((dir & 96) == 0)
        {
            // A non-zero position for an enemy in State 3 revives it. Its data is copied from the
            // first pool record of the same type in State 1, searched from index 1, and pool
            // record 1 is the fallback when none matches.
            if ((x != 0 || y != 0) && rec.State == 3u)
            {
                int source = 1;
                for (int i = 1; i < EnemyCount; i++)
                {
                    if (netEnemyPool[i].State == 1u && netEnemyPool[i].Type == rec.Type)
                    {
                        source = i;
                        break;
                    }
                }
                rec.CopyFrom(netEnemyPool[source]);
                rec.X = x;
                rec.Y = y;
                rec.State = 1u;
            }
        }
        else
        {
            // Only a live enemy (State 1) takes damage, equal to its own Hp. The death bits are
            // then cleared through ref, so the caller sees a plain direction.
            if (rec.State == 1u)
                EnemyDamage(index, rec.Hp);
            dir &= ~96;
        }
    }

    void NetEnemyKilled(int index)
    {
        // Only the host stamps death times, and only for slots that are networked.
        // NetSendWorldState later uses these stamps to regenerate enemies.
        if (NetMode == 1 && index < NetEnemySlots)
            netEnemyDeathTick[index] = Clock();
    }

    /// <summary>Picks a spawn position for a dead enemy from a pool record of the same type.</summary>
    void NetEnemyRegenPosition(int index)
    {
        Random.Reseed((uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        int type = Enemies[index].Type;
        for (int tries = 0; tries < 50; tries++)
        {
            // The candidate slot runs from 2 to EnemyCount + 1, and the Length check drops any
            // candidate past the pool. If 50 tries miss, a linear scan from 0 takes the first
            // match. With no match at all, no position is set.
            int slot = Random.Next() % EnemyCount + 2;
            if (slot < netEnemyPool.Length && netEnemyPool[slot].State == 1u && netEnemyPool[slot].Type == type)
            {
                SetNetPos(index, netEnemyPool[slot].X, netEnemyPool[slot].Y, 0);
                return;
            }
        }
        for (int slot = 0; slot < EnemyCount; slot++)
        {
            if (netEnemyPool[slot].State == 1u && netEnemyPool[slot].Type == type)
            {
                SetNetPos(index, netEnemyPool[slot].X, netEnemyPool[slot].Y, 0);
                return;
            }
        }
    }

    void SetNetPos(int index, int x, int y, int dir)
    {
        // Masks each value to its wire width: x to 9 bits, y to 7 bits and dir to 8 bits. For
        // example, x = 600 is stored as 600 & 511 = 88.
        enemyNewX[index] = x & 511;
        enemyNewY[index] = y & 127;
        enemyNewDir[index] = dir & 255;
    }

    /// <summary>Drops remote players that have not been heard from for two minutes.</summary>
    void NetCheckTimeouts()
    {
        // LastHeard is refreshed in NetReceive for every packet from a known player. Each dropped
        // player raises NetPlayersChanged once.
        long now = Clock();
        foreach (NetRemote remote in netRemotes)
        {
            if (remote.Id != 0 && now > remote.LastHeard + NetKickMs)
            {
                remote.Clear();
                NetPlayersChanged?.Invoke();
            }
        }
    }

    void NetCheckWinner()
    {
        // A limit of zero or less, or missing parameters, turns the win check off.
        int limit = NetParameters?.ScoreLimit ?? 0;
        if (limit <= 0)
            return;
        // The remote leader is tested before the local player. With a limit of 100, a leader at
        // 120 is named winner even when the local score is 150.
        NetRemote leader = netRemotes.Where(r => r.Id != 0).OrderByDescending(r => r.Score).FirstOrDefault();
        string winner = leader != null && leader.Score >= limit ? leader.Name
            : Player.Score >= limit ? PlayerName
            : null;
        if (winner != null)
            NetGameWon?.Invoke(winner);
    }

    /// <summary>Sends a message: type byte, 16-bit sequence number, then the body.</summary>
    void NetSend(int to, byte type, Action<BinaryWriter> body)
    {
        if (netLink == null)
            return;
        // The header is 3 bytes: the type, then the sequence number in little-endian order, which
        // NetReceive reads back as packet[1] | packet[2] << 8.
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
        {
            writer.Write(type);
            writer.Write((ushort)netSeq);
            body(writer);
        }
        // One counter serves every destination. It runs 0 to 30001 and then wraps to 0, and
        // receivers always accept 0, so the wrap never locks them out.
        netSeq = netSeq > 30000 ? 0 : netSeq + 1;
        netLink.Send(to, stream.ToArray());
    }

    void NetSendClientState()
    {
        PlayerState player = Player;
        // The field order must match OnClientState: x as ushort, y, sprite set and frame as bytes,
        // then the score, then fires, enemy positions, objects and bombs.
        NetSend(NetHostId, MsgClientState, w =>
        {
            w.Write((ushort)player.X);
            w.Write((byte)player.Y);
            w.Write((byte)player.SpriteSet);
            w.Write((byte)player.Frame);
            w.Write(player.Score);
            WriteFires(w);
            WriteNetPos(w);
            WriteObjects(w);
            WriteBombs(w);
        });
    }

    void NetSendWorldState()
    {
        PlayerState player = Player;
        long now = Clock();
        // A death tick above 10 is a clock stamp. Once 10000 clock units have passed, the enemy
        // gets a new position and the tick becomes 8. Ticks from 1 to 9 count down by one per
        // send. While a tick is non-zero, OnClientState ignores client death reports for that
        // slot.
        for (int i = 0; i < NetEnemySlots; i++)
        {
            if ((NetParameters?.RegenEnemies ?? false) && netEnemyDeathTick[i] > 10L && now > netEnemyDeathTick[i] + 10000L)
            {
                NetEnemyRegenPosition(i);
                netEnemyDeathTick[i] = 8L;
            }
            else if (netEnemyDeathTick[i] != 0L && netEnemyDeathTick[i] < 10L)
            {
                netEnemyDeathTick[i]--;
            }
        }
        // Object guards count down the same way. While a guard is non-zero, OnClientState will not
        // treat a missing bit from a client as the object being taken.
        for (int i = 0; i < LevelFile.ObjectCount; i++)
        {
            if (netObjGuard[i] != 0 && netObjGuard[i] < 10)
                netObjGuard[i]--;
        }
        NetSend(0, MsgWorldState, w =>
        {
            // The host's own ship goes first with colour 0, and each remote gets its slot number
            // plus 1 as its colour.
            var ships = new List<(int Id, int X, int Y, uint Score, int Frame, int SpriteSet, int Colour)>
            {
                (netLink.LocalId, player.X, player.Y, player.Score, player.Frame, player.SpriteSet, 0),
            };
            for (int slot = 0; slot < NetSlots; slot++)
            {
                NetRemote remote = netRemotes[slot];
                if (remote.Id != 0)
                    ships.Add((remote.Id, remote.Rec.X, remote.Rec.Y, remote.Score, remote.Rec.Frame, remote.Rec.SpriteSet, slot + 1));
            }
            // The field order must match OnWorldState: id, x as ushort, y, score, frame, sprite
            // set and colour. Note that frame comes before sprite set here, unlike in the client
            // message.
            w.Write((byte)ships.Count);
            foreach (var ship in ships)
            {
                w.Write((byte)ship.Id);
                w.Write((ushort)ship.X);
                w.Write((byte)ship.Y);
                w.Write(ship.Score);
                w.Write((byte)ship.Frame);
                w.Write((byte)ship.SpriteSet);
                w.Write((byte)ship.Colour);
            }
            WriteFires(w);
            WriteNetPos(w);
            WriteObjects(w);
            WriteBombs(w);
        });
    }

    void WriteFires(BinaryWriter w)
    {
        // Every Used entry is written, 8 bytes each, with the target coordinates as 16-bit signed
        // values. Entries are not freed here.
        List<NetFire> fires = netFires.Where(f => f.Used).ToList();
        w.Write((byte)fires.Count);
        foreach (NetFire fire in fires)
        {
            w.Write((byte)fire.Owner);
            w.Write((byte)fire.Type);
            w.Write((byte)fire.Shooter);
            w.Write((byte)fire.Target);
            w.Write((short)fire.Tx);
            w.Write((short)fire.Ty);
        }
    }

    void WriteNetPos(BinaryWriter w)
    {
        // Writes a fixed NetEnemySlots entries of 4 bytes each, whether or not anything changed.
        for (int i = 0; i < NetEnemySlots; i++)
        {
            w.Write((ushort)enemyNewX[i]);
            w.Write((byte)enemyNewY[i]);
            w.Write((byte)enemyNewDir[i]);
        }
    }

    void WriteObjects(BinaryWriter w)
    {
        // 13 bytes hold 104 bits, enough for the 100 objects. Object i is bit (i & 7) of
        // byte i >> 3; for i = 10 that is byte 1, value 4.
        byte[] bits = new byte[13];
        for (int i = 0; i < LevelFile.ObjectCount; i++)
        {
            if (netObjPresent[i])
                bits[i >> 3] |= (byte)(1 << (i & 7));
        }
        w.Write(bits);
    }

    void WriteBombs(BinaryWriter w)
    {
        // Each bomb takes 5 bytes: owner, x as ushort, y and type.
        List<NetBomb> bombs = netBombs.Where(b => b.Used).ToList();
        w.Write((byte)bombs.Count);
        foreach (NetBomb bomb in bombs)
        {
            w.Write((byte)bomb.Owner);
            w.Write((ushort)bomb.X);
            w.Write((byte)bomb.Y);
            w.Write((byte)bomb.Type);
        }
    }

    /// <summary>
    /// The host passes the sender's id as ownerOverride, so a client cannot send fires under
    /// another owner. A client passes 0 and keeps the owner the host wrote.
    /// </summary>
    void ReadFires(BinaryReader r, int ownerOverride)
    {
        int count = r.ReadByte();
        for (int n = 0; n < count; n++)
        {
            int owner = r.ReadByte();
            int type = r.ReadByte();
            int shooter = r.ReadByte();
            int target = r.ReadByte();
            int tx = r.ReadInt16();
            int ty = r.ReadInt16();
            // A full pool drops the fire, but its bytes have already been read, so the stream
            // stays aligned for the fields that follow.
            NetFire fire = netFires.FirstOrDefault(e => !e.Used);
            if (fire == null)
                continue;
            fire.Used = true;
            fire.Owner = ownerOverride != 0 ? ownerOverride : owner;
            fire.Type = type;
            fire.Shooter = shooter;
            fire.Target = target;
            fire.Tx = tx;
            fire.Ty = ty;
        }
    }

    void ReadBombs(BinaryReader r, int ownerOverride)
    {
        int count = r.ReadByte();
        for (int n = 0; n < count; n++)
        {
            int owner = r.ReadByte();
            int x = r.ReadUInt16();
            int y = r.ReadByte();
            int type = r.ReadByte();
            // As with fires, a full pool discards the bomb after its bytes are read, which keeps
            // the stream aligned.
            NetBomb bomb = netBombs.FirstOrDefault(e => !e.Used);
            if (bomb == null)
                continue;
            bomb.Used = true;
            bomb.Owner = ownerOverride != 0 ? ownerOverride : owner;
            bomb.X = x;
            bomb.Y = y;
            bomb.Type = type;
        }
    }

    static (int X, int Y, int Dir)[] ReadNetPos(BinaryReader r)
    {
        // BinaryReader throws EndOfStreamException on a short body, and NetReceive catches it.
        var positions = new (int X, int Y, int Dir)[NetEnemySlots];
        for (int i = 0; i < NetEnemySlots; i++)
            positions[i] = (r.ReadUInt16(), r.ReadByte(), r.ReadByte());
        return positions;
    }

    static bool[] ReadObjects(BinaryReader r)
    {
        byte[] bits = r.ReadBytes(13);
        // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so the
        // length is checked here to raise the same exception.
        if (bits.Length < 13)
            throw new EndOfStreamException();
        bool[] present = new bool[LevelFile.ObjectCount];
        for (int i = 0; i < LevelFile.ObjectCount; i++)
            present[i] = (bits[i >> 3] & (1 << (i & 7))) != 0;
        return present;
    }

    /// <summary>Handles every pending message; stale messages from known players are skipped.</summary>
    public void NetReceive()
    {
        // Handles every queued packet in one call unless a session-over or setup message returns
        // early.
        while (netLink != null && netLink.TryReceive(out int from, out byte[] packet))
        {
            // A packet shorter than the 3-byte header is ignored.
            if (packet.Length < 3)
                continue;
            // Packets from unknown senders skip the sequence check and are handled as they come.
            NetRemote remote = netRemotes.FirstOrDefault(r => r.Id == from && r.Id != 0);
            int seq = packet[1] | packet[2] << 8;
            if (remote != null)
            {
                // A packet is stale when its number is not above the last one seen, so with 500
                // last seen, 499 is skipped. Number 0 is always accepted because of the wrap in
                // NetSend. LastHeard is refreshed even for stale packets.
                bool stale = seq != 0 && remote.Seq >= seq;
                remote.Seq = seq;
                remote.LastHeard = Clock();
                if (stale)
                    continue;
            }
            // The reader covers only the body after the 3-byte header.
            using (var reader = new BinaryReader(new MemoryStream(packet, 3, packet.Length - 3)))
            {
                try
                {
                    switch (packet[0])
                    {
                        case MsgSessionOver:
                            // Resets the session and stops at once, so any later packets are not
                            // handled by this call.
                            NetReset();
                            NetEnded?.Invoke("The host ended the network game.");
                            return;
                        case MsgClientState:
                            // Client states matter only to the host, which is mode 1.
                            if (NetMode == 1)
                                OnClientState(from, remote, reader);
                            break;
                        case MsgWorldState:
                            if (NetMode == 2)
                                OnWorldState(reader);
                            break;
                        case MsgChat:
                            // A sender with no known slot is named by its link id.
                            NetChatReceived?.Invoke(remote?.Name ?? $"Player {from}", reader.ReadString());
                            break;
                        case MsgRequestSetup:
                        {
                            NetGameParameters parameters = NetParameters;
                            if (NetMode == 1 && parameters != null)
                            {
                                // Field order and types must match case MsgSetup: three int32 values,
                                // then three booleans.
                                NetSend(0, MsgSetup, w =>
                                {
                                    w.Write(parameters.GameNumber);
                                    w.Write(parameters.EnemyCount);
                                    w.Write(parameters.ScoreLimit);
                                    w.Write(parameters.CreateEnemies);
                                    w.Write(parameters.RegenEnemies);
                                    w.Write(parameters.RegenObjects);
                                });
                            }
                            break;
                        }
                        case MsgSetup:
                            if (NetMode == 3)
                            {
                                // Arguments are evaluated left to right, so the reads follow the
                                // order in which the host wrote the fields.
                                NetParameters = new NetGameParameters(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(),
                                    reader.ReadBoolean(), reader.ReadBoolean(), reader.ReadBoolean());
                                NetStartGame(NetParameters.GameNumber);
                                // Switches from waiting (mode 3) to client (mode 2) and releases
                                // one pause count. The return leaves any remaining packets for the
                                // next call.
                                NetMode = 2;
                                PauseCount--;
                                NetStarted?.Invoke();
                                return;
                            }
                            break;
                    }
                }
                catch (EndOfStreamException)
                {
                }
            }
        }
    }

    /// <summary>Host side: takes a client's ship, fires, enemy deaths, taken objects and bombs.</summary>
    void OnClientState(int from, NetRemote remote, BinaryReader r)
    {
        // The ship fields are always read, even from an unknown sender, so that the fires and
        // other fields after them line up.
        int x = r.ReadUInt16();
        int y = r.ReadByte();
        int spriteSet = r.ReadByte();
        int frame = r.ReadByte();
        uint score = r.ReadUInt32();
        if (remote != null)
        {
            remote.Score = score;
            remote.Rec.X = x;
            remote.Rec.Y = y;
            remote.Rec.SpriteSet = spriteSet;
            remote.Rec.Frame = frame;
            remote.HasPosition = true;
        }
        ReadFires(r, from);
        var positions = ReadNetPos(r);
        for (int i = 0; i < NetEnemySlots; i++)
        {
            // A death the host already holds for a slot wins, and the client's entry for that slot
            // is ignored.
            if ((enemyNewDir[i] & 96) != 0)
                continue;
            var (newX, newY, newDir) = positions[i];
            if ((newDir & 96) == 0)
            {
                // Without death bits, the client's position is taken only when the host's slot is
                // at (0, 0) and the client reports a non-zero position, which is how a revival
                // spreads.
                if (enemyNewX[i] == 0 && enemyNewY[i] == 0 && (newX != 0 || newY != 0))
                    SetNetPos(i, newX, newY, newDir);
            }
            else if (netEnemyDeathTick[i] == 0L)
            {
                // A reported death is accepted only when no death timer is running for the slot.
                // Accepting it starts the timer that regeneration relies on.
                SetNetPos(i, newX, newY, newDir);
                netEnemyDeathTick[i] = Clock();
            }
        }
        bool[] present = ReadObjects(r);
        if (NetParameters?.RegenObjects ?? false)
        {
            for (int i = 0; i < LevelFile.ObjectCount; i++)
            {
                // With regeneration on, an object that the host has present, the client reports
                // missing, and that has no guard, is taken and replaced by one in a free slot.
                if (netObjPresent[i] && !present[i] && netObjGuard[i] == 0)
                {
                    int slot = PickFreeObjectSlot();
                    netObjPresent[slot] = true;
                    netObjGuard[slot] = 8;
                    netObjPresent[i] = false;
                }
            }
        }
        else
        {
            for (int i = 0; i < LevelFile.ObjectCount; i++)
            {
                // Without regeneration, a client can only clear objects and never add them.
                if (!present[i])
                    netObjPresent[i] = false;
            }
        }
        ReadBombs(r, from);
    }

    /// <summary>Client side: takes the host's world state.</summary>
    void OnWorldState(BinaryReader r)
    {
        int count = r.ReadByte();
        for (int n = 0; n < count; n++)
        {
            int id = r.ReadByte();
            int x = r.ReadUInt16();
            int y = r.ReadByte();
            uint score = r.ReadUInt32();
            int frame = r.ReadByte();
            int spriteSet = r.ReadByte();
            int colour = r.ReadByte();
            // The entry for this machine updates only the local colour, since the local ship is
            // simulated here.
            if (id == netLink.LocalId)
            {
                netLocalColour = colour;
                continue;
            }
            // Ids with no matching remote slot are skipped, but their bytes have already been
            // read.
            NetRemote remote = netRemotes.FirstOrDefault(e => e.Id == id && e.Id != 0);
            if (remote != null)
            {
                remote.Rec.X = x;
                remote.Rec.Y = y;
                remote.Rec.Frame = frame;
                remote.Rec.SpriteSet = spriteSet;
                remote.Score = score;
                remote.Colour = colour;
                remote.HasPosition = true;
            }
        }
        ReadFires(r, 0);
        var positions = ReadNetPos(r);
        // The host's enemy positions replace the local ones for every networked slot.
        for (int i = 0; i < NetEnemySlots; i++)
            SetNetPos(i, positions[i].X, positions[i].Y, positions[i].Dir);
        // Object presence is replaced entirely by the host's bit field.
        Array.Copy(ReadObjects(r), netObjPresent, LevelFile.ObjectCount);
        ReadBombs(r, 0);
    }

    /// <summary>Lets level objects fall, sliding off diagonally when straight down is blocked.</summary>
    void ObjectsFall()
    {
        foreach (LevelObject obj in Objects)
        {
            // Objects of Kind 0 do not fall.
            if (obj.Kind == 0)
                continue;
            int cell = Map.Index(obj.X, obj.Y);
            if (cell < 0 || cell >= Map.Count)
                continue;
            // Saves bytes 3 and 1 of the object's cell before anything changes, so a Kind 1 object
            // can carry them to its new cell.
            byte b3 = Map.B3(cell);
            byte b1 = Map.B1(cell);
            // The low 6 bits of byte 3 mark an object in a cell. Clearing them for a Kind 1 object
            // stops it from blocking its own move.
            if (obj.Kind == 1)
                Map.SetB3(cell, (byte)(b3 & 192));
            (int x, int y) = MoveBox(obj.X, obj.Y, 8, 1, 2, 2, false, false);
            // When the object did not drop, or it would land on a cell holding an object, it tries
            // to slide two down and two to the side instead.
            if (y == obj.Y || (Map.B3(Map.Index(x, y)) & 63) != 0)
            {
                (int leftX, int leftY) = ObjectDiagonal(obj.X, obj.Y, -2);
                // A side counts as open only if ObjectDiagonal actually moved both coordinates and
                // the cell it lands on holds no object.
                bool leftOpen = leftX != obj.X && leftY != obj.Y && (Map.B3(Map.Index(leftX, leftY)) & 63) == 0;
                (int rightX, int rightY) = ObjectDiagonal(obj.X, obj.Y, 2);
                bool rightOpen = rightX != obj.X && rightY != obj.Y && (Map.B3(Map.Index(rightX, rightY)) & 63) == 0;
                // When both sides are open, a random value of 15000 or more picks the right side.
                if (leftOpen && rightOpen)
                    (x, y) = Random.Next() >= 15000 ? (rightX, rightY) : (leftX, leftY);
                else if (leftOpen)
                    (x, y) = (leftX, leftY);
                else if (rightOpen)
                    (x, y) = (rightX, rightY);
                else
                    (x, y) = (obj.X, obj.Y);
            }
            if (obj.Kind == 1)
            {
                // Writes the saved low bits of bytes 3 and 1 into the new cell, keeping that
                // cell's top bits. This restores them in place even when the object did not move.
                // A move also clears the old 2 by 2 area.
                int dest = Map.Index(x, y);
                Map.SetB3(dest, (byte)((Map.B3(dest) & 192) | (b3 & 63)));
                Map.SetB1(dest, (byte)((Map.B1(dest) & 128) | (b1 & 127)));
                if (x != obj.X || y != obj.Y)
                    MapPlot(obj.X, obj.Y, 2, 2, 0);
            }
            obj.X = x;
            obj.Y = y;
        }
    }

    /// <summary>The cell two down and two to the side if a 2×2 object fits there, else the
    /// object's own cell.</summary>
    (int X, int Y) ObjectDiagonal(int x, int y, int side)
    {
        // The target is two cells down and two to the side given by side.
        int newX = x + side;
        int newY = y + 2;
        // The 2 by 2 box must stay clear of the right and bottom borders (newX + 2 and newY + 2 at
        // most MapW - 1 and MapH - 1). Moving left it must also keep newX at 1 or more.
        bool outside = side < 0
            ? newX < 1 || newX + 2 > MapW - 1 || newY + 2 > MapH - 1
            : newX == 0 || newX + 2 > MapW - 1 || newY + 2 > MapH - 1;
        if (outside)
            return (x, y);
        for (int row = newY; row < newY + 2; row++)
        {
            for (int col = newX; col < newX + 2; col++)
            {
                int cell = row * MapW + col;
                // The target is blocked by any solid cell, any object bits in byte 3, or any
                // occupant code in byte 2, which includes the 126 marks for remote ships.
                if (Map.IsSolid(cell) || (Map.B3(cell) & 63) != 0 || (Map.B2(cell) & 127) != 0)
                    return (x, y);
            }
        }
        return (newX, newY);
    }

    /// <summary>Moves the platforms, carries the player riding one and pushes, hurts and
    /// bounces back on overlap.</summary>
    void UpdatePlatforms()
    {
        PlayerState player = Player;
        // Until a push changes it, the player may move this frame.
        player.MoveEnable = 1;
        int bodyX = player.X;
        int bodyW = FormW[player.Form];
        int bodyH = FormH[player.Form];
        // Bit 0 of StateFlags marks a transformation. During one the size comes from
        // TransformW/TransformH at index Form * 3 + TransformTarget.
        if ((player.StateFlags & 1u) != 0u)
        {
            int transform = player.Form * 3 + player.TransformTarget;
            bodyW = TransformW[transform];
            bodyH = TransformH[transform];
        }
        // Form 0 outside a transformation is narrowed by one cell on each side. A width of 4
        // starting at X becomes width 2 starting at X + 1. PlayerBodyBox must make the same
        // adjustment.
        if (player.Form == 0 && (player.StateFlags & 1u) == 0u)
        {
            bodyX++;
            bodyW -= 2;
        }

        int riding = -1;
        for (int i = 0; i < Platforms.Length; i++)
        {
            EnemyRecord platform = Platforms[i];
            if (platform.State == 0u)
                continue;
            // An attacking platform stands still unless its Flags include bit 8.
            if (platform.Attacking != 0 && (platform.Flags & 8) == 0)
                continue;
            int oldX = platform.X;
            int oldY = platform.Y;
            platform.AnimTick = (platform.AnimTick + 1) & 65535;
            // AnimTick is a 16-bit counter. A platform of Speed 1 moves only on odd ticks.
            if (platform.Speed == 1 && (platform.AnimTick & 1) == 0)
                continue;
            // Riding is tested before the platform moves: the player's feet must be exactly on the
            // platform's top row and overlap it across. If several platforms match, the last one
            // wins.
            if (PhysicsOn && player.Y + bodyH == platform.Y && bodyX < platform.X + platform.W && platform.X < bodyX + bodyW)
                riding = i;
            MovePlatform(platform);
            // A platform that did not move carries nothing.
            if (riding == i && platform.X == oldX && platform.Y == oldY)
                riding = -1;
        }
        if (riding >= 0)
        {
            EnemyRecord platform = Platforms[riding];
            // The carry step is one less than the platform's Speed, except that Speed 1 still
            // carries by 1. Speed 3, for example, carries by 2.
            int step = platform.Speed;
            if (step != 1)
                step--;
            PushPlayer(platform.Dir, step);
        }

        foreach (EnemyRecord platform in Platforms)
        {
            // The overlap pass runs only after all platforms have moved, and only while physics is
            // on.
            if (platform.State == 0u || !PhysicsOn)
                continue;
            Rect bounds = new Rect(platform.X, platform.Y, platform.W, platform.H);
            Rect overlap = PlayerBodyBox().Intersect(bounds);
            if (overlap.IsEmpty)
                continue;
            // Mode 7 pushes along the platform's direction by the overlap width, and mode 8 by its
            // height. Other modes push across, away from the platform, then up or down if the
            // player still overlaps.
            if (platform.Mode == 7)
            {
                PushPlayer(platform.Dir, overlap.Width);
            }
            else if (platform.Mode == 8)
            {
                PushPlayer(platform.Dir, overlap.Height);
            }
            else
            {
                PushPlayer(player.X < platform.X ? 1 : 2, overlap.Height);
                if (!PlayerBodyBox().Intersect(bounds).IsEmpty)
                    PushPlayer(player.Y < platform.Y ? 8 : 4, overlap.Height);
            }
            // If the player still overlaps after being pushed, the player takes 10 damage and the
            // platform turns round and moves back one step.
            if (!PlayerBodyBox().Intersect(bounds).IsEmpty)
            {
                DamagePlayer(10, false);
                Sounds.Play(22, false);
                platform.Dir = ReverseDir(platform.Dir);
                MovePlatform(platform);
            }
        }
    }

    /// <summary>
    /// Computes the same body box as the start of UpdatePlatforms, and the two must stay in
    /// agreement.
    /// </summary>
    Rect PlayerBodyBox()
    {
        PlayerState player = Player;
        int x = player.X;
        int w = FormW[player.Form];
        int h = FormH[player.Form];
        if ((player.StateFlags & 1u) != 0u)
        {
            int transform = player.Form * 3 + player.TransformTarget;
            w = TransformW[transform];
            h = TransformH[transform];
        }
        if (player.Form == 0 && (player.StateFlags & 1u) == 0u)
        {
            x++;
            w -= 2;
        }
        return new Rect(x, player.Y, w, h);
    }

    /// <summary>Lifts a platform's tiles off the map, moves it and puts the tiles back at the
    /// new place wherever that place is empty.</summary>
    void MovePlatform(EnemyRecord platform)
    {
        // The buffers hold at most 1280 cells, and cells past that are neither lifted nor put
        // back.
        byte[] tiles = new byte[Math.Min(platform.W * platform.H, 1280)];
        byte[] marks = new byte[tiles.Length];
        for (int row = 0; row < platform.H; row++)
        {
            for (int col = 0; col < platform.W; col++)
            {
                int i = platform.W * row + col;
                if (i >= 1280)
                    continue;
                int cell = (platform.Y + row) * MapW + platform.X + col;
                if (cell < 0 || cell >= Map.Count)
                    continue;
                // Lifting keeps the tile and the top bit of byte 1, then clears both from the map
                // along with the surface pixel.
                tiles[i] = Map.Tile(cell);
                marks[i] = (byte)(Map.B1(cell) & 128);
                Map.SetTile(cell, 0);
                Map.SetB1(cell, (byte)(Map.B1(cell) & 127));
                MapSurface.Pixels[cell] = 0;
            }
        }

        int x = platform.X;
        int y = platform.Y;
        int dir = platform.Dir;
        int frame = platform.Frame;
        // The platform moves by its own enemy AI. The frame that the AI produces is not stored.
        EnemyAI(platform, ref x, ref y, ref dir, ref frame);
        platform.X = x;
        platform.Y = y;
        platform.Dir = dir;

        for (int row = 0; row < platform.H; row++)
        {
            for (int col = 0; col < platform.W; col++)
            {
                int i = platform.W * row + col;
                int cell = (y + row) * MapW + x + col;
                // A tile goes back only where the new cell is empty, so the platform never
                // overwrites terrain. Any part that lands on an occupied cell is lost.
                if (i < 1280 && cell >= 0 && cell < Map.Count && Map.Tile(cell) == 0)
                {
                    Map.SetTile(cell, tiles[i]);
                    Map.SetB1(cell, (byte)((Map.B1(cell) & 127) | marks[i]));
                    // A cell that gets the byte 1 top bit back has its surface pixel set to 69.
                    if ((Map.B1(cell) & 128) != 0)
                        MapSurface.Pixels[cell] = 69;
                }
            }
        }
    }
}
