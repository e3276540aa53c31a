/*
 * Draws a three-quarter ring and spins it by animating a rotation about the element's centre,
 * starting when the element becomes visible and stopping when it is hidden.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace StemCellResearch.Controls;

/// <summary>The small busy indicator: three quarters of a ring, turning while it is shown.</summary>
public sealed class Spinner : FrameworkElement
{
    readonly RotateTransform _turn = new();

    public Spinner()
    {
        RenderTransform = _turn;
        RenderTransformOrigin = new Point(0.5, 0.5);
        // Passing null removes the animation, so a hidden spinner does no frame work, and each
        // showing starts again from 0°.
        IsVisibleChanged += (_, _) => _turn.BeginAnimation(RotateTransform.AngleProperty, IsVisible
            ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // Inset by half the 2-unit pen so the stroke stays inside the bounds; a 20×20 element
        // gives r = 8.5.
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 1.5;
        if (r <= 0) return;
        var pen = new Pen(TryFindResource("Accent") as Brush ?? Brushes.White, 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        var arc = new StreamGeometry();
        using (StreamGeometryContext g = arc.Open())
        {
            g.BeginFigure(new Point(c.X + r, c.Y), false, false);
            // From the rightmost point clockwise to the top is a 270° sweep, hence isLargeArc is
            // true.
            g.ArcTo(new Point(c.X, c.Y - r), new Size(r, r), 0, true, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(null, pen, arc);
    }
}
