/*
 * Replaces the app-wide implicit MenuItem style with one based on the existing style. It sets a
 * 12-point font and attaches a Loaded handler that tightens margins inside the applied template.
 * Template parts are looked up by name, and any part that is not found is skipped. Register must
 * run after the base style is in the application resources, or nothing changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Thexder.UI;

/// <summary>
/// Trims the menu chrome without replacing its template — the installed Fluent
/// style is kept, but its roomy item heights are not, so only the sizing of the
/// MenuItem parts is adjusted.
/// </summary>
internal static class CompactMenus
{
    public static void Register(Application app)
    {
        if (app.TryFindResource(typeof(MenuItem)) is not Style baseStyle)
        {
            return;
        }

        var compact = new Style(typeof(MenuItem), baseStyle);
        compact.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        compact.Setters.Add(new EventSetter(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnLoaded)));
        // Keying by the type makes this the implicit style, replacing the base entry while still
        // inheriting from it through BasedOn.
        app.Resources[typeof(MenuItem)] = compact;
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Template parts exist only once a template has been applied, which is why this work is
        // deferred to Loaded. Running it again on a later Loaded reapplies the same values.
        if (sender is not MenuItem item || item.Template is null)
        {
            return;
        }

        if (item.Role is MenuItemRole.TopLevelHeader or MenuItemRole.TopLevelItem)
        {
            if (item.Template.FindName("Border", item) is Border surface)
            {
                surface.Margin = new Thickness(2, 3, 2, 3);
                // Only the first Grid inside the border's panel gets the inner padding.
                if (surface.Child is Panel content && content.Children.OfType<Grid>().FirstOrDefault() is { } face)
                {
                    face.Margin = new Thickness(9, 4, 9, 4);
                }

                SetTextSize(surface, item.FontSize);
            }

            return;
        }

        // Uses the part named "MenuItemContent" if present; otherwise falls back to the Border's
        // child.
        FrameworkElement? itemContent = item.Template.FindName("MenuItemContent", item) as FrameworkElement
            ?? (item.Template.FindName("Border", item) as Border)?.Child as FrameworkElement;
        if (itemContent is not null)
        {
            itemContent.Margin = new Thickness(8, 3, 8, 3);
        }

        if (item.Template.FindName("Header", item) is ContentPresenter header)
        {
            SetTextSize(header, item.FontSize);
        }

        if (item.Template.FindName("CheckBoxIconBorder", item) is FrameworkElement check)
        {
            check.Width = check.Height = 16;
        }

        if (item.Template.FindName("CheckBoxIcon", item) is TextBlock mark)
        {
            mark.FontSize = 13;
        }
    }

    private static void SetTextSize(DependencyObject parent, double size)
    {
        // Walks the entire visual subtree, so every AccessText and TextBlock below the parent
        // takes the item's font size.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is AccessText access)
            {
                access.FontSize = size;
            }
            else if (child is TextBlock label)
            {
                label.FontSize = size;
            }

            SetTextSize(child, size);
        }
    }
}
