// Stand-in for the Wpf.Ui control library (no package registry here serves it): its symbol icon,
// drawn from the icon font Windows ships.
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The symbols the program uses; each value is the glyph's code in Segoe Fluent Icons and Segoe MDL2 Assets.</summary>
public enum SymbolRegular
{
    ArrowClockwise20 = 0xE72C,
    Board24 = 0xE80A,
    ChevronLeft20 = 0xE76B,
    ChevronRight20 = 0xE76C,
    Dismiss16 = 0xE711,
    DismissCircle24 = 0xEA39,
    Flag24 = 0xE7C1,
    Info24 = 0xE946,
    Pause24 = 0xE769,
    Play24 = 0xE768,
    QuestionCircle24 = 0xE9CE,
    Star24 = 0xE734,
    Warning24 = 0xE7BA,
}

public class SymbolIcon : TextBlock
{
    /// <summary>Windows 11 has the first font, Windows 10 the second; both hold the same codes.</summary>
    internal static readonly FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    private SymbolRegular symbol;

    public SymbolIcon() => FontFamily = Font;

    public SymbolIcon(SymbolRegular symbol) : this() => Symbol = symbol;

    public SymbolRegular Symbol
    {
        get => symbol;
        set
        {
            symbol = value;
            Text = char.ConvertFromUtf32((int)value);
        }
    }
}
