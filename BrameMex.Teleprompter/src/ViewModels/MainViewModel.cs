using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia.Input;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Timing;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Rendering;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter.ViewModels;

/// <summary>
/// The controller behind the main window: the script and its file, the scroll and the frame loop
/// that carries every prompter surface, the actions keys and buttons run, and the output windows.
/// The remotes, voice and setup parts live in the other MainViewModel files.
/// </summary>
public partial class MainViewModel : ObservableObject, IDisposable
{
    private static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(15), Slow = TimeSpan.FromMilliseconds(250);

    private readonly DispatcherTimer _frameTimer, _saveTimer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly List<PrompterWindow> _windows = new();
    private PrompterSurface? _preview;
    private PrompterLayout? _engineLayout;
    private (int Block, double Fraction) _anchor;
    private double _lastTick, _idleSince, _textsDue, _elapsed, _openedSpeed, _openedWpm;
    private bool _wasPlaying, _blackout, _timersShown = true, _dirty;
    private string _text = "", _title = "Untitled", _status = "";
    private string? _filePath, _importedFrom;
    private ScriptDocument _document = ScriptDocument.Empty;
    private IReadOnlyList<LibraryItem> _library = [];
    private IReadOnlyList<SectionItem> _sections = [];
    private IReadOnlyList<MarkItem> _marks = [];

