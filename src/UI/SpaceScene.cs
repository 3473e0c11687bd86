/*
 * Animates a looping scene in a WPF control from the time on a stopwatch. Start cuts sprite strips
 * into bitmaps, Layout sizes the planet and floor and scatters a seeded star field, and a
 * CompositionTarget.Rendering handler passes the time and a clamped step to Draw. Draw asks Pose
 * what the robot looks like at that point of the 11-second cycle, adds its speed to the travelled
 * distance that scrolls the grid and stars, then places the robot, shadow and laser. Frames are
 * drawn only while the control is loaded, visible, unpaused and system animations are on. Pausing
 * stops the stopwatch, so the cycle resumes at the same phase.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Thexder.Core.Assets;
using Thexder.Core.Game;

namespace Thexder.UI;

// Décor animé : planète, champ d'étoiles sur trois plans, sol quadrillé en perspective, et le robot
// qui court, se transforme en avion, vole puis se repose.
internal partial class SpaceScene : UserControl
{
	private const double Cycle = 11.0;
	private const double FramesPerSecond = 15.0;
	/// <summary>
	/// Parallax multipliers indexed by a star's Layer (0 far, 1 mid, 2 near); the layer also picks
	/// which path draws the star.
	/// </summary>
	private static readonly double[] StarLayerSpeed = { 0.18, 0.45, 1.0 };

	private readonly Stopwatch clock = Stopwatch.StartNew();
	private BitmapSource[] run = [];
	private BitmapSource[] transform = [];
	private BitmapSource[] plane = [];
	/// <summary>
	/// Set by Start to one over six tiles, so multiplying by RobotHeight makes a six-tile-high
	/// frame exactly RobotHeight tall on screen.
	/// </summary>
	private double spriteScale;
	private (double X, double Y, int Layer)[] stars = [];
	/// <summary>
	/// Grows without bound, but DrawGrid only uses its remainder modulo the grid gap.
	/// </summary>
	private double distance;
	private double lastTime;
	/// <summary>
	/// Guards against subscribing the rendering handler twice.
	/// </summary>
	private bool rendering;
	private bool paused;

	public double RobotSize { get; set; } = 0.53;
	public double RobotPlace { get; set; } = 0.67;

	public SpaceScene()
	{
	InitializeComponent();
	SizeChanged += (_,_) => Layout();
	IsVisibleChanged += (_,_) => UpdateRendering();
	Loaded += (_,_) => UpdateRendering();
	Unloaded += (_,_) => StopRendering();
	}

	public bool Paused
	{
	get => paused;
	set
	{
	paused = value;
	if (paused) clock.Stop();
	else clock.Start();
	UpdateRendering();
	}
	}

	private double W => Math.Max(1, ActualWidth);
	private double H => Math.Max(1, ActualHeight);
	private double Horizon => H * 0.744;
	private double FloorY => H * 0.92;
	private double RobotHeight => H * RobotSize;
	private double RunSpeed => H * 0.28;
	private double FlySpeed => H * 3.0;

	public void Start(GameArt art, Palette palette)
	{
	int scale = art.S;
	run = Frames(art.Sprite("ThexderR"), 4 * scale, 6 * scale, 12, palette);
	transform = Frames(art.Sprite("W2PRight"), 5 * scale, 6 * scale, 12, palette);
	plane = Frames(art.Sprite("Plane"), 5 * scale, 5 * scale, 1, palette);
	spriteScale = 1.0 / (6 * scale);
	// With t = 1.0 (running phase) and dt = 0, nothing moves, giving a still picture; it does
	// nothing if the control has no size yet.
	Draw(1.0, 0);
	}

	private void UpdateRendering()
	{
	bool shouldRender = IsLoaded && IsVisible && !paused && SystemParameters.ClientAreaAnimation;
	if (shouldRender && !rendering)
	{
	CompositionTarget.Rendering += OnRendering;
	rendering = true;
	// Restarting from the current time keeps the first step from including the time spent stopped.
	lastTime = clock.Elapsed.TotalSeconds;
	}
	else if (!shouldRender)
	{
	StopRendering();
	// With system animations off, a fixed running pose stays on screen instead of the last
	// animated one.
	if (!SystemParameters.ClientAreaAnimation) Draw(1.0, 0);
	}
	}

	private void StopRendering()
	{
	if (!rendering) return;
	CompositionTarget.Rendering -= OnRendering;
	rendering = false;
	}

	private void OnRendering(object? sender, EventArgs e)
	{
	double time = clock.Elapsed.TotalSeconds;
	// A stall of, say, 0.5 s advances the scroll by only 0.1 s, so stars and grid don't jump.
	double dt = Math.Clamp(time - lastTime, 0, 0.1);
	lastTime = time;
	Draw(time, dt);
	}

	private void Layout()
	{
	double planetSize = H * 1.84;
	Planet.Width = Planet.Height = planetSize;
	// Places the planet mostly above and right of the view: only its lower-left part shows.
	Canvas.SetLeft(Planet, W - planetSize * 0.587);
	Canvas.SetTop(Planet, -planetSize * 0.717);
	FloorTint.Width = HorizonLine.Width = W;
	FloorTint.Height = H - Horizon;
	Canvas.SetTop(FloorTint, Horizon);
	Canvas.SetTop(HorizonLine, Horizon - 1);
	var fade = new LinearGradientBrush
	{
	MappingMode = BrushMappingMode.Absolute,
	StartPoint = new Point(0, Horizon),
	EndPoint = new Point(0, H)
	};
	fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
	fade.GradientStops.Add(new GradientStop(Color.FromArgb(176, 0, 0, 0), 1));
	fade.Freeze();
	GridLines.OpacityMask = fade;

	// A fixed seed gives the same star layout for the same size. For 800×450, count is 360000 /
	// 1170 ≈ 307, clamped between 60 and 600; stars stay above the horizon.
	var random = new Random(1985);
	int count = (int)Math.Clamp(W * H / 1170, 60, 600);
	stars = Enumerable.Range(0, count).Select(i => (
	X: random.NextDouble() * (W + 40),
	Y: random.NextDouble() * (Horizon - 4),
	Layer: i % 3)).ToArray();
	Draw(clock.Elapsed.TotalSeconds, 0);
	}

	// Cycle de 11 s : course sur place, alternance, envol, vol rasant, poser — boucle continue.
	private (BitmapSource? Sprite, double Speed, double Gain, bool Fires) Pose(double t)
	{
	// Phases: run [0, 3.5) and [8.8, 11), take off [3.5, 4.3), fly [4.3, 8.0), land [8.0, 8.8).
	t %= Cycle;
	double flightLift = RobotHeight * 0.27;
	// At 15 frames per second, t = 2.0 gives frame 30, which is 6 in a 12-frame run.
	int runFrame = (int)(t * FramesPerSecond);
	if (t < 3.5 || t >= 8.8)
	{
	// Brefs tirs de laser pendant la course.
	bool fires = t > 1.2 && t is < 1.32 or > 1.9 and < 2.02 or > 9.9 and < 10.02;
	return (Frame(run, runFrame % Math.Max(1, run.Length)), RunSpeed, 0, fires);
	}
	if (t < 4.3)
	{
	// At t = 3.9, k = 0.5 and blend = 0.5, so speed and lift are halfway; the frame index reaches
	// 12 at 4.3 and is clamped to the last frame.
	double blend = Smooth((t - 3.5) / 0.8);
	return (Frame(transform, (int)((t - 3.5) * FramesPerSecond)),
	RunSpeed + (FlySpeed - RunSpeed) * blend, flightLift * blend, false);
	}
	if (t < 8.0)
	{
	// The second sine is zero at 4.3 and 8.0, so the wobble starts and ends at zero and lift meets
	// the take-off and landing phases without a jump.
	double wobble = RobotHeight * 0.05 * Math.Sin((t - 4.3) * 2.6) * Math.Sin(Math.PI * (t - 4.3) / 3.7);
	return (Frame(plane, 0), FlySpeed, flightLift + wobble, false);
	}
	double blendOut = Smooth((t - 8) / 0.8);
	// Plays the transform frames backwards to turn the plane back into the robot.
	return (Frame(transform, transform.Length - 1 - (int)((t - 8) * FramesPerSecond)),
	FlySpeed + (RunSpeed - FlySpeed) * blendOut, flightLift * (1 - blendOut), false);
	}

	private static BitmapSource? Frame(BitmapSource[] frames, int index) =>
	frames.Length == 0 ? null : frames[Math.Clamp(index, 0, frames.Length - 1)];

	/// <summary>
	/// Smoothstep: 0 to 1 with zero slope at both ends.
	/// </summary>
	private static double Smooth(double k) => k <= 0 ? 0 : k >= 1 ? 1 : k * k * (3 - 2 * k);

	private void Draw(double t, double dt)
	{
	if (ActualWidth < 1 || ActualHeight < 1) return;
	var pose = Pose(t);
	distance += pose.Speed * dt;
	DrawStars(pose.Speed, dt);
	DrawGrid();

	if (pose.Sprite is null)
	{
	Robot.Source = null;
	Shadow.Visibility = Visibility.Collapsed;
	return;
	}
	// With H = 400 and RobotSize 0.53, RobotHeight is 212 and a 6·S-pixel frame is drawn 212 tall.
	double scale = RobotHeight * spriteScale;
	double width = pose.Sprite.PixelWidth * scale;
	double bodyHeight = pose.Sprite.PixelHeight * scale;
	double left = W * RobotPlace;
	// Le robot pose sur le sol ; un sprite moins haut (l'avion) est centré dans la hauteur du robot.
	double top = bodyHeight >= RobotHeight - 0.5
	? FloorY - pose.Gain - bodyHeight
	: FloorY - pose.Gain - (RobotHeight + bodyHeight) / 2;
	Robot.Source = pose.Sprite;
	Robot.Width = width;
	Robot.Height = bodyHeight;
	Canvas.SetLeft(Robot, left);
	Canvas.SetTop(Robot, top);

	// In level flight, gain is 0.27·RobotHeight, giving 1 − 0.27/0.53 ≈ 0.49; it never drops below
	// 0.35.
	double shadowScale = Math.Max(0.35, 1 - pose.Gain / (RobotHeight * 0.53));
	Shadow.Visibility = Visibility.Visible;
	Shadow.Width = RobotHeight * 0.73 * shadowScale;
	Shadow.Height = RobotHeight * 0.1;
	Shadow.Opacity = shadowScale;
	Canvas.SetLeft(Shadow, left + width * 0.47 - Shadow.Width / 2);
	Canvas.SetTop(Shadow, FloorY - Shadow.Height / 2);

	Laser.Visibility = pose.Fires ? Visibility.Visible : Visibility.Collapsed;
	if (pose.Fires)
	{
	// The beam runs from near the sprite's front edge to the right border, rising slightly.
	Laser.X1 = left + width * 0.82;
	Laser.Y1 = top + bodyHeight * 0.34;
	Laser.X2 = W;
	Laser.Y2 = top + bodyHeight * 0.30;
	}
	}

	private void DrawStars(double speed, double dt)
	{
	// One geometry per layer so each of the three paths can be styled on its own.
	var geometries = new[] { new StreamGeometry(), new StreamGeometry(), new StreamGeometry() };
	var groups = geometries.Select(g => g.Open()).ToArray();
	// (vitesse → traînée d'autant plus longue que l'étoile est proche)
	for (int i = 0; i < stars.Length; i++)
	{
	var star = stars[i];
	double layerSpeed = speed * StarLayerSpeed[star.Layer];
	star.X -= layerSpeed * dt;
	// A star past −40 re-enters at W + 40 or beyond, just off the right edge.
	if (star.X < -40) star.X += W + 80;
	stars[i] = star;
	var g = groups[star.Layer];
	g.BeginFigure(new Point(star.X, star.Y), false, false);
	// Streak length is 4% of layer speed; the 0.01 minimum keeps a still star as a visible
	// segment.
	g.LineTo(new Point(star.X + Math.Max(0.01, layerSpeed * 0.04), star.Y), true, false);
	}
	foreach (var g in groups) g.Close();
	foreach (var geometry in geometries) geometry.Freeze();
	StarsFar.Data = geometries[0];
	StarsMid.Data = geometries[1];
	StarsNear.Data = geometries[2];
	}

	private void DrawGrid()
	{
	double gap = H * 0.184;
	double centerX = W / 2;
	var geometry = new StreamGeometry();
	using (var gc = geometry.Open())
	{
	// Lignes qui convergent vers le centre de l'horizon.
	double x = -W * 2.4 - distance % gap;
	while (x < W * 3.4)
	{
	gc.BeginFigure(new Point(centerX + (x - centerX) * 0.12, Horizon), false, false);
	gc.LineTo(new Point(x, H), true, false);
	x += gap;
	}
	// Lignes horizontales, plus serrées côté point de fuite (profondeur).
	for (int i = 1; i <= 7; i++)
	{
	double y = Horizon + (H - Horizon) * Math.Pow(i / 7.0, 2.2);
	gc.BeginFigure(new Point(0, y), false, false);
	gc.LineTo(new Point(W, y), true, false);
	}
	}
	geometry.Freeze();
	GridLines.Data = geometry;
	}

	public static BitmapSource[] Frames(IndexedImage? strip, int frameWidth, int frameHeight,
	int count, Palette palette, int first = 0)
	{
	// An empty array makes Frame return null, so Draw hides the robot and its shadow.
	if (strip == null || strip.Width < frameWidth || strip.Height < frameHeight) return [];
	int columns = strip.Width / frameWidth;
	// Limits count to the cells after first; Math.Max handles a negative result.
	count = Math.Min(count, columns * (strip.Height / frameHeight) - first);
	var frames = new BitmapSource[Math.Max(0, count)];
	var pixels = new uint[frameWidth * frameHeight];
	for (int f = 0; f < frames.Length; f++)
	{
	int originX = ((first + f) % columns) * frameWidth;
	int originY = ((first + f) / columns) * frameHeight;
	for (int y = 0; y < frameHeight; y++)
	for (int x = 0; x < frameWidth; x++)
	{
	byte index = strip.Pixels[(originY + y) * strip.Width + originX + x];
	// Palette index 0 stays fully transparent; other colours are forced opaque.
	pixels[y * frameWidth + x] = index == 0 ? 0 : palette.Colors[index] | 0xFF000000u;
	}
	var bitmap = BitmapSource.Create(frameWidth, frameHeight, 96, 96, PixelFormats.Bgra32, null,
	pixels, frameWidth * 4);
	bitmap.Freeze();
	frames[f] = bitmap;
	}
	return frames;
	}
}
