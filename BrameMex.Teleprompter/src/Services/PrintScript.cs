using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia.Media;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Rendering;
using TextClass = BrameMex.Teleprompter.Engine.Script.TextClass;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// <b>The whole script, formatted as a document, as one long PDF.</b> It is set in the
/// <b>font family</b> the prompter runs it in, with every style the writer uses: bold, italics,
/// underline, strikethrough, highlight and colour. Headings are set larger and bold. Text marked
/// with the red pen is left out.
///
/// The text is a <see cref="ScriptDocument"/>, and our own PDF writer (<see cref="Printout"/>) lays
/// it out. The file is written to this application's <b>own temporary folder</b> and handed to the
/// system to show <b>in its own viewer</b>, from where it can be printed or saved.
/// </summary>
public static class PrintScript
{
    /// <summary>The folder our printouts are written to.</summary>
    public static string Folder => Path.Combine(Path.GetTempPath(), "BrameMex Teleprompter");

    /// <summary>
    /// Writes the script and shows it in the system's PDF viewer, returning the file.
    /// </summary>
    /// <param name="title">The script's own name — it titles the document and names the file.</param>
    public static string Print(ScriptDocument doc, PrompterSettings s, string title)
    {
        var path = WritePdf(doc, s, title);
        OpenInViewer(path);
        return path;
    }

    /// <summary>
    /// The printout on its own — the file is written but nothing is opened on it. Where a file of
    /// that name cannot be written, the next numbered name is tried.
    /// </summary>
    public static string WritePdf(ScriptDocument doc, PrompterSettings s, string title)
    {
        var pdf = Build(doc, s.Look.FontFamily, title);
        Directory.CreateDirectory(Folder);
        // This runs before the new file is written, and it only takes files over a day old, so the
        // printout about to be written, and any still open, are kept.
        RemoveOld();

        var stem = SafeName(title) + " (printout)";
        // This loop has no end of its own: it stops on a write that works, or when the filter
        // stops catching at n = 20, so that IOException reaches the caller.
        for (var n = 1; ; n++)
            try
            {
                // The first file is "Title (printout).pdf", then "Title (printout) 2.pdf" and so
                // on; each name still matches the "* (printout)*.pdf" pattern that RemoveOld looks
                // for.
                var path = Path.Combine(Folder, (n == 1 ? stem : stem + " " + n) + ".pdf");
                File.WriteAllBytes(path, pdf);
                return path;
            }
            catch (IOException) when (n < 20)
            {
                // something has it open in the viewer — try the next one along
            }
    }

    /// <summary>The <b>PDF</b> of the script, on its own.</summary>
    public static byte[] Build(ScriptDocument doc, string fontFamily, string title) =>
        new Printout(fontFamily, title).Write(doc);

    /// <summary>
    /// Hands a file to the <b>system's own viewer</b>: on macOS through <c>open</c>, elsewhere
    /// through <see cref="ProcessStartInfo.UseShellExecute"/>. Where the shell declines it,
    /// <see cref="BrowserLauncher.OpenFile"/> opens it instead.
    /// </summary>
    public static void OpenInViewer(string path)
    {
        if (OperatingSystem.IsMacOS())
        {
            // On macOS, open is started directly, with the path as its own argument, so a path
            // with spaces is never split.
            Process.Start(new ProcessStartInfo("open") { ArgumentList = { path }, UseShellExecute = false });
            return;
        }
        // A Win32Exception means the shell had no handler for the file; other exceptions go to the
        // caller.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); return; }
        catch (Win32Exception) { }  // the shell declined it
        BrowserLauncher.OpenFile(path, null);
    }

