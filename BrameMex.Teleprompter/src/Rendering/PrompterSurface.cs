using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;
using Immutable = Avalonia.Media.Immutable;

namespace BrameMex.Teleprompter.Rendering
{
    /// <summary>
    /// The teleprompter's picture. It is one control that draws the script, carried upward past a reading line.
    /// Everything else (reading line, fades, camera mark, overlays, countdown) is painted over it.
    /// </summary>
    /// <remarks>
    /// Scrolling: each paragraph's block is a visual inside one scrolling layer. Scrolling only changes that
    /// layer's shift, so no paragraph is redrawn while the script moves. Paragraphs too far from the window
    /// are simply absent from the layer, so a long script does not mean one visual per paragraph.
    /// </remarks>
    public sealed class PrompterSurface : Control
    {
        public PrompterSurface()
        {
            // The overlay is added after the content, so it draws above the scrolling text and
            // both paint layers.
            _overlay = new PaintLayer(DrawOverlay);
            _marks = new PaintLayer(DrawMarks);
            _labels = new PaintLayer(DrawLabels);
            _content.Add(_marks, -1);
            _content.Add(_labels, -1);
            VisualChildren.Add(_content);
            VisualChildren.Add(_overlay);
            ClipToBounds = true;
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
        }

        public PrompterLayout? Layout { get; private set; }

        /// <summary>Where scrolling has carried the top edge of the window, in script pixels.</summary>
        public double Position { get; private set; }

        /// <summary>Whether this surface is the preview rather than the prompter itself.</summary>
        public bool IsPreview { get; init; }

        /// <summary>Raised after every (re)layout, so the host can settle the scroll position before it shows.</summary>
        public event Action<PrompterSurface>? Relaid;

        /// <summary>The size the control is currently laid out at.</summary>
        public Size RenderSize => Bounds.Size;

        public void Configure(ScriptDocument doc, LookSettings look, IReadOnlyDictionary<TextClass, ClassView> filters,
            bool hideStruck, PrompterMode mode, SlideUnit unit)
        {
            (_doc, _look, _filters, _hideStruck, _mode, _slideUnit) = (doc, look, filters, hideStruck, mode, unit);
            // Only the flag is set here. The layout is rebuilt on the next EnsureLayout call, not
            // now.
            _dirty = true;
            InvalidateVisual();
            _overlay.InvalidateVisual();
        }

        /// <summary>Recomputes the layout if the inputs or the surface size changed; returns whether it did.</summary>
        public bool EnsureLayout()
        {
            var size = RenderSize;
            // Below 10 px in either direction nothing is built, and any existing Layout is kept as
            // it is.
            if (size.Width < 10 || size.Height < 10) return false;
            if (!_dirty && Layout != null && size == _laidFor) return false;

            Layout = PrompterLayout.Build(_doc, _look, _filters, _hideStruck, size.Width, size.Height, _mode, _slideUnit);
            _laidFor = size;
            _dirty = false;

            // The two paint layers survive the clear. Emptying _attached and setting
            // _attachedAround to NaN makes the next ScrollTo rebuild the set against the new
            // layout's blocks.
            _content.Clear(_marks, _labels);        // re-added attached visuals will create fresh ones
            // The extra window height on each side lets the text scroll past both its first and
            // last line.
            _content.ContentHeight = Layout.Height + size.Height * 2; // overscroll either side
            _content.InvalidateArrange();
            _attached.Clear();
            _attachedAround = double.NaN;
            InvalidateVisual();
            _overlay.InvalidateVisual();
            _marks.InvalidateVisual();
            _labels.InvalidateVisual();
            Relaid?.Invoke(this);
            return true;
        }

        /// <summary>
        /// Moves the window over the text so that the given script y-coordinate sits at the reading line.
        /// A plain move: its cost does not depend on how far it moves.
        /// </summary>
        public void ScrollTo(double y)
        {
            if (Layout is null) return;
            Position = y;
            // The shift places script coordinate y at the reading line. With ReadingLineY 300 and
            // y 5000, the layer moves up by 4700.
            _content.Shift = Layout.ReadingLineY - y;
            var window = Layout.ViewportHeight;
            // Re-check which paragraphs should be built only when the view has moved a noticeable fraction
            // of a window — building visuals on every frame to find no change is the waste to avoid.
            if (double.IsNaN(_attachedAround) || Math.Abs(y - _attachedAround) > window * 0.25)
                Attach(y);
        }

