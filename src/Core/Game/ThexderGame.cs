/*
 * Holds the whole running game (level header, cell map, player, inventory and fixed pools of
 * enemies, platforms, objects, shots and timed objects) and advances it one tick per GameFrame
 * call. LoadLevel reads a level file, copies its blocks into those pools and hands over to
 * PostLoad, which normalises the map's flag bits, rebuilds or re-stamps the object list, places
 * the player and resets per-level player fields; ApplyDifficulty then strips masked enemies and
 * objects and sets the par score. Swap images store the same state at fixed byte offsets, so
 * WriteSwap and ReadSwap must stay in step. Demo playback saves the running game as a swap image,
 * loads another from a script file, and StopDemo restores the saved one. ApplyArt and ResizeView
 * rebuild everything whose size follows the tile size S, ending with a new screen buffer.
 */
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text.Json;
using Thexder.Core.Assets;
using Thexder.Core.Audio;
using Thexder.Core.Engine;

namespace Thexder.Core.Game;

/// <summary>
/// The running game: level state and per frame logic.
/// </summary>
internal sealed partial class ThexderGame
{
    /// <summary>
    /// Viewport height in cells; CamY clamps against MapH minus this, and ResizeView turns it into
    /// pixel rows through S.
    /// </summary>
    public const int ViewHeightCells = 34;
    /// <summary>
    /// Pixel rows added under the gameplay viewport when ResizeView allocates Screen.
    /// </summary>
    public const int HudHeight = 64;
    public const int PlayerMark = 127;
    public const int ShotArmorDivisor = 3;
    /// <summary>
    /// Length of Enemies and of the per-enemy scratch arrays; ApplyDifficulty walks slots from 1,
    /// so slot 0 is never masked, scored or counted as a boss.
    /// </summary>
    public const int EnemyCount = 100;
    public const int EnemyTypeSlots = 64;
    private const int EnemyAimAtPlayer = 127;
    public const int NetHostId = 1;
    public const int NetSlots = 10;
    private const int NetEnemySlots = 30;
    private const int NetKickMs = 120000;
    private const byte MsgSessionOver = 1;
    private const byte MsgClientState = 2;
    private const byte MsgWorldState = 3;
    private const byte MsgChat = 4;
    private const byte MsgRequestSetup = 5;
    private const byte MsgSetup = 6;
    public const int PanelW = 144;
    public const int PanelH = 116;
    public const int EnemyPanelSize = 292;
    private const int ReserveBringX = 24;
    private const int ReserveBringY = 14;
    private const int ReserveParkX = 70;
    private const int ReserveParkY = 44;
    private const int ReserveFreeSlots = 6;
    private const int LevelFileVersion = 3;
    public const string HallOfFameFile = "Thexder~Hall~Of~Fame.ths";
    /// <summary>
    /// Length of WorldStarts and LevelScores, one entry per level.
    /// </summary>
    public const int LevelCount = 50;
    private const int SnapshotSize = 99824;
    private const int WorldStartSize = 270;
    private const int HofRecordSize = 112;
    private const int EntityPlayer = 65536;
    private const int EntityEnemy = 131072;
    private const int EntityShot = 196608;
    private const int EntityObject = 262144;
    private const int EntityRemote = 327680;
    private const int EntityPlatform = 393216;
    private const int MaxStepCells = 8;
    private const int CameraSnapCells = 12;
    private const double CameraSmoothTime = 0.09;
    private const int ObjectMarginCells = 4;

    /// <summary>
    /// Set by LoadLevel when the file's whole object block is zero bytes; PostLoad then rebuilds
    /// the object list from the map instead of stamping the list into it.
    /// </summary>
    private bool objectsMissing;
    /// <summary>
    /// Checked right after ReadInput: while true, GameFrame skips all movement, enemy, shot and
    /// drawing steps for that tick.
    /// </summary>
    private bool skipRestOfFrame;
    private int pendingTransition;
    private bool scoreComputed;
    private uint scoreBasic;
    private int scoreBonus;
    private bool scorePenalty;
    private INetLink? netLink;
    private int netSeq;
    private int netLocalColour;
    private bool panelColorsReady;
    private byte colorWhite;
    private byte colorGreen;
    private byte colorYellow;
    private byte colorGold;
    private byte colorYellowGreen;
    private byte colorDarkGray;
    private bool enemyStats;
    private int enemyAnimFrame;
    private int enemyAnimPhase;
    private long enemyAnimNext;
    private bool equipLeftLit;
    private bool equipRightLit;
    private bool fireHeld;
    private bool firePressed;
    private int scanX;
    private int scanY;
    private int scanFacing;
    private long idleSince;
    private int jumpMax;
    private int deferredTankY;
    private int transportDestX;
    private int transportDestY;
    private int prevBoxX;
    private int prevBoxY;
    private int prevBoxW;
    private int prevBoxH;
    private int lastAnimX;
    private IndexedImage? drawnStrip;
    private int drawnFrameX;
    private int drawnFrameY;
    private int deathBannerFrames;
    private int missCounter;
    private bool sceneOpen;
    private int sceneEntity;
    private int sceneFallback;
    /// <summary>
    /// Incremented at the start of every PostLoad, so it changes once per level load.
    /// </summary>
    private int sceneGeneration;
    private int shotSerial;
    private double camEaseX;
    private double camEaseY;
    private double camVelX;
    private double camVelY;
    private bool camEaseValid;
    private int camEaseGeneration;

