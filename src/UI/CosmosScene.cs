/*
 * Draws an animated space backdrop behind the game's other screens. The three planet textures are
 * built once per process on a worker by Prepare. Each size change runs Layout, which rebuilds the
 * nebulae, the scrolling star tiles, the plane and, once the textures exist, three Sphere objects
 * that precompute where each bitmap pixel lands on its texture. While loaded, visible and not
 * paused, every composition frame calls Draw with the stopwatch's elapsed seconds. Draw moves the
 * stars, nebulae, shooting star, plane and orbiting moon directly, and hands planet shading to a
 * background task whose result is copied into the bitmaps on a later frame. Start supplies the
 * plane sprite; until it is called the fly-by stays hidden.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Thexder.Core.Game;

namespace Thexder.UI;

/// <summary>
/// The animated space backdrop: drifting stars and nebulae, the odd shooting
/// star, a plane flying past, and a gas giant with a moon and a ringed planet
/// further off. The planets are textured spheres shaded into bitmaps.
/// </summary>
internal partial class CosmosScene : UserControl {
    /// <summary>
    /// Texture size in texels; Sphere.Shade wraps columns modulo TexW, and rows come from latitude
    /// scaled to TexH - 1.
    /// </summary>
    private const int TexW = 512, TexH = 256;
    /// <summary>
    /// Static and lazy, so each texture is generated at most once and shared by every instance;
    /// LayoutPlanets reads these values.
    /// </summary>
    private static readonly Lazy<uint[]> GasGiantSurface = new(() => GasGiant(seed: 7));
    private static readonly Lazy<uint[]> MoonSurface = new(() => Rocky(seed: 11));
    private static readonly Lazy<uint[]> DesertSurface = new(() => Desert(seed: 5));

    /// <summary>
    /// Seconds: counting from t = 6, a pass starts every 42 s and lasts 26 s, so the plane is
    /// absent for the other 16 s of each cycle.
    /// </summary>
    private const double JetEvery = 42, JetCrossing = 26;
    /// <summary>
    /// Set by the first call to Prepare and returned unchanged by later calls.
    /// </summary>
    private static Task surfaces;

    /// <summary>
    /// Scene time; Draw derives every animation phase from its elapsed seconds, so stopping it
    /// freezes the whole scene in place.
    /// </summary>
    private readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Only the shooting stars use this; star placement has its own seeded generator.
    /// </summary>
    private readonly Random random = new();
    /// <summary>
    /// One entry per star tile: its rectangle, its brush's translation, scroll speed in pixels per
    /// second, base opacity and twinkle phase.
    /// </summary>
    private readonly List<(Rectangle, TranslateTransform, double speed, double brightness, double twinkle)> starLayers = [];

    // While the worker shades, no further frame of the same bodies is started.
    private Task<(Sphere, Sphere, Sphere)> shading;
    /// <summary>
    /// Null until LayoutPlanets runs; Draw skips the moon orbit and shading while any of them is
    /// null.
    /// </summary>
    private Sphere giant, moon, far;
    private BitmapSource jetFrame;
    /// <summary>
    /// lastPlanetFrame starts at -1 so the first frame may shade at once; shootingStart at -10
    /// keeps the first shooting star hidden until it fires at 4 s.
    /// </summary>
    private double giantRadius, moonRadius, lastPlanetFrame = -1, shootingStart = -10, nextShootingStar = 4;
    private Point giantCentre, shootingFrom, shootingDirection;
    /// <summary>
    /// waitingForSurfaces stops repeated Layout calls from queuing more than one continuation while
    /// the textures are still being built.
    /// </summary>
    private bool rendering, paused, waitingForSurfaces;

    public CosmosScene() {
        InitializeComponent();
        // Everything sized from ActualWidth and ActualHeight is rebuilt on each resize.
        SizeChanged += (_, _) => Layout();
        IsVisibleChanged += (_, _) => UpdateRendering();
        Loaded += (_, _) => UpdateRendering();
        // CompositionTarget.Rendering is a static event, so the handler is removed when the
        // control leaves the tree.
        Unloaded += (_, _) => StopRendering();
    }

    /// <summary>Generates the planet surfaces before the screen needs them.</summary>
    public static Task Prepare() => surfaces ??= Task.Run(() => {
        _ = GasGiantSurface.Value; _ = MoonSurface.Value; _ = DesertSurface.Value;
    });

    /// <summary>Stops the frame loop and the clock while something else is
    /// shown on top, without forgetting how far along the scene was.</summary>
    public bool Paused {
        get => paused;
        set {
            paused = value;
            // Pausing stops the stopwatch, so the scene resumes from the same time rather than
            // jumping ahead.
            if (paused) clock.Stop(); else clock.Start();
            UpdateRendering();
        }
    }

    /// <summary>
    /// Clamped to 1 so that the modulo by W in Draw and other sizes stay defined before the first
    /// layout.
    /// </summary>
    private double W => Math.Max(1, ActualWidth);
    private double H => Math.Max(1, ActualHeight);

    public void Start(GameArt art, Thexder.Core.Assets.Palette palette) {
        int S = art.S;
        // FirstOrDefault yields null when no frame is produced, and FlyBy then keeps the plane
        // hidden.
        jetFrame = SpaceScene.Frames(art.Sprite("Plane"), 5 * S, 5 * S, 1, palette).FirstOrDefault();
        Jet.Source = jetFrame;
    }

    // The loop runs on the visual layer's clock.
    private void UpdateRendering() {
        // The loop runs only when loaded, visible, unpaused and with system client-area animation
        // on. When that system setting is off, a single still frame at t = 20 is drawn with
        // synchronous shading instead.
        var run = IsLoaded && IsVisible && !paused && SystemParameters.ClientAreaAnimation;
        if (run && !rendering) { CompositionTarget.Rendering += OnRendering; rendering = true; }
        else if (!run && rendering) StopRendering();
        else if (!run && !SystemParameters.ClientAreaAnimation) Draw(20, force: true);
    }

    private void StopRendering() {
        if (!rendering) return;
        CompositionTarget.Rendering -= OnRendering;
        rendering = false;
    }
    /// <summary>
    /// Elapsed time rather than a per-frame delta, so skipped or slow frames never make the
    /// animation drift.
    /// </summary>
    private void OnRendering(object sender, EventArgs e) => Draw(clock.Elapsed.TotalSeconds, force: false);

    private void Layout() {
        // Too small to lay out; SizeChanged will run this again once the control has a real size.
        if (ActualWidth < 2 || ActualHeight < 2) return;
        // Centres are fractions of width and height, and sizes are fractions of height.
        Nebula(NebulaA, 0.18, 0.28, 0.55, Color.FromArgb(92, 58, 46, 122));
        Nebula(NebulaB, 0.55, 0.14, 0.42, Color.FromArgb(64, 30, 90, 110));
        Nebula(NebulaC, 0.36, 0.72, 0.5, Color.FromArgb(58, 90, 42, 94));
        BuildStars();
        // The gradient runs horizontally from transparent on the left to partly opaque on the
        // right, so the trail is brightest next to the plane.
        JetTrail.Height = 2; JetTrail.Width = W * 0.16;
        JetTrail.Fill = new LinearGradientBrush(Color.FromArgb(0, 159, 216, 255), Color.FromArgb(112, 159, 216, 255), 0);
        // The plane image is square, 5% of the height.
        Jet.Width = Jet.Height = H * 0.05;
        // Prepare returns the cached task, so this only checks whether the textures are ready.
        if (Prepare().IsCompletedSuccessfully) LayoutPlanets();
        // The surfaces are still being generated: lay the planets out when
        // they are ready and fade them in.
        else if (!waitingForSurfaces) {
            waitingForSurfaces = true;
            // The continuation runs on the thread pool, so the element work is marshalled back to
            // the UI thread through the dispatcher.
            Prepare().ContinueWith(_ => Dispatcher.BeginInvoke(() => {
                waitingForSurfaces = false;
                LayoutPlanets();
                // Each planet layer animates its opacity from 0 to 1 over 1.2 s.
                foreach (UIElement layer in new UIElement[] { Glow, BigPlanet, MoonBehind, MoonFront, FarPlanet, RingBack, RingFront })
                    layer.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromSeconds(1.2)));
            }), TaskScheduler.Default);
        }
        // Forced, so the still parts and any existing planets are drawn straight away rather than
        // on the next frame.
        Draw(clock.Elapsed.TotalSeconds, force: true);
    }

    private void LayoutPlanets() {
        if (ActualWidth < 2 || ActualHeight < 2) return;
        // The Z part points away from the viewer, so the disk centre, whose normal is (0, 0, 1),
        // gets a negative dot product and only ambient light. Only the upper-left limb is lit,
        // giving a crescent.
        var light = (-0.62, -0.5, -0.6);
        giantRadius = H * 0.4;
        // Centred low and to the right, at 88% of the height, so much of the giant lies below the
        // bottom edge.
        giantCentre = new Point(W * 0.8, H * 0.88);
        // The bitmap is capped at 340 px and Place stretches it to the full diameter. At H = 1080
        // the radius is 432, the diameter 864 and the bitmap 340, so large windows scale it up
        // rather than shading more pixels.
        giant = new Sphere(GasGiantSurface.Value, (int)Math.Min(2 * giantRadius, 340), tilt: 0.32,
            towardsLight: light, rimColour: Color.FromRgb(111, 156, 255), ambient: 0.08);
        Place(BigPlanet, giant.Bitmap, giantCentre, giantRadius);
        // The glow box is 2.3 radii wide, so its gradient radius is 1.15 r. The stops at 0.8,
        // 0.875 and 1 fall at about 0.92 r, 1.006 r and 1.15 r, which puts the peak just past the
        // giant's edge.
        Glow.Width = Glow.Height = giantRadius * 2.3;
        Canvas.SetLeft(Glow, giantCentre.X - Glow.Width / 2); Canvas.SetTop(Glow, giantCentre.Y - Glow.Height / 2);
        // A thin haze ring just outside the giant's edge, transparent either side.
        var haze = new RadialGradientBrush();
        haze.GradientStops.Add(new GradientStop(Color.FromArgb(0, 95, 134, 224), 0.8));
        haze.GradientStops.Add(new GradientStop(Color.FromArgb(48, 95, 134, 224), 0.875));
        haze.GradientStops.Add(new GradientStop(Color.FromArgb(0, 95, 134, 224), 1));
        Glow.Fill = haze;
        Glow.CacheMode = new BitmapCache();
        // The moon is 15% of the giant's radius, and its bitmap is capped at 150 px.
        moonRadius = giantRadius * 0.15;
        moon = new Sphere(MoonSurface.Value, (int)Math.Min(2 * moonRadius, 150), tilt: 0.1,
            towardsLight: light, rimColour: Color.FromRgb(80, 88, 112), ambient: 0.06);
        // Two layers over one bitmap: the moon behind the giant and in front of it.
        MoonBehind.Source = MoonFront.Source = moon.Bitmap;
        MoonFront.Width = MoonFront.Height = MoonBehind.Width = MoonBehind.Height = moonRadius * 2;
        // The far planet's radius is 4.5% of the height, and its bitmap is capped at 96 px.
        var farRadius = H * 0.045;
        var farCentre = new Point(W * 0.57, H * 0.2);
        far = new Sphere(DesertSurface.Value, (int)Math.Min(2 * farRadius, 96), tilt: -0.2,
            towardsLight: light, rimColour: Color.FromRgb(255, 154, 112), ambient: 0.1);
        Place(FarPlanet, far.Bitmap, farCentre, farRadius);
        Rings(farCentre, farRadius);
        // Forced, so the freshly created bitmaps, which start transparent, are filled at once.
        Draw(clock.Elapsed.TotalSeconds, force: true);
    }

    /// <summary>Soft nebulae drift over the stars, bigger and fainter than them.</summary>
    private void Nebula(Ellipse cloud, double x, double y, double size, Color colour) {
        // The cloud is 2.2 by 1.4 times size × H, so it is wider than tall.
        cloud.Width = H * size * 2.2;
        cloud.Height = H * size * 1.4;
        var glow = new RadialGradientBrush();
        glow.GradientStops.Add(new GradientStop(colour, 0));
        // The centre colour falls to a third of its alpha at 55% of the radius and to nothing at
        // the edge.
        glow.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(colour.A / 3), colour.R, colour.G, colour.B), 0.55));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, colour.R, colour.G, colour.B), 1));
        cloud.Fill = glow;
        Canvas.SetLeft(cloud, W * x - cloud.Width / 2);
        Canvas.SetTop(cloud, H * y - cloud.Height / 2);
        // A new transform each layout; Draw moves it every frame, and the bitmap cache lets that
        // move shift a cached image instead of re-rendering the gradient.
        cloud.RenderTransform = new TranslateTransform();
        cloud.CacheMode = new BitmapCache();
    }

    /// <summary>A bitmap placed so that its painted circle is exactly the body.</summary>
    private static void Place(Image image, System.Windows.Media.ImageSource source, Point centre, double radius) {
        image.Source = source;
        // The image is stretched to the body's diameter whatever the bitmap's pixel size.
        image.Width = image.Height = radius * 2;
        Canvas.SetLeft(image, centre.X - radius); Canvas.SetTop(image, centre.Y - radius);
    }

    /// <summary>The ring in two halves: the back one drawn fully, the
    /// front one clipped to the bottom half, so the planet sits between them.</summary>
    private void Rings(Point centre, double radius) {
        // Both halves get identical geometry; only the clip differs.
        foreach (var (ring, front) in new[] { (RingBack, false), (RingFront, true) }) {
            // The ellipse is 3.4 radii wide and 0.8 tall, with a stroke 0.16 radii thick.
            ring.Width = radius * 3.4;
            ring.Height = radius * 0.8;
            ring.StrokeThickness = radius * 0.16;
            ring.Stroke = new LinearGradientBrush(
                Color.FromArgb(160, 232, 200, 168), Color.FromArgb(64, 184, 144, 120), 0);
            Canvas.SetLeft(ring, centre.X - ring.Width / 2); Canvas.SetTop(ring, centre.Y - ring.Height / 2);
            ring.RenderTransformOrigin = new Point(0.5, 0.5);
            // The clip is in the ring's own coordinates, so it turns with the −16° rotation and
            // the front half stays the lower arc of the tilted ring.
            ring.RenderTransform = new RotateTransform(-16);
            ring.Clip = front
                ? new RectangleGeometry(new Rect(0, ring.Height / 2, ring.Width, ring.Height / 2))
                : null;
            ring.CacheMode = new BitmapCache();
        }
    }

    private void BuildStars() {
        var layers = Stars.Children;
        layers.Clear();
        starLayers.Clear();
        // Density is stars per square pixel, split over the depth's two tiles, and speed is a
        // fraction of the height per second. At 1920×1080 the nearest depth gets (int)(2,073,600 ×
        // 0.00038 / 2) = 393 stars per tile and scrolls at 4.32 px/s.
        var depths = new[] {
            (density: 0.00038, size: 1.0, speed: 0.004, colour: Color.FromRgb(184, 196, 255), brightness: 0.5),
            (density: 0.00018, size: 1.5, speed: 0.009, colour: Color.FromRgb(228, 233, 255), brightness: 0.75),
            (density: 0.00005, size: 2.4, speed: 0.016, colour: Colors.White, brightness: 1.0)
        };
        // Two tiled layers per depth, each twinkling on its own phase.
        var rng = new Random(1985);
        foreach (var depth in depths)
            for (int tile = 0; tile < 2; tile++) {
                // Each star is a tiny stroke drawn with round caps.
                var geometry = new StreamGeometry();
                using (var points = geometry.Open()) {
                    var stars = (int)(W * H * depth.density / 2);
                    for (int i = 0; i < stars; i++) {
                        // X stays 2 px inside each side, wider than the largest round cap (1.2
                        // px), so dots are not cut where horizontal tiles meet.
                        var origin = new Point(2 + rng.NextDouble() * (W - 4), rng.NextDouble() * H);
                        points.BeginFigure(origin, isFilled: false, isClosed: false);
                        // A 0.01 px segment with round caps draws a dot as wide as the pen.
                        points.LineTo(new Point(origin.X + 0.01, origin.Y), true, false);
                    }
                }
                // The geometry does not change after this, and freezing it lets the brush hold it
                // without change tracking.
                geometry.Freeze();
                var pen = new Pen(new SolidColorBrush(depth.colour), depth.size) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                var movement = new TranslateTransform();
                // Viewbox and viewport are both one W×H tile in absolute units, so the pattern
                // repeats every W pixels horizontally and the transform slides it.
                var pattern = new DrawingBrush(new GeometryDrawing(null, pen, geometry)) {
                    TileMode = TileMode.Tile, Stretch = Stretch.None,
                    AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top,
                    Viewbox = new Rect(0, 0, W, H), ViewboxUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(0, 0, W, H), ViewportUnits = BrushMappingMode.Absolute,
                    Transform = movement
                };
                // Asks the renderer to keep the tile rendered instead of redrawing the geometry
                // each frame.
                RenderOptions.SetCachingHint(pattern, CachingHint.Cache);
                var layer = new Rectangle { Width = W, Height = H, Fill = pattern, Opacity = depth.brightness };
                layers.Add(layer);
                // Speed becomes pixels per second by scaling with H; each tile gets a random
                // twinkle phase.
                starLayers.Add((layer, movement, depth.speed * H, depth.brightness, rng.NextDouble() * Math.PI * 2));
            }
    }

    private void Draw(double t, bool force) {
        foreach (var (layer, movement, speed, brightness, phase) in starLayers) {
            // The modulo keeps the offset within one tile period. With t = 100, speed 4.32 and W =
            // 1920 the offset is −432.
            movement.X = -(t * speed % W);
            // Opacity swings between 72% and 100% of the base, with a period of about 7 s.
            layer.Opacity = brightness * (0.72 + 0.28 * Math.Sin(t * 0.9 + phase));
        }
        int n = 0;
        // Each cloud drifts up to 2% of W and 1.5% of H, with periods of about 300 and 370 s, and
        // pulses between 0.6 and 1.0 opacity about every 57 s. The index n offsets the phases.
        foreach (var cloud in new[] { NebulaA, NebulaB, NebulaC }) {
            // A cloud whose transform was not yet set by Layout is left alone.
            if (cloud.RenderTransform is TranslateTransform drift) {
                drift.X = Math.Sin(t * 0.021 + n * 2.1) * W * 0.02;
                drift.Y = Math.Cos(t * 0.017 + n * 1.3) * H * 0.015;
                cloud.Opacity = 0.8 + 0.2 * Math.Sin(t * 0.11 + n * 1.7);
            }
            n++;
        }
        ShootingStars(t);
        FlyBy(t);

        // Before LayoutPlanets has run there is no moon or planet to draw.
        if (giant == null || moon == null || far == null) return;
        // The moon circles the giant on a tilted ellipse, behind it on the far half.
        double phi = t * Math.PI * 2 / 80 + 2.2, tilt = -0.2;
        // The semi-axes are 1.6 and 0.3 giant radii, and the point is then rotated by the tilt.
        double dx = Math.Cos(phi) * giantRadius * 1.6, dy = Math.Sin(phi) * giantRadius * 0.3;
        var at = new Point(giantCentre.X + dx * Math.Cos(tilt) - dy * Math.Sin(tilt),
            giantCentre.Y + dx * Math.Sin(tilt) + dy * Math.Cos(tilt));
        // A negative sine puts the moon on the upper, far half of the ellipse.
        bool behindGiant = Math.Sin(phi) < 0;
        MoonBehind.Visibility = behindGiant ? Visibility.Visible : Visibility.Hidden;
        MoonFront.Visibility = behindGiant ? Visibility.Hidden : Visibility.Visible;
        foreach (var image in new[] { MoonBehind, MoonFront }) {
            Canvas.SetLeft(image, at.X - moonRadius); Canvas.SetTop(image, at.Y - moonRadius);
        }

        // Layout and the still frame shade on the UI thread and wait for each bitmap lock, so the
        // result is visible before this returns.
        if (force) {
            // The turn is in texels: the giant moves a full TexW every 170 s, the moon every 95 s
            // and the far planet every 60 s.
            giant.Shade(t / 170d * TexW); moon.Shade(t / 95d * TexW); far.Shade(t / 60d * TexW);
            giant.Show(wait: true); moon.Show(wait: true); far.Show(wait: true);
            return;
        }
        // The non-short-circuit & makes all three bitmaps try to copy each frame. One that already
        // copied returns true on later tries, because nothing is fresh, so the set is released
        // only when every copy has gone through.
        if (shading is { IsCompleted: true } done) {
            var (shadedGiant, shadedMoon, shadedFar) = done.Result;
            // A set shaded for spheres that have since been replaced is dropped;
            // a current one is released once all three bitmaps took it.
            if (shadedGiant != giant || shadedMoon != moon || shadedFar != far ||
                shadedGiant.Show(wait: false) & shadedMoon.Show(wait: false) & shadedFar.Show(wait: false))
                shading = null;
        }
        // A new shading job starts only when none is pending and 0.05 s have passed, so at most 20
        // planet frames per second.
        if (shading == null && t - lastPlanetFrame >= 0.05) {
            lastPlanetFrame = t;
            // The current spheres are captured so the job shades exactly these; if Layout replaces
            // the fields meanwhile, the identity check above drops the result.
            var (shadedGiant, shadedMoon, shadedFar) = (giant, moon, far);
            shading = Task.Run(() => {
                shadedGiant.Shade(t / 170d * TexW);
                shadedMoon.Shade(t / 95d * TexW);
                shadedFar.Shade(t / 60d * TexW);
                return (shadedGiant, shadedMoon, shadedFar);
            });
        }
    }

    private void ShootingStars(double t) {
        if (t >= nextShootingStar) {
            shootingStart = t;
            // The next one comes 7 to 16 s later.
            nextShootingStar = t + 7 + random.NextDouble() * 9;
            // It starts between 20% and 90% of the width and 4% and 39% of the height.
            shootingFrom = new Point(W * (0.2 + random.NextDouble() * 0.7), H * (0.04 + random.NextDouble() * 0.35));
            // The angle is 0.78π to 0.90π: the cosine is negative and the sine positive, so the
            // star heads left and down the screen.
            var angle = Math.PI * (0.78 + random.NextDouble() * 0.12);
            shootingDirection = new Point(Math.Cos(angle), Math.Sin(angle));
            // The gradient runs in the line's bounding box from transparent at the top right to
            // white at the bottom left, so the tail fades and the head is bright.
            ShootingStar.Stroke = new LinearGradientBrush(Color.FromArgb(0, 255, 255, 255), Colors.White,
                new Point(1, 0), new Point(0, 1));
        }
        // Each shooting star lives 0.9 s, mapped to a life of 0 to 1.
        var life = (t - shootingStart) / 0.9;
        if (life is < 0 or > 1) { ShootingStar.Opacity = 0; return; }
        // The head travels 35% of the height; the tail grows to 12% of the height by life 0.4 and
        // then stays that length.
        double travel = H * 0.35 * life, length = H * 0.12 * Math.Min(1, life * 2.5);
        var head = new Point(shootingFrom.X + shootingDirection.X * travel, shootingFrom.Y + shootingDirection.Y * travel);
        ShootingStar.X1 = head.X - shootingDirection.X * length; ShootingStar.Y1 = head.Y - shootingDirection.Y * length;
        ShootingStar.X2 = head.X; ShootingStar.Y2 = head.Y;
        // Opacity peaks at 0.9 halfway through and is 0 at both ends.
        ShootingStar.Opacity = Math.Sin(Math.PI * life) * 0.9;
    }

    /// <summary>The plane crossing the sky from left to right, its trail
    /// behind it, fading in and out at the edges of its pass.</summary>
    private void FlyBy(double t) {
        // The time into the current cycle counted from t = 6. The remainder is negative before 6
        // s, hence the t < 6 guard. At t = 50, start = 44 % 42 = 2, so position = 2 / 26 ≈ 0.077.
        var start = (t - 6) % JetEvery;
        if (jetFrame == null || t < 6 || start > JetCrossing) { Jet.Opacity = JetTrail.Opacity = 0; return; }
        double position = start / JetCrossing;
        // The plane travels from one plane-width off the left edge to one off the right.
        double x = -Jet.Width + (W + Jet.Width * 2) * position;
        // And it wobbles a little on the way.
        double y = H * 0.1 + Math.Sin(position * Math.PI * 2) * H * 0.012;
        Canvas.SetLeft(Jet, x); Canvas.SetTop(Jet, y - Jet.Height / 2);
        // The trail ends 20% of the plane's width inside its left edge and sits on the flight
        // line.
        Canvas.SetLeft(JetTrail, x - JetTrail.Width + Jet.Width * 0.2); Canvas.SetTop(JetTrail, y);
        // The plane fades in and out over the first and last eighth of the pass: at position 0.077
        // it is at 0.62.
        double visibility = Math.Min(1, Math.Min(position, 1 - position) * 8);
        Jet.Opacity = 0.85 * visibility;
        JetTrail.Opacity = visibility;
    }

    // Surfaces are RGB textures of TexW by TexH, so a Sphere can wrap them.

    private static uint[] GasGiant(int seed) {
        var noise = new ValueNoise(seed);
        var palette = new[] {
            Color.FromRgb(28, 38, 70), Color.FromRgb(44, 62, 104), Color.FromRgb(68, 90, 140),
            Color.FromRgb(104, 124, 170), Color.FromRgb(142, 150, 180)
        };
        return Surface(at: (u, v) => {
            // The latitude term gives about 5.5 bands from pole to pole.
            var swirl = noise.Fbm(u, v, cellsU: 6, cellsV: 3, octaves: 4);
            // Bands across the latitudes, bent by the noise.
            var stripe = v * 5.5 + (swirl - 0.5) * 0.7 + Math.Sin(u * Math.PI * 4 + v * 10) * 0.03;
            // Two sines of stripe combined; the result stays within 0 to 1 before Ramp clamps it.
            var band = 0.5 + 0.32 * Math.Sin(stripe * Math.PI * 2) + 0.18 * Math.Sin(stripe * Math.PI * 5.3 + 1.1);
            var detail = noise.Fbm(u + 0.37, v * 0.5, cellsU: 4, cellsV: 2, octaves: 2);
            var colour = Ramp(palette, band * 0.85 + detail * 0.3);
            colour = Lerp(colour, Color.FromRgb(0, 0, 0), 0);
            // Fine noise varies the brightness by up to ±5%.
            var wobble = (noise.Fbm(u, v, cellsU: 24, cellsV: 40, octaves: 3) - 0.5) * 0.1;
            // A pale storm spot.
            double bearingOfSpot = Math.Min(Math.Abs(u - 0.3), 1 - Math.Abs(u - 0.3)) / 0.06, latitude = (v - 0.62) / 0.032;
            var spot = Math.Max(0, 1 - (bearingOfSpot * bearingOfSpot + latitude * latitude));
            colour = Lerp(colour, Color.FromRgb(216, 212, 218), spot * 0.7);
            // Darker towards the poles.
            var pole = Math.Min(1, Math.Min(v, 1 - v) / 0.1);
            return Scale(colour, (1 + wobble) * (0.55 + 0.45 * pole));
        });
    }

    private static uint[] Rocky(int seed) {
        var noise = new ValueNoise(seed);
        var rng = new Random(seed);
        // 26 craters from the same seed as the noise, kept between v = 0.15 and 0.85, each with a
        // radius of 0.015 to 0.065.
        var craters = Enumerable.Range(0, 26).Select(_ => (u: rng.NextDouble(), v: 0.15 + rng.NextDouble() * 0.7,
            radius: 0.015 + rng.NextDouble() * 0.05)).ToArray();
        return Surface(at: (u, v) => {
            double reading = 0.52 + (noise.Fbm(u, v, 8, 4, 4) - 0.5) * 0.5 + (noise.Fbm(u, v, 32, 16, 2) - 0.5) * 0.2;
            // Each crater darkens its floor and brightens a thin rim around it.
            foreach (var crater in craters) {
                // The u distance wraps at the seam and is doubled: u spans twice the texels of v's
                // unit (512 against 256), so craters come out round in texels.
                double distance = Math.Min(Math.Abs(u - crater.u), 1 - Math.Abs(u - crater.u)) * 2;
                double along = Math.Sqrt(distance * distance + (v - crater.v) * (v - crater.v)) / crater.radius;
                // The floor darkens to 0.78 at the centre, rising to 1 at its edge; a band out to
                // 1.25 radii is brightened by 8%. Overlapping craters multiply their effects.
                if (along < 1) reading *= 0.78 + 0.22 * along * along;
                else if (along < 1.25) reading *= 1.08;
            }
            return Color.FromRgb(Byte(reading * 172), Byte(reading * 174), Byte(reading * 184));
        });
    }

    private static uint[] Desert(int seed) {
        var noise = new ValueNoise(seed);
        return Surface(at: (u, v) => {
            // Noise plus latitude ripples bent by coarse noise, clamped and blended between the
            // two colours.
            double reading = noise.Fbm(u, v, 8, 4, 4) + Math.Sin(v * 18 + noise.Fbm(u, v, 4, 2, 2) * 4) * 0.08;
            return Lerp(Color.FromRgb(122, 52, 38), Color.FromRgb(222, 146, 96), Math.Clamp(reading, 0, 1));
        });
    }

    /// <summary>Evaluates a surface per pixel.</summary>
    private static uint[] Surface(Func<double, double, Color> at) {
        // Each texel is stored as 0x00RRGGBB; Shade reads only the colour bytes.
        var pixels = new uint[TexW * TexH];
        // Rows run in parallel and each writes only its own indices; the surface functions only
        // read shared state.
        Parallel.For(0, TexH, y => {
            for (int x = 0; x < TexW; x++) {
                var colour = at(x / (double)TexW, y / (double)TexH);
                pixels[y * TexW + x] = (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;
            }
        });
        return pixels;
    }

    private static Color Ramp(Color[] palette, double t) {
        // Clamping to 0.9999 keeps index + 1 in range. With 5 colours, t = 0.6 becomes 2.4, giving
        // 40% of the way from colour 2 to colour 3.
        t = Math.Clamp(t, 0, 0.9999) * (palette.Length - 1);
        int index = (int)t;
        return Lerp(palette[index], palette[index + 1], t - index);
    }

    private static Color Lerp(Color a, Color b, double t) =>
        Color.FromRgb(Byte(a.R + (b.R - a.R) * t), Byte(a.G + (b.G - a.G) * t), Byte(a.B + (b.B - a.B) * t));

    private static Color Scale(Color c, double k) => Color.FromRgb(Byte(c.R * k), Byte(c.G * k), Byte(c.B * k));

    /// <summary>
    /// The value is clamped before the cast so it saturates at 0 or 255 instead of wrapping.
    /// </summary>
    private static byte Byte(double value) => (byte)Math.Clamp(value, 0, 255);

    /// <summary>A textured, lit sphere drawn into a bitmap. Where each pixel
    /// lands on the texture is worked out once; turning the sphere only
    /// shifts the texture along its longitude.</summary>
    private sealed class Sphere {
        private readonly uint[] texture;
        /// <summary>
        /// Parallel arrays, one slot per covered bitmap pixel: its index, its texel column and row,
        /// its light factor, its rim strength and its coverage.
        /// </summary>
        private readonly int[] pixel;
        private readonly float[] u, v, light, rim, cover;
        /// <summary>
        /// Premultiplied Pbgra32 pixels; those outside the disk are never written and stay 0, which
        /// is transparent.
        /// </summary>
        private readonly uint[] shaded;
        private readonly Color rimColour;
        /// <summary>
        /// Set by Shade and cleared by Show, so the same frame is not copied twice.
        /// </summary>
        private bool fresh;

        public Sphere(uint[] texture, int size, double tilt, (double X, double Y, double Z) towardsLight, Color rimColour, double ambient) {
            this.texture = texture;
            this.rimColour = rimColour;
            // Sizes below 8 are raised to 8.
            size = Math.Max(8, size);
            Bitmap = new WriteableBitmap(size, size, 96, 96, PixelFormats.Pbgra32, null);
            var length = Math.Sqrt(towardsLight.X * towardsLight.X + towardsLight.Y * towardsLight.Y + towardsLight.Z * towardsLight.Z);
            double lightX = towardsLight.X / length, lightY = towardsLight.Y / length, lightZ = towardsLight.Z / length;
            double half = size / 2d, cos = Math.Cos(tilt), sin = Math.Sin(tilt);
            var samples = new List<(int index, float u, float v, float light, float rim, float cover)>();
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++) {
                    // Measured from pixel centres.
                    double dx = x + 0.5 - half, dy = y + 0.5 - half;
                    // Partial coverage at the edge keeps the disk antialiased.
                    double coverage = Math.Clamp(half - Math.Sqrt(dx * dx + dy * dy) + 0.5, 0, 1);
                    if (coverage <= 0) continue;
                    double nx = dx / half, ny = dy / half;
                    // The Min keeps edge pixels slightly outside the unit circle at nz = 0 instead
                    // of taking the root of a negative.
                    double nz = Math.Sqrt(1 - Math.Min(1, nx * nx + ny * ny));
                    // The normal is rotated in the screen plane by the tilt, which tilts the
                    // texture's axis.
                    double turnedX = nx * cos - ny * sin, turnedY = nx * sin + ny * cos;
                    // Longitude is 0 at the disk centre and ±π/2 at the limbs, so only half the
                    // texture's width is visible at any turn.
                    double longitude = Math.Atan2(turnedX, nz);
                    double latitude = Math.Asin(Math.Clamp(turnedY, -1, 1));
                    double lit = Math.Max(0, nx * lightX + ny * lightY + nz * lightZ);
                    samples.Add((y * size + x,
                        (float)((longitude / (2 * Math.PI) + 0.5) * TexW),
                        (float)((latitude / Math.PI + 0.5) * (TexH - 1)),
                        (float)(ambient + (1 - ambient) * Math.Pow(lit, 0.85)),
                        (float)(Math.Pow(1 - nz, 3) * (0.2 + 0.8 * lit)),
                        (float)coverage));
                }
            shaded = new uint[size * size];
            pixel = samples.Select(s => s.index).ToArray();
            u = samples.Select(s => s.u).ToArray();
            v = samples.Select(s => s.v).ToArray();
            light = samples.Select(s => s.light).ToArray();
            rim = samples.Select(s => s.rim).ToArray();
            cover = samples.Select(s => s.cover).ToArray();
        }

        public WriteableBitmap Bitmap { get; }

        /// <summary>Shades the sphere turned by <paramref name="turn"/> texels into
        /// the private buffer; safe to run off the UI thread.</summary>
        public void Shade(double turn) {
            for (int i = 0; i < pixel.Length; i++) {
                // Two neighbouring columns are blended. With u = 500.3 and turn = 20 the value is
                // 520.3: column 520 wraps to 8, next is 9 and the fraction is 0.3.
                double along = u[i] + turn;
                int column = (int)Math.Floor(along);
                float fraction = (float)(along - column);
                column = (column % TexW + TexW) % TexW;
                int next = (column + 1) % TexW;
                // The row is truncated, with no blending between rows.
                int row = (int)v[i] * TexW;
                uint left = texture[row + column], right = texture[row + next];
                float lit = light[i], edge = rim[i], coverage = cover[i];
                // Each channel is blended, multiplied by the light, then the rim colour is added.
                float red = ((left >> 16 & 255) * (1 - fraction) + (right >> 16 & 255) * fraction) * lit + rimColour.R * edge;
                float green = ((left >> 8 & 255) * (1 - fraction) + (right >> 8 & 255) * fraction) * lit + rimColour.G * edge;
                float blue = ((left & 255) * (1 - fraction) + (right & 255) * fraction) * lit + rimColour.B * edge;
                // Premultiplied by the coverage, as the bitmap's format wants.
                uint r = (uint)(Math.Min(255f, red) * coverage);
                uint g = (uint)(Math.Min(255f, green) * coverage);
                uint b = (uint)(Math.Min(255f, blue) * coverage);
                // Alpha is the coverage too, so edge pixels fade out.
                shaded[pixel[i]] = (uint)(coverage * 255f) << 24 | r << 16 | g << 8 | b;
            }
            fresh = true;
        }

        /// <summary>Copies the last shaded frame into the bitmap. Without
        /// <paramref name="wait"/> it gives up if the bitmap is busy and returns false.</summary>
        public unsafe bool Show(bool wait) {
            // With nothing new to copy it reports success, so the caller treats the bitmap as
            // done.
            if (!fresh) return true;
            // Waiting blocks on Lock; otherwise TryLock with a zero timeout returns false at once
            // if the bitmap cannot be locked.
            if (wait) Bitmap.Lock();
            else if (!Bitmap.TryLock(new Duration(TimeSpan.Zero))) return false;
            try {
                // The bitmap is square, so its width serves for both sides.
                int size = Bitmap.PixelWidth, stride = Bitmap.BackBufferStride;
                fixed (uint* source = shaded) {
                    for (int row = 0; row < size; row++)
                        Buffer.MemoryCopy(source + row * size, (byte*)Bitmap.BackBuffer + row * stride, stride, size * 4);
                }
                // The whole bitmap is marked dirty so WPF presents the new pixels.
                Bitmap.AddDirtyRect(new Int32Rect(0, 0, size, size));
                fresh = false;
            } finally {
                Bitmap.Unlock();
            }
            return true;
        }
    }

    /// <summary>Smooth value noise on a 256 by 256 grid, wrapping horizontally.</summary>
    private sealed class ValueNoise {
        /// <summary>
        /// Random values in [0, 1) on a 256×256 grid.
        /// </summary>
        private readonly float[] grid = new float[256 * 256];

        public ValueNoise(int seed) {
            var rng = new Random(seed);
            for (int i = 0; i < grid.Length; i++) grid[i] = (float)rng.NextDouble();
        }

        /// <summary>
        /// Each octave doubles the frequency and halves the amplitude, and dividing by their sum
        /// keeps the result in [0, 1]. Two octaves weigh 0.5 and 0.25, and their total is divided
        /// by 0.75.
        /// </summary>
        public double Fbm(double u, double v, int cellsU, double cellsV, int octaves) {
            double total = 0, amplitude = 0.5, norm = 0;
            for (int octave = 0, frequency = 1; octave < octaves; octave++, frequency *= 2) {
                // The horizontal wrap is cellsU × frequency, so the noise repeats exactly once as
                // u runs from 0 to 1 and the texture seam does not show.
                total += amplitude * Sample(u * cellsU * frequency, v * cellsV * frequency, cellsU * frequency);
                norm += amplitude;
                amplitude *= 0.5;
            }
            return total / norm;
        }

        private double Sample(double x, double y, int wrap) {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            double fx = x - x0, fy = y - y0;
            // Smoothstep easing of the fractions, so the interpolation has no visible creases at
            // cell borders.
            fx = fx * fx * (3 - 2 * fx);
            fy = fy * fy * (3 - 2 * fy);
            // The x cell wraps at the given width; y wraps only through At's mask.
            x0 = (x0 % wrap + wrap) % wrap;
            int x1 = (x0 + 1) % wrap;
            double top = At(x0, y0) + (At(x1, y0) - At(x0, y0)) * fx;
            double bottom = At(x0, y0 + 1) + (At(x1, y0 + 1) - At(x0, y0 + 1)) * fx;
            return top + (bottom - top) * fy;
        }

        /// <summary>
        /// Masking both coordinates with 255 wraps them onto the grid, so any integer gives a valid
        /// index.
        /// </summary>
        private float At(int x, int y) => grid[(y & 255) << 8 | x & 255];
    }
}
