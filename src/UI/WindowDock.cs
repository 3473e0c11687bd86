using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Thexder.UI;

/// <summary>
/// Every panel to one column at the game window's left edge, packed against it
/// — the first at the window's top, the rest below it — so they read as one group.
///
/// A panel dragged off by hand stays where it went until you drop it near its
/// docked spot again, which is also how you take it out of the group. When you
/// re-attach one, the whole group re-packs. Move or resize the main window and
/// the whole column follows. The map is the one exception: it stacks under the
/// main window and, when docked, stretches to its width.
/// </summary>
internal sealed class WindowDock
{
	/// <summary>The largest panel scale.</summary>
	public const double MaxPanelScale = 4;
	/// <summary>The least — below this the panels stop reading.</summary>
	public const double MinPanelScale = 0.75;

	/// <summary>How close a dragged panel must land to its docked spot to snap in.</summary>
	private const double SnapDistance = 40;
	/// <summary>How far a panel must travel before it counts as un-docked.</summary>
	private const double DetachDistance = 6;
	/// <summary>A column panel's width at scale 1.</summary>
	private const double ColumnSurfaceWidth = 144;

	private readonly System.Windows.Window main;
	private readonly Dictionary<PanelSlot, PanelWindow> panels = [];
	/// <summary>
	/// A slot absent here reads as not docked.
	/// </summary>
	private readonly Dictionary<PanelSlot, bool> docked = [];
	private readonly Dictionary<PanelSlot, Point> dragOrigin = [];
	private double mapHeight;
	/// <summary>>0 while we are moving panels ourselves, so our own moves are not read back as the player's.</summary>
	private int suppress;

	/// <summary>Hooks the panels in at the main window's left edge.</summary>
	public WindowDock(System.Windows.Window main)
	{
		this.main = main;
		// Moving, resizing, minimising or restoring the main window re-packs every docked panel so
		// the column follows.
		main.LocationChanged += (_, _) => Arrange();
		main.SizeChanged += (_, _) => Arrange();
		main.StateChanged += (_, _) => Arrange();
	}

	private double panelScale = 1.5;

	/// <summary>The panels' scale, held between MinPanelScale and MaxPanelScale.</summary>
	public double PanelScale { get => panelScale; set => panelScale = Math.Clamp(value, MinPanelScale, MaxPanelScale); }
	/// <summary>The column's width at the current panel scale.</summary>
	public double ColumnWidth => ColumnSurfaceWidth * PanelScale;

	/// <summary>
	/// This order is the top-to-bottom stacking order of the column.
	/// </summary>
	private static readonly PanelSlot[] Column = [PanelSlot.Weapons, PanelSlot.Equipment, PanelSlot.Enemy];

	/// <summary>The map's designed height.</summary>
	public double MapHeight { get => mapHeight > 0 ? mapHeight : Math.Round(68 * PanelScale); set => mapHeight = value <= 0 ? 0 : Math.Clamp(value, 34, 272); }
	/// <summary>Whether the main window is in a state the panels can attach to.</summary>
	public bool CanDock => main.WindowState == WindowState.Normal && main.WindowStyle != WindowStyle.None;

	/// <summary>Adds a panel to the group.</summary>
	public void Add(PanelSlot slot, PanelWindow panel, bool isDocked)
	{
		panels[slot] = panel;
		docked[slot] = isDocked;
		// The drag start is recorded so OnPanelMoved can measure real travel from it.
		panel.MoveSizeStarted += () => dragOrigin[slot] = new Point(panel.Left, panel.Top);
		panel.LocationChanged += (_, _) => OnPanelMoved(slot);
		panel.MoveSizeEnded += (resized) => OnPanelReleased(slot, resized);
	}

	/// <summary>Whether a panel is packed against the main window.</summary>
	public bool IsDocked(PanelSlot slot) => docked.TryGetValue(slot, out bool on) && on;