    public GameInput Input { get; } = new();
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;
    public LevelHeader Header { get; } = new();
    public CellMap Map { get; } = new();
    public PlayerState Player { get; } = new();
    public Inventory Inv { get; } = new();
    /// <summary>
    /// The pool arrays below have fixed lengths and the constructor fills every slot, so code can
    /// index any entry without a null check.
    /// </summary>
    public EnemyRecord[] Enemies { get; } = new EnemyRecord[EnemyCount];
    public EnemyRecord[] Platforms { get; } = new EnemyRecord[30];
    public LevelObject[] Objects { get; } = new LevelObject[100];
    public ShotRecord[] Shots { get; } = new ShotRecord[50];
    public TimedObject[] Timed { get; } = new TimedObject[50];
    public ShotType[] ShotTypes { get; private set; } = Array.Empty<ShotType>();
    public int MapW => Map.Width;
    public int MapH => Map.Height;
    public int World { get; set; } = 1;
    public int Level { get; set; } = 1;
    public bool ScrollingBackground { get; set; } = true;
    public int ViewWidthCells { get; private set; } = 60;
    public FrameBuffer Screen { get; private set; } = new(1, 1);
    public FrameBuffer MapSurface { get; private set; } = new(320, 68);
    public Palette Palette { get; } = new();
    public GameArt Art { get; private set; }
    public SoundBoard Sounds { get; }
    public GameRandom Random { get; }
    public ItemDef[] Items { get; }
    public int Difficulty { get; set; }
    public int FrameCounter { get; internal set; }
    public string CurrentLevelFile { get; set; } = "";
    public bool HudFullRedraw { get; set; } = true;
    public bool SessionActive { get; set; }
    public bool RealGame { get; set; }
    public bool LevelGfxReady { get; set; }
    public int PauseCount { get; set; }
    public bool ShowFps { get; set; }
    private bool keyboardAllowed = true;
    private readonly int[] enemyNewX = new int[EnemyCount];
    private readonly int[] enemyNewY = new int[EnemyCount];
    private readonly int[] enemyNewDir = new int[EnemyCount];
    private readonly bool[] enemyTypeUsed = new bool[EnemyTypeSlots];
    private readonly bool[] explosionUsed = new bool[21];
    public EnemyType[] EnemyTypes { get; } = new EnemyType[EnemyTypeSlots];
    public bool IntroPending { get; set; } = true;

    /// <summary>
    /// Remote-player, fire and bomb pools are created full up front, so their slots are reused
    /// rather than allocated during play.
    /// </summary>
    private readonly NetRemote[] netRemotes = Enumerable.Range(0, NetSlots).Select(_ => new NetRemote()).ToArray();
    private readonly NetFire[] netFires = Enumerable.Range(0, 50).Select(_ => new NetFire()).ToArray();
    private readonly NetBomb[] netBombs = Enumerable.Range(0, 20).Select(_ => new NetBomb()).ToArray();
    private readonly long[] netEnemyDeathTick = new long[EnemyCount];
    private readonly bool[] netObjPresent = new bool[100];
    private readonly int[] netObjGuard = new int[100];
    private readonly EnemyRecord[] netEnemyPool = Enumerable.Range(0, 101).Select(_ => new EnemyRecord()).ToArray();
    private readonly LevelObject[] netObjPool = Enumerable.Range(0, 100).Select(_ => new LevelObject()).ToArray();
    private int netAimSlot = 9;
    private int enemyType = -1;

