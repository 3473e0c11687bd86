/*
 * Builds the About window: it reads build details from assembly attributes, turns an embedded
 * credits outline into a column of text blocks, and scrolls that column upward on each rendered
 * frame. The column's position lives in rollOffset, which the per-frame handler, the mouse wheel
 * and PlaceRoll all move and then clamp. ApplyAnimated is the single switch for motion: it pauses
 * the scene, the stopwatch and the per-frame handler together. The per-frame handler is attached
 * only after the window has loaded and only while the OS allows client-area animation.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;

using Thexder.Core.Assets;
using Thexder.Core.Game;

using Wpf.Ui.Controls;

using TextBlock = System.Windows.Controls.TextBlock;

namespace Thexder.UI;

/// <summary>
/// The About window: the wordmark is revealed over the animated space scene and,
/// below it, a credits crawl scrolls upward. Scrolling is driven by wall time;
/// with animations paused every element sits still.
/// </summary>
internal partial class AboutWindow : FluentWindow
{
    /// <summary>
    /// The speed is multiplied by each frame's elapsed seconds, so 22 moves the crawl about 0.37
    /// DIU per frame at 60 fps.
    /// </summary>
    private const double RollSpeed = 22;   // DIU per second up the corridor
    private const double RollDelay = 2.5;  // seconds the crawl waits before moving

    private static readonly Brush Brand = Frozen(232, 70, 58);
    private static readonly Brush LaserBlue = Frozen(79, 216, 255);
    private static readonly Brush Gold = Frozen(255, 179, 71);
    private static readonly Brush Light = Frozen(238, 241, 248);
    private static readonly Brush Dim = Frozen(143, 152, 174);

    /// <summary>
    /// The stopwatch runs only while animated, so RollDelay and frame deltas measure moving time,
    /// not time the window spent paused.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Action<bool>? animatedChanged;
    /// <summary>
    /// Vertical translation of the crawl. Positive values push it below the corridor's top, so
    /// starting at 34 shows the first lines slightly lowered.
    /// </summary>
    private double rollOffset = 34;
    private double lastTime;
    private bool still;

    /// <param name="animatedChanged">Called when the animation toggle is flipped, so
    /// the chosen state persists and applies live across the whole UI.</param>
    public AboutWindow(GameArt art, Palette palette, bool animated = true, Action<bool>? animatedChanged = null)
    {
        InitializeComponent();

        this.animatedChanged = animatedChanged;
        // still must be set before ApplyAnimated runs, because it decides the paused state, the
        // button icon and whether the stopwatch keeps running.
        still = !animated;
        Scene.Start(art, palette);
        // Before loading, IsLoaded is false, so this call sets the paused state and icon but does
        // not attach the per-frame handler; Animate calls it again after load.
        ApplyAnimated();
        ShowDetails();
        BuildCredits();

        // Keep the crawl fading at its own top/bottom edges as the window is resized.
        RollViewport.SizeChanged += (_, e) => RollViewport.OpacityMask = EdgeFade(e.NewSize.Height, 40);
        Loaded += (_, _) =>
        {
            // With client-area animation turned off in the OS, nothing fades in and the per-frame
            // handler is never attached, but the wheel can still move the crawl.
            if (SystemParameters.ClientAreaAnimation)
            {
                Animate();
            }
            else
            {
                PlaceRoll();
            }
        };
        // CompositionTarget.Rendering is a static event that would keep this window reachable and
        // keep ticking, so the handler is removed on close.
        Closed += (_, _) => CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>The assembly's build identity and website, sourced from MSBuild so
    /// this window never carries hardcoded release information.</summary>
    private void ShowDetails()
    {
        Assembly assembly = typeof(AboutWindow).Assembly;
        // An informational version such as "1.2.0+abc" splits into ["1.2.0", "abc"] and displays
        // as "Version 1.2.0 rabc". A missing attribute gives [""], which displays as just "Version
        // ".
        string[] informational = (assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "")
            .Split('+', 2);
        VersionText.Text = $"Version {informational[0]}" + (informational.Length > 1 ? $" r{informational[1]}" : "");

        // The build time is shown only when the metadata parses as a date; otherwise the line
        // contains just the runtime description.
        string built = DateTimeOffset.TryParse(Metadata(assembly, "BuildTime"), out DateTimeOffset when)
            ? $"Built {when.LocalDateTime:g} · "
            : "";
        BuiltText.Text = built + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;

        CopyrightText.Text = assembly.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright ?? "";

        // WebsiteLink keeps whatever it already had unless the metadata is an absolute URI. The
        // label drops the scheme and any trailing slash.
        if (Uri.TryCreate(Metadata(assembly, "Website"), UriKind.Absolute, out Uri? website))
        {
            WebsiteLink.NavigateUri = website;
            WebsiteText.Text = website.Host + website.AbsolutePath.TrimEnd('/');
        }
    }

    private static string? Metadata(Assembly assembly, string key) =>
        assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(a => a.Key == key)?.Value;

    /// <summary>Parses the bundled credits outline (# section, ## subsection,
    /// "Quoted name" per line, > pull-quote) into the scrolling corridor.</summary>
    private void BuildCredits()
    {
        using Stream? stream = typeof(AboutWindow).Assembly.GetManifestResourceStream("Thexder.credits.txt");
        // If the resource is missing, the crawl stays empty and no error is raised.
        if (stream is null)
        {
            return;
        }

        using var reader = new StreamReader(stream);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // The "# " check cannot catch "## " lines, because their second character is '#', not
            // a space. That makes the order of these checks safe.
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                // The first section title gets no top margin, so the crawl begins flush. Each
                // later title is separated from the section above it by 24 DIU.
                Roll.Children.Add(CreditLine(Spaced(line[2..]), 14, Brand, FontWeights.Bold, Roll.Children.Count == 0 ? 0 : 24));
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                Roll.Children.Add(CreditLine(line[3..].ToUpperInvariant(), 10, LaserBlue, FontWeights.SemiBold, 10));
            }
            else if (line.StartsWith("> ", StringComparison.Ordinal))
            {
                TextBlock quote = CreditLine(line[2..], 11.5, Dim, FontWeights.Normal, 2);
                quote.FontStyle = FontStyles.Italic;
                Roll.Children.Add(quote);
            }
            else if (line.Length > 0)
            {
                Roll.Children.Add(NameLine(line));
            }
        }
    }

    private static TextBlock CreditLine(string text, double size, Brush brush, FontWeight weight, double top) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = brush,
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, top, 0, 0)
    };

    /// <summary>A name line: quoted nicknames in gold, other words in
    /// ordinary type.</summary>
    private static TextBlock NameLine(string line)
    {
        TextBlock block = CreditLine("", 12.5, Light, FontWeights.Normal, 1);
        // Splitting on quote marks puts quoted text at odd indices. For example, `Ann "Ace" Lee`
        // gives ["Ann ", "Ace", " Lee"], so only "Ace" turns gold and gets curly quotes.
        string[] parts = line.Split('"');
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty pieces come from a line that starts or ends with a quote, or from adjacent
            // quotes, and would only add empty runs.
            if (parts[i].Length == 0)
            {
                continue;
            }

            block.Inlines.Add(i % 2 == 1
                ? new Run($"“{parts[i]}”") { Foreground = Gold }
                : new Run(parts[i]));
        }

        return block;
    }

    /// <summary>A vertical mask fading the crawl's ends into the backdrop.</summary>
    private static LinearGradientBrush EdgeFade(double height, double edge)
    {
        // The fade length becomes a fraction of the height. For a height of 400 and an edge of 40,
        // y is 0.1, so the stops sit at 0, 0.1, 0.9 and 1. Below a height of 80 it caps at 0.5,
        // and a height of 0 is treated as 1.
        double y = Math.Min(0.5, edge / Math.Max(1, height));
        var fade = new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, height)
        };
        fade.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
        fade.GradientStops.Add(new GradientStop(Colors.Black, y));
        fade.GradientStops.Add(new GradientStop(Colors.Black, 1 - y));
        fade.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        fade.Freeze();
        return fade;
    }

    /// <summary>Letter-spaced section title.</summary>
    private static string Spaced(string text) =>
        string.Join("\u2002\u2002", text.ToUpperInvariant().Split(' ')
            .Select(word => string.Join("\u2009", word.ToCharArray())));

    /// <summary>Mouse-wheel scrolling of the crawl.</summary>
    private void OnRollWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // A standard wheel notch has a Delta of ±120, which moves the crawl 40 DIU; rolling up
        // pushes it down.
        rollOffset += e.Delta / 3.0;
        PlaceRoll();
        e.Handled = true;
    }

    /// <summary>Applies the crawl's offset, wrapping it through the corridor.</summary>
    private void PlaceRoll()
    {
        double contentHeight = Roll.ActualHeight;
        double viewHeight = RollViewport.ActualHeight;
        // Once the last line has passed above the top (for example, content 600 tall and offset
        // below -600), the crawl wraps to start again at the bottom edge.
        if (rollOffset < -contentHeight)
        {
            rollOffset = viewHeight;
        }

        // The offset may never exceed the view height, so scrolling down with the wheel cannot
        // push the crawl past the bottom edge.
        rollOffset = Math.Min(rollOffset, viewHeight);
        RollShift.Y = rollOffset;
    }

    private void Animate()
    {
        Reveal(AuthorMark, 0, 500, 0);
        Reveal(Hero, 120, 700, 16);
        Reveal(Info, 420, 600, 8);
        Reveal(RollViewport, 520, 900, 0);
        ApplyAnimated();
    }

    /// <summary>Freezes or resumes every moving part, tracking the OS motion preference.</summary>
    private void ApplyAnimated()
    {
        Scene.Paused = still;
        Hero.Paused = still;
        AnimationIcon.Symbol = still ? SymbolRegular.Play24 : SymbolRegular.Pause24;
        AnimationButton.ToolTip = still ? "Play the animation" : "Pause the animation";

        // Detaching the handler first keeps repeated calls from adding a second handler.
        CompositionTarget.Rendering -= OnRendering;
        if (still)
        {
            clock.Stop();
            PlaceRoll();
        }
        else
        {
            clock.Start();
            if (IsLoaded && SystemParameters.ClientAreaAnimation)
            {
                // Resetting lastTime means the first frame after resuming does not count time from
                // before the pause.
                lastTime = clock.Elapsed.TotalSeconds;
                CompositionTarget.Rendering += OnRendering;
            }
        }
    }

    private void OnToggleAnimation(object sender, RoutedEventArgs e)
    {
        still = !still;
        ApplyAnimated();
        animatedChanged?.Invoke(!still); // persist + apply app-wide
    }

    private static void Reveal(FrameworkElement element, int delay, int duration, double rise)
    {
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        TimeSpan begin = TimeSpan.FromMilliseconds(delay);

        // Opacity is set to 0 up front because an animation has no effect before its BeginTime,
        // and without this the element would be visible during the delay.
        element.Opacity = 0;
        element.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(duration))
        {
            BeginTime = begin,
            EasingFunction = ease
        });

        if (rise > 0)
        {
            var shift = new TranslateTransform(0, rise);
            // This replaces any existing RenderTransform. The element starts rise DIU lower and
            // eases up to its place.
            element.RenderTransform = shift;
            shift.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(rise, 0, TimeSpan.FromMilliseconds(duration)) { BeginTime = begin, EasingFunction = ease });
        }
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        double now = clock.Elapsed.TotalSeconds;
        // The delta is capped at 0.1 s, so a stalled frame moves the crawl at most 2.2 DIU instead
        // of jumping.
        double dt = Math.Clamp(now - lastTime, 0, 0.1);
        lastTime = now;

        // the crawl holds its breath while the reader points at it
        if (now > RollDelay && !RollViewport.IsMouseOver)
        {
            rollOffset -= RollSpeed * dt;
        }

        PlaceRoll();
    }

    private static SolidColorBrush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        // Frozen brushes can be held in static fields and shared by every window instance.
        brush.Freeze();
        return brush;
    }

    private void OnNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute makes the OS open the URL with its default handler. Marking the event
        // handled stops the hyperlink from trying to navigate itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