	/// <summary>Snaps every panel back to its packed place.</summary>
	public void DockAll()
	{
		foreach (PanelSlot slot in panels.Keys)
			docked[slot] = true;
		Arrange();
	}
	/// <summary>
	/// Fits one designed view (designWidth x designHeight) to the work area
	/// together with its panel column and the map: the largest app scale K,
	/// in twentieths from 8 down to 0.5, whose window, column and map fit.
	/// Then centres that footprint on the work area and docks every panel.
	/// </summary>
	public void ApplyLayout(System.Windows.Rect work, double designWidth, double designHeight, double chromeHeight)
	{
		double columnChrome = Column.Length * PanelWindow.TitleHeight;
		// Content at scale 1 is 116 + 116 + 144 = 376.
		double columnContent = Column.Sum(PictureHeight);
		double scale = 0.5, fittedPanelScale = MinPanelScale;
		// K runs from 8.0 down to 0.5 in steps of 0.05. The panel scale is chosen so the column
		// matches the window's height, e.g. 564 px of content gives 564 / 376 = 1.5. If nothing
		// fits, K = 0.5 at the least panel scale.
		for (int level = 160; level >= 10; level--)
		{
			double s = level / 20.0;                                        // app scale K
			double mainHeight = designHeight * s + chromeHeight;                // bars + content
			double trialPanelScale = Math.Clamp((mainHeight - columnChrome) / columnContent, MinPanelScale, MaxPanelScale);
			double width = ColumnSurfaceWidth * trialPanelScale + designWidth * s;            // cells + panels
			double height = Math.Max(mainHeight, columnContent * trialPanelScale + columnChrome) + Math.Round(68 * trialPanelScale) + PanelWindow.TitleHeight;  // panels may be taller than the window
			// A margin of 16 px across and 8 px down is kept clear of the work area's edges.
			if (width <= work.Width - 16 && height <= work.Height - 8)
			{
				scale = s;
				fittedPanelScale = trialPanelScale;
				break;
			}
		}
		PanelScale = fittedPanelScale;
		// With the map unset, the footprint below uses 68 × scale, the same term the loop tested.
		MapHeight = 0;    // unfilled; re-stretched to the new window at arrange
		double windowWidth = designWidth * scale, windowHeight = designHeight * scale + chromeHeight;
		double totalWidth = ColumnWidth + windowWidth;
		// The visual footprint is the column plus the window, with the map below.
		double totalHeight = Math.Max(windowHeight, columnContent * PanelScale + columnChrome) + MapHeight + PanelWindow.TitleHeight;
		// suppress is a counter, so the Arrange calls that the window moves set off nest inside it
		// and still read as our own moves.
		suppress++;
		try
		{
			// Restore a minimised window before sizing and placing it.
			main.WindowState = WindowState.Normal;
			main.Width = windowWidth;
			main.Height = windowHeight;
			// The window sits to the right of the column. Math.Max stops an oversized footprint
			// from starting left of the work area.
			main.Left = work.Left + Math.Max(0, (work.Width - totalWidth) / 2) + ColumnWidth;
			main.Top = work.Top + Math.Max(0, (work.Height - totalHeight) / 2);
		}
		finally { suppress--; }
		DockAll();
	}

