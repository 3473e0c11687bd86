/*
 * Draws the full-screen states (energy bars, game-over and level-done banners, the score tally,
 * the title and a black screen) and reads and writes the player's binary save files under
 * SaveDirectory. The save files are level snapshots, .thg progress and key bindings, .thw
 * world-start records, .ths best level scores, and a hall of fame shared by all players. Every
 * file starts with a little-endian u16 version word of 1. Readers that get a missing, short or
 * wrong-version file fall back to defaults. ReadFile and WriteFile log I/O failures and go on
 * rather than throwing. FireEvent checks a shot request, passes it through the network queue when
 * one is active, and then hands it to ExecuteShot.
 */
using System.Buffers.Binary;
using Serilog;
using Thexder.Core.Assets;

namespace Thexder.Core.Game;

internal sealed partial class ThexderGame
{
        /// <summary>
        /// Clears a 110-pixel strip at x 191, then draws v at half scale in up to three segments:
        /// the first 30 units in colour 249 from x 191, the next 30 in colour 251 from x 206, and
        /// the rest in colour 250 from x 221. For example, v = 100 gives 15, 15 and (40 &gt;&gt; 1)
        /// = 20 pixels. With clampThird the third segment stops at 80 pixels, so the bar ends at
        /// 221 + 80 = 301, the right edge of the cleared strip.
        /// </summary>
        private void DrawBar(int y, int v, bool clampThird)
        {
            Screen.FillRect(191, y, 110, 6, 0);
            Screen.FillRect(191, y, Math.Min(v, 30) >> 1, 6, 249);
            if (v > 30)
            {
                Screen.FillRect(206, y, Math.Min(v - 30, 30) >> 1, 6, 251);
            }

            if (v > 60)
            {
                var third = (v - 60) >> 1;
                Screen.FillRect(221, y, clampThird ? Math.Min(third, 80) : third, 6, 250);
            }
        }

        /// <summary>
        /// PlayState 1 shows the game-over banner and PlayState 2 shows the level-done banner. Any
        /// other state draws nothing.
        /// </summary>
        private void DrawStateBanner()
        {
            IndexedImage? banner = null;
            if (Player.PlayState == 1)
            {
                banner = Art.Sprite("GAMEOVER");
                // The frame counter only advances when no network session is active, because the
                // && stops early. On the 70th frame the counter resets and Advance runs, and the
                // method returns without drawing that frame.
                if (!NetActive && ++deathBannerFrames == 70)
                {
                    deathBannerFrames = 0;
                    Advance();
                    return;
                }
            }
            else if (Player.PlayState == 2)
            {
                // Level 5 is treated as the end of a world and gets its own banner.
                banner = Art.Sprite(Level == 5 ? "WORLDDONE" : "LEVELDONE");
            }

            if (banner is not null)
            {
                Screen.FillRect(0, 0, ViewWidthPx, ViewHeightPx, 0);
                // Centres the 320×272 banner in the map view, using the same rectangle that the
                // previous line blanked.
                Screen.BlitFrame(banner, (ViewWidthPx - 320) >> 1, (ViewHeightPx - 272) >> 1, 320, 272, 0);
                ShakeOffset = (0, 0);
                DrawHud();
                SceneInvalidate();
                FramePresented?.Invoke();
            }
        }

        /// <summary>
        /// Sets every map tile to 0 and redraws the view with tile 0, so the loaded level map is
        /// overwritten. The four labelled values are then drawn 40 pixels apart, starting six cells
        /// down.
        /// </summary>
        private void DrawScoreScreen(uint basic, int bonusOrPenalty, bool penalty)
        {
            for (var i = 0; i < Map.Count; i++)
            {
                Map.SetTile(i, 0);
            }

            var cx = CamX;
            var cy = CamY;
            for (var row = 0; row < ViewHeightCells; row++)
            {
                for (var col = 0; col < ViewWidthCells; col++)
                {
                    DrawCell(0, col, row, cx, cy);
                }
            }

            // When the view is 60 cells wide the labels move in by nine cells; otherwise the
            // margin is one cell.
            var left = ViewWidthCells == 60 ? 9 * S : S;
            var top = 6 * S;
            var valueX = ViewWidthPx / 2 - 6;
            var text = Art.Text;
            text.DrawText(Screen, "Basic Score", left, top);
            text.DrawNumber(Screen, basic, valueX, top, 10, showZero: true);
            text.DrawText(Screen, penalty ? "Time Penalty" : "Time Bonus", left, top + 40);
            text.DrawNumber(Screen, bonusOrPenalty, valueX, top + 40, 10, showZero: true);
            text.DrawText(Screen, "Total Score", left, top + 80);
            text.DrawNumber(Screen, Player.Score, valueX, top + 80, 10, showZero: true);
            text.DrawText(Screen, "Par Score", left, top + 120);
            text.DrawNumber(Screen, Header.Par, valueX, top + 120, 10, showZero: true);
            ShakeOffset = (0, 0);
            DrawHud();
            SceneInvalidate();
            FramePresented?.Invoke();
        }

