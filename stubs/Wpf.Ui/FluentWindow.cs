// Stand-in for the Wpf.Ui control library (no package registry here serves it): its window, whose
// content may take the place of the system title bar.
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The values are those DWM takes for DWMWA_SYSTEMBACKDROP_TYPE.</summary>
public enum WindowBackdropType { None = 1, Mica = 2 }

/// <summary>The values are those DWM takes for DWMWA_WINDOW_CORNER_PREFERENCE.</summary>
public enum WindowCornerPreference { Default = 0, Round = 2 }

public partial class FluentWindow : Window
{
    private bool extendsContent;

    /// <summary>
    /// Removes the system caption, so the content fills the whole window; a <see cref="TitleBar"/>
    /// in the content then serves as caption. The window keeps its resize border.
    /// </summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => extendsContent;
        set
        {
            extendsContent = value;
            WindowChrome.SetWindowChrome(this, value
                ? new WindowChrome { CaptionHeight = 0, GlassFrameThickness = new Thickness(0), UseAeroCaptionButtons = false }
                : null);
        }
    }

    public WindowBackdropType WindowBackdropType { get; set; } = WindowBackdropType.None;

    public WindowCornerPreference WindowCornerPreference { get; set; }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Windows 11 takes both attributes; older systems refuse them and keep their usual frame.
        // The backdrop shows where the window paints no background of its own.
        IntPtr handle = new WindowInteropHelper(this).Handle;
        int corner = (int)WindowCornerPreference, backdrop = (int)WindowBackdropType;
        DwmSetWindowAttribute(handle, 33, ref corner, sizeof(int));
        DwmSetWindowAttribute(handle, 38, ref backdrop, sizeof(int));
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        // Maximized without the system caption, the window reaches past the screen by its resize
        // border; a border of that width keeps the content on the screen.
        if (extendsContent)
        {
            BorderThickness = WindowState == WindowState.Maximized ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        }
    }

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
}
