/*
 * A WPF dialog that draws the game's key bindings as keycaps beside the player's sprites and lets
 * the player rebind them in place. The constructor makes two copies of the caller's bindings and
 * calls SetMode, which sets the texts and layout chips and then Build, which rebuilds the body.
 * Each Keycap registers itself in the caps and captions dictionaries, and Refresh reads those
 * dictionaries to redraw every label and chip. In remap mode, clicking a cap starts a capture: the
 * next key press is caught in OnPreviewKeyDown, stored as an index into GameController.KeyTable,
 * and swapped with any action already holding that key. Save copies the bindings into Result;
 * Cancel either returns to view mode or closes with false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Thexder.Core.Assets;
using Thexder.Core.Game;
using Thexder.Feature;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;

namespace Thexder.UI;

/// <summary>The keyboard window of the game page: the controls drawn as keycaps with the
/// player's sprites, with remapping done in place.</summary>
internal partial class ControlsWindow : FluentWindow
{
    /// <summary>
    /// Shown in the status line whenever the window is in view mode.
    /// </summary>
    private const string Tips = "Laser, Fireballs and Fan-Fire aim themselves; grenades and missiles fire the way you hold. Click an item in the Equipment window twice to switch it on. The jet arrives in world 2, the tank in world 3.";


    /// <summary>
    /// Indexed by action number (0 to 18); bindings[action] holds that action's index into
    /// GameController.KeyTable. The action numbers used in Build, MovementPad and Forms together
    /// cover all 19 entries.
    /// </summary>
    private static readonly string[] ActionNames = {
        "Fire", "Swap walker weapons", "Jet", "Tank", "Walker", "Explode next bomb",
        "Up / jump", "Down", "Left", "Right", "Up-left", "Up-right", "Down-left", "Down-right",
        "Next weapon", "Previous weapon", "Previous equipment", "Next equipment", "Use equipment",
    };

    // The window's palette: navy cards and keycaps, a red for what is chosen,
    // lavender type against it, with laser blue for headings and hover.
    private static readonly Brush Brand = Solid(232, 70, 58);
    private static readonly Brush LaserBlue = Solid(79, 216, 255);
    private static readonly Brush Light = Solid(238, 241, 248);
    private static readonly Brush Dim = Solid(143, 152, 174);
    private static readonly Brush CapEdge = Solid(71, 83, 127);
    private static readonly Brush CardEdge = Solid(32, 40, 74);
    /// <summary>
    /// An angle of 90 makes these gradients run from top to bottom.
    /// </summary>
    private static readonly Brush CapFill = Vertical(Color.FromRgb(44, 52, 88), Color.FromRgb(21, 26, 48));
    private static readonly Brush CardFill = Vertical(Color.FromRgb(17, 23, 46), Color.FromRgb(11, 15, 32));

    /// <summary>
    /// Kept unchanged so Cancel can undo edits when remap mode was entered from view mode.
    /// </summary>
    private readonly int[] original;
    /// <summary>
    /// The working copy that captures and layout chips change. Because it is a separate clone, the
    /// caller's array is not touched until Result is read.
    /// </summary>
    private readonly int[] bindings;
    private readonly Func<int, string> keyName;
    /// <summary>
    /// True when the window opened in view mode. Cancel then goes back to the view instead of
    /// closing the dialog.
    /// </summary>
    private readonly bool startedInView;
    private readonly BitmapSource walker, jet, tank;
    /// <summary>
    /// Filled by Keycap during each Build and keyed by action, so Refresh and the capture code can
    /// reach any action's cap and label.
    /// </summary>
    private readonly Dictionary<int, (Border cap, TextBlock key)> caps = new();
    private readonly Dictionary<int, TextBlock> captions = new();
    private bool editing;
    /// <summary>
    /// Holds the action waiting for a key press, or -1 when no capture is running.
    /// </summary>
    private int capturing = -1;

    public ControlsWindow(GameArt art, Palette palette, int[] bindings, Func<int, string> keyName, bool remap)
    {
        InitializeComponent();
        original = (int[])bindings.Clone();
        this.bindings = (int[])bindings.Clone();
        this.keyName = keyName;
        startedInView = !remap;
        int size = art.S;
        // Only the first frame is kept. FirstOrDefault leaves a field null when no frame comes
        // back, and Sprite then shows an empty image. Sizes are multiples of art.S, so the walker
        // is 4 by 6 units.
        walker = SpaceScene.Frames(art.Sprite("ThexderR"), 4 * size, 6 * size, 1, palette, 12).FirstOrDefault();
        jet = SpaceScene.Frames(art.Sprite("Plane"), 5 * size, 5 * size, 1, palette, 0).FirstOrDefault();
        tank = SpaceScene.Frames(art.Sprite("ThexderTankR"), 4 * size, 3 * size, 1, palette, 0).FirstOrDefault();
        // The window uses the tunnelling preview event, so a captured key reaches the window
        // before any focused button can act on it.
        PreviewKeyDown += OnPreviewKeyDown;
        SetMode(remap);
    }

    /// <summary>The new key set when the owner accepted it, otherwise null.</summary>
    public int[]? Result { get; private set; }

    private void SetMode(bool edit)
    {
        editing = edit;
        capturing = -1;
        // Sets both the OS window title and the title-bar control's text.
        Title = WindowTitle.Title = edit ? "Remap Keys" : "Thexder Controls";
        Heading.Text = Spaced(edit ? "Remap Keys" : "Controls");
        RemapButton.Visibility = edit ? Visibility.Collapsed : Visibility.Visible;
        SaveButton.Visibility = edit ? Visibility.Visible : Visibility.Collapsed;
        CloseButton.Content = edit ? "Cancel" : "Close";
        Status.Text = edit ? "Click a key, then press the new key for it. A key already in use swaps over." : Tips;

        // The chips are rebuilt on every mode change. View mode has no chips, so Refresh's chip
        // loop does nothing there.
        LayoutChips.Children.Clear();
        if (edit)
        {
            LayoutChips.Children.Add(Chip("Old School", () => Apply(KeyLayouts.OldSchool, "Old School: the keys of the 1995 game - arrows and keypad, Space fires.")));
            LayoutChips.Children.Add(Chip("Modern", () => Apply(KeyLayouts.Modern, "Modern: WASD to move with Q E Z C diagonals, Space fires, 1 2 3 change form, J L weapons, U O equipment, K uses it.")));
            // Custom has no action. It only lights up when the bindings match no named layout.
            LayoutChips.Children.Add(Chip("Custom", null));
        }
        // A rebuild is required here because Keycap wires click and hover handlers only if editing
        // was already true when the cap was created.
        Build();
    }

    private void Build()
    {
        // Cleared so that Refresh never touches caps left over from the previous build.
        caps.Clear();
        captions.Clear();
        Body.Children.Clear();
        Body.ColumnDefinitions.Clear();
        Body.RowDefinitions.Clear();
        // Two equal columns around a 14-pixel gutter, then a second auto-height row for the System
        // card.
        Body.ColumnDefinitions.Add(new ColumnDefinition());
        Body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        Body.ColumnDefinitions.Add(new ColumnDefinition());
        Body.RowDefinitions.Add(new RowDefinition());
        Body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The player: how it moves, the three forms.
        var left = new StackPanel();
        // This panel is not placed explicitly, so it lands in column 0, row 0.
        left.Children.Add(Card("Movement", MovementPad()));
        left.Children.Add(Card("Transform", Forms()));

        // The shooting keys, and the weapons and equipment.
        var middle = new StackPanel();
        // Action 0 is Fire, 5 is Explode next bomb and 1 is Swap walker weapons; Arsenal lists 15,
        // 14, 16, 17 and 18 in that order.
        middle.Children.Add(Card("Combat", Rows(0, 5, 1)));
        middle.Children.Add(Card("Arsenal", Rows(15, 14, 16, 17, 18)));
        Grid.SetColumn(middle, 2);

        // The shortcuts that are not keys one can remap.
        var system = Card("System", SystemKeys());
        Grid.SetRow(system, 1);
        Grid.SetColumnSpan(system, 3);

        Body.Children.Add(left);
        Body.Children.Add(middle);
        Body.Children.Add(system);
        // Keycap leaves each label empty; Refresh writes the key names.
        Refresh();
    }

    private static Border Card(string title, UIElement content)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
            {
                Text = Spaced(title), FontSize = 10.5, FontWeight = FontWeights.Bold,
                Foreground = LaserBlue, Margin = new Thickness(2, 0, 0, 8),
            });
        stack.Children.Add(content);
        return new Border
        {
            Background = CardFill, BorderBrush = CardEdge, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 10, 14, 12),
            Margin = new Thickness(0, 0, 0, 12), Child = stack,
        };
    }

    /// <summary>The eight direction keys around the walker, with a note on how each form
    /// moves.</summary>
    private UIElement MovementPad()
    {
        var pad = new Grid();
        // Each pass adds one column and one row, which gives a 3 by 3 grid.
        for (int column = 0; column < 3; column++)
        {
            pad.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pad.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }
        (int Key, string Glyph)[] ring = {
            (10, "↖"), (6, "↑"), (11, "↗"),
            (8, "←"), default, (9, "→"),
            (12, "↙"), (7, "↓"), (13, "↘"),
        };
        for (int i = 0; i < ring.Length; i++)
        {
            // The default tuple has Key 0, so the centre cell holds the walker sprite instead of a
            // keycap. Fire (action 0) therefore cannot be placed in this ring.
            UIElement cap = ring[i].Key > 0
                ? Keycap(ring[i].Key, 70, 54, ring[i].Glyph)
                : Sprite(walker, 70, 54);
            // For example, i = 5 lands in row 1, column 2, which is the right arrow.
            Grid.SetRow(cap, i / 3);
            Grid.SetColumn(cap, i % 3);
            pad.Children.Add(cap);
        }
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(pad);
        stack.Children.Add(new TextBlock
        {
            Text = "Up jumps with the walker.\n\nThe jet flies all eight ways; the tank drives left and right.",
            Width = 120, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = Dim,
        });
        return stack;
    }

    private UIElement Forms()
    {
        var grid = new UniformGrid { Columns = 3 };
        (int Key, string Name, BitmapSource? Sprite)[] forms = {
            (4, "Walker", walker), (2, "Jet", jet), (3, "Tank", tank),
        };
        // The form keys are action 4 (Walker), 2 (Jet) and 3 (Tank).
        foreach (var (key, name, sprite) in forms)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            stack.Children.Add(Sprite(sprite, 86, 58));
            stack.Children.Add(new TextBlock
                { Text = name, FontSize = 11.5, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) });
            stack.Children.Add(Keycap(key, 86, 36));
            grid.Children.Add(stack);
        }
        return grid;
    }

    private UIElement Rows(params int[] actions)
    {
        var stack = new StackPanel();
        foreach (int action in actions)
        {
            var row = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
            var cap = Keycap(action, 104, 32);
            // Docking the cap on the right lets the action name fill the rest of the row.
            DockPanel.SetDock(cap, Dock.Right);
            row.Children.Add(cap);
            row.Children.Add(new TextBlock
                { Text = ActionNames[action], FontSize = 12.5, Foreground = Light, VerticalAlignment = VerticalAlignment.Center });
            stack.Children.Add(row);
        }
        return stack;
    }

    /// <summary>The fixed shortcuts, which cannot be remapped.</summary>
    private static UIElement SystemKeys()
    {
        var wrap = new WrapPanel();
        (string Key, string What)[] shortcuts = {
            ("Ctrl+P", "Pause"), ("F1", "Controls"), ("F3", "Frame rate"),
            ("F11", "Full screen"), ("Enter", "Continue"), ("Esc", "Network teleport"),
        };
        foreach (var (key, what) in shortcuts)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 14, 0) };
            var keyText = new TextBlock
                { Text = key, FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = Light, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // A NaN width lets the cap size itself to the shortcut text.
            panel.Children.Add(CapBorder(double.NaN, 28, keyText, new Thickness(8, 0, 8, 0)));
            panel.Children.Add(new TextBlock { Text = what, FontSize = 11.5, Foreground = Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
            wrap.Children.Add(panel);
        }
        return wrap;
    }

    private static UIElement Sprite(BitmapSource? picture, double width, double height)
    {
        var image = new Image
        {
            Source = picture, Width = width, Height = height, Stretch = Stretch.Uniform,
            Margin = new Thickness(3),
        };
        // Nearest-neighbour scaling keeps the enlarged pixel art sharp instead of blurred.
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
        return image;
    }

    private Border Keycap(int action, double width, double height, string? caption = null)
    {
        var key = new TextBlock
        {
            FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = Light,
            HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        var inside = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        inside.Children.Add(key);
        if (caption != null)
        {
            var glyph = new TextBlock { Text = caption, FontSize = 11, Foreground = Dim, HorizontalAlignment = HorizontalAlignment.Center };
            inside.Children.Add(glyph);
            // Only the movement caps have captions. Refresh hides a caption when the key label
            // shows the same text, so the same text never appears twice on one cap.
            captions[action] = glyph;
        }
        var cap = CapBorder(width, height, inside, new Thickness(4, 0, 4, 0));
        // Editing is read when the cap is built, which is why SetMode rebuilds everything.
        if (editing)
        {
            cap.Cursor = Cursors.Hand;
            cap.ToolTip = "Change the key for " + ActionNames[action];
            cap.MouseLeftButtonUp += (_, _) => BeginCapture(action);
            // Hover colouring skips the cap being captured so that its Brand border stays visible.
            cap.MouseEnter += (_, _) => { if (capturing != action) cap.BorderBrush = LaserBlue; };
            cap.MouseLeave += (_, _) => { if (capturing != action) cap.BorderBrush = CapEdge; };
        }
        caps[action] = (cap, key);
        return cap;
    }

    private static Border CapBorder(double width, double height, UIElement child, Thickness padding) =>
        new()
        {
            Width = width, Height = height, Padding = padding, Margin = new Thickness(3),
            CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1, 1, 1, 3),
            Background = CapFill, BorderBrush = CapEdge, Child = child,
            SnapsToDevicePixels = true,
        };

    private Border Chip(string text, Action? apply)
    {
        // The Tag holds the layout name that Refresh compares with the name KeyLayouts.NameOf
        // returns.
        var chip = new Border
        {
            CornerRadius = new CornerRadius(15), Padding = new Thickness(14, 5, 14, 6),
            Margin = new Thickness(8, 0, 0, 0), BorderThickness = new Thickness(1), Tag = text,
            Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = Light },
        };
        if (apply != null)
        {
            chip.Cursor = Cursors.Hand;
            chip.MouseLeftButtonUp += (_, _) => apply();
        }
        return chip;
    }

    private void Refresh()
    {
        foreach (var (action, (cap, key)) in caps)
        {
            // The cap under capture shows a prompt in a smaller font and a Brand border in place
            // of its key name.
            key.Text = action == capturing ? "press a key" : KeyLabel(bindings[action]);
            key.FontSize = action == capturing ? 11 : 13.5;
            cap.BorderBrush = action == capturing ? Brand : CapEdge;
            if (captions.TryGetValue(action, out var glyph))
                glyph.Visibility = glyph.Text == key.Text ? Visibility.Collapsed : Visibility.Visible;
        }
        // NameOf gives a layout name or null; null is shown, and matched, as Custom.
        var layout = KeyLayouts.NameOf(bindings);
        Subheading.Text = editing ? "Layout: " + (layout ?? "Custom") : "Your keys · " + (layout ?? "Custom") + " layout";
        // Every child of LayoutChips must be a Border; its Tag must equal the name NameOf returns
        // for it to be highlighted.
        foreach (Border chip in LayoutChips.Children)
        {
            bool chosen = (string)chip.Tag == (layout ?? "Custom");
            // Solid makes a new frozen brush on each refresh, so chip colours are never shared
            // mutable brushes.
            chip.Background = chosen ? Brand : Solid(22, 28, 56);
            chip.BorderBrush = chosen ? Solid(255, 138, 120) : CapEdge;
            // An unselected Custom chip is dimmed, because clicking it does nothing.
            chip.Opacity = (string)chip.Tag == "Custom" && !chosen ? 0.45 : 1;
        }
    }

    /// <summary>A key's label: its name, shortened.</summary>
    private string KeyLabel(int index)
    {
        // An index outside KeyTable shows "?" and is never passed to keyName.
        if (index < 0 || index >= GameController.KeyTable.Length) return "?";
        return KeyNames.Short(keyName(index));
    }

    private void Apply(int[] layout, string message)
    {
        // Ending the capture first stops any pulse; EndCapture refreshes, and the second Refresh
        // shows the copied layout.
        EndCapture(message);
        layout.CopyTo(bindings, 0);
        Refresh();
    }

    private void BeginCapture(int action)
    {
        // Stops the pulse on any earlier capture but keeps the current status text; the line below
        // then replaces it.
        EndCapture(Status.Text);
        capturing = action;
        Refresh();
        var pulse = new DoubleAnimation(1, 0.55, TimeSpan.FromMilliseconds(420))
            { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
        // Opacity swings from 1 to 0.55 over 420 ms and back, with no end. EndCapture removes it
        // by passing a null animation.
        caps[action].cap.BeginAnimation(OpacityProperty, pulse);
        Status.Text = "Press the new key for " + ActionNames[action] + ". Esc cancels.";
        // Focus moves to the window so the next key press reaches OnPreviewKeyDown.
        Keyboard.Focus(this);
    }

    private void EndCapture(string message)
    {
        if (capturing >= 0 && caps.TryGetValue(capturing, out var cap))
            cap.cap.BeginAnimation(OpacityProperty, null);
        capturing = -1;
        Status.Text = message;
        Refresh();
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With no capture running, keys pass through untouched.
        if (capturing < 0) return;
        // Marked handled so the key meant for binding does not also press a focused button.
        e.Handled = true;
        // Keys pressed with Alt come through as Key.System, with the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Esc always cancels a capture, so it can never be bound here.
        if (key == Key.Escape)
        {
            EndCapture("Unchanged.");
            return;
        }
        // The event's virtual key goes through NumLockOff and is then looked up in KeyTable. The
        // position found there is the value stored in bindings.
        int index = Array.IndexOf(GameController.KeyTable, GameController.NumLockOff(Dialogs.VirtualKey(e)));
        if (index < 0)
        {
            Status.Text = key + " cannot be used in Thexder. Press another key for " + ActionNames[capturing] + ", or Esc.";
            return;
        }
        int target = capturing;
        // The first action already bound to this key, or -1 if none.
        int holder = Array.IndexOf(bindings, index);
        string outcome = ActionNames[target] + ": " + KeyLabel(index) + ".";
        // Swap example: Fire holds index 20 and Jet holds 31. Capturing Jet and pressing Fire's
        // key gives holder 0, so Fire gets 31 and Jet gets 20, and no two actions end up sharing a
        // key.
        if (holder >= 0 && holder != target)
        {
            bindings[holder] = bindings[target];
            outcome += " " + ActionNames[holder] + " moved to " + KeyLabel(bindings[holder]) + ".";
        }
        bindings[target] = index;
        EndCapture(outcome);
        // The flash runs after EndCapture because EndCapture's Refresh resets every border to
        // CapEdge and would overwrite it.
        if (holder >= 0 && holder != target) Flash(caps[holder].cap);
    }

    private static void Flash(Border cap)
    {
        // A fresh, unfrozen brush is needed so it can be animated. It holds orange for 500 ms and
        // then fades over 1600 ms to CapEdge's colour.
        cap.BorderBrush = new SolidColorBrush(Color.FromRgb(255, 179, 71));
        ((SolidColorBrush)cap.BorderBrush).BeginAnimation(
            SolidColorBrush.ColorProperty,
            new ColorAnimation(Color.FromRgb(71, 83, 127), TimeSpan.FromMilliseconds(1600))
            { BeginTime = TimeSpan.FromMilliseconds(500) });
    }

    private void OnRemap(object sender, RoutedEventArgs e) => SetMode(true);

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // A clone, so that later changes to bindings cannot alter the returned set.
        Result = (int[])bindings.Clone();
        // Setting DialogResult closes a window opened with ShowDialog and returns true.
        DialogResult = true;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Cancel in remap mode reached from the view restores the original keys and shows the view
        // again; otherwise the dialog closes.
        if (editing && startedInView)
        {
            original.CopyTo(bindings, 0);
            SetMode(false);
            return;
        }
        DialogResult = false;
    }

    /// <summary>
    /// For example, "Remap Keys" becomes "R E M A P" with thin spaces between letters, then two en
    /// spaces, then "K E Y S".
    /// </summary>
    private static string Spaced(string text) =>
        string.Join("\u2002\u2002", text.ToUpperInvariant().Split(' ')
            .Select(word => string.Join("\u2009", word.ToCharArray())));

    private static SolidColorBrush Solid(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Freezing makes the shared static brushes read-only, which is what allows every cap and
        // card to reuse them.
        brush.Freeze();
        return brush;
    }

    private static LinearGradientBrush Vertical(Color top, Color bottom)
    {
        var brush = new LinearGradientBrush(top, bottom, 90);
        brush.Freeze();
        return brush;
    }
}