        /// <summary>
        /// Puts the player at (0, 0) and redraws the visible map at the current camera position. It
        /// then clears the strip below the map and draws the prompts on top.
        /// </summary>
        public void DrawTitleScreen()
        {
            Player.X = 0;
            Player.Y = 0;
            var savedLevelGfx = LevelGfxReady;
            // LevelGfxReady is turned off only while the cells are redrawn and is restored
            // afterwards, so callers see the flag unchanged.
            LevelGfxReady = false;
            var cx = CamX;
            var cy = CamY;
            for (var row = 0; row < ViewHeightCells; row++)
            {
                for (var col = 0; col < ViewWidthCells; col++)
                {
                    DrawCell(Map.Tile(Map.Index(cx + col, cy + row)), col, row, cx, cy);
                }
            }

            LevelGfxReady = savedLevelGfx;

            Screen.FillRect(0, ViewHeightPx, Screen.Width, HudHeight, 0);   // strip below the map
            Art.Text.DrawText(Screen, "Player Name", ViewWidthPx / 2 - 88, 95);
            // S * 2.5 is truncated to an int, so with S = 16 the prompt sits 40 pixels below the
            // map.
            Art.Text.DrawText(Screen, "Click to Play", 56, ViewHeightPx + (int)(S * 2.5));
            ShakeOffset = (0, 0);
            SceneInvalidate();
            FramePresented?.Invoke();
        }

        public void DrawBlack()
        {
            Screen.Clear(0);
            ShakeOffset = (0, 0);
            SceneInvalidate();
            FramePresented?.Invoke();
        }

        public int LastDifficulty { get; set; }
        private string PlayerFile(string extension) => Path.Combine(SaveDirectory, PlayerName + extension);
        /// <summary>
        /// A non-empty SnapshotPrefix gives "&lt;name&gt;~&lt;prefix&gt;.thc" or ".thr". Otherwise
        /// the file is "&lt;name&gt;.th&lt;difficulty&gt;" or ".tr&lt;difficulty&gt;", so a
        /// continue save at difficulty 2 becomes "&lt;name&gt;.th2". DeleteProfile relies on the
        /// "~" form to find prefixed snapshots.
        /// </summary>
        private string SnapshotFile(bool continueSlot)
        {
            if (SnapshotPrefix.Length > 0)
            {
                return Path.Combine(SaveDirectory, PlayerName + "~" + SnapshotPrefix + (continueSlot ? ".thc" : ".thr"));
            }

            return PlayerFile((continueSlot ? ".th" : ".tr") + Difficulty);
        }

