// Stand-in for the Wpf.Ui control library (no package registry here serves it): its button, with an
// appearance and an icon.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// Wpf.Ui's enum has more values, such as Danger and Success, which this stub lacks.
/// </summary>
public enum ControlAppearance { Secondary, Primary, Transparent }

public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(Button),
        new PropertyMetadata(null, (d, e) => ((Button)d).ContentTemplate = e.NewValue is null ? null : IconBeforeContent));

    /// <summary>Shows the icon to the left of the button's content.</summary>
    private static readonly DataTemplate IconBeforeContent = BuildIconTemplate();

    /// <summary>
    /// This is a plain field here, so no binding or style can set it, while in Wpf.Ui Appearance is
    /// a dependency property.
    /// </summary>
    private ControlAppearance appearance;

    public object? Icon { get => GetValue(IconProperty); set => SetValue(IconProperty, value); }

    /// <summary>Primary takes the system's accent colours, Transparent drops the background and border.</summary>
    public ControlAppearance Appearance
    {
        get => appearance;
        set
        {
            appearance = value;
            ClearValue(BackgroundProperty);
            ClearValue(ForegroundProperty);
            ClearValue(BorderBrushProperty);
            if (value == ControlAppearance.Primary)
            {
                SetResourceReference(BackgroundProperty, SystemColors.HighlightBrushKey);
                SetResourceReference(ForegroundProperty, SystemColors.HighlightTextBrushKey);
            }
            else if (value == ControlAppearance.Transparent)
            {
                Background = Brushes.Transparent;
                BorderBrush = Brushes.Transparent;
            }
        }
    }

    private static DataTemplate BuildIconTemplate()
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        foreach (string property in new[] { nameof(Icon), nameof(Content) })
        {
            var part = new FrameworkElementFactory(typeof(ContentPresenter));
            part.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            part.SetBinding(ContentPresenter.ContentProperty,
                new Binding(property) { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            row.AppendChild(part);
        }
        return new DataTemplate { VisualTree = row };
    }
}
