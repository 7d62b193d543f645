/*
 * Turns a parsed script into positioned, styled Avalonia FormattedText blocks, either stacked as
 * one continuous scroll or grouped into viewport-sized slides whose font scale is searched so each
 * slide fits. Build constructs the layout and runs Lay, which gives each block its global word
 * range, lays the blocks out for the chosen mode and then places cue markers. Shape does the core
 * work: it joins a block's visible runs into display text, records per-run offset tables and
 * applies per-span colors and styles. The position queries (WordY, WordGeometry, WordAt, AnchorAt,
 * SlideAt and the rest) use those tables and block tops to map between word indices and vertical
 * offsets. Brushes and speaker colors are cached per instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Rendering;

/// <summary>Lays a script out for the prompter, as one scroll or as fitted slides.</summary>
public sealed class PrompterLayout
{
    /// <summary>
    /// Speaker colors after the first: the first speaker name seen gets Look.SpeakerColor, and
    /// later names cycle through these seven entries.
    /// </summary>
    private static readonly string[] SpeakerPalette =
        { "#4DA3FF", "#3DD68C", "#F783AC", "#B197FC", "#3BC9DB", "#FFD43B", "#FF8787" };

    /// <summary>
    /// Font fallback list applied to runs styled as Code.
    /// </summary>
    public static readonly FontFamily MonoFamily = new("Cascadia Mono, Consolas, Menlo, monospace");

    /// <summary>
    /// Brush cache keyed by the hex text plus alpha rounded to three decimals; BrushFor fills it
    /// and nothing here clears it, so each brush keeps the brightness in effect when it was first
    /// made.
    /// </summary>
    private readonly Dictionary<string, IImmutableBrush> _brushes = new();
    /// <summary>
    /// Speaker name to assigned color, matched ignoring case, so names differing only in case share
    /// a color; colors are handed out in the order runs are shaped.
    /// </summary>
    private readonly Dictionary<string, string> _speakerColors = new(StringComparer.OrdinalIgnoreCase);

    public ScriptDocument Document { get; }
    public LookSettings Look { get; }
    public double Width { get; }
    public double ViewportHeight { get; }
    public double LineHeight { get; }
    public double Height { get; private set; }
    public bool Slides { get; }
    public int SlideCount { get; private set; }
    /// <summary>
    /// For example, a viewport 800 high with ReadingLinePosition 0.4 puts the reading line at 320.
    /// </summary>
    public double ReadingLineY => ViewportHeight * Look.ReadingLinePosition;
    public IBrush BackgroundBrush { get; }
    public List<LaidBlock> Blocks { get; } = new();
    public List<LaidCue> Cues { get; } = new();

    public IEnumerable<LaidBlock> Shown => Blocks.Where(b => b.Visible && !b.IsBreak);

    /// <summary>
    /// Width and height are floored at 50, so the margin, centering and slide arithmetic never sees
    /// a zero or negative size. LineHeight is the unscaled line pitch, used for spacing in both
    /// modes.
    /// </summary>
    private PrompterLayout(ScriptDocument doc, LookSettings look, double width, double viewportHeight, bool slides)
    {
        Document = doc;
        Look = look;
        Width = Math.Max(50, width);
        ViewportHeight = Math.Max(50, viewportHeight);
        Slides = slides;
        LineHeight = look.FontSize * look.LineSpacing;
        BackgroundBrush = new ImmutableSolidColorBrush(ParseColor(look.Background));
    }

    /// <summary>
    /// Classes missing from filters are treated as the default ClassView, and Slides mode is chosen
    /// only when mode is PrompterMode.Slides.
    /// </summary>
    public static PrompterLayout Build(ScriptDocument doc, LookSettings look,
        IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck,
        double width, double viewportHeight, PrompterMode mode, SlideUnit unit)
    {
        var layout = new PrompterLayout(doc, look, width, viewportHeight, mode == PrompterMode.Slides);
        layout.Lay(filters, hideStruck, unit);
        return layout;
    }

    /// <summary>
    /// Words are counted per block by matching Block to block.Index, and FirstWord accumulates in
    /// block order; WordY later relies on a block's words being contiguous in Document.Words in
    /// that same order.
    /// </summary>
    private void Lay(IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck, SlideUnit unit)
    {
        var firstWord = 0;
        foreach (var block in Document.Blocks)
        {
            var lb = new LaidBlock { Block = block, FirstWord = firstWord };
            lb.Words = Document.Words.Count(w => w.Block == block.Index);
            firstWord += lb.Words;
            Blocks.Add(lb);
        }

        if (Slides)
            LaySlides(filters, hideStruck, unit);
        else
            LayScroll(filters, hideStruck);

        // Cues are placed only after every block has its Top and shaped text, because cue
        // positions are block tops plus line offsets.
        FindCues();
    }

    /// <summary>
    /// A break adds a gap of 0.8 lines unless no text block precedes it. A block that shapes to
    /// nothing gets zero height and adds no spacing. A heading after text gets 0.4 lines of extra
    /// space above it. For example, two 60-high paragraphs with LineHeight 40 and ParagraphSpacing
    /// 0.5 give y = 60+20+60+20 = 160, and Height = 160 - 20 = 140 once the trailing spacing is
    /// removed.
    /// </summary>
    private void LayScroll(IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck)
    {
        var y = 0d;
        var first = true;
        foreach (var lb in Blocks)
        {
            lb.Top = y;
            if (lb.IsBreak)
            {
                lb.Height = first ? 0 : LineHeight * 0.8;
                y += lb.Height;
                continue;
            }

            Shape(lb, filters, hideStruck, 1);
            if (lb.Text == null)
            {
                lb.Height = 0;
                continue;
            }

            if (lb.Block.Kind == BlockKind.Heading && !first)
            {
                y += LineHeight * 0.4;
                lb.Top = y;
            }
            lb.Height = lb.Text.Height;
            y += lb.Height + LineHeight * Look.ParagraphSpacing;
            first = false;
        }

        Height = Math.Max(0, y - LineHeight * Look.ParagraphSpacing);
        SlideCount = 1;
    }

    /// <summary>
    /// Each group is fitted to 86% of the viewport. Scale 1.6 is tried first; if it is too tall,
    /// seven bisection steps between 0.33 and 1.6 keep the largest scale that fits, to within about
    /// 0.01. If no tried scale fits, the slide stays at 0.33 even if it overflows.
    /// </summary>
    private void LaySlides(IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck, SlideUnit unit)
    {
        var groups = SlideGroups(unit);
        SlideCount = Math.Max(1, groups.Count);
        var slideHeight = ViewportHeight;
        var fitHeight = slideHeight * 0.86;

        for (var slide = 0; slide < groups.Count; slide++)
        {
            var members = groups[slide];
            var low = 0.33;
            var high = 1.6;
            var scale = low;
            if (Measure(members, filters, hideStruck, high) <= fitHeight)
            {
                scale = high;
            }
            else
            {
                for (var step = 0; step < 7; step++)
                {
                    var mid = (low + high) / 2;
                    if (Measure(members, filters, hideStruck, mid) <= fitHeight)
                    {
                        scale = mid;
                        low = mid;
                    }
                    else
                    {
                        high = mid;
                    }
                }
            }

            // Measure is called again because each Measure reshapes the blocks, and the last call
            // in the search may have left them at a scale other than the one chosen.
            var used = Measure(members, filters, hideStruck, scale);
            // The content is centered on its slide but kept at least 7% below the slide top: with
            // a slide 1000 high, 600 used gives an offset of 200, while 900 used gives 70 rather
            // than 50.
            var y = slide * slideHeight + Math.Max(slideHeight * 0.07, (slideHeight - used) / 2);
            foreach (var lb in members)
            {
                lb.SlideIndex = slide;
                lb.Top = y;
                if (lb.Text == null || lb.IsBreak)
                {
                    lb.Height = 0;
                    continue;
                }
                lb.Height = lb.Text.Height;
                y += lb.Height + LineHeight * scale * Look.ParagraphSpacing;
            }
        }

        Height = SlideCount * slideHeight;
    }

    /// <summary>
    /// Measuring reshapes every non-break member at the given scale as a side effect, leaving
    /// lb.Text at that scale. The result is the sum of the shaped heights plus scaled paragraph
    /// spacing between them, with blocks that shape to nothing counted in neither.
    /// </summary>
    private double Measure(List<LaidBlock> members, IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck, double scale)
    {
        var total = 0d;
        var count = 0;
        foreach (var lb in members.Where(m => !m.IsBreak))
        {
            Shape(lb, filters, hideStruck, scale);
            if (lb.Text != null)
            {
                total += lb.Text.Height;
                count++;
            }
        }
        return total + Math.Max(0, count - 1) * LineHeight * scale * Look.ParagraphSpacing;
    }

    /// <summary>
    /// Auto uses slide breaks if any exist, else sections if there is more than one, else
    /// paragraphs. A break block opens its new group and stays in it. With paragraphs, a heading
    /// that follows text starts a slide, and the paragraph after it joins that slide because the
    /// group so far holds only a heading; a break block never starts a slide and stays with the
    /// group before it.
    /// </summary>
    private List<List<LaidBlock>> SlideGroups(SlideUnit unit)
    {
        if (unit == SlideUnit.Auto)
            unit = Blocks.Any(b => b.IsBreak) ? SlideUnit.SlideBreaks
                : Document.Sections.Count > 1 ? SlideUnit.Sections
                : SlideUnit.Paragraphs;

        var groups = new List<List<LaidBlock>>();
        var current = new List<LaidBlock>();
        foreach (var lb in Blocks)
        {
            bool startsNew;
            switch (unit)
            {
                case SlideUnit.SlideBreaks:
                    startsNew = lb.IsBreak;
                    break;
                case SlideUnit.Sections:
                    startsNew = lb.Block.Kind == BlockKind.Heading && current.Any(c => c.Block.Runs.Count > 0);
                    break;
                default:
                    startsNew = current.Any(c => !c.IsBreak && c.Block.Kind != BlockKind.Heading && c.Block.Runs.Count > 0)
                        && !lb.IsBreak;
                    break;
            }

            if (startsNew && current.Count > 0)
            {
                groups.Add(current);
                current = new List<LaidBlock>();
            }
            current.Add(lb);
        }

        if (current.Count > 0)
            groups.Add(current);
        return groups;
    }

    /// <summary>
    /// Besides building the text, this keeps three per-run tables. RunAt is where the run would
    /// begin in the display text even when hidden. RunStart is its actual start, or -1 when hidden.
    /// RunSkip is the leading whitespace trimmed from a run before visible content has started. A
    /// word's display index is RunStart + Offset - RunSkip.
    /// </summary>
    private void Shape(LaidBlock lb, IReadOnlyDictionary<TextClass, ClassView> filters, bool hideStruck, double scale)
    {
        var block = lb.Block;
        var text = new StringBuilder();
        var runStart = new int[block.Runs.Count];
        var runAt = new int[block.Runs.Count];
        var runSkip = new int[block.Runs.Count];
        var started = false;
        var spans = new List<(int Start, int Length, Run Run, ClassView View)>();
        lb.Highlights.Clear();

        var bullet = block.Bullet;
        if (bullet != null)
            text.Append(bullet).Append(char.IsDigit(bullet[0]) ? " " : "  ");

        for (var r = 0; r < block.Runs.Count; r++)
        {
            var run = block.Runs[r];
            runAt[r] = text.Length;
            var view = filters.TryGetValue(run.Class, out var filtered) ? filtered : default;
            if (view == ClassView.Hide || hideStruck && run.Style.HasFlag(RunStyle.Strike))
            {
                runStart[r] = -1;
                continue;
            }

            var piece = Look.Uppercase && !run.Style.HasFlag(RunStyle.Code)
                ? run.Text.ToUpper(CultureInfo.CurrentCulture)
                : run.Text;
            if (run.IsCue)
                piece = (text.Length > 0 && !char.IsWhiteSpace(text[text.Length - 1]) ? " " : "") + piece + " ";

            // Leading whitespace is dropped from runs until one with visible content appears. Cue
            // runs record a skip of 0, because their offsets are not shifted.
            if (!started)
            {
                var lead = piece.Length - piece.TrimStart().Length;
                runSkip[r] = run.IsCue ? 0 : lead;
                piece = piece.Substring(lead);
            }
            if (piece.Trim().Length > 0)
                started = true;

            runStart[r] = text.Length;
            spans.Add((text.Length, piece.Length, run, view));
            text.Append(piece);
        }

        lb.RunStart = runStart;
        lb.RunAt = runAt;
        lb.RunSkip = runSkip;

        var display = text.ToString().TrimEnd();
        // The trailing whitespace cut by TrimEnd can fall inside spans, so spans are dropped or
        // shortened to end within the display text.
        spans = spans
            .Where(sp => sp.Start < display.Length)
            .Select(sp => (sp.Start, Math.Min(sp.Length, display.Length - sp.Start), sp.Run, sp.View))
            .ToList();

        // A block with nothing visible, or only its bullet, becomes textless: callers treat a null
        // Text as empty, and both layout modes give it zero height.
        if (display.Trim().Length == 0 || block.Bullet != null && display.Trim().Length <= block.Bullet.Length)
        {
            lb.Text = null;
            lb.Display = "";
            return;
        }

        var size = Look.FontSize * scale * (block.Kind == BlockKind.Heading ? Look.HeadingScale : 1);
        // List items are indented 0.6 em per nesting level plus one; with FontSize 40 at scale 1,
        // level 0 indents by 24. With Width 1000 and both margins at 10 percent, x is 100 and
        // maxWidth is 800; maxWidth never drops below one FontSize.
        var indent = block.Kind == BlockKind.ListItem ? Look.FontSize * scale * 0.6 * (block.Level + 1) : 0;
        var x = Width * Look.MarginLeft / 100 + indent;
        var maxWidth = Math.Max(Look.FontSize, Width - x - Width * Look.MarginRight / 100);
        var family = new FontFamily(Look.FontFamily);
        var foreground = BrushFor(BlockColor(block), 1);

        var formatted = new FormattedText(
            display,
            CultureInfo.CurrentCulture,
            Look.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            new Typeface(family, FontStyle.Normal,
                Look.Bold || block.Kind == BlockKind.Heading ? FontWeight.Bold : FontWeight.Normal,
                FontStretch.Normal),
            size,
            foreground)
        {
            MaxTextWidth = maxWidth,
            LineHeight = size * Look.LineSpacing,
        };
        formatted.TextAlignment = Look.Align switch
        {
            TextAlign.Center => TextAlignment.Center,
            TextAlign.Right => TextAlignment.Right,
            TextAlign.Justify => TextAlignment.Justify,
            _ => TextAlignment.Left,
        };
        formatted.Trimming = TextTrimming.None;

        foreach (var (start, length, run, view) in spans)
        {
            if (length == 0)
                continue;

            // Dimmed classes are drawn at DimOpacity. An explicit run color wins over the class
            // color, and highlighting replaces both while recording the range so DrawBlock can
            // paint a background behind it.
            var alpha = view == ClassView.Dim ? Look.DimOpacity : 1;
            var color = run.Color ?? RunColor(run, block);
            if (run.Style.HasFlag(RunStyle.Highlight))
            {
                lb.Highlights.Add((start, length));
                color = Look.HighlightTextColor;
            }
            formatted.SetForegroundBrush(BrushFor(color, alpha), start, length);

            // Speaker runs are always bold, and direction runs are italic when DirectionItalic is
            // set.
            if (run.Style.HasFlag(RunStyle.Bold) || run.Class == TextClass.Speaker)
                formatted.SetFontWeight(FontWeight.Bold, start, length);
            if (run.Style.HasFlag(RunStyle.Italic) || run.Class == TextClass.Direction && Look.DirectionItalic)
                formatted.SetFontStyle(FontStyle.Italic, start, length);

            var decorations = new TextDecorationCollection();
            if (run.Style.HasFlag(RunStyle.Underline))
                decorations.AddRange(TextDecorations.Underline);
            if (run.Style.HasFlag(RunStyle.Strike))
                decorations.AddRange(TextDecorations.Strikethrough);
            if (decorations.Count > 0)
                formatted.SetTextDecorations(decorations, start, length);

            if (run.Style.HasFlag(RunStyle.Code))
                formatted.SetFontFamily(MonoFamily, start, length);
            if (run.IsCue)
                formatted.SetFontSize(size * 0.7, start, length);
        }

        lb.Text = formatted;
        lb.Display = display;
        lb.X = x;
        // Cached word tops and the visual depend on the previous FormattedText, so they are reset
        // whenever a block is reshaped.
        lb.WordTops = null;
        lb.Visual = null;
    }

    private string BlockColor(Block block) =>
        block.Kind == BlockKind.Heading ? Look.HeadingColor : Look.TextColor;

    /// <summary>
    /// Spoken text takes its speaker's color only when ColorBySpeaker is on and the block names a
    /// speaker; otherwise it uses the plain text color.
    /// </summary>
    private string RunColor(Run run, Block block) => run.Class switch
    {
        TextClass.Direction => Look.DirectionColor,
        TextClass.Note => Look.NoteColor,
        TextClass.Heading => Look.HeadingColor,
        TextClass.Parenthetical => Look.ParentheticalColor,
        TextClass.Speaker => SpeakerColor(block.Speaker),
        TextClass.Spoken when Look.ColorBySpeaker && block.Speaker != null => SpeakerColor(block.Speaker),
        _ => Look.TextColor,
    };

    /// <summary>
    /// A null speaker gets Look.SpeakerColor without being registered. Among registered names the
    /// first gets Look.SpeakerColor and the nth after it gets palette entry (n-1) mod 7, so the
    /// second name gets entry 0, the eighth entry 6, and the ninth wraps to entry 0.
    /// </summary>
    private string SpeakerColor(string? speaker)
    {
        if (speaker == null)
            return Look.SpeakerColor;

        if (!_speakerColors.TryGetValue(speaker, out var color))
        {
            var count = _speakerColors.Count;
            color = count == 0 ? Look.SpeakerColor : SpeakerPalette[(count - 1) % SpeakerPalette.Length];
            _speakerColors[speaker] = color;
        }
        return color;
    }

    /// <summary>
    /// Alpha is clamped to 0..1 and multiplies the parsed color's own alpha. Brightness is a
    /// percent applied to each color channel, so at 50 a channel value of 200 becomes 100.
    /// </summary>
    public IImmutableBrush BrushFor(string hex, double alpha)
    {
        var key = hex + "|" + alpha.ToString("0.###", CultureInfo.InvariantCulture);
        if (_brushes.TryGetValue(key, out var cached))
            return cached;

        var color = ParseColor(hex);
        var brightness = Look.Brightness / 100d;
        color = Color.FromArgb(
            (byte)Math.Round(color.A * Math.Clamp(alpha, 0, 1)),
            (byte)(color.R * brightness),
            (byte)(color.G * brightness),
            (byte)(color.B * brightness));
        var brush = new ImmutableSolidColorBrush(color);
        _brushes[key] = brush;
        return brush;
    }

    /// <summary>
    /// Blank or unparsable color text falls back to white.
    /// </summary>
    public static Color ParseColor(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex) || !Color.TryParse(hex.Trim(), out var color))
            return Colors.White;
        return color;
    }

    /// <summary>
    /// Replaces only the alpha, keeping the red, green and blue channels.
    /// </summary>
    public static Color WithAlpha(Color c, byte a) => Color.FromArgb(a, c.R, c.G, c.B);

    /// <summary>
    /// Each cue's Y is the vertical middle of the line holding its first character, in whole-layout
    /// coordinates. A hidden cue still gets a marker, placed at RunAt where its text would have
    /// been. Blocks without shaped text add no cues.
    /// </summary>
    private void FindCues()
    {
        foreach (var lb in Blocks)
        {
            if (lb.Text == null)
                continue;

            for (var r = 0; r < lb.Block.Runs.Count; r++)
            {
                var run = lb.Block.Runs[r];
                if (!run.IsCue)
                    continue;

                var at = lb.RunStart[r] >= 0 ? lb.RunStart[r] : lb.RunAt[r];
                var (top, height) = LineAt(lb, at);
                Cues.Add(new LaidCue(lb.Top + top + height / 2, run, lb.Block.Index));
            }
        }
    }

    private static bool IsEmpty(Rect r) => r.Width <= 0 || r.Height <= 0;

    /// <summary>
    /// Returns a line's top and height within the block for a display index. The index is clamped,
    /// then moved forward past whitespace so a cue's padding space does not land at the end of the
    /// previous line. The line is measured from the highlight bounds of one character; if there are
    /// no usable bounds, the result is the block top with at most one line height.
    /// </summary>
    private (double Top, double Height) LineAt(LaidBlock lb, int at)
    {
        if (lb.Text == null)
            return (0, 0);

        var length = lb.Display.Length;
        if (length == 0)
            return (0, LineHeight);

        at = Math.Clamp(at, 0, length - 1);
        while (at < length - 1 && char.IsWhiteSpace(lb.Display[at]))
            at++;

        var geometry = lb.Text.BuildHighlightGeometry(new Point(0, 0), at, 1);
        if (geometry == null || IsEmpty(geometry.Bounds))
            return (0, Math.Min(lb.Height, LineHeight));
        return (geometry.Bounds.Top, geometry.Bounds.Height);
    }

    /// <summary>
    /// Gives a null result only when the index is out of range. Words in textless blocks, and
    /// indices that fall outside the block's tops, resolve to the block's Top. Per-word tops are
    /// computed once per shaping and cached in WordTops.
    /// </summary>
    public double? WordY(int word)
    {
        if (word < 0 || word >= Document.Words.Count)
            return null;

        var wordRef = Document.Words[word];
        var lb = Blocks[wordRef.Block];
        if (lb.Text == null)
            return lb.Top;

        lb.WordTops ??= WordTopsOf(lb);
        var index = word - lb.FirstWord;
        return index >= 0 && index < lb.WordTops.Length ? lb.Top + lb.WordTops[index] : lb.Top;
    }

    /// <summary>
    /// The geometry is in whole-layout coordinates, with its origin at the block's X and Top. For
    /// example, RunStart 12, Offset 5 and RunSkip 2 put the word at display index 15. The length is
    /// cut at the display end, and hidden runs, invisible blocks or starts outside the text give
    /// null.
    /// </summary>
    public Geometry? WordGeometry(int word)
    {
        if (word < 0 || word >= Document.Words.Count)
            return null;

        var wordRef = Document.Words[word];
        if (wordRef.Block >= Blocks.Count)
            return null;

        var lb = Blocks[wordRef.Block];
        var text = lb.Text;
        if (text == null || !lb.Visible || wordRef.Run >= lb.RunStart.Length || lb.RunStart[wordRef.Run] < 0)
            return null;

        var start = lb.RunStart[wordRef.Run] + wordRef.Offset - lb.RunSkip[wordRef.Run];
        var length = Math.Min(wordRef.Length, lb.Display.Length - start);
        if (start < 0 || length <= 0)
            return null;
        return text.BuildHighlightGeometry(new Point(lb.X, lb.Top), start, length);
    }

    private double[] WordTopsOf(LaidBlock lb)
    {
        var tops = new double[lb.Words];
        for (var i = 0; i < lb.Words; i++)
        {
            var wordRef = Document.Words[lb.FirstWord + i];
            var start = lb.RunStart[wordRef.Run];
            // Words in hidden runs get a top of 0, which is the block's own top.
            tops[i] = start < 0 ? 0 : LineAt(lb, start + wordRef.Offset - lb.RunSkip[wordRef.Run]).Top;
        }
        return tops;
    }

    /// <summary>
    /// Returns the first word whose top is at or below half a line above y, skipping blocks that
    /// end more than one unit above y. If no word qualifies, it returns the last word, or 0 when
    /// there are no words.
    /// </summary>
    public int WordAt(double y)
    {
        foreach (var lb in Blocks)
        {
            if (lb.Words == 0 || lb.Top + lb.Height < y - 1)
                continue;

            for (var i = 0; i < lb.Words; i++)
            {
                if (WordY(lb.FirstWord + i).GetValueOrDefault() >= y - LineHeight * 0.5)
                    return lb.FirstWord + i;
            }
        }
        return Math.Max(0, Document.Words.Count - 1);
    }

    /// <summary>
    /// Counts every word in blocks ending at or above y. In the block that straddles y, it counts
    /// only the words whose top is more than half a line above y, then stops; it also stops at the
    /// first block starting at or below y.
    /// </summary>
    public int WordsBefore(double y)
    {
        var count = 0;
        foreach (var lb in Blocks)
        {
            if (lb.Words == 0)
                continue;

            if (lb.Top + lb.Height <= y)
            {
                count += lb.Words;
                continue;
            }

            if (lb.Top >= y)
                break;

            for (var i = 0; i < lb.Words; i++)
            {
                if (WordY(lb.FirstWord + i).GetValueOrDefault() < y - LineHeight * 0.5)
                    count++;
            }
            break;
        }
        return count;
    }

    /// <summary>
    /// Counts word tops in a window from one line above y to two lines below it, and divides by the
    /// window height. With LineHeight 40 the window is 120, so 6 words give 0.05.
    /// </summary>
    public double WordDensity(double y)
    {
        var from = y - LineHeight;
        var to = y + LineHeight * 2;
        var count = 0;
        foreach (var lb in Blocks)
        {
            if (lb.Words == 0 || lb.Top + lb.Height < from || lb.Top > to)
                continue;

            for (var i = 0; i < lb.Words; i++)
            {
                var wordY = WordY(lb.FirstWord + i).GetValueOrDefault();
                if (wordY >= from && wordY < to)
                    count++;
            }
        }
        return count / (to - from);
    }

    /// <summary>
    /// Returns the first block whose bottom lies below y, with the last block taking any y past the
    /// end. The fraction is clamped to 0..1 and is 0 for zero-height blocks. YAt reverses it: for a
    /// y inside a block of nonzero height, YAt(AnchorAt(y)) gives y back.
    /// </summary>
    public (int Block, double Fraction) AnchorAt(double y)
    {
        for (var i = 0; i < Blocks.Count; i++)
        {
            var lb = Blocks[i];
            if (y < lb.Top + lb.Height || i == Blocks.Count - 1)
                return (i, lb.Height > 0 ? Math.Clamp((y - lb.Top) / lb.Height, 0, 1) : 0);
        }
        return (0, 0);
    }

    public double YAt(int block, double fraction)
    {
        if (Blocks.Count == 0)
            return 0;

        var lb = Blocks[Math.Clamp(block, 0, Blocks.Count - 1)];
        return lb.Top + lb.Height * Math.Clamp(fraction, 0, 1);
    }

    /// <summary>
    /// In slide mode, a block maps to its slide's reading position rather than its own top.
    /// </summary>
    public double BlockY(int block)
    {
        if (Blocks.Count == 0)
            return 0;

        var lb = Blocks[Math.Clamp(block, 0, Blocks.Count - 1)];
        return Slides ? SlideY(lb.SlideIndex) : lb.Top;
    }

    /// <summary>
    /// With ViewportHeight 800 and ReadingLineY 320, SlideY(2) is 1920. SlideAt adds 1 to absorb
    /// rounding, so 1919 still maps to floor(1600/800) = 2.
    /// </summary>
    public double SlideY(int slide) =>
        Math.Clamp(slide, 0, SlideCount - 1) * ViewportHeight + ReadingLineY;

    public int SlideAt(double y) =>
        Math.Clamp((int)Math.Floor((y - ReadingLineY + 1) / ViewportHeight), 0, SlideCount - 1);

    public int SectionAt(double y)
    {
        // The one-unit nudge makes a y exactly on a block boundary resolve to the block after it.
        // The result is -1 when there are no blocks.
        var block = AnchorAt(y + 1).Block;
        return Blocks.Count != 0 ? Blocks[block].Block.Section : -1;
    }

    /// <summary>
    /// Created on first request; because Shape clears Visual, a reshaped block gets a new visual.
    /// </summary>
    public BlockVisual VisualFor(LaidBlock lb) => lb.Visual ??= new BlockVisual(this, lb);

    /// <summary>
    /// Draws in block-local coordinates, with the block top at 0, so the caller must offset by Top.
    /// In scroll mode a break with a gap is drawn as a faint line across the middle 40% of the
    /// width. Highlight backgrounds are painted before the text so the glyphs stay on top.
    /// </summary>
    internal void DrawBlock(DrawingContext dc, LaidBlock lb)
    {
        if (lb.IsBreak && !Slides && lb.Height > 0)
        {
            var pen = new ImmutablePen(BrushFor(Look.TextColor, 0.25), 1);
            dc.DrawLine(pen, new Point(Width * 0.3, lb.Height / 2), new Point(Width * 0.7, lb.Height / 2));
            return;
        }

        var text = lb.Text;
        if (text == null)
            return;

        var origin = new Point(lb.X, 0);
        foreach (var (start, length) in lb.Highlights)
        {
            var geometry = text.BuildHighlightGeometry(origin, start, length);
            if (geometry != null)
                dc.DrawGeometry(BrushFor(Look.HighlightColor, 1), null, geometry);
        }
        dc.DrawText(text, origin);
    }
}