    /// <summary>
    /// Earlier printouts are taken down — but only those not written in the last twenty-four
    /// hours. A locked file, or a folder that cannot be read, is left for next time.
    /// </summary>
    private static void RemoveOld()
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(Folder, "* (printout)*.pdf"))
                if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1))
                    try { File.Delete(f); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A file name the system will take — the script's own name, stripped of anything it cannot.</summary>
    private static string SafeName(string title)
    {
        // ':' and '/' are stopped as well, on every system: either of those would read as a folder.
        var bad = Path.GetInvalidFileNameChars().Concat([':', '/', '\\']).ToHashSet();
        // Characters the system will not take become '-', then trailing dots are trimmed, since
        // Windows drops those from file names. A title made only of such characters or dots falls
        // back to "Script".
        var s = new string([.. title.Select(c => bad.Contains(c) ? '-' : c)]).Trim().TrimEnd('.');
        // The stem is kept to 80 characters, so " (printout) 20.pdf" still leaves a name of
        // ordinary length.
        if (s.Length > 80) s = s[..80].Trim();
        return s.Length > 0 ? s : "Script";
    }

    /// <summary>
    /// A darker shade of one of the script's own colours, so that it reads on a white page.
    /// </summary>
    private static (byte r, byte g, byte b) Darker(Color c) => ((byte)(c.R / 2), (byte)(c.G / 2), (byte)(c.B / 2));

    /// <summary>
    /// The files of a <b>TrueType</b> font family's regular, bold, italic and bold italic faces; a
    /// face that is not found is an empty string, and a family with no regular face gives an empty
    /// list. On <b>Windows</b> they are found through Windows' own list of the installed fonts, and
    /// elsewhere in the Mac's font folders.
    /// </summary>
    private static List<string> FontFiles(string family)
    {
        string[] faces = ["", " Bold", " Italic", " Bold Italic"];   // Regular, Bold, Italic, then both
        if (OperatingSystem.IsWindows()) return WindowsFontFiles(family, faces);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] folders = [Path.Combine(home, "Library", "Fonts"), "/Library/Fonts",
            "/System/Library/Fonts/Supplemental", "/System/Library/Fonts"];
        var files = faces.Select(face => folders.Select(d => Path.Combine(d, family + face + ".ttf")).FirstOrDefault(File.Exists) ?? "").ToList();
        // Without its regular face a family is not used at all, even where its bold or italic is
        // there.
        return files[0].Length > 0 ? files : [];
    }

    /// <summary>The four <paramref name="faces"/> of <paramref name="family"/> in Windows' own list of the fonts
    /// that are installed — the font file each one <b>is</b>, wherever it lives.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static List<string> WindowsFontFiles(string family, string[] faces)
    {
        var files = faces.Select(face => WindowsFontFile(family + face) ?? "").ToList();
        // The registry is trusted only when it has the regular face; otherwise well-known file
        // names are used, and TryFont later drops any that are not there.
        if (files[0].Length > 0) return files;
        // A font under the file names Windows has always given it, for one that is installed but
        // is not in the registry.
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string[]? known = family.ToLowerInvariant() switch
        {
            "segoe ui" => ["segoeui.ttf", "segoeuib.ttf", "segoeuii.ttf", "segoeuiz.ttf"],
            "arial" => ["arial.ttf", "arialbd.ttf", "ariali.ttf", "arialbi.ttf"],
            _ => null,
        };
        return known?.Select(f => Path.Combine(fonts, f)).ToList() ?? [];
    }

    /// <summary>
    /// The <b>font's own file</b> in Windows' list of the installed fonts — the current user's
    /// first, then the machine's — or <c>null</c> when that list does not have it.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? WindowsFontFile(string name)
    {
        try
        {
            foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
            {
                using var fonts = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                // Values in this key are named "Family Face (TrueType)", so only TrueType entries
                // are found; an empty value is passed over as if it were missing.
                if (fonts?.GetValue(name + " (TrueType)") is not string file || file.Length == 0) continue;
                // A font that is installed only for one person is a path in full; one installed for
                // everyone is a <i>file name</i>, and it lives in the system's own fonts folder.
                return Path.IsPathRooted(file) ? file : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file);
            }
        }
        catch (Exception ex) { AppLog.Error("looking up a font file", ex); }
        return null;
    }

    /// <summary>
    /// Fonts with <b>wide coverage</b>, tried in turn when the script's own font does not have a
    /// character the script has.
    /// </summary>
    private static List<string> FallbackFiles()
    {
        if (OperatingSystem.IsMacOS())
            return ["/System/Library/Fonts/Supplemental/Arial Unicode.ttf"];   // one font, every script
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        return new[] { "seguisym.ttf", "malgun.ttf", "LeelawUI.ttf", "ebrima.ttf",
            "gadugi.ttf",                                    // Native Canadian/Cherokee
            "arialuni.ttf" }                                 // one font, every script
            .Select(f => Path.Combine(fonts, f)).ToList();
    }

    private readonly record struct Ink(byte R, byte G, byte B, bool Underline = false, bool Strike = false, bool Highlight = false)
    {
        public static readonly Ink Black = new(0, 0, 0);
        public bool IsBlack => R == 0 && G == 0 && B == 0;
    }

    /// <summary>A piece of text in one font and ink, with its width on the page.</summary>
    private sealed record Piece(string Text, PdfDocumentBuilder.AddedFont Font, Ink Ink, double Width);
    private sealed class Line { public List<(Piece, double)> Pieces { get; } = []; public double Width; }

    /// <summary>
    /// Lays the script out on pages of US Letter or A4, as the region measures, and builds the PDF.
    /// </summary>
    private sealed class Printout
    {
        private const double Margin = 45, BodySize = 9.75, HeadingSize = 13.5, HeadingAbove = 10.5, ParagraphBelow = 6,
            SlideBreakSpace = 6;
        private const double LineSpacing = 1.3;

        private readonly PdfDocumentBuilder _pdf = new();
        private readonly string _title;
        private readonly double _pageWidth, _pageHeight;
        private readonly PdfDocumentBuilder.AddedFont _regular, _bold, _italic, _boldItalic;
        private readonly List<PdfDocumentBuilder.AddedFont> _fallbacks = [];
        private readonly List<string> _fallbackFiles;   // the rest of the system fonts, for the characters the script's own font does not have
        private readonly Dictionary<(PdfDocumentBuilder.AddedFont, char), bool> _has = [];
        private readonly Dictionary<(PdfDocumentBuilder.AddedFont, string), double> _widths = [];   // measuring a word is the slow part, and the same words recur
        private PdfPageBuilder _page;
        private double _y, _gapBelow;
        /// <summary>
        /// This starts true because the constructor opens the first page, so the first block takes
        /// no gap above.
        /// </summary>
        private bool _pageEmpty = true;   // nothing printed on the page yet — a block never starts on a blank one

        public Printout(string fontFamily, string title)
        {
            _title = title;
            // US Letter where the region does not measure in metric, A4 everywhere else
            (_pageWidth, _pageHeight) = RegionInfo.CurrentRegion.IsMetric ? (595.28, 841.89) : (612d, 792d);
            _page = _pdf.AddPage(_pageWidth, _pageHeight);
            _y = _pageHeight - Margin;
            (_regular, _bold, _italic, _boldItalic) = Faces(fontFamily);
            _fallbackFiles = FallbackFiles();
        }

        public byte[] Write(ScriptDocument doc)
        {
            foreach (var block in doc.Blocks)
                if (block.Kind == BlockKind.Divider)
                {
                    // A divider is a centred grey line of spaced asterisks, set in the regular
                    // face, with the same small gap above and below.
                    var rule = Pieces("*   *   *", _regular, new(128, 128, 128), BodySize);
                    Block([rule], BodySize, SlideBreakSpace, SlideBreakSpace, centre: true);
                }
                else
                {
                    var head = block.Kind == BlockKind.Heading;
                    var size = head ? HeadingSize : BodySize;
                    var words = new List<List<Piece>?>();
                    if (block.Bullet is { } mark) Words(words, mark + " ", head ? _bold : _regular, Ink.Black, size);
                    foreach (var run in block.Runs)
                    {
                        // Red-pen runs are dropped before the words are split, so nothing of them,
                        // not even their spaces, ever reaches the layout.
                        if (run.Class == TextClass.RedPen) continue;   // the red pen is not printed
                        // Headings are always bold, and so are Dres runs; Notes runs are always
                        // italic. Both add to the run's own style.
                        var bold = head || run.Style.HasFlag(RunStyle.Bold) || run.Class == TextClass.Dres;
                        var italic = run.Style.HasFlag(RunStyle.Italic) || run.Class == TextClass.Notes;
                        var font = bold ? italic ? _boldItalic : _bold : italic ? _italic : _regular;
                        var (r, g, b) = run.Class switch                     // the script's own print ink
                        {
                            TextClass.Notes => ((byte)105, (byte)105, (byte)105),
                            TextClass.SectionBreak => ((byte)138, (byte)90, (byte)0),
                            TextClass.Box => ((byte)128, (byte)128, (byte)128),
                            _ => run.Color is { } c ? Darker(PrompterLayout.ParseColor(c)) : ((byte)0, (byte)0, (byte)0),   // print ink
                        };
                        var strike = run.Style.HasFlag(RunStyle.Strikethrough);
                        // Strikethrough wins over underline; text with both is only struck
                        // through, so the two lines are never drawn together.
                        var ink = new Ink(r, g, b, Underline: run.Style.HasFlag(RunStyle.Underline) && !strike,
                            Strike: strike, Highlight: run.Style.HasFlag(RunStyle.Highlight));
                        Words(words, run.Text, font, ink, size);
                    }
                    Block(words, size, head ? HeadingAbove : 0, ParagraphBelow, false);
                }
            _pdf.DocumentInformation.Title = _title;
            _pdf.DocumentInformation.Creator = "BrameMex Teleprompter " + TeleprompterInfo.Version;
            return _pdf.Build();
        }

        /// <summary>The script's words, so that words can be wrapped — a <c>null</c> piece is a break the writer put there.</summary>
        private void Words(List<List<Piece>?> words, string text, PdfDocumentBuilder.AddedFont font, Ink ink, double size)
        {
            var word = new StringBuilder();
            void EndWord() { if (word.Length > 0) { words.Add(Pieces(word.ToString(), font, ink, size)); word.Clear(); } }
            foreach (var c in text)
                switch (c)
                {
                    // A null entry stands for a line break that Block turns into a new line. A
                    // break at the end of a run still ends its line, even where nothing follows.
                    case '\n': EndWord(); words.Add(null!); break;           // a new line
                    // Each space or tab is its own entry, so a wrap can fall between words; a tab
                    // is drawn as four spaces.
                    case ' ' or '\t': EndWord(); words.Add(Pieces(c == '\t' ? "    " : " ", font, ink, size)); break;
                    case '\r': break;
                    // Other control characters are dropped, so they never reach Has or
                    // MeasureText; '\r' is dropped so that "\r\n" gives one break.
                    default: if (!char.IsControl(c)) word.Append(c); break;
                }
            EndWord();
        }

        /// <summary>Splits a run into pieces that share a font — the script's own font where it has the character, and one of the system's otherwise.</summary>
        private List<Piece> Pieces(string text, PdfDocumentBuilder.AddedFont font, Ink ink, double size)
        {
            var pieces = new List<Piece>();
            var run = new StringBuilder();
            PdfDocumentBuilder.AddedFont? runFont = null;
            void Flush() { if (run.Length > 0 && runFont is { } f) pieces.Add(new(run.ToString(), f, ink, Width(f, run.ToString(), size))); run.Clear(); }
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Stepping past the low half here means the loop sees the pair once; a lone
                // surrogate is not skipped and still becomes a question mark below.
                if (char.IsHighSurrogate(c) && i + 1<text.Length&& char.IsLowSurrogate(text[i + 1])) i++;
                // Half of a surrogate pair cannot be measured on its own, so the whole pair,
                // having skipped its low half above, prints as one question mark in the run's
                // font, or the regular face if that lacks one.
                var (f, shown) = char.IsSurrogate(c) ? (Has(font, '?') ? font : _regular, '?') : Choose(font, c);
                if (!ReferenceEquals(f, runFont)) { Flush(); runFont = f; }
                run.Append(shown);
            }
            Flush();
            return pieces;
        }

        /// <summary>The font that draws <paramref name="c"/> — the script's own when it has it, then the first of the system's fallbacks that does, else a question mark.</summary>
        private (PdfDocumentBuilder.AddedFont, char) Choose(PdfDocumentBuilder.AddedFont font, char c)
        {
            if (Has(font, c)) return (font, c);
            // A no-break space that the font lacks is drawn as a plain space, which looks the
            // same, before any fallback font is brought in for it.
            if (c == '\u00A0' && Has(font, ' ')) return (font, ' ');
            // The loop condition loads fallback fonts only when they are needed: once the loaded
            // ones are used up, AddFallback embeds the next usable file, and the loop ends only
            // when none is left. A script that never leaves its own font embeds no fallback at
            // all.
            for (var n = 0; n < _fallbacks.Count || AddFallback(); n++)
                if (Has(_fallbacks[n], c)) return (_fallbacks[n], c);
            return (Has(font, '?') ? font : _regular, '?');
        }

        /// <summary>Brings in the next of the system's fallback fonts that can be embedded.</summary>
        private bool AddFallback()
        {
            while (_fallbackFiles.Count > 0)
            {
                var file = _fallbackFiles[0];
                _fallbackFiles.RemoveAt(0);
                if (TryFont(file) is { } bytes)
                {
                    _fallbacks.Add(_pdf.AddTrueTypeFont(bytes));
                    return true;
                }
            }
            return false;
        }

        /// <summary>Whether the font can draw the character — measured by laying it out, which throws where it cannot.</summary>
        private bool Has(PdfDocumentBuilder.AddedFont font, char c)
        {
            if (_has.TryGetValue((font, c), out var has)) return has;
            try
            {
                // MeasureText throws for a character the font cannot draw, so the try decides the
                // answer; the size and position play no part in it. The result is cached per font
                // and character, because the same characters are asked about over and over.
                _page.MeasureText(c.ToString(), 10, new PdfPoint(0, 0), font);
                has = true;
            }
            catch (Exception) { has = false; }
            _has[(font, c)] = has;
            return has;
        }

        /// <summary>How wide the text is at the given size — the layout engine's own answer, measured once at a size of one.</summary>
        private double Width(PdfDocumentBuilder.AddedFont font, string text, double size)
        {
            if (!_widths.TryGetValue((font, text), out var w))
            {
                var letters = _page.MeasureText(text, 1, new PdfPoint(0, 0), font);
                // The width is where the last letter's baseline ends, at size 1; Width then scales
                // it, so "Hello" measured once serves every size. Text with no letters is zero
                // wide.
                _widths[(font, text)] = w = letters.Count == 0 ? 0 : letters[^1].EndBaseLine.X;
            }
            return w * size;
        }

        /// <summary>The words laid out as lines, wrapped between words, and drawn onto the pages.</summary>
        private void Block(List<List<Piece>?> words, double size, double above, double below, bool centre)
        {
            var wrap = _pageWidth - 2 * Margin;
            var lines = new List<Line>();
            var line = new Line();
            var pending = new List<Piece>();   // the space that is waiting for the next word on this line
            void Place(Piece p) { line.Pieces.Add((p, line.Width)); line.Width += p.Width; }
            foreach (var word in words)
                if (word == null) { lines.Add(line); line = new(); pending.Clear(); }   // the break itself
                else if (word.Count == 1 && word[0].Text.Trim().Length == 0)   // the space, where it sits
                { if (line.Pieces.Count > 0 || lines.Count == 0) pending.Add(word[0]); }
                else
                {
                    var w = word.Sum(p => p.Width);
                    var keep = pending.Sum(p => p.Width);   // the space that goes before this word
                    // The wrap is tested only on a line that already has something on it, so a
                    // word never leaves an empty line behind.
                    if (line.Pieces.Count > 0 && line.Width + keep + w > wrap)
                    {
                        // It does not fit — the word starts the next line.
                        lines.Add(line);
                        line = new();
                        pending.Clear();
                        keep = 0;
                    }
                    foreach (var p in pending) Place(p);
                    pending.Clear();
                    // A word that is wider than a whole line would never fit anywhere, so it is
                    // cut between characters; each cut is measured on its own, as width does not
                    // add up across the pieces.
                    if (w <= wrap - line.Width)
                        foreach (var p in word) Place(p);
                    else
                        // A word too long for a line of its own is broken between its characters.
                        foreach (var p in word)
                            foreach (var ch in p.Text)
                            {
                                var cut = p with { Text = ch.ToString(), Width = Width(p.Font, ch.ToString(), size) };
                                // Here a new line begins without any pending space, because the
                                // cut falls inside the word.
                                if (line.Pieces.Count > 0 && line.Width + cut.Width > wrap) { lines.Add(line); line = new(); }
                                Place(cut);
                            }
                }
            if (line.Pieces.Count > 0) lines.Add(line);
            // A block with nothing to print, such as one made only of red pen, draws no line but
            // still carries its larger gap forward to the next block.
            if (lines.Count == 0) { _gapBelow = Math.Max(_gapBelow, Math.Max(above, below)); return; }
            var step = size * LineSpacing;
            // Only the larger of the previous block's gap below and this block's gap above is
            // kept: a heading (10.5) after a paragraph (6) leaves 10.5, not 16.5. At the top of a
            // fresh page no gap is taken, so a page never opens with blank space.
            if (!_pageEmpty) _y -= Math.Max(_gapBelow, above);   // the larger of the two gaps, not the two of them
            foreach (var l in lines)
            {
                // A line that would run past the bottom margin goes to a new page, unless the page
                // is still empty; then it is drawn anyway, which keeps a tall line from opening
                // page after page.
                if (_y - step < Margin && !_pageEmpty) NewPage();
                var baseline = _y - size * 1.02;
                Draw(l, baseline, size, centre ? Margin + (wrap - l.Width) / 2 : Margin);
                _y -= step;
                _pageEmpty = false;
            }
            _gapBelow = below;
        }

        private void NewPage()
        {
            _page = _pdf.AddPage(_pageWidth, _pageHeight);
            _y = _pageHeight - Margin;
            _pageEmpty = true;
        }

        /// <summary>Draws a line of the printout, with its highlight, underline and strikethrough.</summary>
        private void Draw(Line line, double baseline, double size, double left)
        {
            // Pieces side by side in the same font and ink are drawn as one.
            List<(string Text, PdfDocumentBuilder.AddedFont Font, Ink Ink, double X, double W)> row = [];
            foreach (var (p, x) in line.Pieces)
                if (row.Count > 0 && ReferenceEquals(row[^1].Font, p.Font) && row[^1].Ink == p.Ink)
                    row[^1] = row[^1] with { Text = row[^1].Text + p.Text, W = row[^1].W + p.Width };
                else
                    row.Add((p.Text, p.Font, p.Ink, left + x, p.Width));
            foreach (var (text, font, ink, x, w) in row)
            {
                if (ink.Highlight)
                {
                    _page.SetTextAndFillColor(255, 255, 0);                  // the script's own yellow highlight
                    _page.SetStrokeColor(255, 255, 0);                  // the script's own yellow highlight
                    // The highlight is drawn before the text, so the text shows on top. It reaches
                    // from 0.22 of the size below the baseline to 0.94 above it.
                    _page.DrawRectangle(new(x, baseline - size * 0.22), w, size * 1.16, 0, true);
                    _page.ResetColor();
                    _page.ResetColor();
                }
                if (ink.IsBlack)                                     // black
                    _page.AddText(text, size, new(x, baseline), font);
                else
                {
                    _page.SetTextAndFillColor(ink.R, ink.G, ink.B);                   // the script's own print ink
                    _page.AddText(text, size, new(x, baseline), font);
                    _page.ResetColor();
                }
                if (ink.Underline || ink.Strike)
                {
                    // A strikethrough is drawn 0.28 of the size above the baseline, an underline
                    // 0.12 below it, and the line is at least 0.4 points wide: at 9.75 points that
                    // is 0.585.
                    var y = ink.Strike ? baseline + size * 0.28 : baseline - size * 0.12;
                    _page.SetStrokeColor(ink.R, ink.G, ink.B);
                    _page.DrawLine(new(x, y), new(x + w, y), Math.Max(0.4, size * 0.06));
                    _page.ResetColor();
                }
            }
        }

        /// <summary>
        /// The script's own family and its bold and italic faces, taken from the installed font files
        /// so that they can be embedded; failing that Segoe UI (not on a Mac) or Arial, and where none
        /// of those can be used, the standard Helvetica faces.
        /// </summary>
        private (PdfDocumentBuilder.AddedFont regular, PdfDocumentBuilder.AddedFont bold, PdfDocumentBuilder.AddedFont italic, PdfDocumentBuilder.AddedFont boldItalic) Faces(string family)
        {
            List<string> names = [];
            // Only the first name in a comma-separated font list is looked up; Distinct keeps
            // Arial or Segoe UI from being tried twice when it is the script's own font.
            if (!string.IsNullOrWhiteSpace(family)) names.Add(family.Split(',')[0].Trim());
            names.AddRange(OperatingSystem.IsMacOS() ? ["Arial"] : ["Segoe UI", "Arial"]);
            foreach (var name in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var files = FontFiles(name);
                PdfDocumentBuilder.AddedFont Face(int i, PdfDocumentBuilder.AddedFont otherwise) =>
                    i < files.Count && files[i].Length > 0 && TryFont(files[i]) is { } b
                        ? _pdf.AddTrueTypeFont(b) : otherwise;                 // the same face where the font has none
                // A family counts only if its regular face can be embedded; otherwise the next
                // name is tried, and Face gives a missing bold or italic the regular face.
                if (files.Count > 0 && TryFont(files[0]) is { } data)
                {
                    var f = _pdf.AddTrueTypeFont(data);
                    var bo = Face(1, f);                                          // Bold
                    var i = Face(2, f);                                           // Italic
                    // Bold italic falls back on the bold face, but where there is no bold, bo is
                    // the regular face, so the italic is used instead; in that way the slant is
                    // kept.
                    var bi = Face(3, ReferenceEquals(bo, f) ? i : bo);           // Bold Italic
                    AppLog.Write($"printout: font {name} ({files[0]})");
                    return (f, bo, i, bi);
                }
            }
            AppLog.Write("printout: no TrueType font found; the PDF viewer's Helvetica is used");
            return (_pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica),
                _pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.HelveticaBold),
                _pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.HelveticaOblique),
                _pdf.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.HelveticaBoldOblique));
        }

        /// <summary>A font's bytes, when the file exists and the PDF writer can embed it; otherwise <c>null</c>.</summary>
        private byte[]? TryFont(string file)
        {
            try
            {
                if (!File.Exists(file)) return null;
                var data = File.ReadAllBytes(file);
                return _pdf.CanUseTrueTypeFont(data, out _) ? data : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        }
    }
}