    public FrameBuffer WeaponsPanel { get; } = new(PanelW, PanelH);
    public FrameBuffer EquipmentPanel { get; } = new(PanelW, PanelH);
    public FrameBuffer EnemyPanel { get; } = new(EnemyPanelSize, EnemyPanelSize);
    public Rect EnemyPanelArea { get; private set; } = new(0, 0, 1, 1);
    public IReadOnlyDictionary<int, string> ExeStrings { get; set; } = new Dictionary<int, string>();
    private int lastTarget = 99;
    public int[] FormMinWorld { get; } = new[] { 1, 2, 3 };
    public List<EnemyRecord> EnemyReserve { get; } = new();
    public string GeneratedTitle { get; private set; } = "";
    public WorldStart ProcWorldStart { get; } = new();
    private int hudChargeDrawn = -1;
    private int hudCellsDrawn = -1;
    private int hudBossHpDrawn = -1;
    public string SaveDirectory { get; set; } = "";
    public string PlayerName { get; set; } = "";
    /// <summary>
    /// Five progress entries, each starting at world 1, level 1.
    /// </summary>
    public (int World, int Level)[] Progress { get; } = Enumerable.Repeat((1, 1), 5).ToArray();
    /// <summary>
    /// Cloned so edits to the bindings leave DefaultKeyBindings unchanged.
    /// </summary>
    public int[] KeyBindings { get; } = (int[])DefaultKeyBindings.Clone();
    public WorldStart[] WorldStarts { get; } = Enumerable.Range(0, LevelCount).Select(_ => new WorldStart()).ToArray();
    public (uint Score, uint Par)[] LevelScores { get; } = new (uint, uint)[LevelCount];
    public string SnapshotPrefix { get; set; } = "";
    private SceneFrame sceneBuilding = new();
    private SceneFrame sceneCurrent = new();
    private SceneFrame scenePrevious = new();
    public bool SmoothCamera { get; set; } = true;

    public void SetMapSize(int width, int height)
    {
        // The map is always resized, but the map surface is reallocated only when its size no
        // longer matches, so an unchanged size keeps the existing buffer.
        Map.Resize(width, height);
        if (MapSurface.Width != MapW || MapSurface.Height != MapH)
            MapSurface = new FrameBuffer(MapW, MapH);
    }

    /// <summary>
    /// The slice of the 320x68 map the player is currently looking at, centered on the
    /// player and clamped to the map.
    /// </summary>
    public Rect MapViewRect
    {
        get
        {
            // The window is at most 320x68 cells and shrinks to the map on smaller maps; the clamp
            // keeps it inside the map. On a 400-wide map with Player.X = 300 it gives x =
            // clamp(302 - 160, 0, 80) = 80; with Player.X = 50 it gives 0.
            int width = Math.Min(MapW, 320), height = Math.Min(MapH, 68);
            int x = Math.Clamp(Player.X + 2 - width / 2, 0, MapW - width);
            int y = Math.Clamp(Player.Y + 3 - height / 2, 0, MapH - height);
            return new Rect(x, y, width, height);
        }
    }

    /// <summary>Per-frame screen shake offset.</summary>
    public (int X, int Y) ShakeOffset { get; private set; }

    /// <summary>Texels per tile side for the loaded graphics set. All layout derives from this.</summary>
    public int S => Art.S;
    /// <summary>Gameplay viewport width in pixels.</summary>
    public int ViewWidthPx => ViewWidthCells * S;
    /// <summary>Gameplay viewport height in pixels.</summary>
    public int ViewHeightPx => ViewHeightCells * S;
    /// <summary>The viewport's left edge in cells: the player at horizontal center when the level's art is loaded, otherwise starting at the player.</summary>
    public int CamX => Math.Clamp(LevelGfxReady ? Player.X - (ViewWidthCells - 4) / 2 : Player.X, 0, MapW - ViewWidthCells);
    /// <summary>The viewport's top edge in cells: the player 14 rows down once the level's art is loaded, top-aligned otherwise.</summary>
    public int CamY => Math.Clamp(LevelGfxReady ? Player.Y - 14 : Player.Y, 0, MapH - ViewHeightCells);

    /// <summary>True when the cell rectangle overlaps the current viewport.</summary>
    public bool OnScreen(int x, int y, int w, int h)
    {
        // Edges that only touch do not count: with CamX 10 a rectangle at x 5 and width 5 ends at
        // 10, and 10 > 10 is false, so it is off screen.
        int cx = CamX, cy = CamY;
        return x + w > cx && x < cx + ViewWidthCells && y + h > cy && y < cy + ViewHeightCells;
    }

    public event Action? FramePresented;

