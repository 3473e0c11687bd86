// Stand-in for the Wpf.Ui control library (no package registry here serves it): its text box, which
// shows a hint while empty.
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    private static readonly ControlTemplate Plain = Boxed(typeof(TextBox), Field());
    private System.Windows.Controls.TextBlock? placeholder;
    private string placeholderText = "";

    /// <summary>
    /// Each instance is given this one fixed template, a border round the hint and the text host,
    /// without the clear button, icon or themed look of the Wpf.Ui text box.
    /// </summary>
    public TextBox() => Template = Plain;

    /// <summary>Shown in grey while the box is empty.</summary>
    public string PlaceholderText
    {
        // A plain property in this stub, where Wpf.Ui declares it as a dependency property, so a
        // binding or style setter cannot target it here.
        get => placeholderText;
        set
        {
            placeholderText = value;
            ShowPlaceholder();
        }
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        placeholder = GetTemplateChild("PART_Placeholder") as System.Windows.Controls.TextBlock;
        ShowPlaceholder();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        ShowPlaceholder();
    }

    private void ShowPlaceholder()
    {
        if (placeholder is null)
        {
            return;
        }
        placeholder.Text = placeholderText;
        placeholder.Visibility = Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The text host with the placeholder beneath it.</summary>
    protected static FrameworkElementFactory Field()
    {
        var field = new FrameworkElementFactory(typeof(Grid));
        var hint = new FrameworkElementFactory(typeof(System.Windows.Controls.TextBlock), "PART_Placeholder");
        hint.SetValue(System.Windows.Controls.TextBlock.ForegroundProperty, SystemColors.GrayTextBrush);
        hint.SetValue(IsHitTestVisibleProperty, false);
        hint.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        hint.SetValue(MarginProperty, new Thickness(2, 0, 0, 0));
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        host.SetValue(FocusableProperty, false);
        host.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        host.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        host.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        field.AppendChild(hint);
        field.AppendChild(host);
        return field;
    }

    /// <summary>A template drawing the box's background and border around the given content.</summary>
    protected static ControlTemplate Boxed(Type type, FrameworkElementFactory content)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.AppendChild(content);
        return new ControlTemplate(type) { VisualTree = border };
    }
}
