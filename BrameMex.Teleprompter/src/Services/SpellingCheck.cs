/*
 * Spell checking for Avalonia text boxes. EditorChecker watches a box's text and clears its errors
 * on each edit. After a 350 ms timer it asks the shared Speller for misspelt ranges, and it keeps
 * the result only if the text is still the text that was sent. SquiggleLayer sits as an adorner on
 * the box's TextPresenter and paints by calling back into EditorChecker.Draw, which maps each
 * range to wavy lines through the presenter's text layout. Speller.Shared is built once, lazily;
 * WindowsSpeller runs every COM call on one background MTA thread fed by a job queue, and when no
 * checker can be made Shared is null and nothing is checked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Presenters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// Spell check for the teleprompter text boxes.
///
/// Misspelt words get a squiggle, which is drawn by a transparent layer that is not hit-testable.
/// The editor's own TextPresenter hosts this layer as an adorner. Right-clicking a misspelt word
/// gives suggestions, "Ignore all", and Cut / Copy / Paste.
///
/// One checker is shared by every box. Where the platform offers a system spell checker, that
/// checker is used. Anywhere no checker is available, the editors simply don't check.
/// </summary>
internal sealed class EditorChecker
{
    private readonly TextBox _box;
    /// <summary>
    /// Started on each text change while checking is on; the tick stops it and runs a single
    /// Recheck, so checks follow pauses in typing rather than every keystroke.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly SquiggleLayer _layer;
    /// <summary>
    /// The presenter the layer is currently attached to; null until Hook finds one in the templated
    /// box.
    /// </summary>
    private TextPresenter? _presenter;
    private bool _enabled;

    /// <summary>The misspelt ranges, as character offsets into the text box's text:
    /// (start, length) pairs.</summary>
    public IReadOnlyList<(int Start, int Length)> Errors { get; private set; } = Array.Empty<(int, int)>();

    /// <summary>Bumped for every check. Results are dropped if the text changed underneath
    /// them.</summary>
    private int _version;
    /// <summary>
    /// The exact text that Errors was computed from; Draw and ErrorAt compare it with the box's
    /// text so offsets are never applied to different text.
    /// </summary>
    private string? _checkedText;

    public EditorChecker(TextBox box)
    {
        _box = box;
        _layer = new SquiggleLayer(this);

        // Recheck is started without awaiting; the discard keeps the returned task from being
        // flagged as unobserved by the compiler.
        _timer.Tick += (_, _) => { _timer.Stop(); _ = Recheck(); };
        _box.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.TextProperty)
            {
                // Old offsets would land on shifted characters after an edit, so squiggles
                // disappear at once and come back only after the next check.
                Errors = Array.Empty<(int, int)>();
                _layer.InvalidateVisual();
                if (_enabled) _timer.Start();
            }
        };

        // The presenter is part of the control's template, so it only exists once the control
        // has been templated.
        _box.TemplateApplied += (_, _) =>
            Dispatcher.UIThread.Post(Hook, DispatcherPriority.Loaded);
        // Registered for the tunnelling phase so this handler sees the request before it bubbles
        // to the box's own context menu handling.
        _box.AddHandler(InputElement.ContextRequestedEvent, OnContextRequested, RoutingStrategies.Tunnel);
        // Covers a box that is already templated; otherwise Hook finds no presenter and returns,
        // and the TemplateApplied post retries later.
        Hook();
    }

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the same value is a no-op, so it neither clears errors nor starts a
            // redundant check.
            if (_enabled == value) return;
            _enabled = value;
            Errors = Array.Empty<(int, int)>();
            _layer.InvalidateVisual();
            // Turning checking on checks immediately instead of waiting for the next edit.
            if (value) _ = Recheck();
        }
    }

    public TextPresenter? Presenter => _presenter;

    private void Hook()
    {
        var presenter = _box.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();
        // A re-templated box yields a new presenter; the layer is detached from the old one before
        // being adorned onto the new one.
        if (presenter == null || ReferenceEquals(presenter, _presenter)) return;
        if (_presenter != null) AdornerLayer.SetAdorner(_presenter, null);
        _presenter = presenter;
        // Clipping keeps squiggles for scrolled-out lines from being painted outside the
        // presenter.
        AdornerLayer.SetIsClipEnabled(_layer, true);
        AdornerLayer.SetAdorner(presenter, _layer);
        // Scrolling moves the text inside the presenter without painting over it.
        presenter.PropertyChanged += (_, e) =>
        {
            if (e.Property == Visual.BoundsProperty) _layer.InvalidateVisual();
        };
    }

    private async Task Recheck()
    {
        // A null Shared means no checker exists on this platform, so the method just returns.
        if (!_enabled || Speller.Shared is not { } speller) return;
        var text = _box.Text ?? "";
        // Example: checks started as versions 3 and 4; when version 3's result arrives _version is
        // already 4, so it is dropped and only version 4's result is kept.
        var version = ++_version;
        var found = await speller.Check(text);
        // By then the result is stale if more typing happened, checking was switched off, or the
        // text was replaced.
        if (version != _version || !_enabled || (_box.Text ?? "") != text) return;
        _checkedText = text;
        Errors = found;
        _layer.InvalidateVisual();
    }

    /// <summary>The error under a presenter-space point, if any.</summary>
    private (int Start, int Length)? ErrorAt(Point inPresenter)
    {
        var layout = _presenter?.TextLayout;
        if (layout == null || (_box.Text ?? "") != _checkedText) return null;
        // HitTestPoint maps the point to a caret offset. The end test is inclusive, so for an
        // error at 10 with length 5, offsets 10 through 15 match, including the spot just after
        // the last letter.
        int offset = layout.HitTestPoint(inPresenter).TextPosition;
        foreach (var error in Errors)
            if (offset >= error.Start && offset <= error.Start + error.Length) return error;
        return null;
    }

    private async void OnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (!_enabled || _presenter is not { } presenter || Speller.Shared is not { } speller) return;
        if (!e.TryGetPosition(presenter, out var point)) return;
        var error = ErrorAt(point);
        if (error == null) return;

        // This must happen before the first await, because the event routing carries on as soon as
        // the handler returns at that await.
        e.Handled = true; // overrides the text box's own menu with this one
        // Start..Start+Length slice; ErrorAt only returns errors while the text equals
        // _checkedText, so the range fits the text at this point.
        var word = (_box.Text ?? "")[error.Value.Start..(error.Value.Start + error.Value.Length)];
        var suggestions = await speller.Suggest(word);
        var menu = new ContextMenu();
        // Shows at most five suggestions.
        foreach (var suggestion in suggestions.Take(5))
        {
            var item = new MenuItem { Header = suggestion, FontWeight = FontWeight.SemiBold };
            // The range and word are captured when the menu is built; Replace re-checks them when
            // the item is clicked.
            item.Click += (_, _) => Replace(error.Value, word, suggestion);
            menu.Items.Add(item);
        }
        if (suggestions.Count == 0)
            menu.Items.Add(new MenuItem { Header = "(no suggestions)", IsEnabled = false });
        var ignore = new MenuItem { Header = "Ignore all" };
        ignore.Click += async (_, _) =>
        {
            speller.Ignore(word);
            // The Ignore job is queued before this recheck's Check job, and the queue is served in
            // order, so the new check already skips the word.
            await Recheck();
        };
        menu.Items.Add(ignore);
        menu.Items.Add(new Separator());
        // CanCut, CanCopy and CanPaste are read once here, so the items reflect the box's state
        // when the menu opened.
        AddStandard(menu, "Cut", _box.Cut, _box.CanCut);
        AddStandard(menu, "Copy", _box.Copy, _box.CanCopy);
        AddStandard(menu, "Paste", _box.Paste, _box.CanPaste);
        menu.Open(_box);
    }

    private static void AddStandard(ContextMenu menu, string header, Action run, bool can)
    {
        var item = new MenuItem { Header = header, IsEnabled = can };
        item.Click += (_, _) => run();
        menu.Items.Add(item);
    }

    private void Replace((int Start, int Length) error, string word, string with)
    {
        // Only if the word is still there (a recheck or a keystroke may have come in between).
        string text = _box.Text ?? "";
        // Example: an error (4, 3) for "teh" is replaced only if the text is at least 7 long and
        // characters 4–6 still read "teh"; otherwise the click does nothing.
        if (error.Start + error.Length > text.Length
            || text.Substring(error.Start, error.Length) != word) return;
        // Selecting the range and assigning SelectedText replaces exactly that range through the
        // box's own editing path.
        _box.SelectionStart = error.Start;
        _box.SelectionEnd = error.Start + error.Length;
        _box.SelectedText = with;
        // Gives keyboard focus back to the box after the menu closes.
        _box.Focus();
    }

    internal void Draw(DrawingContext dc)
    {
        // Draws nothing when checking is off, there is no layout yet, or the errors belong to
        // older text.
        if (!_enabled || _presenter?.TextLayout is not { } layout || Errors.Count == 0
            || (_box.Text ?? "") != _checkedText) return;
        foreach (var (start, length) in Errors)
        {
            // HitTestTextRange returns one rectangle per line the range covers, so each line gets
            // its own wave.
            foreach (var rect in layout.HitTestTextRange(start, length))
            {
                // Rectangles 1 px wide or less are skipped.
                if (rect.Width <= 1) continue;
                // The wave sits 1 px above the bottom of the line's rectangle.
                dc.DrawGeometry(null, SquiggleLayer.Pen,
                    SquiggleLayer.Wave(rect.Left, rect.Right, rect.Bottom - 1));
            }
        }
    }
}

/// <summary>The adorner that actually paints the squiggles.</summary>
internal sealed class SquiggleLayer : Control
{
    private readonly EditorChecker _owner;

    public SquiggleLayer(EditorChecker owner)
    {
        _owner = owner;
        // Not hit-testable, so clicks and the pointer pass through to the text underneath.
        IsHitTestVisible = false;
    }

    /// <summary>
    /// A shared, immutable 1.1 px red pen with alpha 230 of 255, reused for every squiggle.
    /// </summary>
    public static readonly IPen Pen = new ImmutablePen(
        new ImmutableSolidColorBrush(Color.FromArgb(230, 0xE5, 0x48, 0x4D)), 1.1);

    /// <summary>
    /// Builds an open, unfilled zigzag that steps every 2 px, alternating between y − 1.6 and y.
    /// Example: x0 = 10, x1 = 17 gives points at 10, 12, 14 and 16; 18 is past 17 and stops the
    /// loop, so the wave can end up to 2 px short of x1.
    /// </summary>
    public static Geometry Wave(double x0, double x1, double y)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            ctx.BeginFigure(new Point(x0, y), false);
            bool up = true;
            for (double x = x0 + 2; x <= x1; x += 2)
            {
                ctx.LineTo(new Point(x, up ? y - 1.6 : y));
                up = !up;
            }
            ctx.EndFigure(false);
        }
        return geometry;
    }

    /// <summary>
    /// All drawing logic lives in the owner, which holds the errors and the presenter's layout.
    /// </summary>
    public override void Render(DrawingContext context) => _owner.Draw(context);
}

/// <summary>
/// The check itself, behind one interface: the Windows spell checker on Windows, and the
/// macOS checker on macOS.
/// </summary>
internal abstract class Speller
{
    public abstract string Name { get; }

    /// <summary>(start, length) UTF-16 ranges of misspelt words in the text.</summary>
    public abstract Task<IReadOnlyList<(int Start, int Length)>> Check(string text);

    public abstract Task<IReadOnlyList<string>> Suggest(string word);

    public abstract void Ignore(string word);

    /// <summary>
    /// The first read runs Make once; Lazy's default mode is thread-safe, and a null result is
    /// cached too, so a failed creation is not retried.
    /// </summary>
    public static Speller? Shared => Instance.Value;

    private static readonly Lazy<Speller?> Instance = new(Make);

    /// <summary>
    /// A constructor exception is logged and turned into null; any platform other than Windows or
    /// macOS also gets null.
    /// </summary>
    private static Speller? Make()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return new WindowsSpeller();
            if (OperatingSystem.IsMacOS()) return new MacSpeller();
        }
        catch (Exception e)
        {
            AppLog.Write($"spell check: no checker: {e.Message}");
        }
        return null;
    }
}

/// <summary>
/// The Windows spell checker (ISpellChecker), which is used from one dedicated MTA thread.
/// </summary>
internal sealed class WindowsSpeller : Speller
{
    /// <summary>
    /// Assigned on the worker thread before the constructor is released, and afterwards used only
    /// by jobs on that same thread.
    /// </summary>
    private ISpellChecker _checker = null!;
    /// <summary>
    /// A first-in, first-out queue of work; only the dedicated thread takes items from it.
    /// </summary>
    private readonly BlockingCollection<Action> _jobs = new();

    public WindowsSpeller()
    {
        var ready = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            try
            {
                var factory = (ISpellCheckerFactory)Activator.CreateInstance(
                    Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"))!)!;
                string language = CultureInfo.CurrentUICulture.Name;
                // IsSupported returns nonzero for a supported tag; an empty UI culture name or an
                // unsupported language falls back to en-US.
                if (string.IsNullOrEmpty(language) || factory.IsSupported(language) == 0)
                    language = "en-US";
                _checker = factory.CreateSpellChecker(language);
                AppLog.Write("spell check: Windows' spell checker for " + language);
                ready.SetResult();
            }
            catch (Exception e) { ready.SetException(e); return; }

            // Serial: ISpellChecker isn't documented as thread-safe.
            foreach (var job in _jobs.GetConsumingEnumerable()) job();
        })
        { IsBackground = true, Name = "spell check" };

        thread.SetApartmentState(ApartmentState.MTA);
        thread.Start();
        // Blocks until the checker exists or creation failed; GetResult rethrows the original
        // exception rather than an AggregateException.
        ready.Task.GetAwaiter().GetResult();
    }

    public override string Name => "Windows";

    /// <summary>
    /// Wraps the work in a queued job and hands back its task; an exception in the work faults that
    /// task instead of ending the worker loop.
    /// </summary>
    private Task<T> Run<T>(Func<ISpellChecker, T> work)
    {
        var done = new TaskCompletionSource<T>();
        _jobs.Add(() =>
        {
            try { done.SetResult(work(_checker)); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }

    public override Task<IReadOnlyList<(int Start, int Length)>> Check(string text) => Run<IReadOnlyList<(int Start, int Length)>>(c =>
    {
        var found = new List<(int, int)>();
        // Empty text returns no errors without calling into COM.
        if (text.Length == 0) return found;

        var errors = c.Check(text);
        // Next returns 0 with an error until the enumeration ends; each error is read and released
        // at once.
        while (errors.Next(out var e) == 0 && e != null)
        {
            found.Add(((int)e.StartIndex, (int)e.Length));
            Marshal.ReleaseComObject(e);
        }
        Marshal.ReleaseComObject(errors);
        return found;
    });

    public override Task<IReadOnlyList<string>> Suggest(string word) => Run<IReadOnlyList<string>>(c =>
    {
        var r = new List<string>();
        var e = c.Suggest(word);
        // A one-element buffer: each Next call fetches one suggestion, and 0 means one was
        // returned.
        var got = new string[1];
        while (e.Next(1, got, IntPtr.Zero) == 0)
            r.Add(got[0]);
        Marshal.ReleaseComObject(e);
        return r;
    });

    /// <summary>
    /// Fire-and-forget: no task is returned, but its place in the queue keeps it ahead of any later
    /// check.
    /// </summary>
    public override void Ignore(string word) => _jobs.Add(() => _checker.Ignore(word));

    /// <summary>
    /// A COM interface declared this way must list its members in vtable order, so members this
    /// class never calls are still needed to keep later slots such as Ignore in place.
    /// </summary>
    [ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetLanguageTag();
        IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
        System.Runtime.InteropServices.ComTypes.IEnumString Suggest([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Add([MarshalAs(UnmanagedType.LPWStr)] string word);
        void Ignore([MarshalAs(UnmanagedType.LPWStr)] string word);
        void AutoCorrect([MarshalAs(UnmanagedType.LPWStr)] string from, [MarshalAs(UnmanagedType.LPWStr)] string to);
        byte GetOptionValue([MarshalAs(UnmanagedType.LPWStr)] string optionId);
        System.Runtime.InteropServices.ComTypes.IEnumString GetOptionIds();
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetId();
        [return: MarshalAs(UnmanagedType.LPWStr)] string GetLocalizedName();
        uint AddSpellCheckerChanged(nint handler);
        void RemoveSpellCheckerChanged(uint cookie);
        nint GetOptionDescription([MarshalAs(UnmanagedType.LPWStr)] string optionId);
        IEnumSpellingError ComprehensiveCheck([MarshalAs(UnmanagedType.LPWStr)] string text);
    }

    [ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        /// <summary>
        /// Declared first to keep IsSupported and CreateSpellChecker in their vtable slots.
        /// </summary>
        System.Runtime.InteropServices.ComTypes.IEnumString SupportedLanguages { get; }
        int IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
        ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag);
    }

    [ComImport, Guid("B7C82D61-FBE8-4B47-9B27-6C0D2E0DE0A3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellingError
    {
        uint StartIndex { get; }
        uint Length { get; }
        int CorrectiveAction { get; }
        string Replacement { [return: MarshalAs(UnmanagedType.LPWStr)] get; }
    }

    [ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, so the non-zero
        /// end-of-enumeration result simply ends Check's loop.
        /// </summary>
        [PreserveSig] int Next(out ISpellingError value);
    }
}