    public ThexderGame(GameArt art, SoundBoard sounds, GameRandom random, IGameHost host, string dataDirectory)
    {
        // Every pool slot is filled before ApplyArt and InitialPlayerState run, so both work on
        // real objects; shots are also Reset so each slot starts empty.
        Art = art;
        Sounds = sounds;
        Random = random;
        this.host = host;
        this.dataDirectory = dataDirectory;
        Items = ItemTable.Build();
        for (int i = 0; i < Enemies.Length; i++) Enemies[i] = new EnemyRecord();
        for (int i = 0; i < Platforms.Length; i++) Platforms[i] = new EnemyRecord();
        for (int i = 0; i < Objects.Length; i++) Objects[i] = new LevelObject();
        for (int i = 0; i < Shots.Length; i++) { Shots[i] = new ShotRecord(); Shots[i].Reset(); }
        for (int i = 0; i < Timed.Length; i++) Timed[i] = new TimedObject();
        ApplyArt(art);
        InitialPlayerState();
    }

    /// <summary>Switches to a graphics set: shot types, palette, level graphics, enemy types and the screen.</summary>
    public void ApplyArt(GameArt art)
    {
        Art = art;
        // Shot types are rebuilt from the new tile size S, and the header's current background and
        // tile sheet are re-applied to the new art.
        ShotTypes = Thexder.Core.Game.ShotTypes.Build(art.S);
        Palette.CopyFrom(art.BasePalette);
        art.SetLevelGraphics(Header.Background, Header.TileSheet);
        ReloadEnemyTypes();
        // Re-running ResizeView with the current width reallocates Screen at the new S.
        ResizeView(ViewWidthCells);
    }

    /// <summary>Sets the viewport to 40 or 60 cells wide and rebuilds the screen with the HUD below it.</summary>
    public void ResizeView(int widthCells)
    {
        // Any width other than 40 becomes 60. With S = 8 and 60 cells the screen is 480 by 34*8 +
        // 64 = 336 pixels.
        ViewWidthCells = widthCells == 40 ? 40 : 60;
        Screen = new FrameBuffer(ViewWidthPx, ViewHeightPx + HudHeight);
        HudFullRedraw = true;
    }

    /// <summary>One game tick: input, movement, enemies, shots and drawing while playing, the state banner otherwise.</summary>
    public void GameFrame()
    {
        // A paused game returns before FrameCounter moves, so paused ticks are not counted;
        // IdleTaunt and the counter still run before the level's graphics are ready.
        if (PauseCount >= 1)
            return;
        IdleTaunt();
        FrameCounter++;
        if (!LevelGfxReady)
            return;
        // Any non-zero play state shows only the state banner; LevelFrames and all player logic
        // stop for that tick.
        if (Player.PlayState != 0)
        {
            DrawStateBanner();
            return;
        }

        Player.LevelFrames++;
        ReadInput();
        if (!skipRestOfFrame)
        {
            // The player moves from its current cell in its commanded direction at its speed,
            // using the width and height of its present form.
            MovePlayer(Player.X, Player.Y, Player.CmdDir, Player.Speed, FormW[Player.Form], FormH[Player.Form], true, true, false);
            // Platforms move only when NetActive is false.
            if (!NetActive)
                UpdatePlatforms();
            FloorEffects();
            DrawTiles();
            UpdateEnemyReserve();
            EnemyThinkAll();
            ObjectsFall();
            PlayerAnimate();
            PlayerFire();
            PlayerPickups();
            NetTick();
            PlayerHazards();
            DrawObjects();
            EnemyAnimateDrawAll();
            PlayerDraw();
            // Checked after the earlier steps have run, so a state of 4 reached during this tick
            // already skips remote players, timers, shots, foreground and the present.
            if (Player.PlayState != 4)
            {
                if (NetActive)
                    DrawRemotePlayers();
                InventoryTimersAndBombs();
                UpdateShots();
                DrawForeground();
                if (ShowFps)
                    DrawFps();
                // Present comes before EraseLasers, so the lasers drawn this tick are shown for
                // one frame before they are erased.
                Present();
                EraseLasers();
            }
        }
        // Reached only on ticks that ran player logic; keyboard permission and MoveEnable are
        // reset for the next tick.
        keyboardAllowed = true;
        Player.MoveEnable = 0;
    }

