/*
 * Builds a small non-modal chat window entirely in code: a frame listing each player with a colour
 * swatch, name and score, a recipient picker, a one-line message box with a Send button, and a
 * list of recent messages. Refresh rebuilds the player rows and refills the recipient combo,
 * keeping the targets list aligned with the combo's items so that a selected slot maps to a player
 * id, with 0 meaning everyone. DoSend reads that mapping, raises Send with the id and the trimmed
 * text, echoes the line locally and hands focus back to the owner. Closing only hides the window
 * until AllowClose is set, so one instance and its messages can be reused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Thexder.Core.Game;
using Wpf.Ui.Controls;

using WpfButton = Wpf.Ui.Controls.Button;
using WpfTextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Thexder.UI;

/// <summary>The network lobby and chat: the players with their scores and colours, and a message
/// to one of them or to all. Non-modal, and follows the theme's look.</summary>
internal sealed class NetCommWindow : FluentWindow
{
    /// <summary>
    /// Indexed by a player's colour number after clamping, so an out-of-range colour still gets a
    /// swatch: colour 12 shows the last entry, index 9, and colour -1 shows the first.
    /// </summary>
    private static readonly Color[] Swatches =
    [
        Color.FromRgb(240, 240, 240), Color.FromRgb(255, 210, 74), Color.FromRgb(155, 227, 109), Color.FromRgb(79, 211, 230),
        Color.FromRgb(224, 91, 216), Color.FromRgb(90, 167, 232), Color.FromRgb(71, 184, 90), Color.FromRgb(74, 98, 232),
        Color.FromRgb(165, 91, 232), Color.FromRgb(46, 125, 50),
    ];
    private readonly StackPanel players = new();
    private readonly ComboBox to = new() { MinWidth = 110 };
    private readonly WpfTextBox message = new() { MaxLength = 80 };
    private readonly ListBox messages = new() { Height = 96 };
    /// <summary>
    /// Kept in step with the combo's items: slot i of the combo sends to player id targets[i], and
    /// slot 0 is always the "All Players" entry with id 0.
    /// </summary>
    private readonly List<int> targets = [];                // what each combo slot means: 0 for everyone

    public NetCommWindow(Window owner)
    {
        Owner = owner;
        Title = "Network Communicator";
        Width = 300;                                         // the height grows with the players and messages
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // Showing the window does not activate it, so the game keeps keyboard focus when the
        // communicator appears.
        ShowActivated = false;
        ExtendsContentIntoTitleBar = true;
        WindowBackdropType = WindowBackdropType.Mica;
        FontSize = 12;
        MinWidth = 0;
        MinHeight = 0;
        WindowStartupLocation = WindowStartupLocation.Manual;

        var send = new WpfButton { Content = "Send", Appearance = ControlAppearance.Primary, Margin = new Thickness(6, 0, 0, 0) };
        send.Click += (_, _) => DoSend();
        // Marking Enter as handled stops the key from travelling further once the line has been
        // sent.
        message.KeyDown += (_, e) => { if (e.Key == Key.Enter) { DoSend(); e.Handled = true; } };
        messages.SetResourceReference(StyleProperty, "CompactList");
        messages.ItemContainerStyle = Application.Current?.TryFindResource("CompactListItem") as Style;

        var people = new Border { Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(6), Child = players };
        people.SetResourceReference(StyleProperty, "Frame");

        var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(message);
        Grid.SetColumn(send, 1);
        row.Children.Add(send);

        var compose = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        compose.Children.Add(new TextBlock { FontSize = 12, Text = "Message to", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        compose.Children.Add(to);

        var body = new StackPanel { Margin = new Thickness(12, 8, 12, 12) };
        body.Children.Add(Heading("Players"));
        body.Children.Add(people);
        body.Children.Add(compose);
        body.Children.Add(row);
        var heading = Heading("Messages");
        heading.Margin = new Thickness(0, 10, 0, 4);
        body.Children.Add(heading);
        body.Children.Add(messages);
        var column = new DockPanel();
        var strip = new TitleBar { Title = Title, Height = 28, ShowMaximize = false, ShowMinimize = false };
        DockPanel.SetDock(strip, Dock.Top);
        column.Children.Add(strip);
        column.Children.Add(body);
        Content = column;
        // Hiding instead of closing keeps the chat history and event subscribers; only an owner
        // that sets AllowClose first can really close the window.
        Closing += (_, e) => { if (!AllowClose) { e.Cancel = true; Hide(); } };
    }

    /// <summary>
    /// False by default, so the window's close button only hides it.
    /// </summary>
    public bool AllowClose { get; set; }
    public event Action<int, string>? Send;

    /// <summary>Replaces the lobby with these rows in the order given, the local player marked, and
    /// the recipients with them, keeping the chosen one while it's still there.</summary>
    public void Refresh(IReadOnlyList<NetScore> scores)
    {
        players.Children.Clear();
        foreach (var score in scores)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var swatch = new System.Windows.Shapes.Rectangle
            {
                Width = 10, Height = 10, RadiusX = 2, RadiusY = 2,
                Fill = new SolidColorBrush(Swatches[Math.Clamp(score.Colour, 0, Swatches.Length - 1)]),
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = ThexderGame.NetColourNames[Math.Clamp(score.Colour, 0, ThexderGame.NetColourNames.Length - 1)],
            };
            var name = new TextBlock
            {
                FontSize = 12, Text = score.Local ? score.Name + " (you)" : score.Name,
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            };
            if (score.Local)
                name.FontWeight = FontWeights.SemiBold;
            // N0 prints the score with the current culture's group separators and no decimals, so
            // 12345 shows as "12,345" under English settings.
            var points = new TextBlock { FontSize = 12, Text = score.Score.ToString("N0"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(name, 1);
            Grid.SetColumn(points, 2);
            row.Children.Add(swatch);
            row.Children.Add(name);
            row.Children.Add(points);
            players.Children.Add(row);
        }
        // The chosen recipient's id is captured before the combo is cleared; with no selection, or
        // a slot past the list, it falls back to 0 (everyone).
        int keep = to.SelectedIndex >= 0 && to.SelectedIndex < targets.Count ? targets[to.SelectedIndex] : 0;
        targets.Clear();
        to.Items.Clear();
        targets.Add(0);
        to.Items.Add("All Players");
        // The local player is left out, so the combo offers "All Players" followed by the remote
        // players in the order they were given.
        foreach (var score in scores.Where(s => !s.Local))
        {
            targets.Add(score.Id);
            to.Items.Add(score.Name);
        }
        // If the kept id is still present, its new slot is selected; for example, id 7 moving from
        // slot 2 to slot 1 stays chosen. If it has gone, IndexOf gives -1 and Max turns that into
        // slot 0.
        to.SelectedIndex = Math.Max(0, targets.IndexOf(keep));
    }

    /// <summary>Adds a line to the chat, newest on top.</summary>
    public void AddMessage(string from, string text)
    {
        messages.Items.Insert(0, new TextBlock { FontSize = 12, Text = from + ": " + text, TextWrapping = TextWrapping.Wrap });
        // The chat keeps at most 30 lines: the newest is inserted at the top and the oldest are
        // dropped from the bottom.
        while (messages.Items.Count > 30)
            messages.Items.RemoveAt(messages.Items.Count - 1);
    }

    private void DoSend()
    {
        string text = message.Text.Trim();
        // Blank or whitespace-only input sends nothing and leaves the box as it is.
        if (text.Length == 0)
            return;
        int target = to.SelectedIndex >= 0 && to.SelectedIndex < targets.Count ? targets[to.SelectedIndex] : 0;
        Send?.Invoke(target, text);
        // The local echo comes after the Send handlers have run, so a handler that throws leaves
        // the line unechoed and still in the box.
        AddMessage("You", text);
        message.Text = "";
        Owner?.Activate();                                   // back to the game once a line's off
    }

    private static TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 4),
    };
}