        /// <summary>
        /// The layout is a 98-byte header, u16 map width and height, the map bytes, a u16 enemy
        /// count and 5000 enemy bytes. Then come 66 player bytes, 264 inventory bytes, and 50 bytes
        /// per platform, 18 per object, 59 per shot and 22 per timed entry. LoadSnapshot reads
        /// these fields at the same offsets.
        /// </summary>
        public void SaveSnapshot(bool continueSlot)
        {
            Header.Version = 1;
            Header.SavedFlag = 1;
            Header.World = World;
            Header.Level = Level;
            // The 12784 fixed bytes must hold everything except the map. After the 5434 bytes up
            // to the inventory, 7350 remain for the platform, object, shot and timed records. If
            // those arrays grow past that, Slice throws.
            var mapBlock = new byte[12784 + Map.ByteSize];
            var writer = mapBlock.AsSpan();
            var offset = 0;
            Header.Data.CopyTo(writer);
            offset += 98;
            BinaryPrimitives.WriteUInt16LittleEndian(writer[offset..], (ushort)MapW);
            BinaryPrimitives.WriteUInt16LittleEndian(writer[(offset + 2)..], (ushort)MapH);
            offset += 4;
            Map.Data.CopyTo(writer[offset..]);
            offset += Map.ByteSize;
            BinaryPrimitives.WriteUInt16LittleEndian(writer[offset..], (ushort)EnemyCount);
            offset += 2;
            EnemyRecord.WriteArray(Enemies, writer.Slice(offset, 5000));
            offset += 5000;
            Player.Write(writer.Slice(offset, 66));
            offset += 66;
            Inv.Write(writer.Slice(offset, 264));
            offset += 264;
            EnemyRecord.WriteArray(Platforms, writer.Slice(offset, Platforms.Length * 50));
            offset += Platforms.Length * 50;
            for (var i = 0; i < Objects.Length; i++)
            {
                Objects[i].Write(writer.Slice(offset, 18));
                offset += 18;
            }

            for (var i = 0; i < Shots.Length; i++)
            {
                Shots[i].Write(writer.Slice(offset, 59));
                offset += 59;
            }

            for (var i = 0; i < Timed.Length; i++)
            {
                Timed[i].Write(writer.Slice(offset, 22));
                offset += 22;
            }

            if (LevelGenerated)
            {
                // Data for a generated level is appended after the fixed block. LoadSnapshot
                // detects it from whatever bytes follow the timed records.
                mapBlock = mapBlock.Concat(GeneratedSnapshotBlock()).ToArray();
            }

            WriteFile(SnapshotFile(continueSlot), mapBlock);
            // Only unprefixed saves record (World, Level) as this difficulty's progress and
            // rewrite the .thg file. Prefixed snapshots leave progress alone.
            if (SnapshotPrefix.Length == 0)
            {
                Progress[Difficulty] = (World, Level);
                SaveThg();
            }

            Procedural?.Save(this);
        }

        /// <summary>
        /// Returns false, without touching game state, when the file is missing, shorter than the
        /// 102 bytes needed to reach the map size, has a zero dimension, or is shorter than 12784 +
        /// width × height × 4. For a 100×50 map that minimum is 32784 bytes.
        /// </summary>
        public bool LoadSnapshot(bool continueSlot)
        {
            var file = ReadFile(SnapshotFile(continueSlot));
            if (file is null || file.Length < 102)
            {
                return false;
            }

            var span = file.AsSpan();
            var mapW = BinaryPrimitives.ReadUInt16LittleEndian(span[98..]);
            var mapH = BinaryPrimitives.ReadUInt16LittleEndian(span[100..]);
            if (mapW == 0 || mapH == 0 || file.Length < 12784 + mapW * mapH * 4)
            {
                return false;
            }

            var offset = 0;
            // The header is read from the start of the file. The offset then skips it together
            // with the two size words (98 + 4).
            Header.Load(span);
            World = Header.World;
            Level = Header.Level;
            CurrentLevelFile = $"W{World:00}L{Level:00}.THL";
            offset += 102;
            SetMapSize(mapW, mapH);
            Map.Load(span.Slice(offset, Map.ByteSize));
            // The extra 2 bytes skip the stored enemy count, which is never read back. The loop
            // below reads Enemies.Length records of 50 bytes, which matches the 5000 written bytes
            // only when Enemies holds 100 records.
            offset += Map.ByteSize + 2;
            for (var i = 0; i < Enemies.Length; i++)
            {
                Enemies[i].Read(span.Slice(offset, 50));
                offset += 50;
            }

            Player.Read(span.Slice(offset, 66));
            offset += 66;
            Inv.Read(span.Slice(offset, 264));
            offset += 264;
            for (var i = 0; i < Platforms.Length; i++)
            {
                Platforms[i].Read(span.Slice(offset, 50));
                offset += 50;
            }

            for (var i = 0; i < Objects.Length; i++)
            {
                Objects[i].Read(span.Slice(offset, 18));
                offset += 18;
            }

            for (var i = 0; i < Shots.Length; i++)
            {
                Shots[i].Read(span.Slice(offset, 59));
                offset += 59;
            }

            for (var i = 0; i < Timed.Length; i++)
            {
                Timed[i].Read(span.Slice(offset, 22));
                offset += 22;
            }

            objectsMissing = false;
            // When a generated-level block follows, there is no level file on disk to refer to, so
            // CurrentLevelFile is cleared.
            if (ReadGeneratedSnapshotBlock(span[offset..]))
            {
                CurrentLevelFile = "";
            }

            // These follow-up steps run only after every record is in place. They finish with a
            // restart of the music for the loaded world and level.
            PostLoad(false);
            RebuildMapFromSeen();
            host.StopMusic();
            host.StartLevelMusic(World, Level);
            return true;
        }