    /// <summary>Loads a level file; a full reset also takes the player and clears the inventory, otherwise only facing and form carry over from the file.</summary>
    public void LoadLevel(string fileName, bool fullReset, LevelFile? level = null)
    {
        // Relative names resolve against the data directory. The file is read before anything
        // changes, so one that does not load leaves the game as it was.
        level ??= LevelFile.Load(Path.IsPathRooted(fileName) ? fileName : Path.Combine(dataDirectory, fileName));
        // Loaded levels are never generated ones, and reserve enemies from any earlier level are
        // dropped.
        CurrentLevelFile = fileName;
        LevelGenerated = false;
        EnemyReserve.Clear();
        Header.Load(level.Header);
        // The map is always resized to 320x68 before the cells are loaded, whatever size it had
        // before.
        SetMapSize(320, 68);
        Map.Load(level.Cells);
        // Each enemy record is 50 bytes, slot i at byte i * 50.
        for (int i = 0; i < Enemies.Length; i++)
            Enemies[i].Read(level.Enemies.AsSpan(i * 50, 50));
        // The file's player block is parsed separately so that a partial reset can copy just
        // facing, form and last direction from it.
        var start = new PlayerState();
        start.Read(level.Thexder);
        if (fullReset)
        {
            Player.Read(level.Thexder);
            Inv.Clear();
        }
        else
        {
            int oldForm = Player.Form;
            Player.Facing = start.Facing;
            Player.Form = start.Form;
            Player.LastDir = start.LastDir;
            // Form weapons are reset only when the file's form differs from the one the player
            // already had.
            if (Player.Form != oldForm)
                SetFormWeapons(Player.Form);
        }
        for (int i = 0; i < Platforms.Length; i++)
            Platforms[i].Read(level.Platforms.AsSpan(i * 50, 50));
        for (int i = 0; i < Objects.Length; i++)
            Objects[i].Read(level.Objects.AsSpan(i * 18, 18));
        // A block of only zero bytes means the file has no object list.
        objectsMissing = level.Objects.All(b => b == 0);
        PostLoad(true);
        // Difficulty is applied only when level graphics are ready and the header's saved flag is
        // zero.
        if (LevelGfxReady && Header.SavedFlag == 0)
            ApplyDifficulty();
        host.StopMusic();
        host.StartLevelMusic(World, Level);
    }

    private void PostLoad(bool fresh)
    {
        // Advanced on every load, whether fresh or not.
        sceneGeneration++;
        // Any flip value other than 0 or 1 is forced to 0.
        if (Header.Flipped is not (0 or 1))
            Header.Flipped = 0;
        for (int i = 0; i < Map.Count; i++)
        {
            // Only the top bit of B2 survives; the top bit of B1 is also cleared unless the level
            // was saved.
            Map.SetB2(i, (byte)(Map.B2(i) & 0x80));
            if (Header.SavedFlag == 0)
                Map.SetB1(i, (byte)(Map.B1(i) & 0x7F));
            // Cells with tile 0 also lose the top bit of B2 and the two top bits of B3, keeping
            // only B3's low six object-type bits.
            if (Map.Tile(i) == 0)
            {
                Map.SetB2(i, (byte)(Map.B2(i) & 0x7F));
                Map.SetB3(i, (byte)(Map.B3(i) & 0x3F));
            }
        }
        MapSurface.Clear(0);
        if (fresh && objectsMissing)
        {
            // The file has no object list: rebuild it from the objects placed in the map.
            foreach (var obj in Objects) obj.Kind = 0;
            // Cells are scanned in index order and filled into object slots until all 100 are
            // used; further marked cells get no object. Cell 650 on a 320-wide map becomes X = 650
            // % 320 = 10, Y = 650 / 320 = 2.
            int next = 0;
            for (int i = 0; i < Map.Count && next < Objects.Length; i++)
            {
                if ((Map.B3(i) & 0x3F) == 0)
                    continue;
                var obj = Objects[next++];
                obj.Kind = 1;
                obj.X = i % MapW;
                obj.Y = i / MapW;
                obj.Type = Map.B3(i) & 0x3F;
                obj.Amount = Map.B1(i) & 0x7F;
            }
        }
        else
        {
            // When an object list exists it is written back into the map: each placed object (Kind
            // 1) sets its cell's low six B3 bits and low seven B1 bits, keeping the bits above
            // them.
            foreach (var obj in Objects)
            {
                if (obj.Kind != 1)
                    continue;
                int cell = Map.Index(obj.X, obj.Y);
                Map.SetB3(cell, (byte)((Map.B3(cell) & 0xC0) | (obj.Type & 0x3F)));
                Map.SetB1(cell, (byte)((Map.B1(cell) & 0x80) | (obj.Amount & 0x7F)));
            }
        }
        Art.SetLevelGraphics(Header.Background, Header.TileSheet);
        if (fresh)
        {
            ClearShots();
            foreach (var t in Timed) t.Clear();
            // A zero StartX means the header has no start point, so the player is placed at cell
            // 17,14.
            if (Header.StartX == 0)
            {
                Player.X = 17;
                Player.Y = 14;
            }
            else
            {
                Player.X = Header.StartX;
                Player.Y = Header.StartY;
            }
            Player.StateFlags = 0;
        }
        // Physics is switched on only when level graphics are ready.
        Player.PhysicsOn = LevelGfxReady ? 1 : 0;
        Player.Speed = FormSpeed[Player.Form];
        Player.SpriteStride = 0;
        Player.PlayState = 0;
        Player.FramePointer = 0;
        // A max energy of 0 or above 220 is replaced by 100.
        if (Player.MaxEnergy == 0 || Player.MaxEnergy > 220)
            Player.MaxEnergy = 100;
        foreach (var platform in Platforms) platform.AnimTick = 0;
        EnemyLevelSetup(fresh);
        // Weapon numbers count from 1 and cursors from 0; weapon 0 or 1 both give cursor 0.
        WeaponCursor = Math.Max(0, Player.Weapon - 1);
        AltWeaponCursor = Math.Max(0, Player.AltWeapon - 1);
        HudFullRedraw = true;
    }

