using System.Windows;
using System.Windows.Media;
using StemCellResearch.Models;

namespace StemCellResearch.Controls;

/// <summary>A stem's instrument icon (<see cref="StemStyle.IconPath"/>), drawn in its colour.</summary>
public sealed class StemIcon : FrameworkElement
{
    readonly Geometry _icon;
    readonly Pen _pen;

    public StemIcon(string name)
    {
        Width = Height = 18;
        VerticalAlignment = VerticalAlignment.Center;
        _icon = Geometry.Parse(StemStyle.IconPath(name));
        _pen = new Pen(StemStyle.Color(name), 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        _pen.Freeze();
    }

    // The paths are drawn on a 24-unit grid.
    protected override void OnRender(DrawingContext dc)
    {
        dc.PushTransform(new ScaleTransform(ActualWidth / 24, ActualHeight / 24));
        dc.DrawGeometry(null, _pen, _icon);
        dc.Pop();
    }
}