        public void SaveThg()
        {
            // Layout: version 1 at offset 0, LastDifficulty at 2, five (world, level) u16 pairs at
            // 4..23, and u32 key bindings from 24.
            var data = new byte[100];
            // The 100-byte buffer leaves room for 19 key bindings after offset 24.
            BinaryPrimitives.WriteUInt16LittleEndian(data, 1);
            BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(2), (ushort)LastDifficulty);
            for (var i = 0; i < 5; i++)
            {
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(4 + i * 4), (ushort)Progress[i].World);
                BinaryPrimitives.WriteUInt16LittleEndian(data.AsSpan(6 + i * 4), (ushort)Progress[i].Level);
            }

            for (var i = 0; i < KeyBindings.Length; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(24 + i * 4), (uint)KeyBindings[i]);
            }

            WriteFile(PlayerFile(".thg"), data);
        }

        public void LoadThg()
        {
            // Defaults are set first, so a missing or invalid file leaves difficulty 0 and world
            // 1, level 1 for all five difficulties.
            LastDifficulty = 0;
            for (var i = 0; i < 5; i++)
            {
                Progress[i] = (1, 1);
            }

            var data = ReadFile(PlayerFile(".thg"));
            // Progress only needs the bytes before 24. Key bindings are read only from
            // a full 100-byte file.
            if (data is null || data.Length < 24
                || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1)
            {
                return;
            }

            // The stored difficulty is clamped to 0..4 so it can index Progress.
            LastDifficulty = Math.Clamp((int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)), 0, 4);
            for (var i = 0; i < 5; i++)
            {
                Progress[i] = (BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4 + i * 4)),
                    BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6 + i * 4)));
            }

            if (data.Length >= 100)
            {
                for (var i = 0; i < KeyBindings.Length; i++)
                {
                    var binding = (int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(24 + i * 4));
                    // Bindings outside 0..61 keep their current value. This includes stored words
                    // of 2^31 or more, which become negative after the cast.
                    if (binding is >= 0 and < 62)
                    {
                        KeyBindings[i] = binding;
                    }
                }
            }
        }

        /// <summary>
        /// In procedural mode the record goes into ProcWorldStart and is saved through Procedural,
        /// and the .thw file is left alone.
        /// </summary>
        public void SaveWorldStart()
        {
            if (Procedural is not null)
            {
                ProcWorldStart.Weapon = Player.Weapon;
                ProcWorldStart.Energy = Player.Energy;
                ProcWorldStart.MaxEnergy = Player.MaxEnergy;
                ProcWorldStart.Inventory.CopyFrom(Inv);
                Procedural.Save(this);
                return;
            }

            // The index equals (World - 1) * 5 + Difficulty, so world 3 at difficulty 2 gives slot
            // 12. Out-of-range results skip the save entirely.
            var worldIdx = World * 5 + Difficulty - 5;
            if (worldIdx < 0 || worldIdx >= WorldStarts.Length)
            {
                return;
            }

            ref var current = ref WorldStarts[worldIdx];
            current.Weapon = Player.Weapon;
            current.Energy = Player.Energy;
            current.MaxEnergy = Player.MaxEnergy;
            current.Inventory.CopyFrom(Inv);

            // All 50 records are rewritten each time, so the file always mirrors the whole
            // WorldStarts table. Each record holds u16 weapon, energy and max energy, followed by
            // the inventory from byte 6.
            var data = new byte[2 + 50 * WorldStartSize];
            BinaryPrimitives.WriteUInt16LittleEndian(data, 1);
            for (var i = 0; i < 50; i++)
            {
                var target = data.AsSpan(2 + i * WorldStartSize, WorldStartSize);
                ref var record = ref WorldStarts[i];
                BinaryPrimitives.WriteUInt16LittleEndian(target, (ushort)record.Weapon);
                BinaryPrimitives.WriteUInt16LittleEndian(target[2..], (ushort)record.Energy);
                BinaryPrimitives.WriteUInt16LittleEndian(target[4..], (ushort)record.MaxEnergy);
                record.Inventory.Write(target[6..]);
            }

            WriteFile(PlayerFile(".thw"), data);
        }

        public void LoadThw()
        {
            // Every record is zeroed first, so a missing, short or wrong-version file leaves an
            // empty table.
            foreach (ref var start in WorldStarts.AsSpan())
            {
                start.Weapon = start.Energy = start.MaxEnergy = 0;
                start.Inventory.Clear();
            }

            var data = ReadFile(PlayerFile(".thw"));
            if (data is null || data.Length < 2 + 50 * WorldStartSize
                || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1)
            {
                return;
            }

            for (var i = 0; i < 50; i++)
            {
                var source = data.AsSpan(2 + i * WorldStartSize, WorldStartSize);
                ref var record = ref WorldStarts[i];
                record.Weapon = BinaryPrimitives.ReadUInt16LittleEndian(source);
                record.Energy = BinaryPrimitives.ReadUInt16LittleEndian(source[2..]);
                record.MaxEnergy = BinaryPrimitives.ReadUInt16LittleEndian(source[4..]);
                record.Inventory.Read(source[6..]);
            }
        }

        /// <summary>
        /// Reads 50 records of 8 bytes after the version word, each a u32 score and a u32 par. Any
        /// invalid file leaves all scores at zero.
        /// </summary>
        public void LoadLevelScores()
        {
            Array.Clear(LevelScores);
            var data = ReadFile(PlayerFile(".ths"));
            if (data is null || data.Length < 2 + 50 * 8
                || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1)
            {
                return;
            }

            for (var i = 0; i < 50; i++)
            {
                var span = data.AsSpan(2 + i * 8);
                LevelScores[i] = (BinaryPrimitives.ReadUInt32LittleEndian(span), BinaryPrimitives.ReadUInt32LittleEndian(span[4..]));
            }
        }

        public void SaveLevelScore()
        {
            // The slot is (World - 1) * 5 + (Level - 1), so world 2, level 3 gives slot 7.
            var idx = (World - 1) * 5 + (Level - 1);
            if (idx < 0 || idx >= 50)
            {
                return;
            }

            // Reloading replaces the in-memory table with the file's contents before comparing.
            // The stored par changes only together with a new best score.
            LoadLevelScores();
            if (Player.Score > LevelScores[idx].Score)
            {
                LevelScores[idx] = (Player.Score, (uint)Header.Par);
            }

            // 402 bytes = 2-byte version + 50 × 8-byte records.
            var data = new byte[402];
            BinaryPrimitives.WriteUInt16LittleEndian(data, 1);
            for (var i = 0; i < 50; i++)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(2 + i * 8), LevelScores[i].Score);
                BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(6 + i * 8), LevelScores[i].Par);
            }

            WriteFile(PlayerFile(".ths"), data);

            // The level entry and the cumulative entry of the hall of fame are each replaced only
            // when beaten. The cumulative value is the sum of this player's best scores from slot
            // 0 through this slot.
            var hof = LoadHallOfFame();
            if (LevelScores[idx].Score > hof[idx].LevelScore)
            {
                hof[idx].LevelName = PlayerName;
                hof[idx].LevelScore = LevelScores[idx].Score;
            }

            var (cumScore, _) = Cumulative(idx);
            if (cumScore > hof[idx].CumulativeScore)
            {
                hof[idx].CumulativeName = PlayerName;
                hof[idx].CumulativeScore = cumScore;
            }

            SaveHallOfFame(hof);
        }

        /// <summary>
        /// Sums score and par over slots 0..idx, capped at slot 49. A negative idx returns (0, 0).
        /// </summary>
        public (uint Scores, uint Pars) Cumulative(int idx)
        {
            uint scores = 0, pars = 0;
            for (var i = 0; i <= idx && i < 50; i++)
            {
                scores += LevelScores[i].Score;
                pars += LevelScores[i].Par;
            }

            return (scores, pars);
        }

        /// <summary>
        /// Fills in named defaults only at slots 29, 34, 39, 44 and 49, which by the (World - 1) *
        /// 5 + (Level - 1) formula are level 5 of worlds 6 to 10. Every other slot stays as a new,
        /// empty entry.
        /// </summary>
        private static HallOfFameEntry[] StockHallOfFame()
        {
            var hof = Enumerable.Range(0, 50).Select(_ => new HallOfFameEntry()).ToArray();
            void Default(int i, string name, uint level, uint cumulative)
            {
                hof[i].LevelName = name;
                hof[i].LevelScore = level;
                hof[i].CumulativeName = name;
                hof[i].CumulativeScore = cumulative;
            }

            Default(29, "Comet", 33_600, 1_908_500);
            Default(34, "QVZ", 39_900, 2_300_500);
            Default(39, "Mirage", 43_500, 2_500_000);
            Default(44, "Falcon", 45_300, 2_800_000);
            Default(49, "Aurora", 250_000, 4_526_000);
            return hof;
        }

        public HallOfFameEntry[] LoadHallOfFame()
        {
            var hof = Enumerable.Range(0, 50).Select(_ => new HallOfFameEntry()).ToArray();
            var data = ReadFile(Path.Combine(SaveDirectory, HallOfFameFile));
            // Each record has a 52-byte zero-terminated name, a u32 level score at 52, a second
            // 52-byte name at 56, and a u32 cumulative score at 108. A missing, short or
            // wrong-version file yields the stock table instead.
            if (data is null || data.Length < 2 + 50 * HofRecordSize
                || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1)
            {
                return StockHallOfFame();
            }

            for (var i = 0; i < 50; i++)
            {
                var src = data.AsSpan(2 + i * HofRecordSize, HofRecordSize);
                hof[i].LevelName = CString(src[..52]);
                hof[i].LevelScore = BinaryPrimitives.ReadUInt32LittleEndian(src[52..]);
                hof[i].CumulativeName = CString(src[56..108]);
                hof[i].CumulativeScore = BinaryPrimitives.ReadUInt32LittleEndian(src[108..]);
            }

            return hof;
        }

        /// <summary>
        /// Writes the same record layout that LoadHallOfFame reads. Names longer than 51 bytes are
        /// cut short by WriteCString.
        /// </summary>
        internal void SaveHallOfFame(HallOfFameEntry[] hof)
        {
            var data = new byte[2 + 50 * HofRecordSize];
            BinaryPrimitives.WriteUInt16LittleEndian(data, 1);
            for (var i = 0; i < 50; i++)
            {
                var dst = data.AsSpan(2 + i * HofRecordSize, HofRecordSize);
                WriteCString(dst[..52], hof[i].LevelName);
                BinaryPrimitives.WriteUInt32LittleEndian(dst[52..], hof[i].LevelScore);
                WriteCString(dst[56..108], hof[i].CumulativeName);
                BinaryPrimitives.WriteUInt32LittleEndian(dst[108..], hof[i].CumulativeScore);
            }

            WriteFile(Path.Combine(SaveDirectory, HallOfFameFile), data);
        }

        /// <summary>
        /// Reads another profile's .thg by name without loading it. It returns that profile's last
        /// difficulty and the world and level stored for it, or null when the file is missing or
        /// invalid. For example, difficulty 3 reads the words at offsets 16 and 18.
        /// </summary>
        public (int Difficulty, int World, int Level)? ProfileProgress(string name)
        {
            var path = Path.Combine(SaveDirectory, name + ".thg");
            var data = File.Exists(path) ? ReadFile(path) : null;
            if (data is null || data.Length < 24 || BinaryPrimitives.ReadUInt16LittleEndian(data) != 1)
            {
                return null;
            }

            var difficulty = Math.Clamp((int)BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(2)), 0, 4);
            return (difficulty, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(4 + difficulty * 4)),
                BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6 + difficulty * 4)));
        }

        public void DeleteProfile(string name)
        {
            if (name.Length == 0 || !Directory.Exists(SaveDirectory))
            {
                return;
            }

            // Deletes, case-insensitively, every file whose stem is the name or starts with
            // "name~". This covers the .thg, .thw, .ths and difficulty snapshots as well as
            // prefixed snapshots, but never the hall of fame file.
            foreach (var path in Directory.GetFiles(SaveDirectory))
            {
                var stem = Path.GetFileNameWithoutExtension(path);
                if ((stem.Equals(name, StringComparison.OrdinalIgnoreCase)
                     || stem.StartsWith(name + "~", StringComparison.OrdinalIgnoreCase))
                    && !Path.GetFileName(path).Equals(HallOfFameFile, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(path);
                }
            }

            var hof = LoadHallOfFame();
            var stock = StockHallOfFame();
            var changed = false;
            // Slots held by the deleted name go back to their stock entry, which is empty for most
            // slots. The file is rewritten only if something changed.
            for (var i = 0; i < hof.Length; i++)
            {
                if (hof[i].LevelName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    hof[i].LevelName = stock[i].LevelName;
                    hof[i].LevelScore = stock[i].LevelScore;
                    changed = true;
                }

                if (hof[i].CumulativeName.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    hof[i].CumulativeName = stock[i].CumulativeName;
                    hof[i].CumulativeScore = stock[i].CumulativeScore;
                    changed = true;
                }
            }

            if (changed)
            {
                SaveHallOfFame(hof);
            }
        }

        public IEnumerable<string> KnownPlayers()
        {
            if (!Directory.Exists(SaveDirectory))
            {
                return Enumerable.Empty<string>();
            }

            // The names come from the .thg file stems, sorted case-insensitively. The sort runs
            // when the result is enumerated.
            var names = Directory.GetFiles(SaveDirectory, "*.thg")
                .Select(path => Path.GetFileNameWithoutExtension(path))
                .OfType<string>()
                .Order(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        private static string CString(ReadOnlySpan<byte> span)
        {
            // The string stops at the first zero byte, or takes the whole span if there is none.
            // Bytes are decoded as Latin-1.
            var length = span.IndexOf((byte)0);
            return System.Text.Encoding.Latin1.GetString(length < 0 ? span : span[..length]);
        }

        private static void WriteCString(Span<byte> span, string text)
        {
            span.Clear();
            var bytes = System.Text.Encoding.Latin1.GetBytes(text);
            // At most span.Length - 1 bytes are copied, so at least one zero terminator always
            // remains. A 52-byte field keeps at most 51 characters.
            bytes.AsSpan(0, Math.Min(bytes.Length, span.Length - 1)).CopyTo(span);
        }

        private static byte[]? ReadFile(string path)
        {
            try
            {
                // A missing file and an IOException both return null. Only IOException is caught
                // here.
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (IOException ex)
            {
                Log.Warning(ex, "Could not read {Path}", path);
                return null;
            }
        }

        private static void WriteFile(string path, byte[] data)
        {
            try
            {
                // The directory is created first so that the first save into a new SaveDirectory
                // works. Write failures are only logged, so callers cannot tell that a save was
                // lost.
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, data);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Could not write {Path}", path);
            }
        }

        public void FireEvent(int type, int owner, int enemyTarget, int x, int y)
        {
            // Only shot types 0..40 with a defined entry are fired. Other requests are dropped
            // silently.
            if (type is < 0 or >= 41 || !ShotTypes[type].Defined)
            {
                return;
            }

            // Owner and target are cut to their low byte, and the coordinates below are truncated
            // to short.
            owner &= 0xFF;
            enemyTarget &= 0xFF;
            // With a network session active, a false result from NetQueueFire cancels the local
            // shot.
            if (NetActive && !NetQueueFire(type, owner, enemyTarget, (short)x, (short)y))
            {
                return;
            }

            ExecuteShot(Player, CamX, CamY, type, owner, owner, enemyTarget, (short)x, (short)y, NetLocalId);
        }

        /// <summary>
        /// Takes the type's speed, asks ShotOrigin for the start point, target and damage seen from
        /// the given camera, and passes them to FireSpread. The separate shooter and owner
        /// arguments let a caller attribute a shot differently; FireEvent passes the same value for
        /// both.
        /// </summary>
        private void ExecuteShot(
            PlayerState rec,
            int camX,
            int camY,
            int type,
            int shooter,
            int owner,
            int enemyTarget,
            int x,
            int y,
            int netId)
        {
            var speed = ShotTypes[type].Speed;
            var (ox, oy, tx, ty, damage) = ShotOrigin(rec, camX, camY, type, shooter, enemyTarget, x, y);
            FireSpread(type, ox, oy, tx, ty, damage, owner, speed, netId);
        }
}
