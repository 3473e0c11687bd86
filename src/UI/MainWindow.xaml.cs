/*
 * Hosts the game in a WPF window. The constructor loads settings, tries to create audio, builds a
 * GameController that gets this window as its IGameView, and restores or fits the window
 * placement. From Loaded on, every WPF rendering tick calls RenderFrame: the controller updates,
 * and its front buffer, smooth frame, movie pixels and panel surfaces are copied into bitmaps
 * through one ScreenPresenter each. Four panel windows, created on Loaded and arranged by
 * WindowDock, show or hide according to settings. SyncMenus mirrors settings and network and kiosk
 * state into the menus. When options name a script directory, timed script steps post keys and
 * write PNG captures and logs there.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Serilog;
using Thexder.Core.Assets;
using Thexder.Core.Engine;
using Thexder.Core.Game;
using Thexder.Feature;
using Thexder.Feature.Procedural;
using Thexder.Feature.Rendering;
using Thexder.Services;
using Thexder.Services.Network;
using Thexder.Utils;
using Wpf.Ui.Controls;
using ContextMenu = System.Windows.Controls.ContextMenu;
using MenuItem = System.Windows.Controls.MenuItem;
using Rect = System.Windows.Rect;

namespace Thexder.UI;

public partial class MainWindow : FluentWindow, IGameView
{
    // Scripted input for visual checks: space-separated steps, each a command letter followed by its
    // argument. 'w' sets the delay before the next step; a script holding 'F' also traces focus events.
    private Queue<string>? uiScript;
    /// <summary>
    /// Directory that receives captures and logs. It stays empty unless a script was started, and
    /// TraceSmooth uses that emptiness to stay silent in normal runs.
    /// </summary>
    private string uiScriptDir = "";
    /// <summary>
    /// Running capture counter, formatted as a three-digit prefix so files sort in the order they
    /// were taken: the eighth capture named "ui" becomes "007-ui.png".
    /// </summary>
    private int uiSnapshot;
    /// <summary>
    /// Win32 message identifiers that PostKey sends for a key press and a key release.
    /// </summary>
    private const uint WmKeyDown = 0x0100, WmKeyUp = 0x0101;
    /// <summary>
    /// Clock reading in milliseconds up to which TraceSmooth writes lines. A 'T' step sets it.
    /// </summary>
    private long smoothTraceUntil;

    /// <summary>
    /// Created on demand by ShowNetComm and discarded in ShowNetDisconnected, so a non-null value
    /// means the window is open for the current session.
    /// </summary>
    private NetCommWindow? netComm;
    /// <summary>
    /// Wait dialog shown while a join is in progress. CloseJoinWait clears it, and so does the
    /// dialog's own cancel callback.
    /// </summary>
    private FluentWindow? joinWait;
    /// <summary>
    /// Set while ShowNetDisconnected runs its modal prompt. A win or disconnect notification that
    /// arrives during that prompt returns early instead of opening a second prompt.
    /// </summary>
    private bool netEnding;

    private readonly SettingsService settingsService;
    private readonly AudioService? audio;
    private readonly GameController controller;
    private readonly GameOptions options;
    private readonly WindowDock dock;
    /// <summary>
    /// The four panels stay null until CreatePanels runs on Loaded, which is why every use checks
    /// for null first.
    /// </summary>
    private PanelWindow? weaponsWindow;
    private PanelWindow? equipmentWindow;
    private PanelWindow? enemyWindow;
    private PanelWindow? mapWindow;
    /// <summary>
    /// True when the last RenderFrame drew the playfield from the controller's smooth frame.
    /// Present then leaves the playfield alone and does not overwrite it with the front buffer.
    /// </summary>
    private bool smoothShown;
    /// <summary>
    /// Set when leaving has already been agreed (script 'q', IGameView.Quit, or a 'No' after a
    /// network disconnect), so OnClosing skips its checks and prompt.
    /// </summary>
    private bool closingConfirmed;
    /// <summary>
    /// Captured by SetFullscreen on entry and used to put the window back on exit.
    /// </summary>
    private WindowState stateBeforeFullscreen;
    private WindowStyle styleBeforeFullscreen;

    /// <summary>
    /// The single time base for controller updates, log timestamps and trace windows.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// One presenter per surface, so each keeps its own bitmap and can report on its own whether
    /// the bitmap changed and must be reassigned.
    /// </summary>
    private readonly ScreenPresenter playfieldPresenter = new();
    private readonly ScreenPresenter hudPresenter = new();
    private readonly ScreenPresenter mapPresenter = new();
    private readonly ScreenPresenter weaponsPresenter = new();
    private readonly ScreenPresenter equipmentPresenter = new();
    private readonly ScreenPresenter enemyPresenter = new();
    private readonly ScreenPresenter moviePresenter = new();
    /// <summary>
    /// Frame and palette versions last passed to Present. A value of -1 never equals a controller
    /// version, so the next RenderFrame presents again. Layout and panel changes reset it for that
    /// reason.
    /// </summary>
    private int shownFrame = -1;
    private int shownPalette = -1;

    internal MainWindow(string dataDir, GameOptions options)
    {
        InitializeComponent();
        this.options = options;
        // A scripted run shows the window without activating it, so focus is taken only by
        // explicit 'A' steps.
        ShowActivated = options.UiScriptDir == null;
        // Scripted runs read and write settings.json inside the script directory, not in the
        // service's normal location.
        settingsService = new SettingsService(options.UiScriptDir != null ? Path.Combine(options.UiScriptDir, "settings.json") : null);
        settingsService.Load();
        GameSettings settings = settingsService.Current;
        // Muting only changes the loaded settings object in memory. No setting is cleared on disk
        // at this point.
        if (options.Mute) {
            settings.Sound = false;
            settings.Music = false;
        }
        // If audio fails to start, the error is logged and the controller gets a null audio
        // service, so the game still runs without sound.
        try {
            audio = new AudioService();
        } catch (Exception ex) {
            Log.Error(ex, "Audio initialisation failed");
        }
        controller = new GameController(settings, dataDir, audio, this);
        // Scripted runs also redirect save games into the script directory.
        if (options.UiScriptDir != null) controller.Game.SaveDirectory = Path.Combine(options.UiScriptDir, "saves");

        TitleMenu.PlayRequested += Login;
        // The title menu's requests reuse the menu handlers, with a fresh RoutedEventArgs because
        // no menu item is involved.
        TitleMenu.ControlsRequested += () => OnHelp(this, new RoutedEventArgs());
        TitleMenu.RemapRequested += () => OnRemapKeys(this, new RoutedEventArgs());
        TitleMenu.AboutRequested += () => OnAbout(this, new RoutedEventArgs());
        TitleMenu.ExitRequested += Close;
        TitleMenu.DeleteRequested += DeleteProfile;
        TitleMenu.Animated = settings.MenuAnimations;
        // The animation toggle on the title menu is written to disk right away and is not left
        // until exit.
        TitleMenu.AnimatedChanged += on => {
            Settings.MenuAnimations = on;
            SaveSettingsNow();
        };

        dock = new WindowDock(this);
        // A stored panel scale is used only when it is positive. Otherwise the dock keeps its own
        // default.
        if (settings.PanelScale > 0) dock.PanelScale = settings.PanelScale;
        dock.MapHeight = settings.MapHeight;
        // RestorePlacement gives up on missing or implausible bounds. The window is then fitted to
        // the monitor's work area after the stage has been sized.
        bool restored = RestorePlacement(settings.Window);
        SyncMenus();
        LayoutStage();
        if (!restored) FitToWorkArea();
        InitNetwork();

        Loaded += OnLoaded;
        Closing += OnClosing;
        // Application.Current can be null, for example when the window is hosted without an
        // Application. These handlers are removed again in OnClosing.
        if (Application.Current != null) {
            Application.Current.Activated += OnApplicationActivated;
            Application.Current.Deactivated += OnApplicationDeactivated;
        }
        // The preview key events reach this window before any focused control does, so game keys
        // are seen wherever focus sits inside the window.
        StateChanged += OnStateChanged;
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
    }

    private GameSettings Settings => settingsService.Current;

    private ThexderGame Game => controller.Game;

    /// <summary>
    /// Splits the script on spaces, dropping empty entries, and queues the first step at
    /// ApplicationIdle so it runs only after startup work and layout have finished.
    /// </summary>
    private void StartUiScript(string dir, string script)
    {
        uiScriptDir = dir;
        Directory.CreateDirectory(dir);
        uiScript = new Queue<string>(script.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // Any 'F' anywhere in the script, even inside an argument, turns on event tracing for the
        // rest of the run.
        if (script.Contains('F')) {
            Application.Current.Activated += (_, _) => LogFocusLine("event: application activated");
            Application.Current.Deactivated += (_, _) => LogFocusLine("event: application deactivated");
            Activated += (_, _) => LogFocusLine("event: main window activated");
            Deactivated += (_, _) => LogFocusLine("event: main window deactivated");
            Keyboard.AddGotKeyboardFocusHandler(this, (_, e) => LogFocusLine("event: keyboard focus -> " + DescribeElement(e.NewFocus)));
            Keyboard.AddLostKeyboardFocusHandler(this, (_, e) => LogFocusLine("event: keyboard focus lost to " + DescribeElement(e.NewFocus)));
            // Registered with handledEventsToo set to true, so keys that another handler already
            // handled are still logged.
            AddHandler(PreviewKeyDownEvent, new KeyEventHandler((_, e) => LogFocusLine($"event: key down {e.Key} reached the main window")), true);
        }
        Dispatcher.BeginInvoke(NextUiStep, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs one step, and before running it starts a one-shot timer that calls this method again.
    /// The timer interval is the 'w' argument or 50 ms. Steps that open UI stop that timer and
    /// restart it when they finish. For example, "w500 K65 U65" waits 500 ms, then posts a key down
    /// and a key up for virtual key 65, with 50 ms between them.
    /// </summary>
    private void NextUiStep()
    {
        if (uiScript == null || uiScript.Count == 0) return;
        string step = uiScript.Dequeue();
        // Empty entries were removed when the script was split, so every step has at least its
        // command letter.
        char c = step[0];
        string arg = step[1..];
        // Only a 'w' step reads its argument as a delay. For every other step the argument has its
        // own meaning and the gap is 50 ms.
        int delay = c == 'w' ? int.Parse(arg, CultureInfo.InvariantCulture) : 50;
        var timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(delay) };
        timer.Tick += (_, _) => { timer.Stop(); NextUiStep(); };
        timer.Start();
        switch (c) {
            case 'F': LogFocus(arg); break;
            case 'A': Activate(); break;
            case 's': {
                // An empty argument gives the name "ui": the fourth capture of a plain "s" step
                // writes "003-ui.png", and "sgame" writes "003-game.png".
                SaveWindowsSnapshot(Path.Combine(uiScriptDir, $"{uiSnapshot++:000}-{(arg.Length == 0 ? "ui" : arg)}.png"));
                break;
            }
            // 'K' posts a key down and 'U' a key up, for the virtual-key number in the argument.
            case 'K' or 'U': PostKey(int.Parse(arg, CultureInfo.InvariantCulture), c == 'K'); break;
            case 'a': {
                // 'a' plays from the title menu when it is open, and otherwise advances the game
                // past its current pause, movie or screen.
                if (TitleMenu.IsOpen) TitleMenu.Play();
                else Game.Advance();
                break;
            }
            // Action names are matched case-insensitively against GameAction.
            case '+': Game.Input.SetAction(Enum.Parse<GameAction>(arg, true), true); break;
            case '-': Game.Input.SetAction(Enum.Parse<GameAction>(arg, true), false); break;
            case 'c': Game.ApplyCodeword(arg); break;
            case 'd': OnStandardConfiguration(this, new RoutedEventArgs()); break;
            case 'g' or 'z': {
                // The argument is "slot,dx[,dy]". For example, "gMap,100,20" moves the map panel
                // 100 right and 20 down. 'z' resizes the panel's width by dx, and dy is then
                // unused. A panel that does not exist yet is skipped.
                var parts = arg.Split(',');
                var panel = PanelOf(Enum.Parse<PanelSlot>(parts[0], true));
                if (panel != null)
                    SimulateMoveSize(panel, c == 'z',
                        double.Parse(parts[1], CultureInfo.InvariantCulture),
                        parts.Length > 2 ? double.Parse(parts[2], CultureInfo.InvariantCulture) : 0);
                break;
            }
            case 'L': {
                // "Lfit" fits the layout to the work area. Anything else is read as a "WxH" preset
                // and laid out in the matching area of the current monitor.
                if (arg.Equals("fit", StringComparison.OrdinalIgnoreCase)) FitToWorkArea();
                else {
                    var (pw, ph) = ParsePreset(arg);
                    var area = MonitorArea.Of(this);
                    ApplyLayout(area.WorkFor(pw, ph));
                }
                break;
            }
            case 'M': { // render a top-level menu's items
                // The capture finishes asynchronously. The timer stays stopped until
                // SaveMenuPicture calls done, so the next step cannot run while the menu is still
                // open.
                timer.Stop();
                SaveMenuPicture(arg, Path.Combine(uiScriptDir, $"{uiSnapshot++:000}-menu-{arg}.png"), timer.Start);
                break;
            }
            case 'l': Login(arg); break;
            case 'n': OnScoreContinue(this, new RoutedEventArgs()); break;
            case 'P': { // capture a dialog
                // PreviewDialog returns only after the dialog has been captured and closed, so
                // restarting the timer afterwards is enough.
                timer.Stop();
                PreviewDialog(arg);
                timer.Start();
                break;
            }
            // 'q' closes without any prompt, and the timer is stopped so no step runs against a
            // closed window.
            case 'q': timer.Stop(); closingConfirmed = true; Close(); break;
            case 'r': OnScoreReplay(this, new RoutedEventArgs()); break;
            case 'H': {
                // Hosts on the default port. The first game parameter comes from the argument and
                // the remaining parameters are fixed.
                controller.Net.Host(
                    "Test game",
                    new NetGameParameters(int.Parse(arg, CultureInfo.InvariantCulture), 10, 0, true, true, true),
                    NetSession.DefaultPort,
                    true);
                ShowNetComm();
                SyncMenus();
                break;
            }
            case 'J': {
                // The join is not awaited, so the script keeps running while the connection is
                // made.
                _ = controller.Net.JoinAsync(new IPEndPoint(IPAddress.Loopback, NetSession.DefaultPort), CancellationToken.None);
                break;
            }
            case 'X': {
                controller.Net.Leave();
                SyncMenus();
                break;
            }
            case 'y': { // log the placement of each panel
                LogWindowRects();
                break;
            }
            case 'T': {
                // 'T' opens a window of the given number of milliseconds during which TraceSmooth
                // writes one line per rendered frame.
                smoothTraceUntil = clock.ElapsedMilliseconds + int.Parse(arg, CultureInfo.InvariantCulture);
                break;
            }
        }
    }

    /// <summary>Posts a key message to the window that has keyboard focus, or else to the active window.</summary>
    private void PostKey(int vk, bool down)
    {
        // GetFocus reports only the calling thread's focus window. When it returns zero, the key
        // goes to the active window.
        IntPtr target = NativeMethods.GetFocus();
        if (target == IntPtr.Zero) target = NativeMethods.GetActiveWindow();
        // lParam per MSDN: repeat count 1; an extended E0 scan code for insert/delete/arrows/nav; up adds 0xC0000000.
        uint sc = NativeMethods.MapVirtualKey((uint)vk, 0);
        // Virtual-key codes 0x21 through 0x2E are marked as extended keys.
        bool extended = (vk is >= 0x21 and <= 0x2E);
        // The repeat count sits in the low 16 bits, the scan code in bits 16 to 23 and the
        // extended flag in bit 24. With a scan code of 0x4B on an extended key this gives
        // 0x014B0001, and the key-up form adds bits 30 and 31 to give 0xC14B0001.
        long downLParam = 1u | ((long)sc << 16) | (extended ? 1L << 24 : 0);
        NativeMethods.PostMessage(target, down ? WmKeyDown : WmKeyUp, (nint)vk,
            (nint)(downLParam + (down ? 0 : 0xC0000000u)));
        LogFocusLine($"posted vk {vk} {(down ? "down" : "up")} to {DescribeWindow(target)}");
    }

    /// <summary>Records which window and control have keyboard focus, with a summary of the game state.</summary>
    private void LogFocus(string label)
    {
        // Keyboard focus and the window's logical focus are both recorded because they can differ,
        // for example after a dialog closes.
        var element = Keyboard.FocusedElement;
        var logical = FocusManager.GetFocusedElement(this);
        LogFocusLine($"[{label}] active={IsActive} foreground={DescribeWindow(NativeMethods.GetForegroundWindow())} " +
            $"activeWindow={DescribeWindow(NativeMethods.GetActiveWindow())} focusHwnd={DescribeWindow(NativeMethods.GetFocus())} " +
            $"keyboardFocus={DescribeElement(element)} logicalFocus={DescribeElement(logical)} inputActive={Game.Input.Active} " +
            $"right={Game.Input.Held(GameAction.Right)} player={Game.Player.X},{Game.Player.Y} state={Game.Player.PlayState} movie={Game.MoviePlaying} " +
            $"overlay={MovieOverlay.Visibility} source={(MovieImage.Source is null ? "null" : ReferenceEquals(MovieImage.Source, moviePresenter.Bitmap) ? "bitmap" : "other")} dialogs={Dialogs.OpenCount} " +
            $"generated={Game.LevelGenerated} map={Game.MapW}x{Game.MapH} slots={Game.Enemies.Count(t => t.State == 1)} reserve={Game.EnemyReserve.Count} label='{Game.LevelLabel}' world={Game.World} level={Game.Level} energy={Game.Player.Energy}");
    }

    /// <summary>
    /// Every line starts with the milliseconds since the window was created. The file is opened,
    /// appended to and closed on each call.
    /// </summary>
    private void LogFocusLine(string text)
        => File.AppendAllText(Path.Combine(uiScriptDir, "focus.log"), $"{clock.ElapsedMilliseconds} {text}{Environment.NewLine}");

    /// <summary>
    /// Matches the handle against every window of the application: this window is named "main",
    /// other windows appear under their title in quotes, and unknown handles appear in hex.
    /// </summary>
    private string DescribeWindow(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return "none";
        foreach (Window w in Application.Current.Windows) {
            if (new WindowInteropHelper(w).Handle == hwnd) return ReferenceEquals(w, this) ? "main" : $"'{w.Title}'";
        }
        return $"0x{hwnd:x}";
    }

    /// <summary>
    /// Named elements appear as type and name. Unnamed framework elements appear as type plus the
    /// title of the window that contains them.
    /// </summary>
    private static string DescribeElement(IInputElement? element) => element switch {
        null => "none",
        Window w => $"window '{w.Title}'",
        FrameworkElement fe when fe.Name.Length > 0 => $"{fe.GetType().Name} {fe.Name}",
        FrameworkElement fe => $"{fe.GetType().Name} in {Window.GetWindow(fe)?.Title ?? "?"}",
        _ => element.GetType().Name
    };

    /// <summary>
    /// Opens one of the game's dialogs, captures its window content into a PNG and closes it again,
    /// without waiting for input.
    /// </summary>
    private void PreviewDialog(string name)
    {
        // The file name is fixed before the dialog opens, so the counter advances even when the
        // name matches no dialog and nothing is written.
        string path = Path.Combine(uiScriptDir, $"{uiSnapshot++:000}-dialog-{name}.png");
        // While this hook is set, the Dialogs helpers hand their window to it instead of waiting
        // for the user. The hook shows the window, lays it out, captures it and closes it, so each
        // case below returns without input.
        Dialogs.Preview = window => {
            window.Show();
            window.UpdateLayout();
            // A dialog whose picture is built in the background is given time to finish before it is captured.
            if (name is "randommap" or "about") {
                Serilog.Log.Information("Preview: waiting for the picture to build");
                // A nested dispatcher frame keeps the dispatcher running for 2.5 seconds, so
                // background work and rendering carry on while this call waits and does not
                // return.
                var wait = new DispatcherFrame();
                var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2500) };
                t.Tick += (_, _) => { t.Stop(); wait.Continue = false; };
                t.Start();
                Dispatcher.PushFrame(wait);
                window.UpdateLayout();
            }
            SaveWindowPicture(window, path);
            window.Close();
        };
        // The hook is cleared in a finally block, so a dialog that throws still leaves later
        // dialogs modal and interactive.
        try {
            switch (name) {
                // Each case fills its dialog with fixed sample data, such as the five difficulty
                // names with the middle one preselected.
                case "difficulty": Dialogs.ChooseDifficulty(this, [.. Enumerable.Range(0, 5).Select(Game.DifficultyName)], 2); break;
                // ChooseGame is an explicit interface member, so it has to be reached through an
                // IGameView cast.
                case "games": ((IGameView)this).ChooseGame([.. Enumerable.Range(0, 5).Select(d => (Game.DifficultyName(d), $"World {d + 1} · Level {5 - d}"))], 2); break;
                case "revert": Dialogs.Choose(this, "Revert", "Select a previously played world:",
                    [new Choice("World 1 · " + Game.PlanetName(1), Game.DifficultyName(2), 0, 0), new Choice("World 2 · " + Game.PlanetName(2), Game.DifficultyName(2), 0, 0)], 0, true); break;
                case "yesno": Dialogs.AskYesNo(this, "Are you sure you wish to leave Thexder?", "Thexder"); break;
                case "message": Dialogs.Message(this, "Thexder game paused.\nClick OK to continue.", "Thexder"); break;
                case "keys": OnRemapKeys(this, new RoutedEventArgs()); break;
                case "speed": Dialogs.AskUpdateSpeed(this, Settings.UpdateSpeed); break;
                case "codeword": Dialogs.AskText(this, "Encoded Features", "Enter Code Word:", 30); break;
                case "hof": Dialogs.HallOfFame(this, Game, 1, 1); break;
                case "help": OnHelp(this, new RoutedEventArgs()); break;
                case "about": OnAbout(this, new RoutedEventArgs()); break;
                case "mode": Dialogs.ChooseGameMode(this, "Tester", "World 3 · Level 2", "World 2 · Level 4", "", GameModeOption.Campaign); break;
                case "campaign": Dialogs.CampaignSetup(this, new ProcSave { Stage = 2, Level = 4, Seed = 123456 }, "Planet, level 4, world 2 of 10 · Standard maps · Normal · seed 123456 · score 12000", new ProcSave { Seed = 987654 }, [.. Enumerable.Range(0, 5).Select(Game.DifficultyName)]); break;
                case "randommap": Dialogs.RandomMapSetup(this, new ProcSave { Seed = 4242, Theme = 5, Size = MapSize.Large },
                    [.. Enumerable.Range(0, 5).Select(Game.DifficultyName)], [.. Enumerable.Range(1, 10).Select(Game.PlanetName)],
                    s => PreviewMap(controller.Library, s)); break;
            }
        } finally { Dialogs.Preview = null; }
    }

    /// <summary>
    /// Copies a top-level menu's items into a context menu, opens it and renders it into a PNG.
    /// </summary>
    private void SaveMenuPicture(string header, string path, Action done)
    {
        // Access-key underscores are removed before comparing, so the header "_Game" matches the
        // argument "Game".
        var source = MainMenu.Items.OfType<MenuItem>()
            .FirstOrDefault(m => (m.Header as string)?.Replace("_", "") == header);
        // An unknown header still calls done, so the script's timer restarts.
        if (source is null) { done(); return; }
        var menu = new ContextMenu { PlacementTarget = MainMenu, FontSize = MainMenu.FontSize };
        foreach (object item in source.Items) {
            // Every item that is not a MenuItem, such as a separator, is drawn as a separator.
            if (item is not MenuItem child) { menu.Items.Add(new Separator()); continue; }
            var row = new MenuItem { Header = child.Header, IsCheckable = child.IsCheckable, IsChecked = child.IsChecked,
                IsEnabled = child.IsEnabled, InputGestureText = child.InputGestureText, FontSize = child.FontSize, FontWeight = child.FontWeight };
            // Submenus are not copied. A single "..." row marks that an item has children.
            if (child.HasItems) row.Items.Add(new MenuItem { Header = "..." });
            menu.Items.Add(row);
        }
        // The menu is measured and captured at ApplicationIdle, after it has opened and been laid
        // out. Reading ActualWidth earlier would give zero.
        menu.IsOpen = true;
        Dispatcher.BeginInvoke(() => {
            LogFocusLine($"menu {header}: {menu.ActualWidth:0} x {menu.ActualHeight:0}, rows {string.Join(" ", menu.Items.OfType<FrameworkElement>().Select(r => r.ActualHeight.ToString("0", CultureInfo.InvariantCulture)))}");
            // A menu with no size is not captured, but it is still closed and done is still
            // called.
            if (menu.ActualWidth >= 1 && menu.ActualHeight >= 1) {
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(menu.ActualWidth), (int)Math.Ceiling(menu.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(menu);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using var stream = File.Create(path);
                encoder.Save(stream);
            }
            menu.IsOpen = false;
            done();
        }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Renders a window's content at the monitor's DPI over a dark backdrop and saves it as a PNG.
    /// </summary>
    private static void SaveWindowPicture(Window window, string path)
    {
        // Content is drawn at the monitor's scale. With a DPI scale of 1.5 and 400 × 300 content,
        // the bitmap is 600 × 450 pixels at 144 DPI, so drawing in device-independent units fills
        // it exactly.
        if (window.Content is not FrameworkElement content) return;
        double scale = VisualTreeHelper.GetDpi(window).DpiScaleX;
        var size = new Size(content.ActualWidth, content.ActualHeight);
        int pixelWidth = (int)Math.Ceiling(size.Width * scale), pixelHeight = (int)Math.Ceiling(size.Height * scale);
        var backdrop = new DrawingVisual();
        using (var dc = backdrop.RenderOpen()) {
            // A dark backdrop goes under the content so transparent areas do not come out empty in
            // the PNG.
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(32, 32, 32)), null, new Rect(0, 0, size.Width, size.Height));
        }
        // Both pixel sizes are kept at 1 or more, because a bitmap cannot have a zero dimension.
        var target = new RenderTargetBitmap(Math.Max(1, pixelWidth), Math.Max(1, pixelHeight), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        target.Render(backdrop);
        target.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Writes nothing outside scripted runs or after the 'T' window has closed. Start is the clock
    /// reading when the tick began, so "work" is the time spent in RenderFrame, and "vsync" is
    /// WPF's RenderingTime for this tick.
    /// </summary>
    private void TraceSmooth(double start, double renderingTime)
    {
        if (uiScriptDir.Length == 0 || clock.ElapsedMilliseconds > smoothTraceUntil) return;
        var (cx, cy, a) = Game.LastSmoothCamera;
        PlayerState p = Game.Player;
        CultureInfo invariant = CultureInfo.InvariantCulture;
        File.AppendAllText(Path.Combine(uiScriptDir, "smooth.log"), string.Create(invariant,
            $"{start:0} a={a:0.00} cam={cx},{cy} player={p.X},{p.Y} frame={Game.FrameCounter} smooth={smoothShown} work={clock.Elapsed.TotalMilliseconds - start:0.0} vsync={renderingTime:0.0}{Environment.NewLine}"));
    }

    /// <summary>
    /// Every slot not listed here, including Map, resolves to the map window.
    /// </summary>
    private PanelWindow? PanelOf(PanelSlot slot) => slot switch {
        PanelSlot.Weapons => weaponsWindow,
        PanelSlot.Equipment => equipmentWindow,
        PanelSlot.Enemy => enemyWindow,
        _ => mapWindow
    };

    /// <summary>
    /// Drives a panel through a move or resize with the messages a user's drag sends, so the docking
    /// can be observed without a human at the mouse.
    /// </summary>
    private static void SimulateMoveSize(PanelWindow panel, bool resize, double dx, double dy)
    {
        // These are the standard Win32 moving, sizing, enter-size-move and exit-size-move
        // messages, sent in the order a real drag produces them.
        const uint sizing = 0x0214, moving = 0x0216, enterSizeMove = 0x0231, exitSizeMove = 0x0232;
        IntPtr hwnd = new WindowInteropHelper(panel).Handle;
        NativeMethods.SendMessage(hwnd, enterSizeMove, IntPtr.Zero, IntPtr.Zero);
        // The offset is spread over ten steps, so a dx of 100 moves or widens the panel by 10 at
        // each step, with a moving or sizing message before each one.
        for (int step = 0; step < 10; step++) {
            NativeMethods.SendMessage(hwnd, resize ? sizing : moving, IntPtr.Zero, IntPtr.Zero);
            if (resize) panel.Width += dx / 10;
            else { panel.Left += dx / 10; panel.Top += dy / 10; }
        }
        NativeMethods.SendMessage(hwnd, exitSizeMove, IntPtr.Zero, IntPtr.Zero);
    }

    private void LogWindowRects()
    {
        // A local helper that formats a window as "left,top widthxheight" in whole units.
        string Rect(Window w) => $"{w.Left:0},{w.Top:0} {w.ActualWidth:0}x{w.ActualHeight:0}";
        var lines = new List<string> { $"main {Rect(this)}" };
        foreach (PanelSlot slot in Enum.GetValues<PanelSlot>()) {
            if (PanelOf(slot) is { } panel) lines.Add($"{slot} {(dock.IsDocked(slot) ? "docked" : "floating")} {(panel.IsVisible ? "" : "hidden ")}{Rect(panel)}");
        }
        lines.Add($"panel scale {dock.PanelScale:0.00}");
        // Each dump ends with a blank line, which separates successive 'y' steps in the log.
        File.AppendAllLines(Path.Combine(uiScriptDir, "windows.log"), lines.Append(""));
    }

    /// <summary>
    /// Renders the main window and its visible owned windows, each from its own visual tree, into one
    /// PNG at 96 DPI.
    /// </summary>
    private void SaveWindowsSnapshot(string path)
    {
        // The main window and each of its visible owned windows are placed on one canvas at their
        // screen positions relative to the top-left-most window. For example, if the main window
        // is at (100, 50) and a panel is at (80, 60), the panel is drawn at (0, 10) and the main
        // window at (20, 0).
        var windows = new List<Window> { this };
        windows.AddRange(OwnedWindows.Cast<Window>().Where(w => w.IsVisible));
        double left = windows.Min(w => w.Left), top = windows.Min(w => w.Top);
        double right = windows.Max(w => w.Left + w.ActualWidth), bottom = windows.Max(w => w.Top + w.ActualHeight);
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(48, 48, 48)), null, new Rect(0, 0, right - left, bottom - top));
            foreach (Window w in windows) {
                // Windows whose content has not been laid out yet are left out of the picture.
                if (w.Content is not FrameworkElement content || content.ActualWidth < 1) continue;
                var bmp = new RenderTargetBitmap((int)Math.Ceiling(content.ActualWidth), (int)Math.Ceiling(content.ActualHeight), 96, 96, PixelFormats.Pbgra32);
                bmp.Render(content);
                var rect = new Rect(w.Left - left, w.Top - top, content.ActualWidth, content.ActualHeight);
                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(32, 32, 32)), null, rect); // transparent areas have no backdrop
                dc.DrawImage(bmp, rect);
                // A 1-unit gray outline marks the edge of each window on the canvas.
                dc.DrawRectangle(null, new Pen(Brushes.DimGray, 1), rect);
            }
        }
        var target = new RenderTargetBitmap((int)Math.Ceiling(right - left), (int)Math.Ceiling(bottom - top), 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Session start, end, loss and win are passed to the dispatcher with BeginInvoke before any UI
    /// is touched. Chat and player-list changes go straight to the communication window when it
    /// exists. The reason given for an end is not shown to the user.
    /// </summary>
    private void InitNetwork()
    {
        Game.NetStarted += () => Dispatcher.BeginInvoke(OnNetStarted);
        Game.NetEnded += reason => Dispatcher.BeginInvoke(() => ShowNetDisconnected());
        controller.Net.Lost += reason => Dispatcher.BeginInvoke(() => ShowNetDisconnected());
        Game.NetGameWon += winner => Dispatcher.BeginInvoke(() => OnNetWon(winner));
        Game.NetChatReceived += (name, text) => netComm?.AddMessage(name, text);
        Game.NetPlayersChanged += () => netComm?.Refresh(Game.NetScores());
    }

    /// <summary>
    /// Only offered in an active single-player session outside kiosk mode. Held inputs are released
    /// before the modal dialog opens, so keys that were down stay down in neither the game nor the
    /// dialog.
    /// </summary>
    private async void OnConnect(object sender, RoutedEventArgs e)
    {
        if (!Game.SessionActive || Game.NetActive || controller.Kiosk) return;
        Game.Input.ReleaseAll();
        var choice = Dialogs.NetworkGames(this, Game.PlayerName);
        if (choice is null) return;
        // Creating a game hosts it right away. A socket failure, such as a port already in use, is
        // reported and nothing else changes.
        if (choice.Create) {
            try {
                controller.Net.Host(choice.SessionName, choice.Parameters, choice.Port, false);
            } catch (SocketException ex) {
                Dialogs.Message(this, $"The game could not be created on port {choice.Port}:\n{ex.Message}", "Network Games", DialogIcon.Error);
                return;
            }
            ShowNetComm();
            SyncMenus();
            return;
        }
        // While the join is pending, cancelling the wait dialog leaves the session. On success,
        // OnNetStarted closes the dialog.
        joinWait = Dialogs.JoinWait(this, () => {
            joinWait = null;
            controller.Net.Leave();
            SyncMenus();
        });
        joinWait.Show();
        try {
            await controller.Net.JoinAsync(choice.Host, CancellationToken.None);
        } catch (Exception ex) when (ex is SocketException or InvalidOperationException or InvalidDataException or IOException or OperationCanceledException) {
            CloseJoinWait();
            Dialogs.Message(this, $"Could not join the game at {choice.Host}:\n{ex.Message}", "Network Games", DialogIcon.Warning);
        }
        // Runs after both success and failure, so Connect and Disconnect always reflect the
        // outcome.
        SyncMenus();
    }

    private void OnDisconnect(object sender, RoutedEventArgs e)
    {
        if (!Game.NetActive) return;
        controller.Net.Leave();
        ShowNetDisconnected();
    }

    private void OnNetComm(object sender, RoutedEventArgs e)
    {
        if (Game.NetActive) ShowNetComm();
    }

    private void OnNetStarted()
    {
        CloseJoinWait();
        ShowNetComm();
        SyncMenus();
    }

    private void OnNetWon(string winner)
    {
        // Ignored when no network game is active or a disconnect prompt is already showing.
        if (!Game.NetActive || netEnding) return;
        Dialogs.Message(this, "Game over,\n" + winner + " has won.", "Thexder", DialogIcon.Warning);
        controller.Net.Leave();
        ShowNetDisconnected();
    }

    private void ShowNetDisconnected()
    {
        // netEnding blocks re-entry while the modal prompt below is open, and the finally block
        // clears it even if the prompt or closing throws.
        if (netEnding) return;
        netEnding = true;
        try {
            CloseJoinWait();
            if (netComm != null) {
                // AllowClose is set before Close, the same way OnClosing closes the panels.
                netComm.AllowClose = true;
                netComm.Close();
                netComm = null;
            }
            SyncMenus();
            // "Yes" carries on in single player. "No" closes the program with closingConfirmed
            // set, so no second exit prompt appears.
            if (Dialogs.AskYesNo(this, "Network game disconnected.\nDo you wish to continue playing your single player game?\n'No' will exit the program.", "Thexder")) {
                Game.NetContinueSinglePlayer();
                SyncMenus();
                return;
            }
            closingConfirmed = true;
            Close();
        } finally {
            netEnding = false;
        }
    }

    /// <summary>
    /// The first call places the window to the right of the main window with a 4-unit gap. If it
    /// would pass the work area's right edge, it goes to the left of the main window and the docked
    /// column. If that passes the left edge, it overlaps the main window's right side. For example,
    /// with a work area of 0 to 1920, Left 100, width 1500, comm width 400 and column width 300,
    /// the first two tries give 1604 and -604, so it lands at 1188.
    /// </summary>
    private void ShowNetComm()
    {
        if (netComm == null) {
            netComm = new NetCommWindow(this);
            netComm.Send += (to, text) => Game.NetSendChat(to, text);
            Rect work = MonitorArea.Of(this).Work;
            double left = Left + ActualWidth + 4;
            if (left + netComm.Width > work.Right) left = Left - dock.ColumnWidth - netComm.Width - 4;
            if (left < work.Left) left = Left + ActualWidth - netComm.Width - 12;
            netComm.Left = left;
            netComm.Top = Top + 40;
        }
        // The score list is refreshed on every call, including when the window already exists.
        netComm.Refresh(Game.NetScores());
        netComm.Show();
    }

    private void CloseJoinWait()
    {
        // The field is cleared before Close, so a second call finds nothing and does nothing.
        var wait = joinWait;
        joinWait = null;
        wait?.Close();
    }

    GameModeChoice IGameView.ChooseGameMode()
    {
        // During a dialog preview, no mode dialogs open and Classic is returned.
        if (Dialogs.Preview is not null) return GameModeChoice.Classic;
        var lib = controller.Library;
        string player = Game.PlayerName;
        ProcGame? saved;
        (int w, int l) prog;
        // The loop goes back to mode selection when a setup dialog returns null. The saved
        // campaign and the classic progress are reloaded on each pass.
        while (true) {
            saved = ProcGame.Load(lib, Game.SaveDirectory, player, ProcKind.Campaign, Game.PlanetName);
            // Progress is indexed by difficulty, which is clamped into 0 to 4.
            prog = Game.Progress[Math.Clamp(Game.LastDifficulty, 0, 4)];
            // Classic progress is shown only after World 1 Level 1: (1, 1) gives an empty string,
            // and (1, 2) gives "World 1 · Level 2".
            string fromClassic = prog is { w: > 1 } or { l: > 1 } ? $"World {prog.w} · Level {prog.l}" : "";
            string fromProc = saved is { } s ? $"World {s.Settings.Stage} · Level {s.Level}" : "";
            var mode = Dialogs.ChooseGameMode(this, player, fromClassic, fromProc, "",
                (GameModeOption)Settings.LastGameMode);
            if (mode is null) return GameModeChoice.Cancel;
            // The chosen mode is saved right away and preselected the next time.
            Settings.LastGameMode = (int)mode;
            SaveSettingsNow();
            if (mode is GameModeOption.Classic) return GameModeChoice.Classic;
            var choice = mode is GameModeOption.Campaign ? SetupCampaign(lib, saved) : SetupRandomMap(lib);
            if (choice is not null) { SyncMenus(); return choice; }
            // Back: choose again.
        }
    }

    /// <summary>
    /// Returns null when the setup dialog is cancelled, which sends ChooseGameMode back to mode
    /// selection.
    /// </summary>
    private GameModeChoice? SetupCampaign(ClassicLibrary lib, ProcGame? saved)
    {
        // Defaults for a new campaign: a fresh seed plus the size, length and difficulty
        // remembered from the last new campaign.
        var def = new ProcSave {
            Kind = ProcKind.Campaign,
            Seed = ProcGame.NewSeed(),
            Size = (MapSize)Settings.ProcSize,
            Length = Settings.ProcLength,
            Difficulty = Settings.ProcDifficulty
        };
        string progress = "";
        if (saved is not null) {
            var campaign = saved.Settings;
            // A length of 0 means an endless campaign: stage 3 reads "world 3 (endless)", not
            // "world 3 of 10".
            string length = campaign.Length > 0 ? $"world {campaign.Stage} of {campaign.Length}" : $"world {campaign.Stage} (endless)";
            progress = $"{Game.PlanetName(saved.World)}, level {campaign.Level}, {length} · {MapSizes.Name(campaign.Size)} maps · {Game.DifficultyName(campaign.Difficulty)} · seed {campaign.Seed} · score {campaign.TotalScore}";
        }
        var result = Dialogs.CampaignSetup(this, saved?.Settings, progress, def,
            [.. Enumerable.Range(0, 5).Select(Game.DifficultyName)]);
        if (result is null) return null;

        ProcGame game;
        // Resuming restores the saved campaign into the running game. A resume request without a
        // save starts a new campaign instead.
        if (result.Resume && saved is not null) {
            game = saved;
            game.RestoreInto(Game);
        } else {
            // Only the settings of a new campaign become the next defaults. Resuming leaves them
            // unchanged.
            Settings.ProcSize = (int)result.Settings.Size;
            Settings.ProcLength = result.Settings.Length;
            Settings.ProcDifficulty = result.Settings.Difficulty;
            SaveSettingsNow();
            game = ProcGame.Create(result.Settings, lib, Game.SaveDirectory, Game.PlayerName, Game.PlanetName);
        }
        return new GameModeChoice(GameModeKind.Procedural, game, result.Resume);
    }

    private GameModeChoice? SetupRandomMap(ClassicLibrary lib)
    {
        // Defaults for a single random map: a new seed plus the remembered size, difficulty, theme
        // and boss choice.
        var def = new ProcSave { Kind = ProcKind.Single, Seed = ProcGame.NewSeed(),
            Size = (MapSize)Settings.ProcSize, Difficulty = Settings.ProcDifficulty,
            Theme = Settings.ProcTheme, Boss = Settings.ProcBoss };
        var planets = Enumerable.Range(1, 10).Select(Game.PlanetName).ToList();
        var result = Dialogs.RandomMapSetup(this, def, [.. Enumerable.Range(0, 5).Select(Game.DifficultyName)],
            planets, s => PreviewMap(lib, s));
        if (result is null) return null;
        // A confirmed map's choices become the next defaults before the game is created.
        Settings.ProcSize = (int)result.Size;
        Settings.ProcDifficulty = result.Difficulty;
        Settings.ProcTheme = result.Theme;
        Settings.ProcBoss = result.Boss;
        SaveSettingsNow();
        var g = ProcGame.Create(result, lib, Game.SaveDirectory, Game.PlayerName, Game.PlanetName);
        return new GameModeChoice(GameModeKind.Procedural, g, false);
    }

    /// <summary>
    /// Builds the level on a worker thread and renders it for the setup dialog; a failed build yields no picture.
    /// </summary>
    private async Task<MapPicture?> PreviewMap(ClassicLibrary lib, ProcSave settings)
    {
        // The game object here exists only to build one level for the preview. Building runs on a
        // worker thread so the dialog stays responsive.
        var game = ProcGame.Create(settings, lib, Game.SaveDirectory, Game.PlayerName, Game.PlanetName);
        LevelData lvl;
        // Any build error is logged and produces no picture, and the dialog is not disturbed.
        try { lvl = await Task.Run(game.BuildLevel); } catch (Exception e) { Log.Error(e, "Map preview failed"); return null; }

        var layer = MapPreview.TileColors(Game.Art, lvl.TileSheet);
        var pixels = MapPreview.Render(lvl, layer);
        int pickups = 0;
        // Each cell takes four bytes, and a cell counts as a pickup when the low six bits of its
        // fourth byte are non-zero. A 40 × 30 map checks bytes 3, 7, 11 and so on, 1200 cells in
        // all.
        for (int i = 0; i < lvl.Width * lvl.Height; i++) pickups += (lvl.Cells[i * 4 + 3] & 0x3F) != 0 ? 1 : 0;
        string info = $"{Game.PlanetName(game.World)} · {lvl.Width} × {lvl.Height} cells · {lvl.Enemies.Count} enemies · {pickups} pickups";
        return new MapPicture(pixels, lvl.Width, lvl.Height, info);
    }

    void IGameView.ProceduralFinished()
    {
        // Without a procedural game, the only step is to return to mode selection.
        if (Game.Procedural is not ProcGame g) { Game.ChooseMode(); return; }
        var s = g.Settings;
        if (s.Kind == ProcKind.Single) {
            // After a finished single map the player may go straight on. The next map keeps size,
            // difficulty and boss but gets a new seed.
            if (Dialogs.MapComplete(this, $"Map complete!\nScore {s.TotalScore}.")) {
                var nextMap = new ProcSave {
                    Kind = ProcKind.Single,
                    Seed = ProcGame.NewSeed(),
                    Size = s.Size,
                    Difficulty = s.Difficulty,
                    Boss = s.Boss
                };
                // A theme setting of 0 derives the theme from the seed: seed 123457 gives 7 + 1 =
                // 8. Any other setting reuses that theme.
                nextMap.Theme = Settings.ProcTheme == 0 ? (int)(nextMap.Seed % 10) + 1 : Settings.ProcTheme;
                Game.StartProcedural(ProcGame.Create(nextMap, controller.Library, Game.SaveDirectory, Game.PlayerName, Game.PlanetName), false);
                SyncMenus();
                return;
            }
        } else {
            Dialogs.Message(this, $"You have completed your mission!\n{s.LevelsDone} levels, total score {s.TotalScore}.", "Procedural Campaign");
        }
        // A declined next map and a completed campaign both end here and return to mode selection.
        Game.PauseCount++;
        Game.ChooseMode();
        SyncMenus();
    }

    /// <summary>
    /// Held inputs are released first, so keys held down do not carry over into the mode change.
    /// </summary>
    private void OnGameMode(object sender, RoutedEventArgs e)
    {
        Game.Input.ReleaseAll();
        Game.MenuChangeMode();
        SyncMenus();
    }

    private void SaveSettingsNow() => settingsService.Save();

    private void OnApplicationActivated(object? sender, EventArgs e)
    {
        // Game input is accepted only while the application is in the foreground.
        controller.Game.Input.Active = true;
    }

    private void OnApplicationDeactivated(object? sender, EventArgs e)
    {
        // Releasing everything on deactivation means a key let go in another application does not
        // stay held in the game.
        controller.Game.Input.ReleaseAll();
        controller.Game.Input.Active = false;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The panels are created here, not in the constructor, because WPF only accepts an owner
        // window that has already been shown.
        CreatePanels();
        CompositionTarget.Rendering += OnRendering;
        // Fullscreen comes either from the command-line option or from the setting saved at last
        // exit.
        if (options.Fullscreen || Settings.Fullscreen) SetFullscreen(true);
        if (options.Kiosk) {
            controller.StartKiosk();
            SyncMenus();
        } else if (options.World.HasValue) {
            int world = options.World.Value, level = options.Level ?? 1;
            string file = LevelFile.FileName(world, level);
            Game.IntroPending = false;
            Game.SessionActive = true;
            Game.PlayerName = "Test";
            Game.MenuLoadLevel(Path.Combine(controller.DataDirectory, file), Settings.Difficulty);
            Game.World = world;
            Game.Level = level;
        } else {
            controller.Start();
        }
        if (options.UiScriptDir != null) StartUiScript(options.UiScriptDir, options.UiScript ?? "");
    }

    /// <summary>
    /// The tick's start time is taken before rendering, so TraceSmooth can report how long the
    /// frame took.
    /// </summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        double start = clock.Elapsed.TotalMilliseconds;
        RenderFrame();
        TraceSmooth(start, e is RenderingEventArgs r ? r.RenderingTime.TotalMilliseconds : 0);
    }

    /// <summary>
    /// Called once per WPF frame. Focus is restored first if it has been lost. The controller is
    /// held while any dialog is open. Pixels are copied only when the smooth frame exists or the
    /// frame or palette version has changed.
    /// </summary>
    private void RenderFrame()
    {
        // With the window active but nothing focused, keys would go nowhere, so focus returns to
        // the title menu or to the window itself.
        if (IsActive && Keyboard.FocusedElement == null) {
            if (TitleMenu.IsOpen) TitleMenu.FocusMenu();
            else FocusGame();
        }
        controller.Held = Dialogs.OpenCount > 0;
        controller.Update(clock.ElapsedMilliseconds);
        // With the title menu open, only its paused flag is kept in step with the dialogs, and
        // nothing is drawn.
        if (TitleMenu.IsOpen) {
            bool paused = Dialogs.OpenCount > 0;
            if (TitleMenu.Paused != paused) TitleMenu.Paused = paused;
            return;
        }
        if (controller.Movie.IsPlaying || MovieOverlay.Visibility == Visibility.Visible) {
            // Movie pixels are copied only while a movie with a known width is playing. A visible
            // overlay with no movie keeps its last picture.
            if (controller.Movie.IsPlaying && controller.Movie.Width > 0) {
                moviePresenter.PresentBgra(controller.Movie.Pixels, controller.Movie.Width, controller.Movie.Height);
                if (!ReferenceEquals(MovieImage.Source, moviePresenter.Bitmap)) MovieImage.Source = moviePresenter.Bitmap;
            }
        }
        smoothShown = controller.RenderSmooth();
        // The smooth frame covers the view area only. The HUD and panels still come from the front
        // buffer in Present.
        if (smoothShown && playfieldPresenter.Present(controller.SmoothFrame, new Thexder.Core.Engine.Rect(0, 0, Game.ViewWidthPx, Game.ViewHeightPx), Game.Palette))
            Playfield.Source = playfieldPresenter.Bitmap;
        // When neither version has changed since the last call, there is nothing new to copy.
        if (shownFrame == controller.FrameVersion && shownPalette == controller.PaletteVersion) return;
        // Distinguishes a new frame from a change to the palette alone. Only a new frame asks the
        // game to redraw its panels.
        bool newFrame = shownFrame != controller.FrameVersion;
        shownFrame = controller.FrameVersion;
        shownPalette = controller.PaletteVersion;
        Present(newFrame);
    }

    private void Present(bool newFrame)
    {
        FrameBuffer front = controller.Front;
        Palette palette = Game.Palette;
        int viewHeight = Game.ViewHeightPx;
        // Nothing is drawn while the front buffer is shorter than the view.
        if (front.Height < viewHeight) return;
        if (!smoothShown && playfieldPresenter.Present(front, new Thexder.Core.Engine.Rect(0, 0, front.Width, viewHeight), palette))
            Playfield.Source = playfieldPresenter.Bitmap;
        // The HUD is the strip below the view: 320 pixels wide and HudHeight rows tall.
        if (hudPresenter.Present(front, new Thexder.Core.Engine.Rect(0, viewHeight, 320, ThexderGame.HudHeight), palette))
            Hud.Source = hudPresenter.Bitmap;
        Shake.X = controller.FrontShake.Item1;
        Shake.Y = controller.FrontShake.Item2;
        if (mapWindow is { IsVisible: true } && mapPresenter.Present(Game.MapSurface, Game.MapViewRect, palette))
            mapWindow.SetPicture(mapPresenter.Bitmap);
        // The game redraws panel surfaces only for new frames in an active session. Palette-only
        // changes just recopy the existing surfaces.
        if (newFrame && Game.SessionActive) {
            if (weaponsWindow is { IsVisible: true }) Game.DrawWeaponsPanel();
            if (equipmentWindow is { IsVisible: true }) Game.DrawEquipmentPanel();
            if (enemyWindow is { IsVisible: true }) Game.DrawEnemyPanel();
        }
        if (weaponsWindow is { IsVisible: true } && weaponsPresenter.Present(Game.WeaponsPanel, palette))
            weaponsWindow.SetPicture(weaponsPresenter.Bitmap);
        if (equipmentWindow is { IsVisible: true } && equipmentPresenter.Present(Game.EquipmentPanel, palette))
            equipmentWindow.SetPicture(equipmentPresenter.Bitmap);
        if (enemyWindow is { IsVisible: true } && enemyPresenter.Present(Game.EnemyPanel, Game.EnemyPanelArea, palette))
            enemyWindow.SetPicture(enemyPresenter.Bitmap);
        // The map title falls back to the generic one outside a session. The window title changes
        // only while a session is active.
        mapWindow?.SetTitle(Game.SessionActive ? Game.MapTitle : "Map of Planet");
        if (Game.SessionActive)
            TitleBar.Title = Game.NetActive ? "Thexder - Network game" : "Thexder - " + Game.LevelLabel;
    }

    /// <summary>
    /// Sizes the stage from the game's view. The playfield row is the view height in pixels, and
    /// the HUD row is HudHeight times HudScale, centred. For example, a 640-pixel-wide view gives a
    /// scale of 2, so a stage 640 wide.
    /// </summary>
    private void LayoutStage()
    {
        int width = Game.ViewWidthPx;
        int height = Game.ViewHeightPx;
        double scale = HudScale;
        Stage.Width = width;
        PlayfieldRow.Height = new GridLength(height);
        HudRow.Height = new GridLength(ThexderGame.HudHeight * scale);
        Hud.Width = 320 * scale;
        Hud.HorizontalAlignment = HorizontalAlignment.Center;
        Stage.Height = height + ThexderGame.HudHeight * scale;
        // A new layout needs a full repaint.
        shownFrame = -1;
    }

    /// <summary>
    /// The view width over 320, capped at 2. A width of 480 gives 1.5, and a width of 960 gives 2.
    /// </summary>
    private double HudScale => Math.Min(2, Game.ViewWidthPx / 320.0);

    private void FitToWorkArea() => ApplyLayout(MonitorArea.Of(this).Work);

    private void ApplyLayout(Rect work)
    {
        // Leaves fullscreen before laying out, because the layout positions a normal, bordered
        // window.
        if (WindowStyle == WindowStyle.None) SetFullscreen(false);
        dock.ApplyLayout(work, Game.ViewWidthPx, Game.ViewHeightPx + ThexderGame.HudHeight * HudScale, 58);
        // Panel visibility is rechecked, because the dock may now be able or unable to dock.
        UpdatePanels();
    }

    private void OnLayoutFit(object sender, RoutedEventArgs e) => FitToWorkArea();

    private void OnLayoutPreset(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tag }) {
            var (w, h) = ParsePreset(tag);
            // Tags that do not parse as "WxH" give a width of 0 and are ignored.
            if (w > 0) ApplyLayout(MonitorArea.Of(this).WorkFor(w, h));
        }
    }

    /// <summary>
    /// Each preset item is enabled only if the current monitor can hold it, and the monitor's own
    /// size is labelled "(this monitor)".
    /// </summary>
    private void OnLayoutMenuOpened(object sender, RoutedEventArgs e)
    {
        var area = MonitorArea.Of(this);
        foreach (MenuItem item in MenuLayout.Items.OfType<MenuItem>()) {
            if (item.Tag is not string tag) continue;
            var (w, h) = ParsePreset(tag);
            if (w == 0) continue;
            item.IsEnabled = area.Holds(w, h);
            bool thisMonitor = w == area.PixelWidth && h == area.PixelHeight;
            item.Header = $"{w} × {h}{(thisMonitor ? "  (this monitor)" : "")}";
        }
    }

    /// <summary>
    /// A tag such as "1920x1080" gives (1920, 1080). Any other tag, such as "fit", gives (0, 0).
    /// </summary>
    private static (int w, int h) ParsePreset(string tag)
    {
        string[] parts = tag.Split('x');
        if (parts.Length != 2 || !int.TryParse(parts[0], out int w) || !int.TryParse(parts[1], out int h)) return (0, 0);
        return (w, h);
    }

    private void CreatePanels()
    {
        weaponsWindow = NewPanel(PanelSlot.Weapons, "Weapons", ThexderGame.PanelW, ThexderGame.PanelH, new Thickness(0));
        equipmentWindow = NewPanel(PanelSlot.Equipment, "Equipment", ThexderGame.PanelW, ThexderGame.PanelH, new Thickness(0));
        // The enemy panel is square, with a 10-unit margin around its picture.
        enemyWindow = NewPanel(PanelSlot.Enemy, "Enemy Status", ThexderGame.EnemyPanelSize, ThexderGame.EnemyPanelSize, new Thickness(10));
        mapWindow = NewPanel(PanelSlot.Map, "Map of Planet", 320, 68, new Thickness(0));
        weaponsWindow.LeftClick += (x, y, _) => Game.ClickWeaponsPanel(x, y);
        equipmentWindow.LeftClick += (x, y, dbl) => Game.ClickEquipmentPanel(x, y, dbl);
        enemyWindow.LeftClick += (_, _, _) => Game.ClickEnemyPanel(true);
        enemyWindow.RightClick += (_, _) => Game.ClickEnemyPanel(false);
        enemyWindow.ToolTip = "Click: next enemy. Right click: statistics.";
        // Panels are arranged before visibility is applied. Activate then gives focus back to the
        // main window after the panels have appeared.
        dock.Arrange();
        UpdatePanels();
        Activate();
    }

    private PanelWindow NewPanel(PanelSlot slot, string title, int w, int h, Thickness margin)
    {
        var panel = new PanelWindow(title, w, h, margin) { Owner = this };
        // A panel feeds its keys to the same handlers as the main window, so the game keeps
        // responding while a panel is focused.
        panel.PreviewKeyDown += OnPreviewKeyDown;
        panel.PreviewKeyUp += OnPreviewKeyUp;
        PanelPlacement? placement = null;
        // Placements are stored under the slot's name. A slot with no saved placement starts
        // docked.
        Settings.Panels?.TryGetValue(slot.ToString(), out placement);
        dock.Add(slot, panel, placement?.Docked ?? true);
        dock.Restore(slot, placement);
        // Closing a panel by hand turns its setting off and updates the menu checks, so the choice
        // holds until the panel is turned back on.
        panel.HiddenByUser += () => {
            switch (slot) {
                case PanelSlot.Weapons: Settings.ShowWeapons = false; break;
                case PanelSlot.Equipment: Settings.ShowEquipment = false; break;
                case PanelSlot.Enemy: Settings.ShowEnemyStatus = false; break;
                default: Settings.ShowMap = false; break;
            }
            SyncMenus();
            UpdatePanels();
        };
        return panel;
    }

    private void UpdatePanels()
    {
        ShowPanel(weaponsWindow, PanelSlot.Weapons, Settings.ShowWeapons);
        ShowPanel(equipmentWindow, PanelSlot.Equipment, Settings.ShowEquipment);
        ShowPanel(enemyWindow, PanelSlot.Enemy, Settings.ShowEnemyStatus);
        ShowPanel(mapWindow, PanelSlot.Map, Settings.ShowMap);
        dock.Arrange();
        shownFrame = -1;
    }

    private void ShowPanel(PanelWindow? panel, PanelSlot slot, bool on)
    {
        if (panel == null) return;
        // A panel is shown only if it is turned on and the main window is not minimized. A docked
        // panel also needs docking to be possible. A floating panel ignores docking.
        bool show = on && WindowState != WindowState.Minimized && (dock.CanDock || !dock.IsDocked(slot));
        if (show && !panel.IsVisible) panel.Show();
        else if (!show && panel.IsVisible) panel.Hide();
    }

    private void OnStandardConfiguration(object sender, RoutedEventArgs e) => FitToWorkArea();

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With the title menu open, only F1 and F11 are handled here. Every other key goes to the
        // menu and is not sent to the game.
        if (TitleMenu.IsOpen) {
            if (e.Key == Key.F1) {
                OnHelp(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            }
            if (e.Key == Key.F11) {
                SetFullscreen(WindowStyle != WindowStyle.None);
                e.Handled = true;
            }
            return;
        }
        // With Alt held, WPF reports Key.System and keeps the real key in SystemKey.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Kiosk mode allows only F11, F3 and Escape while fullscreen. Escape otherwise closes the
        // window, and system keys are left unhandled.
        if (controller.Kiosk && key != Key.F11 && key != Key.F3
            && !(key == Key.Escape && WindowStyle == WindowStyle.None)) {
            if (key == Key.Escape) Close();
            if (e.Key != Key.System) e.Handled = true;
            return;
        }
        switch (key) {
            case Key.F3:
                Game.ShowFps = !Game.ShowFps;
                e.Handled = true;
                return;
            case Key.F1:
                OnHelp(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            case Key.F11:
                SetFullscreen(WindowStyle != WindowStyle.None);
                e.Handled = true;
                return;
            case Key.Escape:
                // In a network game, Escape goes to the session. In fullscreen it leaves
                // fullscreen. Otherwise it falls through to the game as an ordinary key.
                if (Game.NetActive) {
                    Game.NetEscape();
                    e.Handled = true;
                    return;
                }
                if (WindowStyle == WindowStyle.None) {
                    SetFullscreen(false);
                    e.Handled = true;
                    return;
                }
                break;
            case Key.P when ctrl:
                OnPause(this, new RoutedEventArgs());
                e.Handled = true;
                return;
            case Key.Enter:
                // Auto-repeat is ignored. Enter continues from the score buttons, or advances a
                // movie or a non-zero play state, and then still reaches the game below.
                if (!e.IsRepeat) {
                    if (ScoreOverlay.Visibility == Visibility.Visible) {
                        OnScoreContinue(this, new RoutedEventArgs());
                        e.Handled = true;
                        return;
                    }
                    if (Game.MoviePlaying || Game.Player.PlayState != 0) Game.Advance();
                }
                break;
        }
        // Alt, F10 and F4 as system keys are left unhandled so window commands such as Alt+F4 keep
        // working.
        if (e.Key == Key.System && e.SystemKey is Key.LeftAlt or Key.RightAlt or Key.F10 or Key.F4) return;
        controller.Key(Dialogs.VirtualKey(e), true);
        e.Handled = true;
    }

    private void OnPreviewKeyUp(object sender, KeyEventArgs e)
    {
        // Every key release goes to the game, even with the title menu open, so a press that
        // reached the game is never left held.
        controller.Key(Dialogs.VirtualKey(e), false);
    }

    private void OnPlayfieldClick(object sender, MouseButtonEventArgs e) => Game.Advance();

    private void OnMovieClick(object sender, MouseButtonEventArgs e) => Game.Advance();

    private void Login(string name)
    {
        // Focus moves to the game before login, so the first keys go to play.
        FocusGame();
        controller.Login(name);
        SyncMenus();
    }

    private void OnScoreContinue(object sender, RoutedEventArgs e) => Game.ScoreContinue();

    private void OnScoreReplay(object sender, RoutedEventArgs e) => Game.ScoreReplay();

    private void SyncMenus()
    {
        MenuShowMap.IsChecked = Settings.ShowMap;
        MenuShowWeapons.IsChecked = Settings.ShowWeapons;
        MenuShowEquipment.IsChecked = Settings.ShowEquipment;
        MenuShowEnemy.IsChecked = Settings.ShowEnemyStatus;
        MenuSound.IsChecked = Settings.Sound;
        MenuMusic.IsChecked = Settings.Music;
        MenuSpeech.IsChecked = Settings.Speech;
        MenuScrolling.IsChecked = Settings.ScrollingBackground;
        MenuSmooth.IsChecked = Settings.SmoothMotion;
        MenuSmartAim.IsChecked = Settings.SmartAim;
        MenuResLow.IsChecked = Settings.Resolution == 0;
        MenuResMedium.IsChecked = Settings.Resolution == 1;
        MenuResHigh.IsChecked = Settings.Resolution == 2;
        MenuResLow.IsEnabled = controller.HasResolution(ArtResolution.Low);
        MenuResMedium.IsEnabled = controller.HasResolution(ArtResolution.Medium);
        MenuResHigh.IsEnabled = controller.HasResolution(ArtResolution.High);
        MenuStandard.IsChecked = Settings.PlayfieldWidth == 40;
        MenuWide.IsChecked = Settings.PlayfieldWidth == 60;
        SoundVolume.Value = Settings.SoundVolume;
        MusicVolume.Value = Settings.MusicVolume;
        // Session-changing commands need an active session, and are not available in kiosk mode or
        // during a network game. Revert is also disabled for procedural games.
        bool canChange = Game.SessionActive && !controller.Kiosk && !Game.NetActive;
        MenuConnect.IsEnabled = canChange;
        MenuDisconnect.IsEnabled = Game.NetActive;
        MenuNetComm.IsEnabled = Game.NetActive;
        MenuLoad.IsEnabled = canChange;
        MenuReplay.IsEnabled = canChange;
        MenuRevert.IsEnabled = canChange && Game.Procedural == null;
        MenuNewGame.IsEnabled = canChange;
        MenuGameMode.IsEnabled = canChange;
        MenuPause.IsEnabled = !controller.Kiosk;
        MenuRemapKeys.IsEnabled = !controller.Kiosk;
        MenuHallOfFame.IsEnabled = !controller.Kiosk;
    }

    private void OnLoadLevel(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog {
            Filter = "Thexder Levels (*.thl)|*.thl|All Files (*.*)|*.*",
            InitialDirectory = controller.DataDirectory
        };
        if (dialog.ShowDialog(this) != true) return;
        // A cancelled difficulty dialog keeps the current difficulty and still loads the level.
        int difficulty = ChooseDifficulty([.. Enumerable.Range(0, 5).Select(Game.DifficultyName)], Game.Difficulty);
        try {
            Game.MenuLoadLevel(dialog.FileName, difficulty);
        } catch (InvalidDataException ex) {
            ShowMessage(ex.Message, "Thexder");
        }
    }

    private void OnReplay(object sender, RoutedEventArgs e) => Game.MenuReplay();

    private void OnRevert(object sender, RoutedEventArgs e)
    {
        if (!AskYesNo("OK to abandon the current game in progress?", "Thexder")) return;
        var targets = new List<(int world, int difficulty)>();
        var choices = new List<Choice>();
        // WorldStarts holds five entries per world, one per difficulty, so index 7 is world 2 on
        // difficulty 2. Entries whose Weapon is zero are skipped.
        for (int i = 0; i < Game.WorldStarts.Length; i++) {
            if (Game.WorldStarts[i].Weapon == 0) continue;
            int world = i / 5 + 1;
            int difficulty = i % 5;
            // targets is filled in the same order as choices, so the picked index selects both the
            // world and the difficulty.
            targets.Add((world, difficulty));
            choices.Add(new Choice($"World {world} · {Game.PlanetName(world)}", Game.DifficultyName(difficulty), 0, 0));
        }
        if (choices.Count == 0) {
            ShowMessage("No world has been started yet.", "Revert");
            return;
        }
        int? picked = Dialogs.Choose(this, "Revert", "Select a previously played world:", choices, 0, true);
        if (picked is int index) Game.MenuRevert(targets[index].world, targets[index].difficulty);
    }

    private void OnNewGame(object sender, RoutedEventArgs e)
    {
        Game.MenuNewGame();
        SyncMenus();
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    private void OnPanelsChanged(object sender, RoutedEventArgs e)
    {
        Settings.ShowMap = MenuShowMap.IsChecked;
        Settings.ShowWeapons = MenuShowWeapons.IsChecked;
        Settings.ShowEquipment = MenuShowEquipment.IsChecked;
        Settings.ShowEnemyStatus = MenuShowEnemy.IsChecked;
        UpdatePanels();
    }

    private void OnFullscreen(object sender, RoutedEventArgs e) => SetFullscreen(MenuFullscreen.IsChecked);

    private void SetFullscreen(bool on)
    {
        // Fullscreen is identified by the borderless style. Asking for the current state does
        // nothing.
        if (on == (WindowStyle == WindowStyle.None)) return;
        if (on) {
            stateBeforeFullscreen = WindowState;
            styleBeforeFullscreen = WindowStyle;
            // The window passes through Normal before it becomes borderless and maximized, so the
            // maximize applies to the borderless window.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            WindowState = WindowState.Maximized;
            TitleBar.Visibility = Visibility.Collapsed;
        } else {
            // A previous style of None falls back to a single border, so leaving fullscreen always
            // brings back a frame.
            WindowStyle = styleBeforeFullscreen == WindowStyle.None ? WindowStyle.SingleBorderWindow : styleBeforeFullscreen;
            WindowState = stateBeforeFullscreen;
            TitleBar.Visibility = Visibility.Visible;
        }
        MenuFullscreen.IsChecked = on;
        Settings.Fullscreen = on;
        UpdatePanels();
    }

    private void OnPause(object sender, RoutedEventArgs e)
    {
        Game.Input.ReleaseAll();
        Dialogs.Message(this, "Thexder game paused.\nClick OK to continue.", "Thexder");
    }

    private void OnAudioChanged(object sender, RoutedEventArgs e)
    {
        Settings.Sound = MenuSound.IsChecked;
        Settings.Music = MenuMusic.IsChecked;
        Settings.Speech = MenuSpeech.IsChecked;
        controller.ApplySettings();
    }

    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Sliders fire this event while the window is still being built and synced. Those early
        // values are ignored.
        if (!IsLoaded) return;
        Settings.SoundVolume = SoundVolume.Value;
        Settings.MusicVolume = MusicVolume.Value;
        controller.ApplySettings();
    }

    private void OnScrollingBackground(object sender, RoutedEventArgs e)
    {
        Settings.ScrollingBackground = MenuScrolling.IsChecked;
        controller.ApplySettings();
        SyncMenus();
    }

    private void OnSmoothMotion(object sender, RoutedEventArgs e)
    {
        Settings.SmoothMotion = MenuSmooth.IsChecked;
        controller.ApplySettings();
        // Forces a repaint from the front buffer in case the smooth frame is no longer drawn.
        shownFrame = -1;
    }

    private void OnSmartAim(object sender, RoutedEventArgs e)
    {
        Settings.SmartAim = MenuSmartAim.IsChecked;
        controller.ApplySettings();
    }

    private void OnUpdateSpeed(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog keeps the current speed.
        if (Dialogs.AskUpdateSpeed(this, Settings.UpdateSpeed) is int speed) Settings.UpdateSpeed = speed;
    }

    private void OnResolution(object sender, RoutedEventArgs e)
    {
        // The menu item's Tag holds the ArtResolution number. The stage is re-laid out because the
        // view size can change.
        int value = int.Parse((string)((MenuItem)sender).Tag, CultureInfo.InvariantCulture);
        controller.SetResolution((ArtResolution)value);
        SyncMenus();
        LayoutStage();
    }

    private void OnPlayfieldWidth(object sender, RoutedEventArgs e)
    {
        // The Tag holds the playfield width, 40 or 60 going by the menu checks.
        int width = int.Parse((string)((MenuItem)sender).Tag, CultureInfo.InvariantCulture);
        controller.SetPlayfieldWidth(width);
        SyncMenus();
        LayoutStage();
    }

    private void OnRemapKeys(object sender, RoutedEventArgs e) => ShowControls(true);

    private void OnHallOfFame(object sender, RoutedEventArgs e)
    {
        int world = Game.World;
        // Worlds outside 1 to 10, such as before any world has been played, show world 1.
        ShowHallOfFame(world is >= 1 and <= 10 ? world : 1, Game.Level);
    }

    private void OnHelp(object sender, RoutedEventArgs e) => ShowControls(false);

    private void ShowControls(bool remap)
    {
        Game.Input.ReleaseAll();
        var window = new ControlsWindow(Game.Art, Game.Palette, Game.KeyBindings, controller.KeyName, remap) { Owner = this };
        Dialogs.ShowModal(window);
        // A null result means the dialog was cancelled. Accepted bindings are copied into the
        // game's array in place and stored in settings, and in the game's save when a session is
        // active.
        int[]? bindings = window.Result;
        if (bindings != null) {
            bindings.CopyTo(Game.KeyBindings, 0);
            if (Game.SessionActive) Game.SaveThg();
            Settings.KeyBindings = bindings;
            SaveSettingsNow();
        }
    }

    private void OnAbout(object sender, RoutedEventArgs e)
    {
        // The About window's animation toggle updates the setting, saves it and updates the title
        // menu at once.
        Dialogs.ShowModal(new AboutWindow(Game.Art, Game.Palette, Settings.MenuAnimations, on => {
            Settings.MenuAnimations = on;
            SaveSettingsNow();
            TitleMenu.Animated = on;
        }) { Owner = this });
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // Runs on every state change so panels hide on minimize and come back on restore. Music is
        // stopped or resumed only when the minimized state actually changes.
        UpdatePanels();
        bool minimized = WindowState == WindowState.Minimized;
        if (minimized == controller.Minimized) return;
        controller.Minimized = minimized;
        if (minimized) {
            controller.Music.Stop();
            Game.Sounds.StopAll();
            return;
        }
        controller.Music.Resume();
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (!closingConfirmed) {
            // A close that has not been confirmed is refused between levels. Otherwise the user is
            // asked first.
            if (!Game.CanExit) {
                Dialogs.Message(this, "Cannot exit the game between levels.", "Thexder");
                e.Cancel = true;
                return;
            }
            if (!Dialogs.AskYesNo(this, "Are you sure you wish to leave Thexder?", "Thexder")) {
                e.Cancel = true;
                return;
            }
        }
        // Frame rendering is unhooked first, so no frame runs against the controller after it has
        // been disposed below.
        CompositionTarget.Rendering -= OnRendering;
        if (Application.Current != null) {
            Application.Current.Activated -= OnApplicationActivated;
            Application.Current.Deactivated -= OnApplicationDeactivated;
        }
        Game.SaveOnExit();
        // Each slot's placement is stored under its name, the same key NewPanel reads.
        Settings.Panels = Enum.GetValues<PanelSlot>().ToDictionary(slot => slot.ToString(), dock.Placement);
        Settings.PanelScale = dock.PanelScale;
        Settings.MapHeight = dock.MapHeight;
        // Panels are closed with AllowClose set, the same way as the communication window.
        foreach (var panel in new[] { weaponsWindow, equipmentWindow, enemyWindow, mapWindow }) {
            if (panel != null) {
                panel.AllowClose = true;
                panel.Close();
            }
        }
        // A minimized or fullscreen window keeps the previously stored placement. RestoreBounds
        // gives the normal-state bounds even while maximized, together with the maximized flag.
        Settings.Window = WindowState == WindowState.Minimized || WindowStyle == WindowStyle.None
            ? Settings.Window
            : new WindowPlacement(RestoreBounds.Left, RestoreBounds.Top, RestoreBounds.Width, RestoreBounds.Height, WindowState == WindowState.Maximized);
        settingsService.Save();
        controller.Dispose();
        audio?.Dispose();
    }

    private bool RestorePlacement(WindowPlacement? placement)
    {
        // Placements smaller than 200 in either dimension are rejected. Horizontally, Left must
        // lie within 50 before the virtual screen's left edge and 100 before its right edge. On a
        // single 1920-wide screen starting at 0, that accepts Left from -50 to 1820.
        if (placement == null || placement.Width < 200 || placement.Height < 200) return false;
        double screenWidth = SystemParameters.VirtualScreenWidth;
        if (placement.Left < SystemParameters.VirtualScreenLeft - 50 || placement.Left > SystemParameters.VirtualScreenLeft + screenWidth - 100) return false;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = placement.Left;
        Top = placement.Top;
        Width = placement.Width;
        Height = placement.Height;
        if (placement.Maximized) WindowState = WindowState.Maximized;
        return true;
    }

    void IGameView.ShowTitle(IReadOnlyList<string> players, string lastPlayer)
    {
        // Each player row shows classic progress as world, level and difficulty, or a note that no
        // classic game exists yet.
        var rows = players.Select(p => {
            string detail = Game.ProfileProgress(p) is { } progress
                ? $"Classic · World {progress.Item2} · Level {progress.Item3} · {Game.DifficultyName(progress.Item1)}"
                : "No classic game yet";
            return (p, detail);
        }).ToList();
        ScoreOverlay.Visibility = Visibility.Collapsed;
        // The stage is hidden rather than collapsed, so it keeps its layout while the title menu
        // is shown.
        StageHost.Visibility = Visibility.Hidden;
        TitleMenu.Open(Game.Art, Game.Palette, rows, lastPlayer);
        SyncMenus();
    }

    private void DeleteProfile(string name)
    {
        if (Dialogs.Message(this, "Delete the profile \"" + name + "\"?\n\nIts saved games, progress, scores and Hall of Fame entries are removed. This cannot be undone.",
                "Delete Profile", DialogIcon.Warning, true, "Delete", "Cancel") != true) return;
        Game.DeleteProfile(name);
        // The remembered player name is cleared only when it matches the deleted name, ignoring
        // case. The title menu is then rebuilt from the remaining profiles.
        if (Settings.PlayerName.Equals(name, StringComparison.OrdinalIgnoreCase)) {
            Settings.PlayerName = "";
            SaveSettingsNow();
        }
        ((IGameView)this).ShowTitle(Game.KnownPlayers().ToList(), Settings.PlayerName);
    }

    void IGameView.HideTitle()
    {
        TitleMenu.Close();
        StageHost.Visibility = Visibility.Visible;
        // The stage is shown again and repainted in full.
        shownFrame = -1;
        FocusGame();
    }

    private void FocusGame()
    {
        // Clears logical focus inside the window. When the window is active, keyboard focus goes
        // to the window itself and not to a control.
        FocusManager.SetFocusedElement(this, null);
        if (IsActive) Keyboard.Focus(this);
    }

    void IGameView.ShowScoreButtons(bool show)
    {
        ScoreOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    void IGameView.MovieStarted()
    {
        // The previous picture is cleared, so the overlay stays empty until the first movie frame
        // is presented.
        MovieImage.Source = null;
        MovieOverlay.Visibility = Visibility.Visible;
    }

    void IGameView.MovieStopped()
    {
        MovieOverlay.Visibility = Visibility.Collapsed;
    }

    void IGameView.ShowDemoCard(byte[] bgra, int width, int height)
    {
        moviePresenter.PresentBgra(bgra, width, height);
        MovieImage.Source = moviePresenter.Bitmap;
        MovieOverlay.Visibility = Visibility.Visible;
    }

    void IGameView.HideDemoCard()
    {
        MovieOverlay.Visibility = Visibility.Collapsed;
    }

    string? IGameView.AskCodeword() => Dialogs.AskText(this, "Encoded Features", "Enter Code Word:", 30);

    public bool AskYesNo(string text, string caption)
    {
        // Game inputs are released before every modal prompt, so keys held when it opened do not
        // stay held.
        Game.Input.ReleaseAll();
        return Dialogs.AskYesNo(this, text, caption);
    }

    public void ShowMessage(string text, string caption)
    {
        Game.Input.ReleaseAll();
        Dialogs.Message(this, text, caption);
    }

    int? IGameView.ChooseGame(IReadOnlyList<(string, string)> rows, int preselect)
    {
        Game.Input.ReleaseAll();
        // Returns the picked row index, or null when cancelled. Menus are resynced because the
        // choice can change session state.
        int? picked = Dialogs.Choose(this, "Game Select", "Select the game you wish to play:",
            rows.Select(r => new Choice(r.Item1, r.Item2, 0, 0)).ToList(), preselect, true);
        SyncMenus();
        return picked;
    }

    public int ChooseDifficulty(IReadOnlyList<string> names, int current)
    {
        Game.Input.ReleaseAll();
        // A cancelled dialog returns the current difficulty.
        return Dialogs.ChooseDifficulty(this, names, current) ?? current;
    }

    public void ShowHallOfFame(int world, int level)
    {
        Game.Input.ReleaseAll();
        Dialogs.HallOfFame(this, Game, world, level);
    }

    void IGameView.Quit()
    {
        // The game has decided to quit, so closing skips the exit checks and prompt.
        closingConfirmed = true;
        Close();
    }
}