    /// <summary>Removes enemies and objects masked out for the difficulty, counts bosses and sets the par score.</summary>
    private void ApplyDifficulty()
    {
        Header.BossCount = 0;
        Header.Par = 0;
        Header.ExitOpen = 1;
        HudFullRedraw = true;
        // Difficulty is kept in 0..4, so the mask is one of bits 0..4; at difficulty 2 the mask is
        // 4 and every enemy or object with bit 2 in its DiffMask is removed.
        if (Difficulty > 4)
            Difficulty = 0;
        BossShown = 0;
        // Points per hit run from 50 at difficulty 0 to 250 at difficulty 4.
        Header.PointsPerHit = (Difficulty + 1) * 50;
        int mask = 1 << Difficulty;
        int par = 0;
        for (int i = 1; i < EnemyCount; i++)
        {
            var enemy = Enemies[i];
            if (enemy.State == 0)
                continue;
            if ((mask & enemy.DiffMask) != 0)
            {
                enemy.State = 0;
                continue;
            }
            // On difficulty 0 hit points are cut to a third with a floor of 1: 10 becomes 3, and 5
            // gives 5 / 3 = 1, below 2, so 1.
            if (Difficulty == 0)
            {
                int hp = enemy.Hp / 3;
                enemy.Hp = hp < 2 ? 1 : hp;
            }
            // Enemy types 1 and 6 add nothing to the par total.
            if (enemy.Type != 1 && enemy.Type != 6)
                par += enemy.Hp * Header.PointsPerHit;
            // Any boss closes the exit and counts toward BossCount; BossShown keeps the slot of
            // the last boss found.
            if (TypeOf(enemy)?.IsBoss ?? false)
            {
                Header.BossCount++;
                Header.ExitOpen = 0;
                BossShown = i;
                // On world 10, level 5 the enemies of types 41 and 42 are recorded by slot and
                // switched off rather than placed.
                if (World == 10 && Level == 5)
                {
                    if (enemy.Type == 41)
                    {
                        PrimusFlyerSlot = i;
                        enemy.State = 0;
                    }
                    if (enemy.Type == 42)
                    {
                        PrimusWalkerSlot = i;
                        enemy.State = 0;
                    }
                }
            }
        }
        if (EnemyReserve.Count > 0)
            ApplyDifficultyToReserve(mask, ref par);
        // Par is three quarters of the points total, rounded down: 1000 gives 750.
        Header.Par = par * 3 / 4;
        // Objects masked out for the difficulty are removed, and their map cell loses its object
        // type while keeping its two top B3 bits.
        foreach (var obj in Objects)
        {
            if (obj.Kind == 0 || (mask & obj.DiffMask) == 0)
                continue;
            obj.Kind = 0;
            int cell = Map.Index(obj.X, obj.Y);
            Map.SetB3(cell, (byte)(Map.B3(cell) & 0xC0));
        }
    }

    /// <summary>Fresh-game initial state.</summary>
    private void InitialPlayerState()
    {
        // A 66-byte buffer, the size of the player block in a swap image, is read into the player
        // before the starting fields are set over it.
        Span<byte> image = stackalloc byte[66];
        Player.Read(image);
        Player.Weapon = 1; Player.AltWeapon = 1;
        Player.Facing = 2; Player.Form = 0; Player.PlaneDir = 2;
        Player.Energy = 100; Player.MaxEnergy = 100;
        Inv.Clear();
        // Inventory slot 1 starts with a count of 100.
        Inv.Count[1] = 100;
        foreach (var t in Timed) t.Clear();
    }

    /// <summary>Size of the level swap image that precedes a demo script.</summary>
    public const int SwapSize = 99770;

