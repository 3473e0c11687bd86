// Stand-in for the Wpf.Ui control library (no package registry here serves it): its title bar,
// the caption of a window whose content extends into the title bar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// The window's title with its minimize, maximize and close buttons. Dragging the bar moves the
/// window and a double click maximizes or restores it.
/// </summary>
public class TitleBar : UserControl
{
    private readonly System.Windows.Controls.TextBlock title = new()
    {
        Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly System.Windows.Controls.Button minimize;
    private readonly System.Windows.Controls.Button maximize;

    static TitleBar() => HeightProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(28.0));

    public TitleBar()
    {
        minimize = CaptionButton("\uE921", window => window.WindowState = WindowState.Minimized);
        maximize = CaptionButton("\uE922", ToggleMaximized);
        var close = CaptionButton("\uE8BB", window => window.Close());
        // The transparent background lets the whole strip, not only its text, take the mouse.
        var strip = new DockPanel { Background = Brushes.Transparent };
        foreach (var button in new[] { close, maximize, minimize })
        {
            DockPanel.SetDock(button, Dock.Right);
            strip.Children.Add(button);
        }
        strip.Children.Add(title);
        Content = strip;
    }

    public string Title { get => title.Text; set => title.Text = value; }

    public bool ShowMinimize { get => minimize.Visibility == Visibility.Visible; set => minimize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    public bool ShowMaximize { get => maximize.Visibility == Visibility.Visible; set => maximize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } window)
        {
            return;
        }
        if (e.ClickCount == 2 && ShowMaximize)
        {
            ToggleMaximized(window);
        }
        else
        {
            window.DragMove();
        }
    }

    private static void ToggleMaximized(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private System.Windows.Controls.Button CaptionButton(string glyph, Action<Window> act)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = glyph, FontFamily = SymbolIcon.Font, FontSize = 10, Width = 46, Focusable = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0),
        };
        button.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window)
            {
                act(window);
            }
        };
        return button;
    }
}
