/*
 * Draws a song's waveform as a mirrored peak outline inside a rounded well, with a playhead, a
 * loop or selection region, two locator handles, and a scrub strip below that holds a grip.
 * Drawing is split across three DrawingVisual children: the waveform layer is rebuilt only when
 * the peaks, zoom, scroll, width or DPI change, and its bright "played" copy is revealed by
 * resizing one clip rectangle. The overlay is redrawn on every render. Zoom and Scroll map the
 * visible window onto fractions of the song's duration, and drawing and mouse hit-testing both use
 * that mapping. A mouse press picks one drag target; moves and the release then turn it into
 * SetPassage, SetLocator or Seek calls on the model, or into Scroll changes and the Panned,
 * Scrubbing and ZoomGesture events.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using StemCellResearch.Models;

namespace StemCellResearch.Controls;

public sealed class SongWaveformView : FrameworkElement
{
    /// <summary>
    /// WaveHeight and StripHeight stack into the control's fixed height; MaxZoom is the upper clamp
    /// in SetView, and Lookahead is passed to the model's DisplayPlayhead.
    /// </summary>
    public const double WaveHeight = 230, StripHeight = 20, MaxZoom = 1024;
    const double HandleWidth = 22, HandleHeight = 24;
    public const double Lookahead = 0.02;
    static readonly Brush WellBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x59, 0, 0, 0)));
    static readonly Brush MidBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)));
    static readonly Brush StripBrush = Frozen(new SolidColorBrush(Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF)));
    static readonly Brush Played = Frozen(new SolidColorBrush(Color.FromRgb(0xA6, 0x75, 0xFF)));
    static readonly Brush Unplayed = Frozen(new SolidColorBrush(Color.FromArgb(0x8C, 0xA6, 0x75, 0xFF)));
    static readonly Brush SelectFill = Frozen(new SolidColorBrush(Color.FromArgb(0x2B, 0x00, 0xFF, 0xFF)));
    static readonly Brush LoopFill = Frozen(new SolidColorBrush(Color.FromArgb(0x1A, 0x00, 0xFF, 0x00)));
    static readonly Brush Glow = Frozen(new SolidColorBrush(Color.FromArgb(0x40, 0xFF, 0xFF, 0xFF)));
    static readonly Brush BusyText = Frozen(new SolidColorBrush(Color.FromArgb(0x99, 0xEB, 0xEB, 0xF5)));
    static readonly Pen SelectPen = FrozenPen(new Pen(Brushes.Cyan, 1) { DashStyle = new DashStyle(new[] { 5.0, 3.0 }, 0) });
    static readonly Brush Green = Frozen(new SolidColorBrush(Color.FromRgb(0x34, 0xC7, 0x59)));
    static readonly Brush Orange = Frozen(new SolidColorBrush(Color.FromRgb(0xFF, 0x9F, 0x0A)));
    static readonly Pen HandleLinePen = FrozenPen(new Pen(Brushes.Black, 1.4));
    static readonly Typeface IconFace = new("Segoe Fluent Icons, Segoe MDL2 Assets");
    static readonly Typeface TextFace = new("Segoe UI Variable Text, Segoe UI");

    /// <summary>
    /// Each helper freezes its argument and returns the same object, so it can be used inline in
    /// the static initializers above; a frozen brush or pen can no longer be modified.
    /// </summary>
    static Brush Frozen(Brush b) { b.Freeze(); return b; }
    static Pen FrozenPen(Pen p) { p.Freeze(); return p; }

    public SongModel? Model
    {
        get => _model;
        // Moves the PropertyChanged subscription from the old model to the new one, so a replaced
        // model stops triggering redraws, then loads the new peaks; null loads an empty array.
        set
        {
            if (_model is not null) _model.PropertyChanged -= OnModelChanged;
            _model = value;
            if (_model is not null) _model.PropertyChanged += OnModelChanged;
            SetPeaks(_model?.Waveform ?? Array.Empty<float>());
        }
    }

    public double Zoom { get => _zoom; set => SetView(value, _scroll); }
    public double Scroll { get => _scroll; set => SetView(_zoom, value); }

    /// <summary>
    /// Zoom is clamped to [1, MaxZoom] and scroll to [0, 1]. Unchanged values return early so the
    /// waveform is not rebuilt; otherwise the wave is marked dirty, because its peaks depend on the
    /// visible window.
    /// </summary>
    public void SetView(double zoom, double scroll)
    {
        zoom = Math.Clamp(zoom, 1, MaxZoom);
        scroll = Math.Clamp(scroll, 0, 1);
        if (zoom == _zoom && scroll == _scroll) return;
        _zoom = zoom;
        _scroll = scroll;
        _waveDirty = true;
        InvalidateVisual();
    }

    public event Action<double>? Panned;
    public event Action<double?>? Scrubbing;
    public event Action<double>? ZoomGesture;

    /// <summary>
    /// Each coarse peak is the maximum of this many consecutive fine peaks.
    /// </summary>
    const int CoarseFactor = 32;

    /// <summary>
    /// Child order in GetVisualChild sets the z-order: the well and unplayed outline, then the same
    /// outline in the played colour clipped up to the playhead, then the overlay on top.
    /// </summary>
    readonly DrawingVisual _wave = new();
    readonly DrawingVisual _bright = new();
    readonly DrawingVisual _overlay = new();
    readonly RectangleGeometry _brightClip = new();
    RectangleGeometry? _wellClip;
    FormattedText? _arrow, _busy;

    SongModel? _model;
    bool _waveDirty = true;
    /// <summary>
    /// -1 never matches a real width or scale, so the first render always builds the wave.
    /// </summary>
    double _drawnWidth = -1, _drawnScale = -1;
    float[] _fine = Array.Empty<float>(), _coarse = Array.Empty<float>();
    double _scroll;
    /// <summary>
    /// While the grip is dragged, this fraction of the duration replaces the model's playhead in
    /// DisplayedTime.
    /// </summary>
    double? _seekPreview;
    double _zoom = 1;

    public SongWaveformView()
    {
        Height = WaveHeight + StripHeight;
        Focusable = false;
        ClipToBounds = true;
        Cursor = Cursors.Cross;
        // The clip is left unfrozen because RenderOverlay changes its Rect on every render, which
        // moves the played/unplayed boundary without rebuilding any geometry.
        _bright.Clip = _brightClip;
        AddVisualChild(_wave);
        AddVisualChild(_bright);
        AddVisualChild(_overlay);
    }

    protected override int VisualChildrenCount => 3;
    protected override Visual GetVisualChild(int index) => index switch { 0 => _wave, 1 => _bright, _ => _overlay };

    /// <summary>
    /// A Waveform change recomputes the peaks. The other listed properties, and an empty name, only
    /// invalidate, and OnRender rebuilds the wave only if it is dirty. SelectPassage also changes
    /// the cursor. Any other property is ignored.
    /// </summary>
    void OnModelChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(SongModel.Waveform): SetPeaks(_model?.Waveform ?? Array.Empty<float>()); break;
            case nameof(SongModel.Playhead):
            case nameof(SongModel.Duration):
            case nameof(SongModel.LoopStart):
            case nameof(SongModel.LoopEnd):
            case nameof(SongModel.LoopEnabled):
            case nameof(SongModel.Busy):
            case "":
                InvalidateVisual(); break;
            case nameof(SongModel.SelectPassage): UpdateCursor(); InvalidateVisual(); break;
        }
    }

    void SetPeaks(float[] fine)
    {
        // Only a new array instance triggers the reduction; the same instance returns at once.
        if (ReferenceEquals(fine, _fine)) return;
        _fine = fine;
        // Trailing fine values past the last full group are left out: 100 fine values give 3
        // coarse values covering indices 0–95. With fewer than 32 values the coarse array is
        // empty, and ColumnPeak then reads the fine data.
        int n = fine.Length / CoarseFactor;
        var coarse = new float[n];
        for (int i = 0; i < n; i++)
        {
            // The maximum starts at 0, so a group holding only negative values yields 0.
            float m = 0;
            int baseIdx = i * CoarseFactor;
            for (int j = 0; j < CoarseFactor; j++)
                if (fine[baseIdx + j] > m) m = fine[baseIdx + j];
            coarse[i] = m;
        }
        _coarse = coarse;
        _waveDirty = true;
        InvalidateVisual();
    }

    public void RefreshPlayhead() => InvalidateVisual();

    /// <summary>
    /// Span is the visible fraction of the song and Left is where it starts. For example, zoom 4
    /// with scroll 0.5 gives span 0.25 and left 0.5 × 0.75 = 0.375, so the view covers 0.375–0.625.
    /// </summary>
    double Span => 1 / _zoom;
    double Left => _scroll * (1 - Span);
    /// <summary>
    /// Maps a time to a pixel that may lie outside the view. With duration 200, time 100, zoom 4,
    /// scroll 0.5 and width 800: (0.5 − 0.375) / 0.25 × 800 = 400.
    /// </summary>
    double VisibleX(double time, double width) { return _model is null || _model.Duration <= 0 ? 0 : (time / _model.Duration - Left) / Span * width; }

    double? LocatorX(double time, double width)
    {
        if (_model is not { Duration: > 0 } || width <= 0) return null;
        double x = (time / _model.Duration - Left) * _zoom * width;
        // Times off-screen return null, so no marker or grip is drawn or hit. A tiny tolerance
        // followed by a clamp keeps a locator sitting exactly on an edge visible.
        return x < -0.00001 || x > width + 0.00001 ? null : Math.Min(width, Math.Max(0, x));
    }

    Rect? GripRect(double time, Size size)
    {
        if (LocatorX(time, size.Width) is not { } x) return null;
        double width = Math.Min(26, size.Width);
        // The grip is 26 wide (less on narrow controls) and 14 tall, inside the strip. It is
        // centred on x but pushed back inside: x = 5 gives a left edge of max(0, −8) = 0.
        return new Rect(Math.Min(Math.Max(0, x - width / 2), size.Width - width), size.Height - 17, width, 14);
    }

    void UpdateCursor() => Cursor = _model is not null && (_model.SelectPassage || _zoom > 1) ? Cursors.Hand : Cursors.Cross;

    protected override void OnRender(DrawingContext dc)
    {
        // A transparent fill over the whole area makes every point hit-testable for mouse input.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        double w = ActualWidth;
        if (w <= 0) return;
        // DPI scale is part of the cache check because the column count follows physical pixels.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        if (_waveDirty || w != _drawnWidth || scale != _drawnScale) RenderWave(w, scale);
        RenderOverlay(w);
    }

    void RenderWave(double width, double scale)
    {
        _waveDirty = false;
        _drawnWidth = width;
        _drawnScale = scale;
        // The rounded well clip is rebuilt for each width and shared by both wave layers and the
        // overlay.
        _wellClip = new RectangleGeometry(new Rect(0, 0, width, WaveHeight), 10, 10);
        _wellClip.Freeze();
        var peaks = BuildPeaks(width, scale);
        using (DrawingContext dc = _wave.RenderOpen())
        {
            dc.PushClip(_wellClip);
            dc.DrawRectangle(WellBrush, null, new Rect(0, 0, width, WaveHeight));
            dc.DrawRectangle(MidBrush, null, new Rect(0, WaveHeight / 2, width, 1));
            if (peaks is not null) dc.DrawGeometry(Unplayed, null, peaks);
            dc.Pop();
        }
        using (DrawingContext dc = _bright.RenderOpen())
            if (peaks is not null)
            {
                dc.PushClip(_wellClip);
                dc.DrawGeometry(Played, null, peaks);
                dc.Pop();
            }
    }

    // One clean mirrored outline above and below a flat rest line; peaks are computed only for the
    // columns being drawn, from the cached coarse reduction at overview zoom.
    StreamGeometry? BuildPeaks(double width, double scale)
    {
        if (_fine.Length == 0) return null;
        // One column per device pixel: width 800 at scale 1.5 gives 1200 columns.
        int columns = Math.Max(1, (int)Math.Ceiling(width * scale));
        double left = Left, span = Span, rest = WaveHeight / 2, amp = 202.4;
        double[] half = new double[columns];
        for (int i = 0; i < columns; i++)
        {
            double lf = left + (double)i / columns * span, rf = left + (double)(i + 1) / columns * span;
            // The peak is capped at 1 and scaled by amp, kept at least 1 px tall, and halved for
            // each side. A peak of 0.5 gives 101.2, so half is 50.6; silence gives half 0.5, so a
            // thin line stays visible.
            half[i] = Math.Max(1, Math.Min(1, ColumnPeak(lf, rf)) * amp) / 2;
        }
        double step = width / columns;
        var top = new List<Point>(columns + 2);
        var bottom = new List<Point>(columns + 2);
        // The top edge is collected right to left and then reversed. It runs from x = 0 through
        // each column midpoint to x = width, with edge points so the fill reaches both sides.
        top.Add(new Point(width, rest - half[columns - 1]));
        for (int i = columns - 1; i >= 0; i--) top.Add(new Point((i + 0.5) * step, rest - half[i]));
        top.Add(new Point(0, rest - half[0]));
        top.Reverse();
        // The bottom edge runs from width back to 0, so top and bottom together trace one outline.
        for (int i = columns - 1; i >= 0; i--) bottom.Add(new Point((i + 0.5) * step, rest + half[i]));
        bottom.Insert(0, new Point(width, rest + half[columns - 1]));
        bottom.Add(new Point(0, rest + half[0]));
        var geo = new StreamGeometry();
        using (StreamGeometryContext g = geo.Open())
        {
            // The first top point opens a filled, closed figure and is then removed so it is not
            // repeated; closing joins the bottom's x = 0 point back to it.
            g.BeginFigure(top[0], true, true);
            top.RemoveAt(0);
            g.PolyLineTo(top, false, false);
            g.PolyLineTo(bottom, false, false);
        }
        // Frozen because both wave layers draw the same geometry.
        geo.Freeze();
        return geo;
    }

    float ColumnPeak(double lf, double rf)
    {
        var data = _fine;
        // Once a column covers more than 64 fine samples, the coarse data is read instead. With
        // 100 000 samples and 1200 columns at zoom 1, each column covers about 83 samples, so
        // coarse is used; at zoom 4 it covers about 21, so fine is used.
        if ((rf - lf) * data.Length > 64 && _coarse.Length != 0) data = _coarse;
        int n = data.Length;
        // Start is clamped to the last index, and end to at least start + 1, so every column reads
        // at least one sample.
        int start = Math.Min(n - 1, Math.Max(0, (int)(lf * n)));
        int end = Math.Min(n, Math.Max(start + 1, (int)Math.Ceiling(rf * n)));
        float m = 0;
        for (int i = start; i < end; i++) if (data[i] > m) m = data[i];
        return m;
    }

    void RenderOverlay(double width)
    {
        SongModel? m = _model;
        double ppd = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        double px = m is { Duration: > 0 } ? VisibleX(DisplayedTime, width) : 0;
        // The clip width reveals the played copy up to the playhead pixel, clamped into the view.
        _brightClip.Rect = new Rect(0, 0, Math.Clamp(px, 0, width), WaveHeight);
        using DrawingContext dc = _overlay.RenderOpen();
        if (_wellClip is not null) dc.PushClip(_wellClip);
        if (m is { Duration: > 0 })
        {
            // The loop or selection range is clamped to the view and drawn only if it is still
            // wider than zero.
            double aStart = Math.Clamp(VisibleX(m.LoopStart, width), 0, width);
            double aEnd = Math.Clamp(VisibleX(m.LoopEnd, width), 0, width);
            if (aEnd > aStart)
            {
                var region = new Rect(aStart, 0, aEnd - aStart, WaveHeight);
                dc.DrawRectangle(m.SelectPassage ? SelectFill : LoopFill, null, region);
                if (m.SelectPassage && m.SelectedPassage is not null)
                    dc.DrawRectangle(null, SelectPen, new Rect(aStart + 0.5, 0.5, Math.Max(0, aEnd - aStart - 1), WaveHeight - 1));
            }
            if (px >= 0 && px <= width)
            {
                // The playhead bar is kept 2 px inside the right edge, with a 6-px glow behind it.
                double x = Math.Min(px, width - 2);
                dc.DrawRectangle(Glow, null, new Rect(x - 2, 0, 6, WaveHeight));
                dc.DrawRectangle(Brushes.White, null, new Rect(x, 0, 2, WaveHeight));
            }
            DrawMarker(dc, m.LoopStart, Green, width);
            DrawMarker(dc, m.LoopEnd, Orange, width);
        }
        else if (m?.Busy == true)
        {
            // The busy text is built once and cached, then centred in the well.
            _busy ??= new FormattedText("Reading the song…", System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, TextFace, 13, BusyText, ppd);
            dc.DrawText(_busy, new Point((width - _busy.Width) / 2, (WaveHeight - _busy.Height) / 2));
        }
        // The clip is popped before drawing the strip, which lies below the well.
        if (_wellClip is not null) dc.Pop();
        dc.DrawRoundedRectangle(StripBrush, null, new Rect(0, WaveHeight, width, StripHeight), 4, 4);
        // The grip appears only while the displayed time is inside the view.
        if (m is not null && GripRect(DisplayedTime, new Size(width, ActualHeight)) is { } grip)
        {
            dc.DrawRoundedRectangle(Brushes.White, null, grip, 7, 7);
            _arrow ??= new FormattedText("\uE8AB", System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, IconFace, 9, Brushes.Black, ppd);
            dc.DrawText(_arrow, new Point(grip.X + (grip.Width - _arrow.Width) / 2, grip.Y + (grip.Height - _arrow.Height) / 2));
        }
    }

    void DrawMarker(DrawingContext dc, double time, Brush color, double width)
    {
        if (LocatorX(time, width) is not { } x) return;
        // The 2-px locator line is clamped inside the view, while the handle is centred by
        // HandleCenter.
        dc.DrawRectangle(color, null, new Rect(Math.Max(0, Math.Min(width - 2, x - 1)), 0, 2, WaveHeight));
        double c = HandleCenter(x, width);
        var handle = new Rect(c - HandleWidth / 2, 0, HandleWidth, HandleHeight);
        dc.DrawRoundedRectangle(color, null, handle, 4, 4);
        // Draws three grip lines at −3.5, 0 and +3.5 px from the handle's vertical centre.
        for (int i = -1; i <= 1; i++)
            dc.DrawLine(HandleLinePen, new Point(c - 5, HandleHeight / 2 + i * 3.5), new Point(c + 5, HandleHeight / 2 + i * 3.5));
    }

    /// <summary>
    /// Keeps a full handle inside the control with a 1-px margin: at width 800 the centre stays
    /// within [12, 788].
    /// </summary>
    static double HandleCenter(double x, double width)
        => Math.Min(width - HandleWidth / 2 - 1, Math.Max(HandleWidth / 2 + 1, x));

    /// <summary>
    /// The inverse of VisibleX, clamped to [0, 1]. At width 800, zoom 4 and scroll 0.5, x = 400
    /// gives 0.375 + 0.5 / 4 = 0.5.
    /// </summary>
    double Fraction(double x)
    {
        var fine = Math.Min(1, Math.Max(0, x / Math.Max(1, ActualWidth)));
        return Math.Min(1, Math.Max(0, Left + fine / Math.Max(1, _zoom)));
    }

    /// <summary>
    /// Adding the grip offset keeps the grip from jumping under the pointer. At or beyond either
    /// edge the offset is dropped, so the view's ends can be reached.
    /// </summary>
    double ScrubFraction(double x) => Fraction(x > 0 && x < ActualWidth ? x + _gripOffset : x);

    enum Target { None, Seek, Pan, PanOrSeek, Start, End, Marquee }

    double _downX, _initialScroll, _initialTime, _anchorTime, _gripOffset;
    Target _target = Target.None;
    bool _dragged;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        SongModel? m = _model;
        if (m is null || m.Duration <= 0 || ActualWidth <= 0) return;
        Point p = e.GetPosition(this);
        _downX = p.X;
        _dragged = false;
        // Distance is measured to the clamped handle centre, where the handle is drawn. A locator
        // that is off-screen counts as infinitely far away.
        double Distance(double time) => LocatorX(time, ActualWidth) is { } x ? Math.Abs(_downX - HandleCenter(x, ActualWidth)) : double.PositiveInfinity;
        double dStart = Distance(m.LoopStart), dEnd = Distance(m.LoopEnd);
        _anchorTime = Fraction(_downX) * m.Duration;
        ModifierKeys mods = Keyboard.Modifiers;
        // A press in the strip counts only on the grip, inflated by 2 px; elsewhere nothing is
        // captured. Above the strip the checks run in order: Alt pans when zoomed, Shift starts a
        // marquee, a press near a handle in the top band drags the nearer handle, and otherwise it
        // is a marquee when selecting or unzoomed, else pan-or-seek.
        if (p.Y >= ActualHeight - StripHeight)
        {
            if (GripRect(DisplayedTime, new Size(ActualWidth, ActualHeight)) is not { } gripRect || !Rect.Inflate(gripRect, 2, 2).Contains(p))
            {
                _target = Target.None;
                return;
            }
            _target = Target.Seek;
            // The offset is the playhead's pixel minus the press position.
            _gripOffset = (m.Playhead / m.Duration - Left) * _zoom * ActualWidth - _downX;
            Preview(m.Playhead / m.Duration);
        }
        else if (_zoom > 1 && mods.HasFlag(ModifierKeys.Alt)) _target = Target.Pan;
        else if (mods.HasFlag(ModifierKeys.Shift)) _target = Target.Marquee;
        else if (p.Y <= HandleHeight && Math.Min(dStart, dEnd) <= HandleWidth / 2)
            _target = dStart <= dEnd ? Target.Start : Target.End;
        else _target = m.SelectPassage || _zoom <= 1 ? Target.Marquee : Target.PanOrSeek;
        // Only the Start and End targets read this value.
        _initialTime = _target == Target.Start ? m.LoopStart : m.LoopEnd;
        double span = Span;
        // Recovers scroll from Left: zoom 2 with Left 0.25 gives 0.25 / 0.5 = 0.5; unzoomed it is
        // 0.
        _initialScroll = span < 1 ? Left / (1 - span) : 0;
        // Capture keeps move and release events arriving when the pointer leaves the control.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_target == Target.None || e.LeftButton != MouseButtonState.Pressed) return;
        UpdateDrag(e.GetPosition(this).X);
    }

    void UpdateDrag(double x)
    {
        SongModel? m = _model;
        if (m is null || m.Duration <= 0) return;
        double delta = (x - _downX) / ActualWidth;
        double span = Span;
        // Moving 3 px or more marks the gesture as a drag for the rest of the press.
        if (Math.Abs(x - _downX) >= 3) _dragged = true;
        switch (_target)
        {
            case Target.Seek: Preview(ScrubFraction(x)); break;
            case Target.Marquee:
                // The marquee waits for a real drag, so a plain click does not set a passage.
                if (!_dragged) break;
                double time = Fraction(x) * m.Duration;
                m.SetPassage(Math.Min(_anchorTime, time), Math.Max(_anchorTime, time)); break;
            // Width fraction × span gives song fraction. With a locator at 50 of 200 (0.25), an
            // 80-px drag at width 800 and zoom 2 adds 0.1 × 0.5 = 0.05, giving 0.3.
            case Target.Start: m.SetLocator(true, Math.Min(Math.Max(0, _initialTime / m.Duration + delta * span), 1)); break;
            case Target.End: m.SetLocator(false, Math.Min(Math.Max(0, _initialTime / m.Duration + delta * span), 1)); break;
            case Target.Pan or Target.PanOrSeek:
                if (span < 1 && _dragged)
                {
                    // Dragging right shows earlier audio. At zoom 2 with scroll 0.5, an 80-px drag
                    // at width 800 gives 0.5 − 0.1 × 0.5 / 0.5 = 0.4.
                    double scroll = Math.Min(1, Math.Max(0, _initialScroll - delta * span / (1 - span)));
                    Scroll = scroll;
                    Panned?.Invoke(scroll);
                }
                break;
        }
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        Target target = _target;
        // The target is cleared before capture is released, so OnLostMouseCapture does not clear
        // the scrub preview before the seek below.
        _target = Target.None;
        ReleaseMouseCapture();
        SongModel? m = _model;
        if (m is null || m.Duration <= 0) return;
        double x = e.GetPosition(this).X;
        if (target == Target.Seek)
        {
            // Seeks first, then clears the preview so the display moves to the new playhead.
            m.Seek(ScrubFraction(x));
            Preview(null);
        }
        else if (_dragged || Math.Abs(x - _downX) >= 3)
        {
            // Replays the final position through UpdateDrag with the target restored, then clears
            // it again.
            _target = target;
            UpdateDrag(x);
            _target = Target.None;
        }
        else if (target is Target.PanOrSeek or Target.Marquee) m.Seek(Fraction(x));
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        // Losing capture any other way cancels a scrub preview without seeking.
        if (_target == Target.Seek) Preview(null);
        _target = Target.None;
    }

    void Preview(double? fraction)
    {
        _seekPreview = fraction;
        Scrubbing?.Invoke(fraction);
        InvalidateVisual();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_model is not { Duration: > 0 }) return;
        ModifierKeys mods = Keyboard.Modifiers;
        if (mods.HasFlag(ModifierKeys.Control))
        {
            // Sends a zoom factor of 2^(delta / 240); the usual 120-unit notch gives about 1.414,
            // and the view does not apply it itself.
            ZoomGesture?.Invoke(Math.Pow(2, e.Delta / 240.0));
            e.Handled = true;
        }
        else if (_zoom > 1 && mods.HasFlag(ModifierKeys.Shift))
        {
            PanBy(-e.Delta);
            e.Handled = true;
        }
    }

    public void PanBy(double pixels)
    {
        // Here span is the largest possible Left, 1 − 1/zoom, not the Span property. At zoom 2 it
        // is 0.5, and 120 px at width 800 moves Left by 120 / 800 / 2 = 0.075.
        double span = 1 - 1 / _zoom;
        if (span <= 0) return;
        double left = Math.Min(span, Math.Max(0, Left + pixels / ActualWidth / _zoom));
        Scroll = left / span;
        Panned?.Invoke(Scroll);
    }

    public void RefreshCursor() => UpdateCursor();

    /// <summary>
    /// An active scrub preview takes priority over the model's displayed playhead.
    /// </summary>
    public double DisplayedTime => _model is { } m
        ? (_seekPreview is { } preview ? preview * m.Duration : m.DisplayPlayhead(Lookahead)) : 0;
}