        public void ScrollToAnchor((int Block, double Fraction) anchor)
        {
            if (Layout != null) ScrollTo(Layout.YAt(anchor.Block, anchor.Fraction));
        }

        /// <summary>Makes the visuals for exactly the paragraphs that are on (or adjacent to) screen, and drops the rest.</summary>
        void Attach(double y)
        {
            var layout = Layout!;
            // The window's top edge sits at y - ReadingLineY, so this keeps one full window above
            // it and one below it. For example, with ReadingLineY 300, viewport 1000 and y 5000,
            // the window spans 4700–5700 and blocks touching 3700–6700 are kept.
            double top = y - layout.ReadingLineY - layout.ViewportHeight, bottom = y - layout.ReadingLineY + layout.ViewportHeight * 2;
            foreach (var block in layout.Blocks)
            {
                bool wanted = (block.Visible || block.IsBreak) && block.Top + block.Height >= top && block.Top <= bottom;
                if (wanted && !_attached.Contains(block))
                {
                    _content.Add(layout.VisualFor(block), _content.Count - 2); // below both paint layers
                    _attached.Add(block);
                }
                else if (!wanted && _attached.Contains(block))
                {
                    var visual = block.Visual;
                    // A block whose Visual is null is left in _attached, so it stays counted until
                    // the next relayout clears the set.
                    if (visual != null) { _content.Remove(visual); _attached.Remove(block); }
                }
            }
            _attachedAround = y;
        }

        /// <summary>Paragraph visuals currently in the scene — bounded by the window, not the script.</summary>
        public int AttachedCount => _attached.Count;

        readonly ScrollLayer _content = new();
        readonly PaintLayer _overlay;
        readonly PaintLayer _marks;
        readonly PaintLayer _labels;
        int _marksVersion = -1;
        PrompterLayout? _marksLayout;
        TakeCheck? _take;
        bool _hideStruck;
        PrompterMode _mode;
        SlideUnit _slideUnit;
        Size _laidFor;
        bool _dirty = true;
        ScriptDocument _doc = ScriptDocument.Empty;
        LookSettings _look = new();
        IReadOnlyDictionary<TextClass, ClassView> _filters = PrompterSettings.DefaultPrompterFilters();
        OverlayState _overlayState = new();
        readonly HashSet<LaidBlock> _attached = new();
        double _attachedAround = double.NaN;

        /// <summary>
        /// What to show of the run just said. The marks are redrawn only when the take, its version or the
        /// layout changes.
        /// </summary>
        public void ShowMarks(TakeCheck? take)
        {
            var layout = Layout;
            int version = take?.Version ?? -1;
            // All three must match to skip the repaint. A new take object with the same version
            // number still triggers a redraw.
            if (ReferenceEquals(layout, _marksLayout) && version == _marksVersion && ReferenceEquals(take, _take)) return;
            _marksLayout = layout; _marksVersion = version; _take = take;
            _marks.InvalidateVisual();
            _labels.InvalidateVisual();
        }

        bool MarksShown(out TakeCheck take, out PrompterLayout layout)
        {
            // Both out values are filled before the check. Callers must not use them when this
            // returns false, because they may be null.
            take = _take!; layout = Layout!;
            // Marks are drawn only when the take has exactly one verdict per word of the laid-out
            // document. A take checked against a different word list draws nothing rather than
            // marking the wrong words.
            return _take != null && Layout != null && _take.Count == Layout.Document.Words.Count;
        }

