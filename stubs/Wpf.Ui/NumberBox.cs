// Stand-in for the Wpf.Ui control library (no package registry here serves it): its number box, a
// text box holding a number, with spin buttons and a clear button.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

public enum NumberBoxSpinButtonPlacementMode { Hidden, Inline }

/// <summary>
/// The number is typed, or stepped with the spin buttons, Up and Down (SmallChange) or Page Up and
/// Page Down (LargeChange). Typed text counts on Enter or when the box loses focus; text that is no
/// number gives the previous value back.
/// </summary>
public class NumberBox : TextBox
{
    private static readonly ControlTemplate WithButtons = Boxed(typeof(NumberBox), Parts());
    private ButtonBase? up, down, clear;
    private double? value;
    private bool clearButtonEnabled = true;
    private NumberBoxSpinButtonPlacementMode spinButtons = NumberBoxSpinButtonPlacementMode.Inline;

    public NumberBox() => Template = WithButtons;

    public double Minimum { get; set; } = double.MinValue;

    public double Maximum { get; set; } = double.MaxValue;

    public double SmallChange { get; set; } = 1;

    public double LargeChange { get; set; } = 10;

    public int MaxDecimalPlaces { get; set; } = 6;

    /// <summary>Whether a button that empties the box shows while it holds text.</summary>
    public bool ClearButtonEnabled
    {
        get => clearButtonEnabled;
        set
        {
            clearButtonEnabled = value;
            ShowButtons();
        }
    }

    public NumberBoxSpinButtonPlacementMode SpinButtonPlacementMode
    {
        get => spinButtons;
        set
        {
            spinButtons = value;
            ShowButtons();
        }
    }

    /// <summary>Raised when <see cref="Value"/> changes, whether set by code or by the user.</summary>
    public event EventHandler? ValueChanged;

    /// <summary>Null while the box is empty. A number is held to Minimum..Maximum and rounded to MaxDecimalPlaces.</summary>
    public double? Value
    {
        get => value;
        set
        {
            double? next = value is { } number ? Math.Round(Math.Clamp(number, Minimum, Maximum), MaxDecimalPlaces) : null;
            Text = next?.ToString(CultureInfo.CurrentCulture) ?? "";
            if (next != this.value)
            {
                this.value = next;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        up = GetTemplateChild("PART_Up") as ButtonBase;
        down = GetTemplateChild("PART_Down") as ButtonBase;
        clear = GetTemplateChild("PART_Clear") as ButtonBase;
        up!.Click += (_, _) => Step(SmallChange);
        down!.Click += (_, _) => Step(-SmallChange);
        clear!.Click += (_, _) => Value = null;
        ShowButtons();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        ShowButtons();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        double? step = e.Key switch
        {
            Key.Up => SmallChange,
            Key.Down => -SmallChange,
            Key.PageUp => LargeChange,
            Key.PageDown => -LargeChange,
            _ => null,
        };
        if (step is { } by)
        {
            Step(by);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            Commit();
        }
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        Commit();
    }

    private void Commit()
    {
        if (string.IsNullOrWhiteSpace(Text))
        {
            Value = null;
        }
        else
        {
            Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double typed) ? typed : value;
        }
    }

    private void Step(double by)
    {
        Commit();
        Value = (value ?? 0) + by;
    }

    private void ShowButtons()
    {
        if (up is null || down is null || clear is null)
        {
            return;
        }
        up.Visibility = down.Visibility = spinButtons == NumberBoxSpinButtonPlacementMode.Inline ? Visibility.Visible : Visibility.Collapsed;
        clear.Visibility = clearButtonEnabled && Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The field with the clear, up and down buttons at its right.</summary>
    private static FrameworkElementFactory Parts()
    {
        var row = new FrameworkElementFactory(typeof(DockPanel));
        // Docked right in this order, the buttons stand clear, up, down from left to right.
        foreach (var (name, glyph, type) in new[]
            { ("PART_Down", "\uE70D", typeof(RepeatButton)), ("PART_Up", "\uE70E", typeof(RepeatButton)), ("PART_Clear", "\uE711", typeof(System.Windows.Controls.Button)) })
        {
            var button = new FrameworkElementFactory(type, name);
            button.SetValue(DockPanel.DockProperty, Dock.Right);
            button.SetValue(ContentControl.ContentProperty, glyph);
            button.SetValue(FontFamilyProperty, SymbolIcon.Font);
            button.SetValue(FontSizeProperty, 10.0);
            button.SetValue(FocusableProperty, false);
            button.SetValue(BackgroundProperty, Brushes.Transparent);
            button.SetValue(BorderThicknessProperty, new Thickness(0));
            button.SetValue(PaddingProperty, new Thickness(5, 0, 5, 0));
            row.AppendChild(button);
        }
        row.AppendChild(Field());
        return row;
    }
}