    public MainViewModel(PrompterSettings settings)
    {
        Settings = settings;
        _openedSpeed = settings.Scroll.Speed;
        _openedWpm = settings.Scroll.Wpm;
        // Settings are written a second after the last change, so a slider drag is one write.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _saveTimer.Tick += (_, _) => { _saveTimer.Stop(); Settings.Save(); };
        // The frame loop runs fast while something moves and drops to a few frames a second when
        // nothing does, which still keeps the clock on the prompter and new sizes up to date.
        _frameTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = Fast };
        _frameTimer.Tick += (_, _) => FrameTick();
        Settings.Scroll.PropertyChanged += OnScrollChanged;
        Settings.Look.PropertyChanged += (_, _) => { ConfigureSurfaces(); SaveSoon(); };
        Engine.Event += OnEngineEvent;
        _frameTimer.Start();
        InitExtras();
    }

    // ------------------------------------------------------------------ events

    /// <summary>After every parse of the script.</summary>
    public event Action? DocumentChanged;
    public event Action? FocusEditorRequested;
    /// <summary>Something the user should read in a message box.</summary>
    public event Action<string>? Notice;
    /// <summary>An output window opened, closed, or an output was removed.</summary>
    public event Action? OutputsChanged;

    // ------------------------------------------------------------------ the script

    public PrompterSettings Settings { get; }

    public ScriptDocument Document { get => _document; private set => Set(ref _document, value); }

    /// <summary>The markup in the editor. Every change is parsed at once and marks the script changed.</summary>
    public string ScriptText
    {
        get => _text;
        set
        {
            if (_text == (value ?? "")) return;
            _text = value ?? "";
            Raise();
            IsDirty = true;
            Reparse();
        }
    }

    public string Title { get => _title; private set => Set(ref _title, value); }
    /// <summary>The .md or .txt file the script is saved in, or null.</summary>
    public string? FilePath { get => _filePath; private set => Set(ref _filePath, value); }
    /// <summary>The document an import was read from (Word, PDF…), or null.</summary>
    public string? ImportedFrom { get => _importedFrom; private set => Set(ref _importedFrom, value); }
    public bool IsDirty { get => _dirty; private set => Set(ref _dirty, value); }
    public string Status { get => _status; set => Set(ref _status, value ?? ""); }

    public string Stats =>
        $"{Document.SpokenWords} words, {Document.Sections.Count} sections, about " +
        ReadingTime.Clock(ReadingTime.Seconds(Document.SpokenWords, ReferenceWpm, 0)) + " to read";

    public IEnumerable<string> RecentFiles => Settings.RecentFiles;

    public IReadOnlyList<SectionItem> Sections { get => _sections; private set => Set(ref _sections, value); }
    public IReadOnlyList<MarkItem> Marks { get => _marks; private set => Set(ref _marks, value); }

    /// <summary>Opens a script (.md, .txt) or imports any other document. Returns why not, or null.</summary>
    public string? Open(string path)
    {
        string name = Path.GetFileName(path), title = Path.GetFileNameWithoutExtension(path), text;
        string? from = null;
        int warnings = 0;
        try
        {
            if (IsScriptFile(path)) text = ScriptImporter.Import(path, Settings.Import).Markup;
            else
            {
                var imported = ScriptImporter.Import(path, Settings.Import);
                text = imported.Markup;
                from = path;
                if (!string.IsNullOrWhiteSpace(imported.Title)) title = imported.Title;
                warnings = imported.Warnings.Count();
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("opening " + path, ex);
            return $"\"{name}\" could not be opened: {ex.Message}";
        }
        SavePosition();
        // The place the script was left at comes back once the new text is laid out.
        Load(text, title, from == null ? path : null, from, false,
            Settings.Positions.TryGetValue(path, out var saved) ? ParseAnchor(saved) : null);
        Settings.LastFile = path;
        Settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Settings.RecentFiles.Insert(0, path);
        if (Settings.RecentFiles.Count > 20) Settings.RecentFiles.RemoveRange(20, Settings.RecentFiles.Count - 20);
        Status = from == null ? $"Opened {name}."
            : $"Imported {name}" + (warnings > 0 ? $" with {warnings} warning{(warnings == 1 ? "" : "s")}." : ".");
        SaveSoon();
        return null;
    }

    /// <summary>Text that comes from no file: the welcome script, a paste, a test.</summary>
    public void OpenText(string markup, string title, string format = "", bool unsaved = false)
    {
        SavePosition();
        Load(markup, title, null, null, unsaved);
        Status = format.Length > 0 ? $"Read \"{title}\". {format}" : $"Opened \"{title}\".";
    }

    public void NewScript()
    {
        SavePosition();
        Load("", "Untitled", null, null, false);
        Status = "A new, empty script.";
    }

    /// <summary>Saves to the script's own file; false when it has none or the write fails.</summary>
    public bool Save() => FilePath != null && SaveAs(FilePath);

    public bool SaveAs(string path)
    {
        try
        {
            File.WriteAllText(path, _text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            AppLog.Error("saving " + path, ex);
            Status = $"The script could not be saved: {ex.Message}";
            return false;
        }
        FilePath = path;
        ImportedFrom = null;
        Title = Path.GetFileNameWithoutExtension(path);
        IsDirty = false;
        Settings.LastFile = path;
        Settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        Settings.RecentFiles.Insert(0, path);
        Status = $"Saved {Path.GetFileName(path)}.";
        SaveSoon();
        RefreshLibrary();
        return true;
    }

    /// <summary>Where Save As starts: the script's own file, or its title in the library folder.</summary>
    public string SuggestedPath() =>
        FilePath ?? Path.Combine(Settings.LibraryFolder,
            string.Concat(Title.Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim() is { Length: > 0 } n ? n + ".md" : "Script.md");

    /// <summary>The spoken words alone (a paragraph a line), or the text as the prompter shows it.</summary>
    public string Export(bool spokenOnly)
    {
        var doc = Document;
        var text = new StringBuilder();
        if (spokenOnly)
        {
            foreach (var block in doc.Words.GroupBy(w => w.Block))
                text.AppendLine(string.Join(" ", block.Select(w => w.Text))).AppendLine();
            return text.ToString().TrimEnd() + Environment.NewLine;
        }
        foreach (var b in doc.Blocks)
        {
            if (b.Kind == BlockKind.Break) { text.AppendLine("---").AppendLine(); continue; }
            // A cue left out leaves its spaces either side: one space is kept.
            var shown = string.Join(" ", string.Concat(b.Runs.Where(r => !r.IsCue && r.Class != TextClass.Comment
                && Settings.PrompterFilters.GetValueOrDefault(r.Class) != ClassView.Hide
                && !(Settings.HideStruck && r.Style.HasFlag(RunStyle.Strike))).Select(r => r.Text))
                .Split(' ', StringSplitOptions.RemoveEmptyEntries));
            if (shown.Length == 0) continue;
            string lead = b.Kind == BlockKind.Heading
                ? new string('#', Math.Max(1, doc.Sections.FirstOrDefault(s => s.Block == b.Index)?.Level ?? 1)) + " "
                : b.Bullet != null ? new string(' ', b.Level * 2) + b.Bullet + " " : "";
            text.AppendLine(lead + shown).AppendLine();
        }
        return text.ToString().TrimEnd() + Environment.NewLine;
    }

    /// <summary>Settings are written a second after the last call.</summary>
    public void SaveSoon()
    {
        _saveTimer.Stop();
        _saveTimer.Start();
    }

    /// <summary>Keeps the reading place of the script's file, for the next time it opens.</summary>
    public void SavePosition()
    {
        var path = FilePath ?? ImportedFrom;
        if (path == null) return;
        Settings.Positions[path] = string.Create(CultureInfo.InvariantCulture, $"{_anchor.Block}:{_anchor.Fraction:0.####}");
        SaveSoon();
    }

    private static (int, double)? ParseAnchor(string text)
    {
        var parts = text.Split(':');
        return parts.Length == 2 && int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var block)
               && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var fraction)
            ? (block, fraction) : null;
    }

    private static bool IsScriptFile(string path) => Path.GetExtension(path).ToLowerInvariant() is ".md" or ".txt";

    private void Load(string text, string title, string? file, string? importedFrom, bool dirty, (int, double)? place = null)
    {
        _text = text;
        Raise(nameof(ScriptText));
        Title = title;
        FilePath = file;
        ImportedFrom = importedFrom;
        IsDirty = dirty;
        Engine.Pause();
        Engine.Forward();
        Engine.Set(0, null);
        _anchor = place ?? (0, 0);
        _engineLayout = null;
        _elapsed = 0;
        _openedSpeed = Settings.Scroll.Speed;
        _openedWpm = Settings.Scroll.Wpm;
        Reparse();
    }

    private void Reparse()
    {
        Document = MarkupParser.Parse(_text, Settings.Markup);
        ConfigureSurfaces();
        RefreshStructure();
        EnsureLayouts();
        DocumentChangedExtras();
        DocumentChanged?.Invoke();
    }

    /// <summary>The section and mark lists, with each section's reading time at the present speed.</summary>
    private void RefreshStructure()
    {
        var doc = Document;
        var words = new int[doc.Sections.Count];
        foreach (var w in doc.Words)
            if (w.Block < doc.Blocks.Count && doc.Blocks[w.Block].Section is var s && s >= 0 && s < words.Length) words[s]++;
        double wpm = ReferenceWpm;
        Sections = doc.Sections.Select((s, i) => new SectionItem
        {
            Index = i, Block = s.Block, Title = s.Title, Level = s.Level,
            Time = ReadingTime.Clock(ReadingTime.Seconds(words[i], wpm, 0)),
        }).ToList();
        Marks = doc.Marks.Select((m, i) => new MarkItem { Number = i + 1, Block = m.Block, Name = m.Name }).ToList();
        Raise(nameof(Stats));
    }

    // ------------------------------------------------------------------ library

    public IReadOnlyList<LibraryItem> Library { get => _library; private set => Set(ref _library, value); }

    /// <summary>The scripts (.md, .txt) in the library folder, by name.</summary>
    public void RefreshLibrary()
    {
        var folder = Settings.LibraryFolder;
        try
        {
            Library = Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder).Where(IsScriptFile)
                    .Select(p => new LibraryItem { Path = p, Modified = File.GetLastWriteTime(p) })
                    .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList()
                : [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Error("reading the library " + folder, ex);
            Library = [];
        }
    }

    public void SetLibraryFolder(string folder)
    {
        Settings.LibraryFolder = folder;
        SaveSoon();
        RefreshLibrary();
        Status = $"The library shows the scripts in {folder}.";
    }

    // ------------------------------------------------------------------ filters and markup

    public void SetFilter(bool prompter, TextClass cls, ClassView view)
    {
        (prompter ? Settings.PrompterFilters : Settings.PreviewFilters)[cls] = view;
        FiltersChanged();
    }

    public void FiltersChanged()
    {
        ConfigureSurfaces();
        SaveSoon();
    }

    /// <summary>The markup rules changed: the same text, parsed again.</summary>
    public void MarkupChanged()
    {
        Reparse();
        SaveSoon();
    }

    // ------------------------------------------------------------------ surfaces and the frame loop

    public ScrollEngine Engine { get; } = new();

    /// <summary>The surface whose layout the scroll is measured on: the first open prompter window, else the preview.</summary>
    public PrompterSurface? Master => _windows.FirstOrDefault(w => w.IsVisible)?.Surface ?? _preview;

    private IEnumerable<PrompterSurface> Surfaces =>
        (_preview == null ? Enumerable.Empty<PrompterSurface>() : [_preview]).Concat(_windows.Select(w => w.Surface));

    public void AttachPreview(PrompterSurface preview)
    {
        _preview = preview;
        preview.SizeChanged += (_, _) => Wake();
        ConfigureSurface(preview);
    }

    private void ConfigureSurface(PrompterSurface s)
    {
        s.Configure(Document, Settings.Look, ReferenceEquals(s, _preview) ? Settings.PreviewFilters : Settings.PrompterFilters,
            Settings.HideStruck, Mode, Settings.Scroll.SlideUnit);
        Wake();
    }

    private void ConfigureSurfaces()
    {
        foreach (var s in Surfaces) ConfigureSurface(s);
    }

    /// <summary>Lays out what needs it; a new layout of the leading surface keeps the reading place.</summary>
    public void EnsureLayouts()
    {
        foreach (var s in Surfaces) s.EnsureLayout();
        if (Master?.Layout is not { } layout || ReferenceEquals(layout, _engineLayout)) return;
        // A new layout (typing, another look or mode, another screen leading): the same place in
        // the text, and the same goal when a jump was under way.
        var goal = _engineLayout == null ? null : Engine.TargetAnchor;
        _engineLayout = layout;
        Engine.Set(PlaceOf(layout, _anchor), layout);
        if (goal is { } g) Engine.JumpTo(PlaceOf(layout, g), layout);
        RefreshStructure();
    }

    /// <summary>Back to full frame rate, for something that is about to move.</summary>
    public void Wake()
    {
        _idleSince = _clock.Elapsed.TotalSeconds;
        if (_frameTimer.Interval != Fast) _frameTimer.Interval = Fast;
        if (!_frameTimer.IsEnabled) _frameTimer.Start();
    }

    private void FrameTick()
    {
        double now = _clock.Elapsed.TotalSeconds, dt = now - _lastTick;
        _lastTick = now;
        Frame(dt);
        bool moving = IsPlaying || Engine.Target != null || Engine.HoldLeft > 0 || Engine.ShownVelocity != 0
                      || Engine.Stick != 0 || (Mode == PrompterMode.Voice && VoiceListening);
        if (moving) _idleSince = now;
        var interval = now - _idleSince < 0.5 ? Fast : Slow;
        if (_frameTimer.Interval != interval) _frameTimer.Interval = interval;
    }

    /// <summary>One step of <paramref name="dt"/> seconds: the scroll, every surface, the overlay and the texts.</summary>
    public void Frame(double dt)
    {
        EnsureLayouts();
        var master = Master;
        var layout = master?.Layout;
        if (layout != null)
        {
            Engine.Tick(dt, layout, PixelsPerSecond(layout), Mode, Settings.Scroll.Smoothness, Settings.Voice.Glide,
                Settings.Scroll.PauseSeconds, Settings.Scroll.EndAction);
            if (Engine.Playing || (Mode == PrompterMode.Voice && VoiceListening)) _elapsed += Math.Min(dt, 0.1);
            _anchor = AnchorOf(layout, Engine.Position);
        }
        FrameExtras(dt);

        var overlay = new OverlayState
        {
            CornerText = _timersShown ? CornerText() : "",
            Progress = _timersShown ? Progress : -1,
            Countdown = (int)Math.Ceiling(Engine.CountdownLeft),
            Blackout = Blackout,
            Banner = "",
            ShowCameraMark = Settings.Look.CameraMark,
        };
        foreach (var s in Surfaces)
        {
            // The other surfaces hold the same place by paragraph, whatever their width.
            int attached = s.AttachedCount;
            if (s.Layout is { } own) s.ScrollTo(ReferenceEquals(s, master) ? Engine.Position : PlaceOf(own, _anchor));
            // Paragraphs just brought in are placed now, so a picture taken straight after shows them.
            if (s.AttachedCount != attached) s.UpdateLayout();
            s.Overlay = overlay;
            s.ShowMarks(ReferenceEquals(s, _preview) || Settings.Voice.MarksOnPrompter ? Take : null);
        }

        if (IsPlaying != _wasPlaying)
        {
            _wasPlaying = IsPlaying;
            Raise(nameof(IsPlaying));
            _textsDue = 0;
        }
        _textsDue -= dt;
        if (_textsDue <= 0)
        {
            _textsDue = 0.25;
            RaiseTexts();
        }
    }

    /// <summary>Where a place in the text is, in slides the first block of the slide shown.</summary>
    private static (int Block, double Fraction) AnchorOf(PrompterLayout layout, double y)
    {
        if (!layout.Slides) return layout.AnchorAt(y);
        int slide = layout.SlideAt(y);
        return (Math.Max(0, layout.Blocks.FindIndex(b => b.SlideIndex == slide)), 0);
    }

    private static double PlaceOf(PrompterLayout layout, (int Block, double Fraction) anchor) =>
        layout.Slides ? layout.BlockY(anchor.Block) : layout.YAt(anchor.Block, anchor.Fraction);

    /// <summary>The scroll speed in pixels a second, from the level or from words a minute.</summary>
    private double PixelsPerSecond(PrompterLayout layout)
    {
        double byLevel = ScrollEngine.LinesPerSecond(Speed) * layout.LineHeight;
        if (Unit != SpeedUnit.WordsPerMinute) return byLevel;
        // Words per pixel where the reader is; where there are none (a gap, a heading), the
        // script's average.
        double density = layout.WordDensity(Engine.Position);
        if (density <= 0 && layout.Height > 0) density = Document.SpokenWords / layout.Height;
        return density > 0 ? Wpm / 60 / density : byLevel;
    }

    private void OnEngineEvent(string what)
    {
        switch (what)
        {
            case "end": Status = "The end of the script."; break;
            case "stop": Status = "Stopped at a [stop] in the script; Play goes on."; break;
            // Opening another script inside a frame would change the layout under it.
            case "next-script": Dispatcher.UIThread.Post(() => Do("NextScript")); break;
        }
    }

    private string CornerText()
    {
        var look = Settings.Look;
        var parts = new List<string>();
        if (look.ShowClock) parts.Add(DateTime.Now.ToString("t", CultureInfo.CurrentCulture));
        if (look.ShowElapsed) parts.Add(ElapsedText);
        if (look.ShowRemaining) parts.Add("-" + RemainingText);
        if (look.ShowSpeed) parts.Add(SpeedText);
        return string.Join("   ", parts);
    }

    // ------------------------------------------------------------------ playing and the texts

    public bool IsPlaying => Engine.Playing || Engine.CountdownLeft > 0;

    public PrompterMode Mode { get => Settings.Scroll.Mode; set => Settings.Scroll.Mode = value; }
    private PrompterMode _beforeVoice;
    public SpeedUnit Unit { get => Settings.Scroll.Unit; set => Settings.Scroll.Unit = value; }
    public double Speed => Settings.Scroll.Speed;
    public double Wpm => Settings.Scroll.Wpm;
    public bool Blackout { get => _blackout; private set => Set(ref _blackout, value); }

    /// <summary>Sets the speed in the unit in use: the level (1–100) or words a minute.</summary>
    public void SetSpeed(double value)
    {
        if (Unit == SpeedUnit.WordsPerMinute) Settings.Scroll.Wpm = value;
        else Settings.Scroll.Speed = value;
    }

    /// <summary>Words a minute the estimates use: the set rate, or what the level scrolls through this script.</summary>
    public double ReferenceWpm
    {
        get
        {
            var layout = Master?.Layout;
            if (Unit == SpeedUnit.WordsPerMinute || layout == null || layout.Slides || layout.Height <= 0 || Document.SpokenWords == 0)
                return Wpm;
            return ScrollEngine.LinesPerSecond(Speed) * layout.LineHeight * 60 * Document.SpokenWords / layout.Height;
        }
    }

    /// <summary>The index of the section at the reading line, -1 before the first.</summary>
    public int CurrentSection => Master?.Layout?.SectionAt(Engine.Position) ?? -1;
    /// <summary>The spoken word at the reading line.</summary>
    public int ReadingWord => Master?.Layout?.WordAt(Engine.Position) ?? 0;

    /// <summary>Where the reading line is in the markup, for the editor to follow.</summary>
    public int SourceAtReadingLine
    {
        get
        {
            var layout = Master?.Layout;
            if (layout == null || Document.Blocks.Count == 0) return 0;
            if (Document.Words.Count > 0) return Document.Words[Math.Min(layout.WordAt(Engine.Position), Document.Words.Count - 1)].Source;
            return Document.Blocks[Math.Min(layout.AnchorAt(Engine.Position).Block, Document.Blocks.Count - 1)].Source;
        }
    }

    public double Progress
    {
        get
        {
            var layout = Master?.Layout;
            if (layout == null || layout.Height <= 0) return 0;
            return layout.Slides ? (layout.SlideAt(Engine.Position) + 1.0) / layout.SlideCount
                : Math.Clamp(Engine.Position / layout.Height, 0, 1);
        }
    }

    public string SpeedText =>
        (Unit == SpeedUnit.WordsPerMinute ? $"{Wpm:0} words a minute" : $"Speed {Speed:0.#}") + (Engine.Direction < 0 ? ", backwards" : "");

    public string PlayStateText =>
        Engine.CountdownLeft > 0 ? $"Starting in {Math.Ceiling(Engine.CountdownLeft):0}"
        : Mode == PrompterMode.Voice && VoiceListening ? Voice.Held ? "Voice follow held" : "Following your voice"
        : Engine.HoldLeft > 0 && Engine.Playing ? "Holding"
        : Engine.Playing ? Engine.Direction < 0 ? "Playing backwards" : "Playing"
        : Engine.Position <= 0.5 ? "Stopped" : "Paused";

    public string PositionText
    {
        get
        {
            var layout = Master?.Layout;
            if (layout == null) return "";
            if (layout.Slides) return $"Slide {layout.SlideAt(Engine.Position) + 1} of {layout.SlideCount}";
            string percent = $"{Math.Round(Progress * 100):0}%";
            return Document.SpokenWords == 0 ? percent : $"Word {ReadingWord + 1} of {Document.SpokenWords} ({percent})";
        }
    }

    public string ElapsedText => ReadingTime.Clock(_elapsed);

    public string RemainingText => ReadingTime.Clock(RemainingSeconds());

    private double RemainingSeconds()
    {
        var layout = Master?.Layout;
        if (layout == null) return ReadingTime.Seconds(Document.SpokenWords, ReferenceWpm, 0);
        int words = Math.Max(0, Document.SpokenWords - layout.WordsBefore(Engine.Position));
        return ReadingTime.Seconds(words, ReferenceWpm, PausesAfter(layout, Engine.Position));
    }

    /// <summary>The seconds the [pause] cues below a point hold.</summary>
    private double PausesAfter(PrompterLayout layout, double y) =>
        layout.Cues.Where(c => c.Y > y && c.Cue.Cue == CueKind.Pause)
            .Sum(c => double.IsNaN(c.Cue.CueValue) ? Settings.Scroll.PauseSeconds : c.Cue.CueValue);

    private void RaiseTexts()
    {
        Raise(nameof(SpeedText));
        Raise(nameof(PlayStateText));
        Raise(nameof(PositionText));
        Raise(nameof(ElapsedText));
        Raise(nameof(RemainingText));
        Raise(nameof(Progress));
        Raise(nameof(Stats));
    }

    private void OnScrollChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(ScrollSettings.Mode):
                ConfigureSurfaces();
                Raise(nameof(Mode));
                break;
            case nameof(ScrollSettings.SlideUnit):
                ConfigureSurfaces();
                break;
            case nameof(ScrollSettings.Unit) or nameof(ScrollSettings.Speed) or nameof(ScrollSettings.Wpm):
                Raise(e.PropertyName);
                RefreshStructure();
                break;
        }
        RaiseTexts();
        SaveSoon();
        Wake();
    }

    /// <summary>Sets the speed so that the rest of the script, from the reading line, takes that long.</summary>
    public string FitToTime(double seconds)
    {
        var layout = Master?.Layout;
        if (layout == null) return "There is no script to fit yet.";
        if (layout.Slides) return "Slides move only when told to, so there is no speed to fit.";
        if (seconds <= 0) return "Type a time longer than zero.";
        double at = Engine.Position, height = layout.Height - at;
        int words = Math.Max(0, Document.SpokenWords - layout.WordsBefore(at));
        double pauses = PausesAfter(layout, at), left = seconds - pauses;
        if (height <= 1 || (words == 0 && Unit == SpeedUnit.WordsPerMinute)) return "Nothing is left to read after the reading line.";
        if (left <= 0) return $"The pauses alone take {ReadingTime.Clock(pauses)}; choose a longer time.";
        double taken;
        if (Unit == SpeedUnit.WordsPerMinute)
        {
            Settings.Scroll.Wpm = words / left * 60;
            taken = words / Wpm * 60;
        }
        else
        {
            // The level whose lines a second cover the rest in the time left: LinesPerSecond inverted.
            Settings.Scroll.Speed = Math.Log(height / left / layout.LineHeight / 0.045) / Math.Log(1.045);
            taken = height / (ScrollEngine.LinesPerSecond(Speed) * layout.LineHeight);
        }
        return Math.Abs(taken + pauses - seconds) < 1
            ? $"{SpeedText}: the rest takes about {ReadingTime.Clock(seconds)}."
            : $"{SpeedText} is as near as the speed goes: the rest takes about {ReadingTime.Clock(taken + pauses)}.";
    }

    // ------------------------------------------------------------------ moving through the text

    public void GoToSection(int index)
    {
        if (index < 0 || index >= Document.Sections.Count || Master?.Layout is not { } layout) return;
        Jump(layout, layout.BlockY(Document.Sections[index].Block));
    }

    /// <summary>The [mark] with that number, counting from 1.</summary>
    public void GoToMark(int number)
    {
        if (number < 1 || number > Document.Marks.Count || Master?.Layout is not { } layout) return;
        var mark = Document.Marks[number - 1];
        double? cue = layout.Cues.Where(c => c.Block == mark.Block && c.Cue.Cue == CueKind.Mark && c.Cue.CueName == mark.Name)
            .Select(c => (double?)c.Y).FirstOrDefault();
        Jump(layout, layout.Slides || cue == null ? layout.BlockY(mark.Block) : cue.Value);
    }

    /// <summary>The word at a character offset of the markup.</summary>
    public void GoToSource(int offset)
    {
        if (Master?.Layout is not { } layout || Document.Blocks.Count == 0) return;
        var block = Document.Blocks.LastOrDefault(b => b.Source <= offset) ?? Document.Blocks[0];
        int word = -1;
        for (int i = 0; i < Document.Words.Count; i++)
            if (Document.Words[i].Block == block.Index && Document.Words[i].Source <= offset) word = i;
        Jump(layout, layout.Slides || word < 0 ? layout.BlockY(block.Index) : layout.WordY(word) ?? layout.BlockY(block.Index));
    }

    /// <summary>The spoken word with that index.</summary>
    public void GoToWord(int word)
    {
        if (word < 0 || word >= Document.Words.Count || Master?.Layout is not { } layout) return;
        Jump(layout, layout.Slides ? layout.BlockY(Document.Words[word].Block) : layout.WordY(word) ?? 0);
    }

    /// <summary>The wheel, in 1/120 notches: up goes back through the text.</summary>
    public void Wheel(int delta)
    {
        if (delta == 0 || Master?.Layout is not { } layout) return;
        if (layout.Slides) Slide(layout, delta > 0 ? -1 : 1);
        else Jump(layout, (Engine.Target ?? Engine.Position) - delta / 120.0 * Settings.Scroll.WheelLines * layout.LineHeight);
    }

    private bool Jump(PrompterLayout layout, double y)
    {
        Engine.JumpTo(y, layout);
        Wake();
        return true;
    }

    private bool Slide(PrompterLayout layout, int step) =>
        Jump(layout, layout.SlideY(layout.SlideAt(Engine.Target ?? Engine.Position) + step));

    /// <summary>A few lines, a screen, in Slides a slide.</summary>
    private bool Move(PrompterLayout? layout, int sign, Func<PrompterLayout, double> distance) =>
        layout != null && (layout.Slides ? Slide(layout, sign) : Jump(layout, (Engine.Target ?? Engine.Position) + sign * distance(layout)));

    private bool Paragraph(PrompterLayout? layout, int sign)
    {
        if (layout == null) return false;
        if (layout.Slides) return Slide(layout, sign);
        double at = Engine.Target ?? Engine.Position;
        var block = sign > 0 ? layout.Shown.FirstOrDefault(b => b.Top > at + 1)
            : layout.Shown.LastOrDefault(b => b.Top < at - layout.LineHeight * 0.5);
        return block != null && Jump(layout, block.Top);
    }

    private bool Section(PrompterLayout? layout, int sign)
    {
        if (layout == null) return false;
        if (layout.Slides) return Slide(layout, sign);
        double at = Engine.Target ?? Engine.Position;
        var tops = Document.Sections.Select(s => layout.BlockY(s.Block)).ToList();
        double? y = sign > 0 ? tops.Where(t => t > at + 1).Select(t => (double?)t).FirstOrDefault()
            : tops.Where(t => t < at - layout.LineHeight * 0.5).Select(t => (double?)t).LastOrDefault();
        return y != null && Jump(layout, y.Value);
    }

    // ------------------------------------------------------------------ actions, keys, gestures

    /// <summary>The last gesture that ran an action, with the action: "Pad:A -> PlayPause".</summary>
    public string? LastGesture { get; private set; }

    /// <summary>While set, controller, MIDI and mouse gestures go here instead of running actions.</summary>
    public Action<string>? CaptureGesture { get; set; }

    /// <summary>Runs a KeyMap action; false when it cannot be done now.</summary>
    public bool Do(string actionId)
    {
        var layout = Master?.Layout;
        var scroll = Settings.Scroll;
        bool done = true;
        switch (actionId)
        {
            case "PlayPause" when Mode == PrompterMode.Voice: done = DoExtra("ToggleVoice"); break;
            case "PlayPause": if (IsPlaying) Engine.Pause(); else Engine.Play(); break;
            case "Play": Engine.Play(); break;
            case "Pause": Engine.Pause(); break;
            case "Stop":
                Engine.Pause();
                Engine.Forward();
                // A jump, which also brings the eased speed to a halt at once.
                Engine.JumpTo(layout is { Slides: true } ? layout.SlideY(0) : 0, layout);
                break;
            case "Countdown": Engine.StartCountdown(scroll.Countdown); break;
            case "Faster" or "Slower":
                int sign = actionId == "Faster" ? 1 : -1;
                if (Unit == SpeedUnit.WordsPerMinute) scroll.Wpm += sign * scroll.WpmStep;
                else scroll.Speed += sign * scroll.SpeedStep;
                break;
            case "Reverse": Engine.Reverse(); break;
            case "ResetSpeed": scroll.Speed = _openedSpeed; scroll.Wpm = _openedWpm; break;
            case ['S', 'p', 'e', 'e', 'd', >= '1' and <= '9']:
                scroll.Unit = SpeedUnit.Level;
                scroll.Speed = scroll.Presets[actionId[^1] - '1'];
                break;
            case "LineDown" or "LineUp": done = Move(layout, actionId == "LineDown" ? 1 : -1, l => scroll.LinesPerStep * l.LineHeight); break;
            case "PageDown" or "PageUp": done = Move(layout, actionId == "PageDown" ? 1 : -1, l => l.ViewportHeight * 0.75); break;
            case "NextParagraph" or "PreviousParagraph": done = Paragraph(layout, actionId == "NextParagraph" ? 1 : -1); break;
            case "NextSection" or "PreviousSection": done = Section(layout, actionId == "NextSection" ? 1 : -1); break;
            case "ToTop": done = layout != null && Jump(layout, layout.Slides ? layout.SlideY(0) : 0); break;
            case "ToEnd": done = layout != null && Jump(layout, layout.Slides ? layout.SlideY(layout.SlideCount - 1) : layout.Height); break;
            case ['M', 'a', 'r', 'k', >= '1' and <= '9']:
                int mark = actionId[^1] - '0';
                done = mark <= Document.Marks.Count && layout != null;
                GoToMark(mark);
                break;
            case "NextScript" or "PreviousScript": done = NextScript(actionId == "NextScript" ? 1 : -1); break;
            case "FontLarger": Settings.Look.FontSize = Math.Round(Settings.Look.FontSize * 1.1); break;
            case "FontSmaller": Settings.Look.FontSize = Math.Round(Settings.Look.FontSize / 1.1); break;
            case "ToggleMirror" or "ToggleFlip":
                foreach (var o in Settings.Outputs)
                    if (actionId == "ToggleMirror") o.MirrorH = !o.MirrorH; else o.MirrorV = !o.MirrorV;
                ApplyOutputSettings();
                OutputsChanged?.Invoke();
                break;
            case "Blackout": Blackout = !Blackout; break;
            case "ToggleReadingLine": Settings.Look.ReadingLine = !Settings.Look.ReadingLine; break;
            case "ToggleNotes" or "ToggleDirections":
                var cls = actionId == "ToggleNotes" ? TextClass.Note : TextClass.Direction;
                SetFilter(true, cls, Settings.PrompterFilters.GetValueOrDefault(cls) == ClassView.Hide ? ClassView.Show : ClassView.Hide);
                break;
            case "ToggleCameraMark": Settings.Look.CameraMark = !Settings.Look.CameraMark; break;
            case "ToggleTimers": _timersShown = !_timersShown; break;
            case "ModeScroll": Mode = PrompterMode.Scroll; break;
            case "ModeSlides": Mode = PrompterMode.Slides; break;
            case "ModeVoice": Mode = PrompterMode.Voice; break;
            case "ToggleUnit": Unit = Unit == SpeedUnit.Level ? SpeedUnit.WordsPerMinute : SpeedUnit.Level; break;
            case "ToggleVoice":
                // Between voice follow and the mode it was switched on from.
                if (Mode == PrompterMode.Voice) Mode = _beforeVoice;
                else { _beforeVoice = Mode; Mode = PrompterMode.Voice; }
                break;
            case "Scratch" or "VoiceHold" or "VoiceResume" or "ClearMarks" or "TakeReport":
                done = DoExtra(actionId);
                break;
            case "ShowPrompter": if (OutputsOpen > 0) CloseOutputs(interactive: true); else OpenOutputs(); break;
            case "ToggleFullScreen": ToggleFullScreen(); break;
            case "ResetTimer": _elapsed = 0; break;
            case "FocusEditor": FocusEditorRequested?.Invoke(); break;
            default: done = false; break;
        }
        Wake();
        if (IsPlaying != _wasPlaying)
        {
            _wasPlaying = IsPlaying;
            Raise(nameof(IsPlaying));
        }
        RaiseTexts();
        return done;
    }

    /// <summary>The next or previous script of the library list; not over unsaved changes.</summary>
    private bool NextScript(int step)
    {
        var list = Library;
        if (list.Count == 0) return false;
        if (IsDirty && _text.Trim().Length > 0)
        {
            Status = "Save this script before going on to another.";
            return false;
        }
        int here = list.ToList().FindIndex(l => string.Equals(l.Path, FilePath, StringComparison.OrdinalIgnoreCase));
        int next = here < 0 ? (step > 0 ? 0 : list.Count - 1) : here + step;
        if (next < 0 || next >= list.Count) return false;
        if (Open(list[next].Path) is { } error)
        {
            Notice?.Invoke(error);
            return false;
        }
        return true;
    }

    private void ToggleFullScreen()
    {
        var open = _windows.Where(w => w.IsVisible).Select(w => w.Output).ToList();
        if (open.Count == 0)
        {
            open.Add(Settings.Outputs[0]);
            OpenOutput(Settings.Outputs[0]);
        }
        bool full = open.Any(o => o.Style != OutputStyle.FullScreen);
        foreach (var o in open) o.Style = full ? OutputStyle.FullScreen : OutputStyle.Window;
        ApplyOutputSettings();
        OutputsChanged?.Invoke();
    }

    /// <summary>A key from a window: its binding's action. Keys that type are left to a text box that has the focus.</summary>
    public bool HandleKey(Key key, KeyModifiers modifiers, bool inText)
    {
        foreach (var binding in Settings.Keys)
        {
            if (!Gesture.TryParse(binding.Gesture, out var g) || !g.IsKey || g.Key != key || g.Modifiers != modifiers) continue;
            if (inText && g.IsTyping) return false;
            return Run(g.ToString(), binding.Action);
        }
        return false;
    }

    /// <summary>A mouse button, controller (Pad:) or MIDI (Midi:) gesture.</summary>
    public bool HandleGesture(string gesture)
    {
        if (CaptureGesture is { } capture)
        {
            capture(gesture);
            return true;
        }
        if (!Gesture.TryParse(gesture, out var g)) return false;
        string text = g.ToString();
        var binding = Settings.Keys.FirstOrDefault(k => Gesture.TryParse(k.Gesture, out var b)
                                                        && string.Equals(b.ToString(), text, StringComparison.OrdinalIgnoreCase));
        return binding != null && Run(text, binding.Action);
    }

    private bool Run(string gesture, string action)
    {
        LastGesture = gesture + " -> " + action;
        // Saved bindings keep the action's spelling (KeyMap.Repair matches it ignoring case).
        return Do(KeyMap.Find(action)?.Id ?? action);
    }

    /// <summary>The main window's zoom, 0.6 to 1.5, kept in the settings.</summary>
    public double WindowScale
    {
        get => Settings.WindowScale;
        set
        {
            double scale = Math.Round(Math.Clamp(value, 0.6, 1.5), 2);
            if (scale == Settings.WindowScale) return;
            Settings.WindowScale = scale;
            Raise();
            SaveSoon();
        }
    }

    // ------------------------------------------------------------------ outputs

    /// <summary>The prompter windows open now; a window leaves the list when it closes.</summary>
    public IReadOnlyList<PrompterWindow> Outputs => _windows;

    public int OutputsOpen => _windows.Count(w => w.IsVisible);

    /// <summary>Width over height of the first open prompter's text, else of the first output's window.</summary>
    public double PreviewAspect
    {
        get
        {
            var size = _windows.FirstOrDefault(w => w.IsVisible)?.Surface.Bounds.Size ?? default;
            if (size.Width > 0 && size.Height > 0) return Math.Round(size.Width / size.Height, 3);
            var o = Settings.Outputs[0];
            return Math.Round(o.Width / Math.Max(1, o.Height), 3);
        }
    }

    public void OpenOutput(OutputSettings output)
    {
        if (_windows.FirstOrDefault(w => w.Output == output) is { } open)
        {
            open.Activate();
            return;
        }
        // Once opened, it opens again with the program, until the user closes it.
        output.OpenAtStart = true;
        var window = new PrompterWindow(this, output);
        _windows.Add(window);
        window.Closed += (_, _) =>
        {
            _windows.Remove(window);
            OutputsAltered();
        };
        window.Surface.SizeChanged += (_, _) => Wake();
        ConfigureSurface(window.Surface);
        window.ShowPrompter();
        OutputsAltered();
    }

    public void OpenOutputs()
    {
        foreach (var o in Settings.Outputs.ToList()) OpenOutput(o);
    }

    public void OpenOutputsAtStart()
    {
        foreach (var o in Settings.Outputs.Where(o => o.OpenAtStart).ToList()) OpenOutput(o);
    }

    /// <summary>Closes every prompter window; <paramref name="interactive"/> is the user closing them.</summary>
    public void CloseOutputs(bool interactive)
    {
        foreach (var w in _windows.ToList())
            if (interactive) w.Close(); else w.CloseQuietly();
    }

    public void AddOutput()
    {
        Settings.Outputs.Add(new OutputSettings { Name = "Prompter " + (Settings.Outputs.Count + 1) });
        SaveSoon();
    }

    public void RemoveOutput(OutputSettings output)
    {
        _windows.FirstOrDefault(w => w.Output == output)?.CloseQuietly();
        Settings.Outputs.Remove(output);
        SaveSoon();
        OutputsChanged?.Invoke();
    }

    /// <summary>Every open window takes its output's settings again; one that cannot is built anew.</summary>
    public void ApplyOutputSettings()
    {
        foreach (var w in _windows.ToList())
        {
            if (!w.NeedsNewWindow)
            {
                w.Apply();
                continue;
            }
            _windows.Remove(w);
            w.CloseQuietly();
            OpenOutput(w.Output);
        }
        SaveSoon();
        Wake();
    }

    /// <summary>That output, full screen on that display.</summary>
    public void SendToDisplay(OutputSettings output, DisplayInfo display)
    {
        output.Display = display.Device;
        output.DisplayLabel = display.Name;
        output.Style = OutputStyle.FullScreen;
        if (_windows.Any(w => w.Output == output)) ApplyOutputSettings();
        else OpenOutput(output);
        Status = $"{output.Name} fills {display.Label}.";
        SaveSoon();
    }

    public List<DisplayInfo> DisplayList() => Displays.All();

    private void OutputsAltered()
    {
        EnsureLayouts();
        Raise(nameof(OutputsOpen));
        Raise(nameof(PreviewAspect));
        OutputsChanged?.Invoke();
        Wake();
    }

    public void Dispose()
    {
        _frameTimer.Stop();
        _saveTimer.Stop();
        DisposeExtras();
        Settings.Save();
    }
}
