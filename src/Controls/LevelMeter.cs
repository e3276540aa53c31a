using System.Windows;
using System.Windows.Media;

namespace StemCellResearch.Controls;

/// <summary>A horizontal level bar for one channel; Value runs from 0 to 1.</summary>
public sealed class LevelMeter : FrameworkElement
{
    static readonly Brush Track = Frozen(new SolidColorBrush(Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF)));

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(double),
        typeof(LevelMeter), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

    static Brush Frozen(Brush b) { b.Freeze(); return b; }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight, r = h / 2;
        dc.DrawRoundedRectangle(Track, null, new Rect(0, 0, w, h), r, r);
        double level = Math.Clamp(double.IsFinite(Value) ? Value : 0, 0, 1);
        // Near full scale the bar turns to the warning colour, as clipping is close.
        if (level > 0)
            dc.DrawRoundedRectangle(TryFindResource(level > 0.95 ? "Warning" : "Accent") as Brush ?? Brushes.White, null,
                new Rect(0, 0, Math.Max(h, w * level), h), r, r);
    }
}