        void DrawMarks(DrawingContext dc)
        {
            if (!MarksShown(out var take, out var layout)) return;
            var skipped = new List<Rect>();
            void FlushSkipped()
            {
                // One box per line rather than one for the whole skipped run: a run that wraps onto the
                // next line would otherwise cover the gap between the lines.
                foreach (var line in skipped.GroupBy(r => Math.Round(r.Top)))
                {
                    var box = new Rect(line.Min(r => r.Left), line.Key,
                        line.Max(r => r.Right) - line.Min(r => r.Left), line.Max(r => r.Height));
                    dc.DrawRectangle(MissedBack, null, box);
                    dc.DrawRectangle(MissedBrush, null, Under(box));
                }
                skipped.Clear();
            }
            for (int i = 0; i < take.Count; i++)
            {
                var v = take[i];
                // Current, pending and unflagged words end any open skipped run, so a skipped box
                // never bridges a word that was spoken.
                if (v is WordVerdict.Current or WordVerdict.Pending || !take.Flagged(i)) { FlushSkipped(); continue; }
                var geometry = layout.WordGeometry(i);
                // A word with no geometry or zero width also ends the run, because its position is
                // unknown.
                if (geometry is null || geometry.Bounds.Width <= 0) { FlushSkipped(); continue; }

                var box = geometry.Bounds;
                if (v == WordVerdict.Missed) { skipped.Add(box); continue; }
                FlushSkipped();

                if (v == WordVerdict.Misread)
                { dc.DrawRectangle(ChangedBack, null, box); dc.DrawRectangle(ChangedBrush, null, Under(box)); continue; }

                // Any other verdict reads as a dotted underline.
                double dot = Under(box).Height, x = box.Left;
                // Each dash is 1.5 underline heights long and each step is 3. For a 40 px word,
                // the underline is 2.8 px, dashes are 4.2 px and they repeat every 8.4 px. The
                // last dash is cut at the word's right edge.
                while (x < box.Right)
                {
                    dc.DrawRectangle(UnclearBrush, null, new Rect(x, box.Bottom - dot, Math.Min(dot * 1.5, box.Right - x), dot));
                    x += dot * 3;
                }
            }
            FlushSkipped();
        }

        /// <summary>
        /// What was heard, drawn just above each flagged misread word.
        /// </summary>
        void DrawLabels(DrawingContext dc)
        {
            if (!MarksShown(out var take, out var layout)) return;
            var background = new Immutable.ImmutableSolidColorBrush(
                PrompterLayout.WithAlpha(PrompterLayout.ParseColor(_look.Background), 225));
            for (int i = 0; i < take.Count; i++)
            {
                if (take[i] != WordVerdict.Misread || !take.Flagged(i)) continue;
                var geometry = layout.WordGeometry(i);
                if (geometry is null || geometry.Bounds.Width <= 0) continue;
                if (take.HeardAt(i) is not { Length: > 0 } heard) continue;
                var word = geometry.Bounds;
                var label = new FormattedText("said: " + heard, System.Globalization.CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight, UiSemibold, Math.Max(9.0, word.Height * 0.3), ChangedBrush);
                double pad = label.Height * 0.15;
                // Starting 0.8 label heights above the word's top lets the label overlap the
                // word's top slightly, keeping it close to the word it belongs to.
                var at = new Point(word.Left, word.Top - label.Height * 0.8);
                dc.DrawRectangle(background, null, new Rect(at.X - pad, at.Y, label.Width + pad * 2, label.Height),
                    pad, pad);
                dc.DrawText(label, at);
            }
        }

        static Rect Under(Rect b)
        {
            // The underline is 7% of the box height but never thinner than 2 px. A 20 px word gets
            // 2 px and a 60 px word gets 4.2 px.
            double k = Math.Max(2, b.Height * 0.07);
            return new Rect(b.Left, b.Bottom - k, b.Width, k);
        }

        public OverlayState Overlay
        {
            get => _overlayState;
            set { if (value == _overlayState) return; _overlayState = value; _overlay.InvalidateVisual(); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Never grow to the content: this is a fill-the-screen control.
            var size = new Size(double.IsInfinity(availableSize.Width) ? 1024 : availableSize.Width,
                                double.IsInfinity(availableSize.Height) ? 600 : availableSize.Height);
            _content.Measure(size);
            _overlay.Measure(size);
            return size;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // A size change only marks the layout stale. EnsureLayout does the rebuild.
            if (finalSize != _laidFor) _dirty = true;
            _content.Arrange(new Rect(finalSize));
            _overlay.Arrange(new Rect(finalSize));
            return finalSize;
        }

        public override void Render(DrawingContext dc)
        {
            var rect = new Rect(RenderSize);
            dc.DrawRectangle(new Immutable.ImmutableSolidColorBrush(PrompterLayout.ParseColor(_look.Background)), null, rect);
            if (BackgroundImage() is { } picture)
                dc.DrawRectangle(picture, null, rect);
        }

        /// <remarks>
        /// Loaded once and kept until the chosen file changes. A missing or unreadable file falls back to the
        /// plain colour.
        /// </remarks>
        Bitmap? _image;
        string _imagePath = "";

        IBrush? BackgroundImage()
        {
            string path = _look.BackgroundImage;
            // Without a usable path, the cached bitmap is kept and the plain colour shows.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            if (_image is null || _imagePath != path)
            {
                // The old bitmap is disposed before loading the new one. A load failure is logged,
                // and the plain colour is used.
                try { _image?.Dispose(); _image = new Bitmap(path); _imagePath = path; }
                catch (Exception ex) { AppLog.Error("background picture " + path, ex); _imagePath = path; _image = null; return null; }
            }
            // Filling rather than fitting: it sits behind the text, and a letterboxed remainder around a
            // non-matching aspect ratio would just be the plain colour with extra steps.
            return new ImageBrush(_image) { Stretch = Stretch.UniformToFill, Opacity = _look.BackgroundImageOpacity };
        }

        /// <summary>A flat colour brush.</summary>
        static IBrush Solid(Color c) => new Immutable.ImmutableSolidColorBrush(c);

        static LinearGradientBrush Vertical(params (Color Color, double At)[] stops)
        {
            var brush = new LinearGradientBrush { StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative) };
            foreach (var stop in stops) brush.GradientStops.Add(new GradientStop(stop.Color, stop.At));
            return brush;
        }