    public int BossShown { get; set; }

    public int PrimusFlyerSlot { get; set; }
    public int PrimusWalkerSlot { get; set; }

    public int WeaponCursor { get; set; }
    public int AltWeaponCursor { get; set; }
    public int WeaponListFirst { get; set; }
    public int EquipmentCursor { get; set; }
    public int EquipmentListFirst { get; set; }

    public int ShakeRequest { get; set; }
    private int shakeFrames;

    /// <summary>Directory the game files live in.</summary>
    public string DataDirectory { get { return dataDirectory; } }
    private readonly string dataDirectory;
    public IGameHost Host { get { return host; } }
    private readonly IGameHost host;

    /// <summary>On-screen FPS counter.</summary>
    private int fpsCount;
    private int fpsShown;
    private long fpsSecond;

    /// <summary>Title attract mode playback of a recorded script (<c>THEXnn.TSC</c>).</summary>
    public bool DemoMode { get { return demoScript != null; } }
    public int DemoPosition { get { return demoPosition; } }
    public event Action? DemoFinished;
    public bool KioskMode { get; private set; }
    private byte[]? demoSwap;
    private (int W, int H) demoSwapMap;
    private byte[]? demoScript;
    private int demoPosition;

    /// <summary>Kiosk entry: started state, speed 2, world 3, no intro.</summary>
    public void KioskInit()
    {
        // Play state 15, speed 2 and 250 points per hit are set directly, without loading a level.
        KioskMode = true;
        IntroPending = false;
        Player.PlayState = 15;
        Player.Speed = 2;
        Header.PointsPerHit = 250;
        World = 3;
    }

    /// <summary>Recorded script length that follows the swap image.</summary>
    private const int ScriptSize = 4500, ScriptLimit = 4499;

    public bool StartDemo(int number)
    {
        // The script name is built from a two-digit number, so 3 reads THEX03.TSC from the data
        // directory; the world graphics change only once playback has started.
        if (!StartPlayback(Path.Combine(dataDirectory, $"THEX{number:00}.TSC")))
            return false;
        SetWorldGraphics(number);
        return true;
    }

    public bool StartPlayback(string path)
    {
        // A script that is already playing makes this return true without reading the file again.
        if (demoScript != null)
            return true;
        if (!File.Exists(path))
            return false;

        var backup = new byte[SwapSize];
        var script = new byte[ScriptSize + 4];
        using (var stream = File.OpenRead(path))
        {
            // Short files do not throw; bytes not read stay zero in the fresh buffers.
            stream.ReadAtLeast(backup, SwapSize, throwOnEndOfStream: false);
            stream.ReadAtLeast(script, ScriptSize, throwOnEndOfStream: false);
        }
        // The signature is checked before any game state changes, so a rejected file leaves the
        // running game as it was.
        if (!backup.AsSpan(0, SwapSignature.Length).SequenceEqual(SwapSignature))
            return false;

        // The current map size and a swap image of the running game are saved first so StopDemo
        // can bring them back.
        demoSwapMap = (Map.Width, Map.Height);
        demoSwap = CaptureSwap();
        ReadSwap(backup);
        SessionActive = true;
        LevelGfxReady = true;
        // Enemy setup and the map rebuild run after the swap is read, so they work on the loaded
        // state.
        EnemyLevelSetup(true);
        RebuildMapFromSeen();
        demoScript = script;
        demoPosition = 0;
        return true;
    }

    public void StopDemo()
    {
        // Does nothing unless a script is playing with a saved image to restore.
        if (demoScript == null || demoSwap == null)
            return;
        // The saved map size is passed back so the restored map regains the shape it had before
        // playback.
        ReadSwap(demoSwap, demoSwapMap.W, demoSwapMap.H);
        SessionActive = true;
        LevelGfxReady = true;
        EnemyLevelSetup(true);
        RebuildMapFromSeen();
        demoScript = null;
        demoSwap = null;
        demoPosition = 0;
    }

    /// <summary>Title attract world graphics.</summary>
    private void SetWorldGraphics(int world)
    {
        World = world;
        // Worlds 1 to 9 use entries 0 to 8; any other world uses entry 9.
        var (background, sheet) = DemoGraphics[world is >= 1 and <= 9 ? world - 1 : 9];
        Header.Background = background;
        Header.TileSheet = sheet;
        Art.SetLevelGraphics(background, sheet);
    }

    /// <summary>Snapshot of the current level swap image.</summary>
    internal byte[] CaptureSwap()
    {
        // The fixed part before the map keeps its length, and only the map's share changes with
        // the map size.
        var image = new byte[SwapSize - CellMap.ClassicByteSize + Map.ByteSize];
        WriteSwap(image);
        return image;
    }

