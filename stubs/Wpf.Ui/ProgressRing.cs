// Stand-in for the Wpf.Ui control library (no package registry here serves it): its progress ring.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Wpf.Ui.Controls;

/// <summary>A three-quarter ring in the foreground colour, turning while the progress is indeterminate.</summary>
public class ProgressRing : Control
{
    private readonly RotateTransform turn = new();
    private bool indeterminate;

    public ProgressRing()
    {
        RenderTransformOrigin = new Point(0.5, 0.5);
        RenderTransform = turn;
    }

    public bool IsIndeterminate
    {
        get => indeterminate;
        set
        {
            indeterminate = value;
            turn.BeginAnimation(RotateTransform.AngleProperty,
                value ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever } : null);
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        const double thickness = 3;
        double radius = (Math.Min(ActualWidth, ActualHeight) - thickness) / 2;
        if (radius <= 0)
        {
            return;
        }
        double x = ActualWidth / 2, y = ActualHeight / 2;
        var arc = new StreamGeometry();
        using (StreamGeometryContext context = arc.Open())
        {
            // From the top clockwise round to the left.
            context.BeginFigure(new Point(x, y - radius), false, false);
            context.ArcTo(new Point(x - radius, y), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
        }
        drawingContext.DrawGeometry(null, new Pen(Foreground, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, arc);
    }
}
