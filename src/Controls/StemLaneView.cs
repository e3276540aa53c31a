/*
 * Draws one stem's lane from the peak overview in Stems and turns mouse and key input into seek,
 * loop-set and loop-adjust calls on the mixer. The zoom, scroll, dragged loop and scrub position
 * are static, so every lane reads the same view; changing them raises ViewChanged or SharedChanged
 * for whoever redraws the lanes. Drawing is split into two layers: the waveform, rebuilt only on a
 * full render, and an overlay with loop and playhead that RefreshPlayhead can redraw alone. A
 * press picks a drag target, moves update the shared draft or scrub, and the release clears them
 * and commits to the mixer, while a lost capture clears them without committing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using StemCellResearch.Models;

namespace StemCellResearch.Controls;

/// <summary>
/// One stem's lane in the Studio Stem Mixer: its waveform in the stem's colour, the playhead and
/// the loop. A click or drag seeks every track; with Loop on, a drag marks the loop and the green
/// and orange handles move its edges. All lanes share one horizontal view.
/// </summary>
public sealed class StemLaneView : FrameworkElement
{
    /// <summary>
    /// At most this zoom the view still spans duration / 128 seconds.
    /// </summary>
    public const double MaxZoom = 128;
    /// <summary>
    /// Nudge is an arrow-key step in seconds (0.01 s, or 0.001 s with Alt, as FineMove scales both
    /// drags and nudges).
    /// </summary>
    const double HandleWidth = 14, HandleHeight = 14, FineMove = 0.1, Nudge = 0.01;
    static readonly Brush WellBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x59, 0, 0, 0)));
    static readonly Brush LoopFill = Frozen(new SolidColorBrush(Color.FromArgb(0x1A, 0x00, 0xFF, 0x00)));
    static readonly Brush LoopOffFill = Frozen(new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)));
    static readonly Brush Glow = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)));
    static readonly Brush Green = Frozen(new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)));
    static readonly Brush Orange = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A)));
    static readonly Brush ErrorText = Frozen(new SolidColorBrush(Color.FromArgb(0x99, 0xEB, 0xEB, 0xF5)));
    static readonly Typeface TextFace = new("Segoe UI Variable Text, Segoe UI");

    static Brush Frozen(Brush b) { b.Freeze(); return b; }

    // ---- The view every lane shares ----

    public static double Zoom { get; private set; } = 1;
    /// <summary>
    /// The time in seconds at the lanes' left edge.
    /// </summary>
    public static double ViewStart { get; private set; }

    /// <summary>The loop being dragged, before it is handed to the mixer.</summary>
    public static (double Start, double End)? DraftLoop { get; private set; }

    /// <summary>Where the playhead is being dragged to.</summary>
    public static double? ScrubSeconds { get; private set; }

    /// <summary>The zoom or the scroll changed.</summary>
    public static event Action? ViewChanged;

    /// <summary>The draft loop or the scrub position changed, which every lane shows.</summary>
    public static event Action? SharedChanged;

    /// <summary>Ctrl+wheel asked for this zoom factor.</summary>
    public static event Action<double>? ZoomGesture;

    /// <summary>
    /// Seconds visible across the lane, e.g. a 200 s song at zoom 4 shows 50 s.
    /// </summary>
    public static double ViewSpan(double duration) => duration / Zoom;

    public static void SetView(double zoom, double start, double duration)
    {
        zoom = Math.Clamp(double.IsFinite(zoom) ? zoom : 1, 1, MaxZoom);
        // Start is clamped so the view never runs past the end: 200 s at zoom 4 with start 180
        // becomes 150.
        start = duration > 0 && double.IsFinite(start) ? Math.Clamp(start, 0, duration - duration / zoom) : 0;
        // Only a real change raises ViewChanged, so repeated calls with the same view cause no
        // redraw.
        if (zoom == Zoom && start == ViewStart) return;
        Zoom = zoom;
        ViewStart = start;
        ViewChanged?.Invoke();
    }

    /// <summary>Zooms keeping the anchor where it is on screen, or centred if it is out of view.</summary>
    public static void ZoomAround(double zoom, double anchor, double duration)
    {
        if (duration <= 0) return;
        double span = ViewSpan(duration);
        // The fraction of the width where the anchor sits. With ViewStart 0, span 200 s and anchor
        // 50 s that is 0.25; at zoom 2 the new start is 50 - 0.25 × 100 = 25, so the anchor stays
        // a quarter across.
        double at = anchor >= ViewStart && anchor <= ViewStart + span ? (anchor - ViewStart) / span : 0.5;
        // Clamped first, so the start is computed with the zoom SetView will keep.
        zoom = Math.Clamp(zoom, 1, MaxZoom);
        SetView(zoom, anchor - at * duration / zoom, duration);
    }

    static void Scrub(double? seconds) { ScrubSeconds = seconds; SharedChanged?.Invoke(); }

    // ---- One lane ----

    public string StemName { get; init; } = "";
    public StemSeparation? Stems { get; init; }
    /// <summary>
    /// Invoked before a click, arrow key or wheel gesture is handled.
    /// </summary>
    public Action? OnInteract { get; init; }

    /// <summary>The playhead, in seconds.</summary>
    public double Time { get; set; }

    /// <summary>
    /// _wave is redrawn only from OnRender; _overlay also from RefreshPlayhead, so the playhead
    /// moves without retracing the waveform.
    /// </summary>
    readonly DrawingVisual _wave = new();
    readonly DrawingVisual _overlay = new();

    public StemLaneView()
    {
        Focusable = true;
        FocusVisualStyle = null;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        AddVisualChild(_wave);
        AddVisualChild(_overlay);
    }

    protected override int VisualChildrenCount => 2;
    protected override Visual GetVisualChild(int index) => index == 0 ? _wave : _overlay;

    StemMixer? Mixer => Stems?.Mixer;
    double Duration => Mixer?.Duration ?? 0;

    public void Redraw() => InvalidateVisual();

    public void RefreshPlayhead() => RenderOverlay();

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill makes the whole lane hit-testable, not only its drawn parts.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        RenderWave();
        RenderOverlay();
    }

    /// <summary>
    /// Off-view times give x below 0 or beyond the width; callers clamp or skip them. With
    /// ViewStart 25, span 100 and width 1000, time 75 maps to 500.
    /// </summary>
    double X(double time) => Duration <= 0 ? 0 : (time - ViewStart) / ViewSpan(Duration) * ActualWidth;
    /// <summary>
    /// Max(1, …) keeps a zero width from dividing by zero; the result stays within 0..Duration.
    /// </summary>
    double TimeAt(double x) => Math.Clamp(ViewStart + x / Math.Max(1, ActualWidth) * ViewSpan(Duration), 0, Duration);

    void RenderWave()
    {
        double w = ActualWidth, h = ActualHeight;
        using DrawingContext dc = _wave.RenderOpen();
        if (w <= 0 || h <= 0) return;
        dc.DrawRoundedRectangle(WellBrush, null, new Rect(0, 0, w, h), 6, 6);
        if (Stems is null) return;
        if (Stems.WaveformErrors.Contains(StemName) || !Stems.Overviews.TryGetValue(StemName, out var overview))
        {
            var text = new FormattedText(Stems.WaveformErrors.Contains(StemName) ? "Waveform unavailable" : "Loading…",
                System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, TextFace, 11, ErrorText,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(text, new Point(10, (h - text.Height) / 2));
            return;
        }
        if (overview.Peaks.Length == 0 || overview.Duration <= 0 || Duration <= 0) return;

        // One mirrored outline, a column per pixel; a silenced stem is drawn dimmed.
        int columns = Math.Max(1, (int)Math.Ceiling(w));
        double rest = h / 2, span = ViewSpan(Duration);
        var geometry = new StreamGeometry();
        using (StreamGeometryContext g = geometry.Open())
        {
            var top = new List<Point>(columns);
            var bottom = new List<Point>(columns);
            for (int i = 0; i < columns; i++)
            {
                // Each column covers t0..t1; b is at least a+1 so a column still reads one peak
                // when zoomed past the overview's resolution. With 1000 peaks over 200 s, column
                // 25.0–25.1 s reads peak 125 only.
                double t0 = ViewStart + i / (double)columns * span, t1 = ViewStart + (i + 1) / (double)columns * span;
                int a = (int)(t0 / overview.Duration * overview.Peaks.Length);
                int b = Math.Max(a + 1, (int)Math.Ceiling(t1 / overview.Duration * overview.Peaks.Length));
                float peak = 0;
                for (int j = Math.Max(0, a); j < Math.Min(b, overview.Peaks.Length); j++) peak = Math.Max(peak, overview.Peaks[j]);
                // The 0.5 floor keeps silence visible as a thin line; rest - 2 leaves a 2-pixel
                // margin.
                double half = Math.Max(0.5, peak * (rest - 2));
                top.Add(new Point(i + 0.5, rest - half));
                bottom.Add(new Point(i + 0.5, rest + half));
            }
            // The outline comes back along the bottom, right to left.
            bottom.Reverse();
            g.BeginFigure(top[0], true, true);
            g.PolyLineTo(top, false, false);
            g.PolyLineTo(bottom, false, false);
        }
        geometry.Freeze();
        // Mixer is not null here: Duration was checked above and is 0 without a mixer.
        dc.PushOpacity(Mixer!.OutputVolume(StemName) == 0 ? 0.25 : 0.85);
        dc.DrawGeometry(StemStyle.Color(StemName), null, geometry);
        dc.Pop();
    }

    void RenderOverlay()
    {
        double w = ActualWidth, h = ActualHeight;
        using DrawingContext dc = _overlay.RenderOpen();
        if (w <= 0 || Mixer is not { Duration: > 0 } mixer) return;
        // While dragging, the draft replaces the mixer's committed loop in every lane.
        if ((DraftLoop ?? mixer.LoopRange) is { } loop)
        {
            double a = Math.Clamp(X(loop.Start), 0, w), b = Math.Clamp(X(loop.End), 0, w);
            // A stored loop with looping off is shaded faintly and has no handles.
            bool on = DraftLoop is not null || mixer.LoopEnabled;
            if (b > a) dc.DrawRectangle(on ? LoopFill : LoopOffFill, null, new Rect(a, 0, b - a, h));
            if (on)
            {
                DrawHandle(dc, X(loop.Start), Green);
                DrawHandle(dc, X(loop.End), Orange);
            }
        }
        double x = X(ScrubSeconds ?? Time);
        if (x >= 0 && x <= w)
        {
            // Keeps the 2-pixel line inside the lane at its right edge.
            x = Math.Min(x, w - 2);
            dc.DrawRectangle(Glow, null, new Rect(x - 2, 0, 6, h));
            dc.DrawRectangle(Brushes.White, null, new Rect(x, 0, 2, h));
        }
    }

    void DrawHandle(DrawingContext dc, double x, Brush color)
    {
        if (x < -1 || x > ActualWidth + 1) return;
        dc.DrawRectangle(color, null, new Rect(Math.Clamp(x - 1, 0, ActualWidth - 2), 0, 2, ActualHeight));
        dc.DrawRoundedRectangle(color, null, new Rect(HandleCenter(x) - HandleWidth / 2, 0, HandleWidth, HandleHeight), 3, 3);
    }

    /// <summary>
    /// The hit test in OnMouseLeftButtonDown uses the same clamped centre, so a click finds the tab
    /// where it was drawn.
    /// </summary>
    double HandleCenter(double x) => Math.Clamp(x, HandleWidth / 2 + 1, ActualWidth - HandleWidth / 2 - 1);

    // ---- Mouse and keys ----

    enum Target { None, Seek, Mark, Start, End }

    /// <summary>
    /// Chosen on press and cleared on release or lost capture; None makes moves do nothing.
    /// </summary>
    Target _target;
    double _downX, _anchor;
    (double Start, double End) _initial;
    bool _dragged;
    /// <summary>
    /// Which edge the arrow keys move; it follows the last grabbed handle and starts on the end.
    /// </summary>
    bool _endIsActive = true;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (Mixer is not { Duration: > 0 } mixer || ActualWidth <= 0) return;
        OnInteract?.Invoke();
        Focus();
        Point p = e.GetPosition(this);
        _downX = p.X;
        _dragged = false;
        _anchor = TimeAt(p.X);
        // With looping on, a plain press marks a new loop, though a press without a drag still
        // seeks on release.
        _target = mixer.LoopEnabled ? Target.Mark : Target.Seek;
        // Only the top row of tabs grabs a handle, within 9 pixels of a tab's centre; the nearer
        // edge wins and a tie goes to End.
        if (mixer.LoopEnabled && mixer.LoopRange is { } loop && p.Y <= HandleHeight)
        {
            double dStart = Math.Abs(p.X - HandleCenter(X(loop.Start))), dEnd = Math.Abs(p.X - HandleCenter(X(loop.End)));
            if (Math.Min(dStart, dEnd) <= HandleWidth / 2 + 2)
            {
                _target = dStart < dEnd ? Target.Start : Target.End;
                _endIsActive = _target == Target.End;
                _initial = loop;
            }
        }
        if (_target == Target.Seek) Scrub(_anchor);
        // Capture keeps moves and the release coming when the pointer leaves the lane.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_target == Target.None || e.LeftButton != MouseButtonState.Pressed) return;
        double x = e.GetPosition(this).X;
        // Past 3 pixels the press counts as a drag for the rest of the gesture.
        if (Math.Abs(x - _downX) >= 3) _dragged = true;
        switch (_target)
        {
            case Target.Seek: Scrub(TimeAt(x)); break;
            case Target.Mark when _dragged: SetDraft((Math.Min(_anchor, TimeAt(x)), Math.Max(_anchor, TimeAt(x)))); break;
            case Target.Start or Target.End when _dragged: SetDraft(MovedEdges(x)); break;
        }
    }

    // Alt moves an edge a tenth as far as the mouse, for fine placement.
    (double, double) MovedEdges(double x)
    {
        // Measured from the press against _initial, not step by step: with width 1000 and span 100
        // s, 50 pixels moves an edge 5 s, or 0.5 s with Alt.
        double delta = (x - _downX) / ActualWidth * ViewSpan(Duration) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? FineMove : 1);
        // Each edge is clamped against the other's starting place, so the edges cannot cross.
        return _target == Target.Start
            ? (Math.Clamp(_initial.Start + delta, 0, _initial.End), _initial.End)
            : (_initial.Start, Math.Clamp(_initial.End + delta, _initial.Start, Duration));
    }

    static void SetDraft((double Start, double End)? loop) { DraftLoop = loop; SharedChanged?.Invoke(); }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        Target target = _target;
        // Cleared before ReleaseMouseCapture, so OnLostMouseCapture then sees None and returns.
        _target = Target.None;
        ReleaseMouseCapture();
        if (Mixer is not { Duration: > 0 } mixer || target == Target.None) return;
        double x = e.GetPosition(this).X;
        // Draft and scrub go first so the lanes fall back to the mixer's own state.
        SetDraft(null);
        Scrub(null);
        if (target == Target.Mark && _dragged) mixer.SetLoop(_anchor, TimeAt(x));
        else if (target is Target.Start or Target.End && _dragged)
        {
            var (start, end) = MovedEdges(x);
            mixer.AdjustLoop(start, end);
        }
        else if (target is Target.Seek or Target.Mark) mixer.Seek(TimeAt(x));
        e.Handled = true;
    }

    /// <summary>
    /// A capture lost in any other way abandons the drag without changing the mixer.
    /// </summary>
    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        if (_target == Target.None) return;
        _target = Target.None;
        SetDraft(null);
        Scrub(null);
    }

    /// <summary>The arrow keys nudge the loop's last moved edge; Alt nudges it finely.</summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
        // With Alt held WPF reports Key.System and puts the arrow in SystemKey, so Alt+arrow still
        // nudges.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key is not (Key.Left or Key.Right) || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)
            || Mixer is not { LoopEnabled: true, LoopRange: { } loop } mixer) return;
        OnInteract?.Invoke();
        // Left with Alt gives -0.001 s; the new edge goes to AdjustLoop unclamped.
        double step = (key == Key.Left ? -Nudge : Nudge) * (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt) ? FineMove : 1);
        if (_endIsActive) mixer.AdjustLoop(loop.Start, loop.End + step);
        else mixer.AdjustLoop(loop.Start + step, loop.End);
        e.Handled = true;
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (Duration <= 0) return;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            OnInteract?.Invoke();
            // The factor, not a zoom level, goes to the listener: a 120-unit notch gives 2^0.5 ≈
            // 1.41.
            ZoomGesture?.Invoke(Math.Pow(2, e.Delta / 240.0));
            e.Handled = true;
        }
        else if (Zoom > 1 && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
        {
            OnInteract?.Invoke();
            PanByPixels(-e.Delta);
            e.Handled = true;
        }
    }

    public void PanByPixels(double pixels)
    {
        if (ActualWidth <= 0) return;
        // Pixels become seconds at the current span; SetView stops the view at either end.
        SetView(Zoom, ViewStart + pixels / ActualWidth * ViewSpan(Duration), Duration);
    }
}