    /// <summary>Swap image layout: enemies, player, inventory, shots, objects, platforms, timed objects, selection, then the map cells.</summary>
    private void WriteSwap(Span<byte> w)
    {
        // Offsets follow the record sizes: enemies start at 14 and take 100 * 50 bytes to 5014,
        // the player 66 to 5080, the inventory 264 to 5344, shots start at 5348 and take 50 * 59
        // to 8298, objects 100 * 18 to 10098, platforms 30 * 50 to 11598, timed objects 50 * 22 to
        // 12698, and the 32-byte selection ends at 12730.
        EnemyRecord.WriteArray(Enemies, w.Slice(14, Enemies.Length * 50));
        Player.Write(w.Slice(5014, 66));
        Inv.Write(w.Slice(5080, 264));
        for (int i = 0; i < Shots.Length; i++)
            Shots[i].Write(w.Slice(5348 + i * 59, 59));
        for (int i = 0; i < Objects.Length; i++)
            Objects[i].Write(w.Slice(8298 + i * 18, 18));
        EnemyRecord.WriteArray(Platforms, w.Slice(10098, Platforms.Length * 50));
        for (int i = 0; i < Timed.Length; i++)
            Timed[i].Write(w.Slice(11598 + i * 22, 22));
        WriteSelection(w.Slice(12698, 32));
        // The map fills the rest: 320 x 68 cells at 4 bytes each make 87040 bytes, and 12730 +
        // 87040 = 99770 fills a SwapSize image exactly. Another map size changes the length.
        Map.Data.CopyTo(w.Slice(12730));
    }

    /// <summary>
    /// Records are read in a different order from WriteSwap's, but each comes from the same offset;
    /// the defaults give the 320x68 map a demo image holds.
    /// </summary>
    private void ReadSwap(ReadOnlySpan<byte> r, int mapW = 320, int mapH = 68)
    {
        for (int i = 0; i < Enemies.Length; i++)
            Enemies[i].Read(r.Slice(14 + i * 50, 50));
        Player.Read(r.Slice(5014, 66));
        Inv.Read(r.Slice(5080, 264));
        for (int i = 0; i < Shots.Length; i++)
            Shots[i].Read(r.Slice(5348 + i * 59, 59));
        // A demo file's swap image holds a 320x68 map; the saved running game's, the map it had.
        SetMapSize(mapW, mapH);
        // A swapped-in level is never a generated one, and any reserve enemies are dropped.
        LevelGenerated = false;
        EnemyReserve.Clear();
        // These offsets must match WriteSwap. The map size is set first so Load sees its shape.
        Map.Load(r.Slice(12730, Map.ByteSize));
        for (int i = 0; i < Objects.Length; i++)
            Objects[i].Read(r.Slice(8298 + i * 18, 18));
        for (int i = 0; i < Platforms.Length; i++)
            Platforms[i].Read(r.Slice(10098 + i * 50, 50));
        for (int i = 0; i < Timed.Length; i++)
            Timed[i].Read(r.Slice(11598 + i * 22, 22));
        ReadSelection(r.Slice(12698, 32));
    }

    /// <summary>Equipment and weapon list selection in the swap image.</summary>
    private void WriteSelection(Span<byte> w)
    {
        // The block is zeroed first so the bytes between the stored values are always zero.
        w.Clear();
        // Each value is cast to short, so only its low 16 bits are stored; ReadSelection reads
        // them back as signed 16-bit values.
        BinaryPrimitives.WriteInt16LittleEndian(w, (short)EquipmentListFirst);
        BinaryPrimitives.WriteInt16LittleEndian(w[2..], (short)EquipmentCursor);
        BinaryPrimitives.WriteInt16LittleEndian(w[16..], (short)WeaponListFirst);
        BinaryPrimitives.WriteInt16LittleEndian(w[18..], (short)WeaponCursor);
        BinaryPrimitives.WriteInt16LittleEndian(w[20..], (short)AltWeaponCursor);
    }

    private void ReadSelection(ReadOnlySpan<byte> r)
    {
        EquipmentListFirst = BinaryPrimitives.ReadInt16LittleEndian(r);
        EquipmentCursor = BinaryPrimitives.ReadInt16LittleEndian(r[2..]);
        WeaponListFirst = BinaryPrimitives.ReadInt16LittleEndian(r[16..]);
        WeaponCursor = BinaryPrimitives.ReadInt16LittleEndian(r[18..]);
        AltWeaponCursor = BinaryPrimitives.ReadInt16LittleEndian(r[20..]);
    }
}
