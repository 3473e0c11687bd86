/*
 * Builds every dialog of the game in code and shows it modally: message boxes, list choices, text
 * and speed prompts, the Hall of Fame, network game browsing and creation, and the procedural
 * campaign and random map forms. Most public methods follow the same path: NewWindow makes the
 * window, small builders such as Text, Dim, Form and Combo make the body, SetContent adds the
 * title bar and button row, and Run blocks until the window closes. Button handlers write the
 * answer into a local that a lambda captures, then set DialogResult, and the method returns that
 * local rather than the value of ShowDialog. Run is also where OpenCount is kept and where Preview
 * can take a window instead of showing it.
 */
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using Serilog;
using Thexder.Services.Network;
using Button = Wpf.Ui.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Thexder.UI;

/// <summary>
/// The game's dialogs. Every one is a <see cref="FluentWindow"/> with a Mica backdrop and
/// its own title bar.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// How many game dialogs are open.
    /// </summary>
    public static int OpenCount { get; private set; }

    /// <summary>
    /// Public entry for callers that build their own FluentWindow, so those windows pass through
    /// the same Preview hook and OpenCount bookkeeping as the dialogs built here.
    /// </summary>
    public static bool? ShowModal(FluentWindow window) => Run(window);

    /// <summary>
    /// When set, each dialog is handed to this instead of being shown.
    /// </summary>
    internal static Action<FluentWindow>? Preview { get; set; }

    /// <summary>
    /// Every dialog in this class is shown through here. When Preview is set, the window goes to
    /// the hook and null comes back without a modal loop, so the calling method returns its
    /// starting answer: null in most methods, false for AskYesNo and MapComplete. Otherwise the
    /// count goes up for exactly as long as ShowDialog runs.
    /// </summary>
    private static bool? Run(FluentWindow window)
    {
        if (Preview is { } preview)
        {
            preview(window);
            return null;
        }
        // The finally block keeps OpenCount balanced even when ShowDialog, or a handler running
        // inside it, throws.
        OpenCount++;
        try
        {
            return window.ShowDialog();
        }
        finally
        {
            OpenCount--;
        }
    }

    // Shared shell --------------------------------------------------------

    /// <summary>
    /// A fixed-size dialog window that grows to its content's height, centred on its owner
    /// when the owner is showing and on the screen otherwise.
    /// </summary>
    private static FluentWindow NewWindow(Window? owner, string title, double width)
    {
        // Width is fixed and height follows the content, so each caller only picks a width.
        // ShowInTaskbar is on only for ownerless dialogs, so an owned dialog does not add a second
        // taskbar entry.
        var window = new FluentWindow
        {
            Title = title,
            Width = width,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = owner is null,
            ExtendsContentIntoTitleBar = true,
            WindowBackdropType = WindowBackdropType.Mica,
            WindowCornerPreference = WindowCornerPreference.Round,
            FontSize = 12,
            MinWidth = 0,
            MinHeight = 0
        };
        // WPF throws when Owner is set to a window that has not been shown yet. An owner that is
        // not loaded is therefore dropped, and the dialog centres on the screen instead.
        if (owner is { IsLoaded: true })
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return window;
    }

    /// <summary>
    /// Padding around every dialog body: 16 at each side, 10 above and 14 below.
    /// </summary>
    private static readonly Thickness BodyMargin = new(16, 10, 16, 14);

    /// <summary>
    /// Lays out every dialog the same way. A DockPanel holds the title bar docked on top, and the
    /// rest is filled by a padded stack holding the body and then a right-aligned button row.
    /// Buttons appear left to right in argument order, and with none no row is added. The title bar
    /// copies window.Title once, so later title changes do not reach it.
    /// </summary>
    private static void SetContent(FluentWindow window, UIElement body, params Control[] buttons)
    {
        var root = new DockPanel { LastChildFill = true };
        var bar = new TitleBar { Title = window.Title, Height = 32, ShowMaximize = false, ShowMinimize = false };
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        var panel = new StackPanel { Margin = BodyMargin };
        panel.Children.Add(body);
        if (buttons.Length > 0)
        {
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Margin = new Thickness(0, 14, 0, 0)
            };
            foreach (Control button in buttons)
            {
                // The minimum width keeps a short caption like OK as wide as longer ones, and the
                // left margin spaces each button from the one before it.
                button.MinWidth = 76;
                button.Margin = new Thickness(6, 0, 0, 0);
                row.Children.Add(button);
            }
            panel.Children.Add(row);
        }
        root.Children.Add(panel);
        window.Content = root;
    }

    /// <summary>
    /// IsDefault lets Enter press this button from anywhere in the window.
    /// </summary>
    private static Button PrimaryButton(string text) =>
        new Button { Content = text, IsDefault = true, Appearance = ControlAppearance.Primary };

    /// <summary>
    /// With cancel set, Escape presses this button, and WPF also treats a cancel button as
    /// dismissing a modal window.
    /// </summary>
    private static Button SecondaryButton(string text, bool cancel = false) =>
        new Button { Content = text, IsCancel = cancel };

    /// <summary>
    /// Wrapping body text with a bottom margin of 8 by default, so blocks placed one after another
    /// are spaced without an extra container.
    /// </summary>
    private static TextBlock Text(string text, double bottom = 8) =>
        new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, bottom) };

    /// <summary>
    /// Secondary text for notes and details. Its foreground is a resource reference, so it follows
    /// changes to the theme brush. It stays on one line and trims with an ellipsis; callers that
    /// need a whole paragraph switch it to wrapping.
    /// </summary>
    private static TextBlock Dim(string text)
    {
        var block = new TextBlock
        {
            FontSize = 12,
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        block.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
        return block;
    }

    /// <summary>
    /// Semibold section heading with 6 units of space below it.
    /// </summary>
    private static TextBlock Heading(string text) =>
        new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };

    // Messages and confirmations -------------------------------------------

    /// <summary>
    /// Shows a message. Returns true for OK or Yes, false for No, and null when the dialog
    /// is closed any other way.
    /// </summary>
    public static bool? Message(Window? owner, string text, string caption,
        DialogIcon icon = DialogIcon.Info, bool yesNo = false, string? okText = null,
        string noText = "No")
    {
        var window = NewWindow(owner, caption, 360);
        // An auto-width column for the icon and a star column for the text. With no icon the first
        // column collapses to zero width and the text takes it all.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (icon != DialogIcon.None)
        {
            // Question, Warning and Error get their own symbols. Info and any other value fall
            // back to the information symbol.
            var glyph = new SymbolIcon
            {
                Symbol = icon switch
                {
                    DialogIcon.Question => SymbolRegular.QuestionCircle24,
                    DialogIcon.Warning => SymbolRegular.Warning24,
                    DialogIcon.Error => SymbolRegular.DismissCircle24,
                    _ => SymbolRegular.Info24
                },
                FontSize = 28,
                Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Top
            };
            // Warning and Error use the caution and critical brushes. Info and Question use the
            // accent text brush.
            glyph.SetResourceReference(Control.ForegroundProperty, icon switch
            {
                DialogIcon.Warning => "SystemFillColorCautionBrush",
                DialogIcon.Error => "SystemFillColorCriticalBrush",
                _ => "AccentTextFillColorPrimaryBrush"
            });
            grid.Children.Add(glyph);
        }
        // No bottom margin here, because the button row brings its own top margin.
        var message = Text(text, 0);
        message.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(message, 1);
        grid.Children.Add(message);

        // The answer is kept here rather than taken from ShowDialog, so the method can tell Yes
        // (true) from No (false) and from any other close (null).
        bool? result = null;
        // okText overrides both defaults. Without it, the primary button reads Yes in a yes/no box
        // and OK otherwise.
        var ok = PrimaryButton(okText ?? (yesNo ? "Yes" : "OK"));
        ok.Click += (_, _) => { result = true; window.DialogResult = true; };
        if (yesNo)
        {
            // No is the cancel button, so Escape answers No rather than closing with null.
            var no = SecondaryButton(noText, cancel: true);
            no.Click += (_, _) => { result = false; window.DialogResult = false; };
            SetContent(window, grid, ok, no);
        }
        else
        {
            ok.IsCancel = true; // Escape means OK for information
            SetContent(window, grid, ok);
        }
        // Focus is set once the window has loaded, when the button is part of a shown visual tree,
        // so Enter or Space presses the primary button straight away.
        window.Loaded += (_, _) => ok.Focus();
        Run(window);
        return result;
    }

    /// <summary>
    /// Only an explicit Yes counts. No, a closed window and a previewed dialog all give false.
    /// </summary>
    public static bool AskYesNo(Window? owner, string text, string caption) =>
        Message(owner, text, caption, DialogIcon.Question, yesNo: true) == true;


    // Choices --------------------------------------------------------------

    public static int? Choose(Window? owner, string title, string prompt,
        IReadOnlyList<Choice> items, int selected, bool allowCancel = true)
    {
        // Returns the index of the chosen item, or null when cancelled or closed. Each Choice
        // becomes a row with its title on the left and, on the right, either a dot rating or its
        // Detail text.
        var window = NewWindow(owner, title, 380);
        var list = new ListBox { MaxHeight = 300 };
        list.SetResourceReference(FrameworkElement.StyleProperty, "CompactList");
        // The container style is looked up in the application resources. With no Application, or
        // no such resource, this is null and the default container style applies.
        list.ItemContainerStyle = Application.Current?.TryFindResource("CompactListItem") as Style;
        foreach (Choice item in items)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(new TextBlock
            {
                FontSize = 12,
                Text = item.Title,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            // A rating takes precedence over Detail: an item with RatingMax above zero shows only
            // the dots, and one with neither shows only its title.
            FrameworkElement? trailing = item.RatingMax > 0
                ? Rating(item.Rating, item.RatingMax)
                : string.IsNullOrEmpty(item.Detail) ? null : Dim(item.Detail);
            if (trailing is not null)
            {
                trailing.Margin = new Thickness(16, 0, 0, 0);
                trailing.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(trailing, 1);
                grid.Children.Add(trailing);
            }
            list.Items.Add(grid);
        }
        // The requested selection is clamped into the list, so 7 with three items selects index 2
        // and a negative value selects 0.
        list.SelectedIndex = Math.Clamp(selected, 0, Math.Max(0, items.Count - 1));

        int? result = null;
        var ok = PrimaryButton("OK");
        // With no selection, DialogResult becomes false, which closes the window with a null
        // answer.
        ok.Click += (_, _) => { result = list.SelectedIndex >= 0 ? list.SelectedIndex : null; window.DialogResult = result is not null; };
        list.MouseDoubleClick += (_, e) =>
        {
            // ContainerFromElement finds the ListBoxItem that holds the clicked element, so a
            // double-click on the scroll bar or on empty space below the rows does nothing. A
            // double-click on a row runs the OK handler.
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
                ok.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };

        var panel = new StackPanel();
        panel.Children.Add(Text(prompt));
        panel.Children.Add(list);
        // Without allowCancel only OK is offered, so Escape has no button to press.
        if (allowCancel)
            SetContent(window, panel, ok, SecondaryButton("Cancel", cancel: true));
        else
            SetContent(window, panel, ok);
        // Focusing the selected ListBoxItem, not just the ListBox, makes the arrow keys move from
        // the current choice. If that container has not been generated yet, only the list gets
        // focus.
        window.Loaded += (_, _) =>
        {
            list.Focus();
            if (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) is ListBoxItem row)
                row.Focus();
        };
        Run(window);
        return result;
    }

    /// <summary>
    /// Lists difficulties with a dot rating that grows with position: for three names the rows show
    /// one, two and three dots out of three. current and the result are both zero-based indexes,
    /// and no Cancel button is offered.
    /// </summary>
    public static int? ChooseDifficulty(Window? owner, IReadOnlyList<string> names, int current) =>
        Choose(owner, "Difficulty Selection", "Select the difficulty:",
            names.Select((n, i) => new Choice(n, null, i + 1, names.Count)).ToList(), current, allowCancel: false);

    /// <summary>
    /// Draws one ellipse per count. The first filled dots are painted with the accent brush and the
    /// rest are left as outlined circles; a filled value above count fills them all.
    /// </summary>
    private static StackPanel Rating(int filled, int count)
    {
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        for (int i = 0; i < count; i++)
        {
            // Every dot after the first gets a 3-unit gap on its left.
            var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(i == 0 ? 0 : 3, 0, 0, 0), StrokeThickness = 1 };
            if (i < filled) dot.SetResourceReference(Shape.FillProperty, "AccentTextFillColorPrimaryBrush");
            else dot.SetResourceReference(Shape.StrokeProperty, "TextFillColorTertiaryBrush");
            panel.Children.Add(dot);
        }
        return panel;
    }

    /// <summary>
    /// Returns the typed text on OK, which may be empty, and null on Cancel or close. MaxLength
    /// caps what can be typed or pasted into the box.
    /// </summary>
    public static string? AskText(Window? owner, string title, string prompt, int maxLength)
    {
        var window = NewWindow(owner, title, 320);
        var box = new TextBox { MaxLength = maxLength };
        string? result = null;
        var ok = PrimaryButton("OK");
        ok.Click += (_, _) => { result = box.Text; window.DialogResult = true; };
        var panel = new StackPanel();
        panel.Children.Add(Text(prompt, 6));
        panel.Children.Add(box);
        SetContent(window, panel, ok, SecondaryButton("Cancel", cancel: true));
        // Focus moves to the box once the window has loaded, so typing can start at once.
        window.Loaded += (_, _) => box.Focus();
        Run(window);
        return result;
    }

    // Update speed

    public static int? AskUpdateSpeed(Window? owner, int current)
    {
        // Asks for a whole number of updates per second from 5 to 30. The result stays null unless
        // OK is pressed.
        var window = NewWindow(owner, "Update Speed", 340);
        var value = new TextBlock { FontSize = 12, Width = 28, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
        // Snapping to ticks of 1 keeps the value a whole number while the slider is dragged.
        var slider = new Slider { Minimum = 5, Maximum = 30, IsSnapToTickEnabled = true, TickFrequency = 1, Value = current, VerticalAlignment = VerticalAlignment.Center };
        value.Text = current.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The label beside the slider follows every change and is formatted with the invariant
        // culture.
        slider.ValueChanged += (_, e) => value.Text = ((int)e.NewValue).ToString(System.Globalization.CultureInfo.InvariantCulture);

        int? result = null;
        var ok = PrimaryButton("OK");
        var reset = SecondaryButton("Default");
        ok.Click += (_, _) => { result = (int)slider.Value; window.DialogResult = true; };
        // Default only moves the slider to 15, which updates the label through ValueChanged. The
        // dialog stays open until OK or Cancel.
        reset.Click += (_, _) => slider.Value = 15;
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(slider);
        Grid.SetColumn(value, 1);
        row.Children.Add(value);
        var panel = new StackPanel();
        panel.Children.Add(Text("Game updates per second.", 2));
        var note = Dim("15 is the classic speed.");
        note.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(note);
        panel.Children.Add(row);
        SetContent(window, panel, ok, reset, SecondaryButton("Cancel", cancel: true));
        Run(window);
        return result;
    }

    // Hall of Fame
    // ---------------------------------------------------------

    public static void HallOfFame(Window? owner, Thexder.Core.Game.ThexderGame game, int world, int level)
    {
        // Pages through all fifty levels, ten worlds of five, starting at the requested one. Each
        // page compares the player's level and cumulative scores with par and with the stored
        // best.
        var window = NewWindow(owner, "Thexder Hall of Fame", 520);
        // Level scores are loaded before Show reads game.LevelScores. The Hall of Fame is read
        // once and used for every page.
        game.LoadLevelScores();
        var hof = game.LoadHallOfFame();
        // Turns world and level into an index from 0 to 49. World 3, level 2 gives (3-1)*5 + (2-1)
        // = 11, and input out of range is clamped to the first or last level.
        int idx = Math.Clamp((world - 1) * 5 + (level - 1), 0, 49);

        // Previous level, planet title and next level
        var previous = new Button { Icon = new SymbolIcon { Symbol = SymbolRegular.ChevronLeft20 }, ToolTip = "Previous level", Padding = new Thickness(6, 4, 6, 4) };
        var next = new Button { Icon = new SymbolIcon { Symbol = SymbolRegular.ChevronRight20 }, ToolTip = "Next level", Padding = new Thickness(6, 4, 6, 4) };
        var title = new TextBlock { FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
        var heading = new Grid { Margin = new Thickness(0, 0, 0, 2) };
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        heading.Children.Add(previous);
        Grid.SetColumn(title, 1); heading.Children.Add(title);
        Grid.SetColumn(next, 2); heading.Children.Add(next);

        // The player line starts empty and Show fills it. It stays empty when no player name is
        // set.
        var player = Dim("");
        player.HorizontalAlignment = HorizontalAlignment.Center;
        player.Margin = new Thickness(0, 0, 0, 10);

        // Results table: headers, then Level and Cumulative rows
        var table = new Grid();
        // The first column has no header because it holds the row labels.
        string[] headers = { "", "Score", "Par", "Best", "Best player" };
        // Only the Best player column stretches; the others fit their content.
        for (int c = 0; c < headers.Length; c++)
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = c == 4 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        // Kept as a 3 by 5 array so Show can rewrite any cell by row and column. Row 0 holds the
        // headers, row 1 this level and row 2 the running total.
        var cells = new TextBlock[3, 5];
        for (int r = 0; r < 3; r++)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int c = 0; c < 5; c++)
            {
                var cell = r == 0 ? Dim(headers[c]) : new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
                cell.Margin = new Thickness(c == 0 ? 0 : 16, 3, 0, 3);
                // The Score, Par and Best columns (1 to 3) hold numbers and align right; the label
                // and name columns align left.
                cell.TextAlignment = c is >= 1 and <= 3 ? TextAlignment.Right : TextAlignment.Left;
                cell.HorizontalAlignment = c is >= 1 and <= 3 ? HorizontalAlignment.Right : HorizontalAlignment.Left;
                if (c == 0 && r > 0) cell.FontWeight = FontWeights.SemiBold;
                Grid.SetRow(cell, r); Grid.SetColumn(cell, c);
                table.Children.Add(cell);
                cells[r, c] = cell;
            }
        }
        cells[1, 0].Text = "Level";
        cells[2, 0].Text = "Cumulative";
        var frame = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(6), Child = table };
        frame.SetResourceReference(FrameworkElement.StyleProperty, "Frame");

        // Rewrites the title and every data cell from idx, so the arrows only move idx and call
        // this. Index 11 shows world 11/5+1 = 3, level 11%5+1 = 2. Numbers use the N0 format,
        // grouped with no decimals in the current culture, so 12345 shows as 12,345 in English.
        void Show()
        {
            int world = idx / 5 + 1, level = idx % 5 + 1;
            title.Text = $"{game.PlanetName(world)} · Level {level}";
            player.Text = string.IsNullOrEmpty(game.PlayerName) ? "" : "Player: " + game.PlayerName;
            (uint cumulative, uint par) = game.Cumulative(idx);
            cells[1, 1].Text = game.LevelScores[idx].Item1.ToString("N0");
            cells[1, 2].Text = game.LevelScores[idx].Item2.ToString("N0");
            cells[1, 3].Text = hof[idx].LevelScore.ToString("N0");
            cells[1, 4].Text = hof[idx].LevelName;
            cells[2, 1].Text = cumulative.ToString("N0");
            cells[2, 2].Text = par.ToString("N0");
            cells[2, 3].Text = hof[idx].CumulativeScore.ToString("N0");
            cells[2, 4].Text = hof[idx].CumulativeName;
            // The arrows are disabled at either end, which keeps idx between 0 and 49 for the
            // table lookups.
            previous.IsEnabled = idx > 0;
            next.IsEnabled = idx < 49;
        }
        previous.Click += (_, _) => { idx--; Show(); };
        next.Click += (_, _) => { idx++; Show(); };
        var continueButton = PrimaryButton("Continue");
        // Continue is both the default and the cancel button, so Enter and Escape each close the
        // window.
        continueButton.IsCancel = true;
        continueButton.Click += (_, _) => window.DialogResult = true;
        // Fills the first page before the window is shown, so the window sizes itself to real
        // content.
        Show();

        var panel = new StackPanel();
        panel.Children.Add(heading);
        panel.Children.Add(player);
        panel.Children.Add(frame);
        SetContent(window, panel, continueButton);
        Run(window);
    }

    // Plain text
    // ------------------------------------------------------------

    public static void ShowText(Window? owner, string title, string text)
    {
        // A read-only message with a single OK button that Escape also presses.
        var window = NewWindow(owner, title, 440);
        var ok = PrimaryButton("OK");
        ok.IsCancel = true;
        ok.Click += (_, _) => window.DialogResult = true;
        SetContent(window, Text(text, 0), ok);
        Run(window);
    }

    /// <summary>
    /// The virtual-key number of a key press, looking through the Alt and IME wrappers.
    /// </summary>
    public static int VirtualKey(System.Windows.Input.KeyEventArgs e) =>
        System.Windows.Input.KeyInterop.VirtualKeyFromKey(e.Key == System.Windows.Input.Key.System ? e.SystemKey
            : e.Key == System.Windows.Input.Key.ImeProcessed ? e.ImeProcessedKey : e.Key);

    // Network games chooser
    public static NetChoice? NetworkGames(Window? owner, string playerName)
    {
        // Lists sessions found by a search of the local network. The player can join one, join by
        // a typed address, or open the create form. Returns the chosen NetChoice, or null on
        // Cancel or close.
        var window = NewWindow(owner, "Network Games", 460);
        // found and the list rows are filled in the same order, so a list index is also an index
        // into found.
        var found = new List<NetSessionInfo>();
        var list = new ListBox { Height = 132 };
        list.SetResourceReference(FrameworkElement.StyleProperty, "CompactList");
        list.ItemContainerStyle = Application.Current?.TryFindResource("CompactListItem") as Style;
        var status = Dim("Searching the local network…");
        status.Margin = new Thickness(0, 4, 0, 0);
        var address = new TextBox { MaxLength = 100 };
        var refresh = new Button { Icon = new SymbolIcon { Symbol = SymbolRegular.ArrowClockwise20 }, ToolTip = "Search again", Padding = new Thickness(6, 3, 6, 3) };

        NetChoice? result = null;
        var create = SecondaryButton("Create…");
        var join = PrimaryButton("Join");
        // Disables refresh while it runs, so two searches never overlap. The await resumes on the
        // UI thread, so the controls can be updated afterwards. A socket error is treated as no
        // sessions found.
        async Task Search()
        {
            refresh.IsEnabled = false;
            status.Text = "Searching the local network…";
            IReadOnlyList<NetSessionInfo> answers;
            // Waits 1.5 seconds for replies on the default game port.
            try { answers = await LanDiscovery.FindAsync(NetSession.DefaultPort, TimeSpan.FromSeconds(1.5), default); }
            catch (SocketException) { answers = Array.Empty<NetSessionInfo>(); }
            // Old results and old rows are replaced together, which keeps list indexes matching
            // found.
            found.Clear();
            found.AddRange(answers);
            list.Items.Clear();
            foreach (var session in found)
                list.Items.Add(ChoiceRow(new Choice(session.Name,
                    $"{session.Details} · {session.Players}/{session.MaxPlayers}", 0, 0)));
            // The first game found is preselected, so Join works without a click in the list.
            if (found.Count > 0) list.SelectedIndex = 0;
            status.Text = found.Count is 0
                ? "No games found on this network. Create one, or join by address."
                : "";
            refresh.IsEnabled = true;
        }
        create.Click += (_, _) =>
        {
            // Create opens its own dialog, owned by this one. Only a completed form closes this
            // window, and its NetChoice becomes the answer.
            var parameters = CreateNetworkGame(window, playerName);
            if (parameters is not null) { result = parameters; window.DialogResult = true; }
        };
        join.Click += async (_, _) =>
        {
            // A typed address takes precedence over the list selection. The list is used only when
            // the address box is blank.
            IPEndPoint? target = null;
            if (!string.IsNullOrWhiteSpace(address.Text))
            {
                // The lookup is awaited, so the window stays responsive while DNS answers.
                target = await ParseAddress(address.Text.Trim());
                // Cancel, or an earlier Join, may have closed the window while the name was looked up.
                if (!window.IsVisible) return;
                // An address that cannot be resolved brings up a warning and leaves the dialog
                // open for another try.
                if (target is null)
                { Message(window, "\"" + address.Text.Trim() + "\" is not a computer this one can find.", "Network Games", DialogIcon.Warning); return; }
            }
            else if (list.SelectedIndex >= 0 && list.SelectedIndex < found.Count)
                target = found[list.SelectedIndex].Host;
            // Reached with nothing typed and no valid selection in the list.
            if (target is null)
            { Message(window, "Select a game in the list, or type the address of the computer that created it.", "Network Games"); return; }
            // A joining choice with no game name and no parameters. The port travels inside the
            // target endpoint, and the last argument is the default port.
            result = new NetChoice(false, target, "", null, NetSession.DefaultPort);
            window.DialogResult = true;
        };
        list.MouseDoubleClick += (_, e) =>
        {
            // A double-click on a row clears the address first, so the join uses that row rather
            // than any typed text.
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
            { address.Text = ""; join.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); }
        };
        refresh.Click += async (_, _) => await Search();

        var search = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        search.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Heading("Games on this network");
        heading.VerticalAlignment = VerticalAlignment.Center;
        heading.Margin = new Thickness(0);
        search.Children.Add(heading);
        Grid.SetColumn(refresh, 1);
        search.Children.Add(refresh);

        var panel = new StackPanel();
        panel.Children.Add(Text("Select the game you wish to play and click Join, or click Create to start a new game for you and others to play.", 10));
        panel.Children.Add(search);
        panel.Children.Add(list);
        panel.Children.Add(status);
        // WithMargin replaces the margin that Text set, adding 10 above to separate the address
        // section from the status line.
        panel.Children.Add(Text("Or join by address (computer name or IP, optionally :port):", 4).WithMargin(0, 10, 0, 4));
        panel.Children.Add(address);
        var rule = Dim("Your score is the hit points you make on the other players: the bigger the weapon, the higher the score. Esc transports you to a random place in the level, for a penalty of 10 points.");
        rule.TextWrapping = TextWrapping.Wrap;
        rule.TextTrimming = TextTrimming.None;
        rule.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(rule);
        SetContent(window, panel, create, join, SecondaryButton("Cancel", cancel: true));
        // The first search starts once the window is shown and runs inside the dialog's modal
        // loop.
        window.Loaded += async (_, _) => await Search();
        Run(window);
        return result;
    }

    /// <summary>
    /// Collects the settings for hosting a game and returns a hosting NetChoice, or null on Cancel
    /// or close. It can be opened on its own or from NetworkGames, which passes itself as the
    /// owner.
    /// </summary>
    public static NetChoice? CreateNetworkGame(Window? owner, string playerName)
    {
        var window = NewWindow(owner, "Create Network Game", 380);
        // The suggested name is the player's name followed by 's game, and typing is capped at 31
        // characters.
        var name = new TextBox { MaxLength = 31, Text = playerName + "'s game" };
        // The starting game number is random, from 0 to 32766, because Random.Next excludes its
        // upper bound.
        var gameNumber = Number(0, 32767, System.Random.Shared.Next(32767));
        var createEnemies = new CheckBox { Content = "Create enemies", IsChecked = true };
        var enemies = Number(1, 30, 30);
        var regenEnemies = new CheckBox { Content = "Regenerate enemies", IsChecked = true };
        var regenObjects = new CheckBox { Content = "Regenerate objects", IsChecked = true };
        var scored = new CheckBox { Content = "Game ends at score", IsChecked = false };
        // The score limit box stays disabled until Game ends at score is ticked, matching that
        // checkbox's unticked start.
        var limit = Number(100, 5000, 1000);
        limit.IsEnabled = false;
        scored.Checked += delegate { limit.IsEnabled = true; };
        scored.Unchecked += delegate { limit.IsEnabled = false; };
        // The enemy count box follows the Create enemies checkbox, and both start enabled.
        createEnemies.Checked += delegate { enemies.IsEnabled = true; };
        createEnemies.Unchecked += delegate { enemies.IsEnabled = false; };
        var port = Number(1024, 65535, NetSession.DefaultPort);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        // Adds one grid row, with left in the label column and right in the 110-wide control
        // column. A null right, as passed for the checkbox-only rows, is not a FrameworkElement,
        // so nothing is placed beside the checkbox.
        void Row(int r, System.Windows.UIElement left, System.Windows.UIElement right)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (left is FrameworkElement label)
            { label.VerticalAlignment = VerticalAlignment.Center; label.Margin = new Thickness(0, 3, 8, 3); }
            Grid.SetRow(left, r); grid.Children.Add(left);
            if (right is FrameworkElement control)
            { control.Margin = new Thickness(0, 2, 0, 2); Grid.SetRow(right, r); Grid.SetColumn(right, 1); grid.Children.Add(right); }
        }
        Row(0, new TextBlock { FontSize = 12, Text = "Game number" }, gameNumber);
        Row(1, createEnemies, enemies);
        Row(2, regenEnemies, null!);
        Row(3, regenObjects, null!);
        Row(4, scored, limit);
        Row(5, new TextBlock { FontSize = 12, Text = "Port" }, port);
        var options = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(6), Child = grid, Margin = new Thickness(0, 10, 0, 0) };
        options.SetResourceReference(FrameworkElement.StyleProperty, "Frame");

        NetChoice? result = null;
        var create = PrimaryButton("Create");
        create.Click += (_, _) =>
        {
            // A blank name keeps the form open and moves focus back to the name box.
            if (string.IsNullOrWhiteSpace(name.Text)) { name.Focus(); return; }
            // An empty number box falls back to its default. The enemy count and score limit are
            // passed as 0 when their checkboxes are off.
            var parameters = new Thexder.Core.Game.NetGameParameters(
                (int)(gameNumber.Value ?? 0),
                createEnemies.IsChecked == true ? (int)(enemies.Value ?? 30) : 0,
                scored.IsChecked == true ? (int)(limit.Value ?? 1000) : 0,
                createEnemies.IsChecked == true, regenEnemies.IsChecked == true, regenObjects.IsChecked == true);
            // A hosting choice: no target endpoint, the trimmed game name, the parameters and the
            // chosen port.
            result = new NetChoice(true, null, name.Text.Trim(), parameters, (int)(port.Value ?? NetSession.DefaultPort));
            window.DialogResult = true;
        };
        var panel = new StackPanel();
        panel.Children.Add(Text("Name the game you wish to create:", 4));
        panel.Children.Add(name);
        panel.Children.Add(options);
        SetContent(window, panel, create, SecondaryButton("Cancel", cancel: true));
        // Selecting the suggested name lets the player type straight over it.
        window.Loaded += (_, _) => { name.Focus(); name.SelectAll(); };
        Run(window);
        return result;
    }

    /// <summary>
    /// Box for whole numbers, with inline spin buttons, steps of 1 and 10, and no clear button.
    /// Callers still handle a null Value.
    /// </summary>
    private static NumberBox Number(int min, int max, int value)
    {
        var box = new NumberBox { Minimum = min, Maximum = max, Value = value, SmallChange = 1, LargeChange = 10, MaxDecimalPlaces = 0 };
        box.ClearButtonEnabled = false;
        box.SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Inline;
        return box;
    }

    /// <summary>
    /// Turns typed text into an endpoint, or null. A literal IP address, with or without a port, is
    /// parsed directly, and a missing port (0) becomes the default. Anything else is read as a host
    /// name with an optional :port after the last colon: box:4000 gives host box and port 4000. A
    /// suffix that is not a port from 1 to 65535 stays part of the name sent to DNS.
    /// </summary>
    private static async Task<IPEndPoint?> ParseAddress(string text)
    {
        if (IPEndPoint.TryParse(text, out var exact)) return exact.Port == 0 ? new IPEndPoint(exact.Address, NetSession.DefaultPort) : exact;
        string host = text; int port = NetSession.DefaultPort;
        // Requiring colon > 0 means text that starts with a colon is not split.
        int colon = text.LastIndexOf(':');
        if (colon > 0 && int.TryParse(text[(colon + 1)..], out int explicitPort) && explicitPort is > 0 and < 65536)
        { host = text[..colon]; port = explicitPort; }
        // A failed lookup raises SocketException and gives null; an empty address list also gives
        // null.
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host);
            // An IPv4 address is preferred; failing that, the first address of any family is used.
            var address = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            return address is null ? null : new IPEndPoint(address, port);
        }
        catch (SocketException) { return null; }
    }

    /// <remarks>
    /// The window is returned unshown; its Cancel button runs <paramref name="cancel"/> and
    /// closes it.
    /// </remarks>
    public static FluentWindow? JoinWait(Window? owner, Action cancel)
    {
        // Always returns a window. The window is built without calling Run, so neither Preview nor
        // OpenCount is involved here.
        var window = NewWindow(owner, "Thexder", 320);
        var cancelButton = SecondaryButton("Cancel", cancel: true);
        // The callback runs before the window closes, so the caller's work is stopped first.
        cancelButton.Click += (_, _) => { cancel(); window.Close(); };
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        panel.Children.Add(new ProgressRing { IsIndeterminate = true, Width = 24, Height = 24, Margin = new Thickness(0, 0, 12, 0) });
        panel.Children.Add(new TextBlock { FontSize = 12, Text = "Waiting for setup information from the host.\nPlease wait.", VerticalAlignment = VerticalAlignment.Center });
        SetContent(window, panel, cancelButton);
        return window;
    }

    // Shared building blocks
    // --------------------------------------------------------
    private static Grid ChoiceRow(Choice item)
    {
        // Row used by the network list: the title on the left and, when present, the dimmed detail
        // on the right. Unlike the rows that Choose builds, it never shows a rating.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock
        {
            FontSize = 12, Text = item.Title,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        });
        if (!string.IsNullOrEmpty(item.Detail))
        {
            var detail = Dim(item.Detail);
            detail.Margin = new Thickness(16, 0, 0, 0);
            Grid.SetColumn(detail, 1);
            grid.Children.Add(detail);
        }
        return grid;
    }

    /// <summary>
    /// Extension method that sets all four margins inline and returns the element with its own
    /// type, so it can be used in an expression.
    /// </summary>
    private static T WithMargin<T>(this T element, double left, double top, double right, double bottom)
        where T : FrameworkElement
    {
        element.Margin = new Thickness(left, top, right, bottom);
        return element;
    }

    /// <summary>
    /// Runs parallel to LengthValues: the name at each index describes the value at the same index,
    /// with 0 standing for the endless option.
    /// </summary>
    private static readonly string[] LengthNames =
        { "3 worlds", "5 worlds", "10 worlds (like the classic campaign)", "Endless" };
    private static readonly int[] LengthValues = { 3, 5, 10, 0 };

    /// <summary>
    /// Shows three modes in a fixed order whose positions are the GameModeOption values (0 Classic,
    /// 1 Procedural, 2 Random Map), so the selection casts straight to the enum and preselect
    /// straight to an index. Each non-empty detail string appears right-aligned beside its title.
    /// Returns null on Back or close.
    /// </summary>
    public static GameModeOption? ChooseGameMode(Window? owner, string player,
        string classicDetail, string campaignDetail, string mapDetail, GameModeOption preselect)
    {
        var window = NewWindow(owner, "Game Mode", 440);
        var list = new ListBox();
        list.SetResourceReference(FrameworkElement.StyleProperty, "CompactList");
        list.ItemContainerStyle = Application.Current?.TryFindResource("CompactListItem") as Style;
        // Mode is a local function declared after the return statement. Each call appends one row,
        // so the call order fixes the indexes.
        Mode(SymbolRegular.Star24, "Classic Campaign",
            "The classic ten planets and fifty levels.", classicDetail);
        Mode(SymbolRegular.Flag24, "Procedural Campaign",
            "A new tour of the planets every time: five generated levels per world, each world ending with its boss.",
            campaignDetail);
        Mode(SymbolRegular.Board24, "Random Map",
            "One generated level, any size, on the planet you choose.", mapDetail);
        list.SelectedIndex = (int)preselect;

        GameModeOption? result = null;
        var ok = PrimaryButton("Continue");
        // Continue does nothing while no row is selected, and the window stays open.
        ok.Click += (_, _) => { if (list.SelectedIndex >= 0) { result = (GameModeOption)list.SelectedIndex; window.DialogResult = true; } };
        list.MouseDoubleClick += (_, e) =>
        {
            if (e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(list, source) is ListBoxItem)
                ok.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };

        var panel = new StackPanel();
        panel.Children.Add(Text($"How do you want to play, {player}?"));
        panel.Children.Add(list);
        var hint = Dim("Network play: File › Connect, during any game.");
        hint.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(hint);
        SetContent(window, panel, ok, SecondaryButton("Back", cancel: true));
        // Focus is set once the window has loaded, in the same way Choose does it.
        FocusList(window, list);
        Run(window);
        return result;

        // Builds one row: an accent icon on the left and, beside it, the title line above a
        // wrapping description.
        void Mode(SymbolRegular symbol, string title, string text, string detail)
        {
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var glyph = new SymbolIcon { Symbol = symbol, FontSize = 22, Margin = new Thickness(2, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
            glyph.SetResourceReference(Control.ForegroundProperty, "AccentTextFillColorPrimaryBrush");
            row.Children.Add(glyph);
            var stack = new StackPanel();
            var head = new DockPanel();
            head.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.SemiBold });
            if (detail.Length > 0)
            {
                var size = Dim(detail);
                size.HorizontalAlignment = HorizontalAlignment.Right;
                size.Margin = new Thickness(12, 0, 0, 0);
                DockPanel.SetDock(size, Dock.Right);
                // The detail is inserted at index 0 and docked right, so the title, now the last
                // child, fills the remaining width of the DockPanel.
                head.Children.Insert(0, size);
            }
            stack.Children.Add(head);
            var blurb = Dim(text);
            blurb.TextWrapping = TextWrapping.Wrap;
            blurb.TextTrimming = TextTrimming.None;
            stack.Children.Add(blurb);
            Grid.SetColumn(stack, 1);
            row.Children.Add(stack);
            list.Items.Add(row);
        }
    }

    /// <summary>
    /// Adds a Loaded handler that focuses the list and its selected row, or the first row when
    /// nothing is selected.
    /// </summary>
    private static void FocusList(Window window, ListBox list)
    {
        window.Loaded += (_, _) =>
        {
            list.Focus();
            if (list.ItemContainerGenerator.ContainerFromIndex(Math.Max(0, list.SelectedIndex)) is ListBoxItem row)
                row.Focus();
        };
    }

    /// <summary>A two-column form body, recessed exactly as <see cref="HallOfFame"/> does.</summary>
    private static (Border Frame, Action<string, UIElement> Row) Form(double controlWidth = 190)
    {
        // Returns the frame and a function that adds rows. Each call adds a row below the earlier
        // ones, with the label in the star column and the control in the fixed-width column. An
        // empty label gives a row with only the control, which callers use for notes and
        // checkboxes.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(controlWidth) });
        var frame = new Border { Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(6), Child = grid };
        frame.SetResourceReference(FrameworkElement.StyleProperty, "Frame");
        return (frame, (label, control) =>
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var name = new TextBlock { FontSize = 12, Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 3, 8, 3) };
            Grid.SetRow(name, r); grid.Children.Add(name);
            if (control is FrameworkElement element) element.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(control, r); Grid.SetColumn(control, 1); grid.Children.Add(control);
        });
    }

    /// <summary>A combo box of the given items, with one of them selected.</summary>
    private static ComboBox Combo(IEnumerable<string> items, int selected)
    {
        // Items are added as plain strings, so the selected index is the only link back to the
        // caller's data.
        var box = new ComboBox { FontSize = 12 };
        foreach (var item in items) box.Items.Add(item);
        // The requested index is clamped, so a stored value beyond the list selects the last item.
        box.SelectedIndex = Math.Clamp(selected, 0, box.Items.Count - 1);
        return box;
    }

    /// <summary>
    /// The seed as it is shown and typed, with a button beside it for a new random seed.
    /// </summary>
    private static (FrameworkElement Element, Func<ulong> Get, Action<ulong> Set, NumberBox Box) SeedBox(ulong seed)
    {
        // Seeds range from 1 to 999999999, and the spin buttons are hidden.
        var box = new NumberBox
        {
            Minimum = 1, Maximum = 999999999, MaxDecimalPlaces = 0, Value = seed,
        };
        box.ClearButtonEnabled = false;
        box.SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden;
        var again = new Button
        {
            Icon = new SymbolIcon { Symbol = SymbolRegular.ArrowClockwise20 },
            Padding = new Thickness(6),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = "A new random seed",
        };
        // The refresh button sets a new seed from the procedural game. It goes through Value like
        // a typed seed does.
        again.Click += (_, _) => box.Value = Thexder.Feature.Procedural.ProcGame.NewSeed();
        var row = new DockPanel();
        // The button is docked right first, so the box, added last, fills the rest of the row.
        DockPanel.SetDock(again, Dock.Right);
        row.Children.Add(again);
        row.Children.Add(box);
        // Get treats an empty box as 1 and clamps to the allowed range before converting to ulong.
        // Box is exposed so callers can react to edits.
        return (row, () => (ulong)Math.Clamp(box.Value ?? 1, 1, 999999999), v => box.Value = v, box);
    }

    // The new-campaign form
    // ---------------------------------------------------------------
    public static ProcSetup? CampaignSetup(Window? owner, Thexder.Feature.Procedural.ProcSave? saved,
        string savedSummary, Thexder.Feature.Procedural.ProcSave defaults, IReadOnlyList<string> difficultyNames)
    {
        // Offers to continue a saved campaign, when one is given, or to set up a new one. Returns
        // ProcSetup with true to continue the saved one, with false and a new ProcSave to start
        // over, or null on Back or close.
        var window = NewWindow(owner, "Procedural Campaign", 420);
        var panel = new StackPanel();
        ProcSetup? result = null;
        Button? carry = null;
        if (saved is not null)
        {
            panel.Children.Add(Heading("Your campaign"));
            var summary = Dim(savedSummary);
            summary.TextWrapping = TextWrapping.Wrap;
            summary.TextTrimming = TextTrimming.None;
            summary.Margin = new Thickness(0, 0, 0, 12);
            panel.Children.Add(summary);
            // With a saved campaign, Continue is the primary button that Enter presses, and Start
            // new becomes a secondary button.
            carry = PrimaryButton("Continue");
            carry.Click += (_, _) => { result = new ProcSetup(saved, true); window.DialogResult = true; };
        }
        panel.Children.Add(Heading(saved is null ? "A new campaign" : "Or a new campaign"));

        // The size list comes from MapSizes.All, and the starting index is the numeric value of
        // defaults.Size.
        var size = Combo(Thexder.Feature.Procedural.MapSizes.All.Select(Thexder.Feature.Procedural.MapSizes.Name), (int)defaults.Size);
        var sizeNote = Dim(Thexder.Feature.Procedural.MapSizes.Describe(defaults.Size));
        // The note under the size follows the selection. Math.Max guards against the -1 index seen
        // when nothing is selected.
        size.SelectionChanged += delegate
        { sizeNote.Text = Thexder.Feature.Procedural.MapSizes.Describe(Thexder.Feature.Procedural.MapSizes.All[Math.Max(0, size.SelectedIndex)]); };
        // Maps the stored length back to its list position. A value not found in LengthValues
        // selects index 2, the ten-world option.
        int at = Array.IndexOf(LengthValues, defaults.Length);
        var length = Combo(LengthNames, at >= 0 ? at : 2);
        var difficulty = Combo(difficultyNames, defaults.Difficulty);
        var seed = SeedBox(defaults.Seed);

        var (form, row) = Form();
        row("Map size", size);
        row("", sizeNote);
        row("Length", length);
        row("Difficulty", difficulty);
        row("Seed", seed.Element);
        panel.Children.Add(form);
        var rule = Dim("The same seed and settings always build the same planets.");
        rule.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(rule);

        var start = saved is null ? PrimaryButton("Start") : SecondaryButton("Start new");
        start.Click += (_, _) =>
        {
            // Replacing an existing campaign needs a Yes; any other answer leaves the form open.
            if (saved is not null && !AskYesNo(window, "Start a new campaign? Your current one will be lost.", "Procedural Campaign")) return;
            // Builds the new campaign from the form, guarding each index against -1. The length
            // index is looked up in LengthValues, so Endless stores 0, and the seed comes from the
            // clamping getter of SeedBox.
            result = new ProcSetup(new Thexder.Feature.Procedural.ProcSave
            {
                Kind = Thexder.Feature.Procedural.ProcKind.Campaign,
                Seed = seed.Get(),
                Size = Thexder.Feature.Procedural.MapSizes.All[Math.Max(0, size.SelectedIndex)],
                Length = LengthValues[Math.Max(0, length.SelectedIndex)],
                Difficulty = Math.Max(0, difficulty.SelectedIndex),
            }, false);
            window.DialogResult = true;
        };
        var back = SecondaryButton("Back", cancel: true);
        if (carry is not null) SetContent(window, panel, carry, start, back);
        else SetContent(window, panel, start, back);
        Run(window);
        return result;
    }

    // The random-map screen, with a picture of the map as it ticks
    // -----------------------------------------------------------------
    /// <summary>
    /// A planet, a size, a difficulty, a seed and whether to end with the boss, and beneath
    /// them a picture of the map that the settings build.
    /// </summary>
    public static Thexder.Feature.Procedural.ProcSave? RandomMapSetup(Window? owner,
        Thexder.Feature.Procedural.ProcSave defaults, IReadOnlyList<string> difficultyNames,
        IReadOnlyList<string> planetNames, Func<Thexder.Feature.Procedural.ProcSave, Task<MapPicture?>> preview)
    {
        // Sets up a single generated map and previews it live. Returns the built ProcSave on Play,
        // or null on Back or close; preview produces the picture asynchronously from the settings.
        var window = NewWindow(owner, "Random Map", 500);

        // Index 0 is Any planet and planet n (counting from 1) sits at index n, so defaults.Theme
        // also serves as the selected index, with 0 meaning any planet.
        var planet = Combo(new[] { "Any planet" }.Concat(planetNames.Select((n, i) => $"{i + 1} · {n}")), defaults.Theme);
        // Each size entry shows its name and its width and height from MapSizes.Of.
        var size = Combo(Thexder.Feature.Procedural.MapSizes.All.Select(
            s => $"{Thexder.Feature.Procedural.MapSizes.Name(s)} · {Thexder.Feature.Procedural.MapSizes.Of(s).Width} × {Thexder.Feature.Procedural.MapSizes.Of(s).Height}"), (int)defaults.Size);
        var difficulty = Combo(difficultyNames, defaults.Difficulty);
        var boss = new CheckBox { Content = "End with the planet's boss", IsChecked = defaults.Boss, FontSize = 12 };
        var seed = SeedBox(defaults.Seed);

        var (form, row) = Form(230);
        row("Planet", planet);
        row("Map size", size);
        row("Difficulty", difficulty);
        row("Seed", seed.Element);
        row("", boss);

        var picture = new System.Windows.Controls.Image
        {
            Stretch = System.Windows.Media.Stretch.Uniform,
            Height = 118,
            Margin = new Thickness(0, 10, 0, 4),
        };
        // High-quality scaling smooths the map when Uniform stretch shrinks it into the box 118
        // units high.
        System.Windows.Media.RenderOptions.SetBitmapScalingMode(picture, System.Windows.Media.BitmapScalingMode.HighQuality);
        var bordered = new Border { CornerRadius = new CornerRadius(4), Child = picture };
        // Clipping lets the rounded corners cut off the picture's corners.
        bordered.ClipToBounds = true;
        var caption = Dim("Building the map…");
        var panel = new StackPanel();
        panel.Children.Add(form);
        panel.Children.Add(bordered);
        panel.Children.Add(caption);

        // Every change restarts this 250 ms timer, so a burst of edits, such as typing a seed,
        // ends in one preview after the last edit.
        var debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Counts preview requests, so that only the newest one updates the picture.
        int generation = 0;
        // Stops the timer, takes a new generation number and awaits the preview. The result is
        // dropped if another Draw started in the meantime or the preview came back empty, so a
        // slow earlier map never replaces a newer one. An empty result leaves the caption at
        // Building the map….
        async void Draw()
        {
            debounce.Stop();
            int mine = ++generation;
            caption.Text = "Building the map…";
            Log.Debug("Random map preview {Generation}", mine);
            var shown = await preview(build());
            Log.Debug("Random map preview {Generation} done: {Ok}", mine, shown is not null);
            if (mine != generation || shown is null) return;
            // Creates a 32-bit BGRA bitmap at 96 dpi. The stride of Width*4 bytes means Pixels is
            // read as Height rows of Width pixels, 4 bytes each.
            var source = BitmapSource.Create(shown.Width, shown.Height, 96, 96,
                System.Windows.Media.PixelFormats.Bgra32, null, shown.Pixels, shown.Width * 4);
            // Freezing makes the bitmap immutable, so WPF can use it without tracking changes.
            source.Freeze();
            picture.Source = source;
            caption.Text = shown.Caption;
        }
        // Restarting the timer on each call pushes the preview back to 250 ms after the latest
        // change.
        void Soon() { debounce.Stop(); debounce.Start(); }
        debounce.Tick += (_, _) => Draw();
        planet.SelectionChanged += (_, _) => Soon();
        size.SelectionChanged += (_, _) => Soon();
        difficulty.SelectionChanged += (_, _) => Soon();
        boss.Checked += (_, _) => Soon();
        boss.Unchecked += (_, _) => Soon();
        seed.Box.ValueChanged += (_, _) => Soon();

        // Builds the settings from the current controls and is used both for the preview and for
        // the Play answer. With Any planet the theme comes from the seed: seed 1234 gives 1234 %
        // 10 + 1 = 5, so a given seed always picks the same planet from 1 to 10.
        Thexder.Feature.Procedural.ProcSave build()
        {
            int at = Math.Max(0, planet.SelectedIndex);
            ulong theSeed = seed.Get();
            return new Thexder.Feature.Procedural.ProcSave
            {
                Kind = Thexder.Feature.Procedural.ProcKind.Single,
                Seed = theSeed,
                Theme = at == 0 ? (int)(theSeed % 10) + 1 : at,
                Size = Thexder.Feature.Procedural.MapSizes.All[Math.Max(0, size.SelectedIndex)],
                Difficulty = Math.Max(0, difficulty.SelectedIndex),
                Boss = boss.IsChecked == true,
            };
        }

        Thexder.Feature.Procedural.ProcSave? result = null;
        var play = PrimaryButton("Play");
        play.Click += (_, _) => { result = build(); window.DialogResult = true; };
        SetContent(window, panel, play, SecondaryButton("Back", cancel: true));
        // The first preview is scheduled once the window is shown.
        window.Loaded += (_, _) => Soon();
        // Stopping the timer on close means no pending tick can start a preview for the closed
        // window.
        window.Closed += (_, _) => debounce.Stop();
        Run(window);
        return result;
    }

    /// <summary>
    /// Shown when a generated map has been cleared. Returns true when the player asks for
    /// another map, false to go back to the game mode choice.
    /// </summary>
    public static bool MapComplete(Window? owner, string text)
    {
        // Returns true only for Another map. Game mode, Escape and closing the window all give
        // false.
        var window = NewWindow(owner, "Map Complete", 360);
        bool another = false;
        var next = PrimaryButton("Another map");
        next.Click += (_, _) => { another = true; window.DialogResult = true; };
        var back = SecondaryButton("Game mode", cancel: true);
        SetContent(window, Text(text, 0), next, back);
        window.Loaded += (_, _) => next.Focus();
        Run(window);
        return another;
    }
}