	/// <summary>Packs the column as one group against the window's left, from its top.</summary>
	public void Arrange()
	{
		if (panels.Count == 0) return;
		suppress++;
		try
		{
			// Docked column panels stack down from the game window's top-left corner.
			double left = main.Left - ColumnWidth;
			double y = main.Top;
			foreach (PanelSlot slot in Column)
				if (panels.TryGetValue(slot, out PanelWindow? panel) && IsDocked(slot))
				{
					Place(panel, left, y, ColumnWidth, PictureHeight(slot) * PanelScale + PanelWindow.TitleHeight);
					// A hidden panel is still placed but takes no space, so the panels below close
					// up.
					if (panel.IsVisible) y += panel.Height;   // a hidden panel doesn't hold a spot
				}
			if (panels.TryGetValue(PanelSlot.Map, out PanelWindow? map) && IsDocked(PanelSlot.Map))
			{
				// ActualWidth is zero before the first layout, so the set width stands in until
				// then.
				double width = main.ActualWidth > 0 ? main.ActualWidth : main.Width;
				// The map is the one panel that stacks under the main window, stretched to its width.
				double height = main.ActualHeight > 0 ? main.ActualHeight : main.Height;
				Place(map, main.Left, main.Top + height, width, MapHeight + PanelWindow.TitleHeight);
			}
		}
		finally { suppress--; }
	}
	/// <summary>A column panel's content height at scale 1; the enemy panel is the tallest.</summary>
	private static double PictureHeight(PanelSlot slot) => slot == PanelSlot.Enemy ? 144 : 116;
	private static void Place(PanelWindow p, double x, double y, double w, double h)
	{
		// A panel the player is holding stays wherever the cursor put it; otherwise
		// only the properties that really changed are set.
		if (p.InMoveSize) return;
		// The half-pixel tolerance skips writes that would only re-raise LocationChanged and
		// SizeChanged with no visible change.
		if (Math.Abs(p.Left - x) > 0.5) p.Left = x;
		if (Math.Abs(p.Top - y) > 0.5) p.Top = y;
		if (Math.Abs(p.Width - w) > 0.5) p.Width = w;
		if (Math.Abs(p.Height - h) > 0.5) p.Height = h;
	}
	private void OnPanelMoved(PanelSlot slot)
	{
		// Only the player's own drags of a docked panel count. Resizes, our own moves and panels
		// already floating are ignored.
		if (suppress > 0 || !panels.TryGetValue(slot, out PanelWindow? panel) || !panel.InMoveSize || panel.IsResizing || !IsDocked(slot)) return;
		// Only real travel un-docks: a click that nudged the window a few px
		// would otherwise silently free the panel from the column.
		Point origin = dragOrigin.GetValueOrDefault(slot, new Point(panel.Left, panel.Top));
		if (Math.Abs(panel.Left - origin.X) > DetachDistance || Math.Abs(panel.Top - origin.Y) > DetachDistance)
		{
			docked[slot] = false;
			// Re-packing closes the gap the freed panel left in the column.
			Arrange();
		}
	}

	private void OnPanelReleased(PanelSlot slot, bool resized)
	{
		if (!panels.TryGetValue(slot, out PanelWindow? panel)) return;
		if (resized)
		{
			// Resizing a docked panel changes the column's size:
			// remember it and re-pack.
			if (IsDocked(slot))
			{
				if (slot == PanelSlot.Map)
					MapHeight = panel.Height - PanelWindow.TitleHeight;
				else
					PanelScale = panel.Width / ColumnSurfaceWidth;
				Arrange();
			}
			return;
		}
		// A moved panel snaps back into the stack only when it lands near its place.
		var place = DockedPosition(slot);
		// Both axes must be within 40 px. A drop anywhere else leaves the panel floating, even one
		// that was docked before.
		docked[slot] = Math.Abs(panel.Left - place.X) < SnapDistance && Math.Abs(panel.Top - place.Y) < SnapDistance;
		Arrange();
	}
	private (double X, double Y) DockedPosition(PanelSlot slot)
	{
		if (slot == PanelSlot.Map) return (main.Left, main.Top + main.ActualHeight);
		// y = the bottom of the column panels still above this one.
		double y = main.Top;
		foreach (PanelSlot s in Column)
		{
			if (s == slot) break;
			// This uses the same packing rule as Arrange, so the snap target is exactly where
			// Arrange would put the panel.
			if (panels.TryGetValue(s, out PanelWindow? panel) && panel.IsVisible && IsDocked(s)) y += panel.Height;   // only those actually packed
		}
		return (main.Left - ColumnWidth, y);
	}

	/// <summary>Where a panel is and how big, for the session to keep.</summary>
	public Thexder.Services.PanelPlacement Placement(PanelSlot slot)
	{
		// The slot must have been added first.
		PanelWindow panel = panels[slot];
		return new Thexder.Services.PanelPlacement(IsDocked(slot), panel.Left, panel.Top, panel.Width, panel.Height);
	}

	/// <summary>Puts a floating panel back where the player left it.</summary>
	public void Restore(PanelSlot slot, Thexder.Services.PanelPlacement? placement)
	{
		// Docked placements are skipped, since Arrange decides where docked panels go.
		if (placement is null || placement.Docked || !panels.TryGetValue(slot, out PanelWindow? panel)) return;
		docked[slot] = false;
		suppress++;
		panel.Left = placement.Left;
		panel.Top = placement.Top;
		panel.Width = Math.Max(panel.MinWidth, placement.Width);
		panel.Height = Math.Max(panel.MinHeight, placement.Height);
		suppress--;
	}
}