        /// <remarks>
        /// Everything that changes moment to moment — the reading line, the countdown digit, the progress
        /// bar, the blackout — lives here, so the document layer can stay still while these change.
        /// </remarks>
        void DrawOverlay(DrawingContext dc)
        {
            double w = RenderSize.Width, h = RenderSize.Height;
            if (w < 2 || h < 2) return;
            var look = _look;
            var state = _overlayState;
            var background = PrompterLayout.ParseColor(look.Background);
            double line = Layout?.LineHeight ?? look.FontSize * look.LineSpacing;
            double lineY = h * look.ReadingLinePosition;

            // Slides are for listening: nothing stands over them except what was asked for below.
            bool slides = _mode == PrompterMode.Slides;

            // Dim read: a soft page above the reading line, so what is left to say is what stays lit.
            if (!slides && look.DimRead)
            {
                // Dimming stops 0.15 lines above the reading line. If that falls at or above the
                // top, nothing is drawn.
                double cutoff = Math.Max(0, lineY - line * 0.15);
                // Alpha is the complement of the opacity setting. A setting of 0.4 gives 153, and
                // a setting of 1 gives 0, which leaves the text undimmed.
                byte alpha = (byte)(255 * (1 - look.DimReadOpacity));
                var gradient = Vertical(
                    (PrompterLayout.WithAlpha(background, alpha), 0),
                    (PrompterLayout.WithAlpha(background, alpha), Math.Max(0, 1 - line * 0.6 / Math.Max(1, cutoff))),
                    (PrompterLayout.WithAlpha(background, 0), 1));
                if (cutoff > 0) dc.DrawRectangle(gradient, null, new Rect(0, 0, w, cutoff));
            }

            // Edge fades: the text softens toward the top and bottom edges instead of being cut off.
            if (look.FadeEdges && !slides)
            {
                // The fade is 1.5 lines deep, capped at 12% of the height. The top fade below uses
                // only 60% of that, so the text above the reading line stays more visible.
                double fade = Math.Min(h * 0.12, line * 1.5);
                dc.DrawRectangle(Vertical((PrompterLayout.WithAlpha(background, 255), 0), (PrompterLayout.WithAlpha(background, 0), 1)),
                    null, new Rect(0, 0, w, fade * 0.6));
                dc.DrawRectangle(Vertical((PrompterLayout.WithAlpha(background, 0), 0), (PrompterLayout.WithAlpha(background, 255), 1)),
                    null, new Rect(0, h - fade, w, fade));
            }

            if (!slides && state.ShowReadingLine && look.ReadingLine && look.ReadingLineStyle != MarkerStyle.Off)
                DrawReadingLine(dc, look, w, lineY + line / 2, line);

            if (state.ShowCameraMark) DrawCameraMark(dc, look, w, h);

            // A negative progress value hides the bar. Other values are clamped to 0–1 of the
            // width.
            if (look.ShowProgress && state.Progress >= 0)
                dc.DrawRectangle(Solid(Color.FromArgb(150, 128, 128, 128)), null,
                    new Rect(0, h - 4, w * Math.Clamp(state.Progress, 0, 1), 4));

            if (!string.IsNullOrEmpty(state.CornerText)) DrawCorner(dc, look, w, h, state.CornerText);
            if (!string.IsNullOrEmpty(state.Banner)) DrawBanner(dc, w, h, state.Banner);
            // The countdown is drawn after the corner text and banner, so its backing dims them
            // too.
            if (state.Countdown > 0) DrawCountdown(dc, look, w, h, state.Countdown);
            // Blackout is drawn last, so it covers everything else, including the countdown.
            if (state.Blackout) dc.DrawRectangle(Brushes.Black, null, new Rect(0, 0, w, h));
        }

        static void DrawReadingLine(DrawingContext dc, LookSettings look, double w, double y, double line)
        {
            var color = PrompterLayout.ParseColor(look.ReadingLineColor);
            switch (look.ReadingLineStyle)
            {
                case MarkerStyle.Arrows:
                    // Arrow height follows the line height, clamped to between 8 and 60 px.
                    double h = Math.Clamp(line * 0.35, 8, 60);
                    // The margins are percentages. With w 1000 and the smaller margin at 10,
                    // arrows sit 35 px in from each edge, and never closer than 2 px.
                    double x = Math.Max(2, w * Math.Min(look.MarginLeft, look.MarginRight) / 100 * 0.35);
                    var arrows = new StreamGeometry();
                    using (var g = arrows.Open())
                    {
                        g.BeginFigure(new Point(x, y - h / 2), true); g.LineTo(new Point(x + h * 0.8, y)); g.LineTo(new Point(x, y + h / 2)); g.EndFigure(true);
                        g.BeginFigure(new Point(w - x, y - h / 2), true); g.LineTo(new Point(w - x - h * 0.8, y)); g.LineTo(new Point(w - x, y + h / 2)); g.EndFigure(true);
                    }
                    dc.DrawGeometry(Solid(color), null, arrows);
                    break;
                case MarkerStyle.Line:
                    // The thin rule sits just under the line's centre, at 48% of a line below it,
                    // and is at least 1.5 px thick.
                    dc.DrawRectangle(Solid(PrompterLayout.WithAlpha(color, 170)), null, new Rect(0, y + line * 0.48, w, Math.Max(1.5, line * 0.03)));
                    break;
                case MarkerStyle.Band:
                    dc.DrawRectangle(Solid(PrompterLayout.WithAlpha(color, 45)), null, new Rect(0, y - line / 2, w, line));
                    break;
            }
        }

        /// <summary>
        /// The camera mark: a marker of the chosen shape, colour, opacity and size at a relative spot on the surface.
        /// </summary>
        static void DrawCameraMark(DrawingContext dc, LookSettings look, double w, double h)
        {
            var c = PrompterLayout.WithAlpha(PrompterLayout.ParseColor(look.CameraMarkColor), (byte)(255 * look.CameraMarkOpacity));
            var brush = Solid(c);
            // Stroke width is a twelfth of the mark size, at least 2 px.
            var pen = new Immutable.ImmutablePen(new Immutable.ImmutableSolidColorBrush(c), Math.Max(2, look.CameraMarkSize / 12));
            // CameraMarkX and CameraMarkY are fractions of the surface, so 0.5 and 0.5 is the
            // centre.
            double cx = w * look.CameraMarkX, cy = h * look.CameraMarkY, half = look.CameraMarkSize / 2;
            switch (look.CameraMarkShape)
            {
                case CameraMarkShape.Crosshair:
                    dc.DrawLine(pen, new Point(cx - half, cy), new Point(cx - half * 0.3, cy));
                    dc.DrawLine(pen, new Point(cx + half * 0.3, cy), new Point(cx + half, cy));
                    dc.DrawLine(pen, new Point(cx, cy - half), new Point(cx, cy - half * 0.3));
                    dc.DrawLine(pen, new Point(cx, cy + half * 0.3), new Point(cx, cy + half));
                    dc.DrawEllipse(brush, null, new Point(cx, cy), half * 0.12, half * 0.12);
                    break;
                case CameraMarkShape.Circle:
                    dc.DrawEllipse(null, pen, new Point(cx, cy), half, half);
                    break;
                case CameraMarkShape.Dot:
                    dc.DrawEllipse(brush, null, new Point(cx, cy), half * 0.5, half * 0.5);
                    break;
                case CameraMarkShape.Square:
                    dc.DrawRectangle(null, pen, new Rect(cx - half, cy - half, half * 2, half * 2));
                    break;
                case CameraMarkShape.Frame:
                    // Four corner brackets, like a camera's focus frame: less in the way of the light.
                    double arm = half * 0.45;
                    // Each sign pair picks a corner. Subtracting the sign points both arms back
                    // toward the centre.
                    foreach (var (sx, sy) in new (int X, int Y)[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
                    {
                        var corner = new Point(cx + sx * half, cy + sy * half);
                        dc.DrawLine(pen, corner, new Point(corner.X - sx * arm, corner.Y));
                        dc.DrawLine(pen, corner, new Point(corner.X, corner.Y - sy * arm));
                    }
                    break;
            }
        }

        static void DrawCorner(DrawingContext dc, LookSettings look, double w, double h, string text)
        {
            bool right = look.OverlayCorner is OverlayCorner.TopRight or OverlayCorner.BottomRight;
            var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                UiSemibold, look.OverlaySize, Solid(Color.FromArgb(230, 235, 240, 245))) { TextAlignment = right ? TextAlignment.Right : TextAlignment.Left };
            double pad = look.OverlaySize * 0.45;
            double boxW = label.Width + pad * 2, boxH = label.Height + pad * 1.4;
            double x = right ? w - boxW - pad : pad;
            // The extra 6 px on bottom corners keeps the box clear of the 4 px progress bar.
            double y = look.OverlayCorner is OverlayCorner.BottomLeft or OverlayCorner.BottomRight ? h - boxH - pad - 6 : pad;
            dc.DrawRectangle(Solid(Color.FromArgb(150, 20, 24, 30)), null, new Rect(x, y, boxW, boxH), pad * 0.6, pad * 0.6);
            dc.DrawText(label, new Point(x + pad, y + pad * 0.7));
        }

        static void DrawBanner(DrawingContext dc, double w, double h, string text)
        {
            double size = Math.Clamp(h * 0.035, 12, 36);
            var label = new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                UiNormal, size, Solid(Color.FromArgb(220, 235, 240, 245)));
            double boxH = label.Height + size * 0.6;
            // The band sits 4 px up, above the progress bar.
            dc.DrawRectangle(Solid(Color.FromArgb(140, 20, 24, 30)), null, new Rect(0, h - boxH - 4, w, boxH));
            dc.DrawText(label, new Point((w - label.Width) / 2, h - boxH - 4 + size * 0.3));
        }

        static void DrawCountdown(DrawingContext dc, LookSettings look, double w, double h, int n)
        {
            // The ring radius is 22% of the shorter side, so it fits on any aspect ratio.
            double size = Math.Min(w, h) * 0.22;
            var background = PrompterLayout.ParseColor(look.Background);
            dc.DrawRectangle(Solid(PrompterLayout.WithAlpha(background, 170)), null, new Rect(0, 0, w, h));
            dc.DrawEllipse(null, new Immutable.ImmutablePen(new Immutable.ImmutableSolidColorBrush(PrompterLayout.ParseColor(look.ReadingLineColor)), Math.Max(3, size * 0.06)),
                new Point(w / 2, h / 2), size, size);
            var digit = new FormattedText(n.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight, UiBold, size * 1.1, Solid(PrompterLayout.ParseColor(look.TextColor)));
            dc.DrawText(digit, new Point((w - digit.Width) / 2, h / 2 - digit.Height / 2));
        }

        static readonly IBrush MissedBrush = new Immutable.ImmutableSolidColorBrush(Color.FromArgb(255, 245, 166, 35));
        static readonly IBrush MissedBack = new Immutable.ImmutableSolidColorBrush(Color.FromArgb(48, 245, 166, 35));
        static readonly IBrush ChangedBrush = new Immutable.ImmutableSolidColorBrush(Color.FromArgb(255, 229, 72, 77));
        static readonly IBrush ChangedBack = new Immutable.ImmutableSolidColorBrush(Color.FromArgb(56, 229, 72, 77));
        static readonly IBrush UnclearBrush = new Immutable.ImmutableSolidColorBrush(Color.FromArgb(150, 245, 166, 35));
        static readonly Typeface UiSemibold = new(new FontFamily("Segoe UI, Helvetica Neue, Arial"), weight: FontWeight.SemiBold);
        static readonly Typeface UiNormal = new(new FontFamily("Segoe UI, Helvetica Neue, Arial"));
        static readonly Typeface UiBold = new(new FontFamily("Segoe UI, Helvetica Neue, Arial"), weight: FontWeight.Bold);
    }
}
