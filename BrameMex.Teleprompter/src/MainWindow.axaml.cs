/*
 * Sets up the main window: it builds the view model and the feedback service, restores the saved
 * geometry, fills the font, shape, corner and look pickers, and connects view-model events to the
 * window's handlers. Once the window first opens, it starts the control pipe and loads the start
 * script or the welcome sample. In a normal run it then sends queued feedback, starts the remotes
 * and the outputs, and may show the setup and what's-new dialogs. Closing can be cancelled to ask
 * about unsaved changes and then re-entered through a posted Close. The shutdown path saves state,
 * disposes the control server and view model, and may apply an update; _closed stops any startup
 * steps still awaiting.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Rendering;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter;

/// <summary>
/// The main window: the editor and the preview side by side, with the panels and the menu.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Columns 0 and 4 of the Panels grid are the two side panels whose widths RestoreWindow clamps
    /// and restores.
    /// </summary>
    private ColumnDefinition LeftColumn => Panels.ColumnDefinitions[0];
    private ColumnDefinition RightColumn => Panels.ColumnDefinitions[4];
    private readonly string? _startFile;
    /// <summary>
    /// Ticks every 400 ms at Background priority and calls FollowNow(false); a DocumentChanged
    /// event calls it at once as well.
    /// </summary>
    private readonly DispatcherTimer _follow;
    private ControlServer? _control;
    /// <summary>
    /// Set by RestartForUpdate, cleared if the user cancels the close, and passed to
    /// ApplyUpdateOnExit at shutdown.
    /// </summary>
    private bool _restartForUpdate;
    /// <summary>
    /// Set once the shutdown steps begin; the async startup code checks it after each await so it
    /// does not go on with a closed window.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Set by CloseNow: the close skips the save question, and a dirty script is kept as an unsaved
    /// copy instead.
    /// </summary>
    private bool _quietClose;
    /// <summary>
    /// Keeps OnFirstShown to a single run even if Opened fires again.
    /// </summary>
    private bool _shown;
    /// <summary>
    /// Set after the save question is answered, so the posted second Close goes straight to
    /// shutdown.
    /// </summary>
    private bool _closeConfirmed;
    /// <summary>
    /// Start from the restored values in RestoreWindow and are updated by RememberNormalBounds on
    /// every move and resize.
    /// </summary>
    private PixelPoint _normalPosition;
    private Size _normalSize;
    private bool _fillingTake;

    public MainViewModel Vm { get; }

    public AppKit.Avalonia.Feedback.FeedbackService Feedback { get; }

    /// <summary>The window sits far off screen, where a snapshot run puts it.</summary>
    internal bool OffScreen => Position.X <= -20000 || Vm.Settings.MainLeft <= -20000;

    public MainWindow(PrompterSettings settings, string? startFile)
    {
        // InitializeComponent must run first, because every later step reads the named controls or
        // the panel columns.
        InitializeComponent();
        _startFile = startFile;

        // The view model comes before RestoreWindow, which reads all of its geometry from
        // Vm.Settings.
        Vm = new MainViewModel(settings);
        DataContext = Vm;
        Feedback = new AppKit.Avalonia.Feedback.FeedbackService(new AppKit.Avalonia.Feedback.FeedbackOptions
        {
            Program = new BrameMex.AppKit.Feedback.FeedbackProgram(
                "BrameMex Teleprompter", "teleprompter", TeleprompterInfo.Version, TeleprompterInfo.BuildStamp),
            LogFile = () => BrameMex.AppKit.Feedback.LogTail.Newest(AppLog.Folder, "teleprompter-*.log"),
            Log = AppLog.Write,
            Owner = () => this,
        });
        RestoreWindow();
        ApplyScale();
        // The font choices are the fonts this machine has, not a list of ours:
        // a name that is not installed would only fall back silently.
        var fonts = FontManager.Current.SystemFonts.Select(f => f.Name).Distinct()
            .OrderBy(f => f, StringComparer.CurrentCultureIgnoreCase).ToList();
        FontBox.ItemsSource = fonts;
        FontBox.ItemTemplate = FontNameTemplate;
        // The quick font box under the preview shares the same list.
        QuickFontBox.ItemsSource = fonts;
        QuickFontBox.ItemTemplate = FontNameTemplate;
        ShowQuickFont();
        // Keeps the quick font box in step when the font is changed anywhere else, such as in the
        // main font box or by a saved look.
        Vm.Settings.Look.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "FontFamily") ShowQuickFont();
        };
        MarkShapeBox.ItemsSource = Enum.GetValues<CameraMarkShape>();
        CornerBox.ItemsSource = Enum.GetValues<OverlayCorner>();
        LookBox.ItemsSource = Vm.Settings.SavedLooks;
        HideStruckBox.IsChecked = Vm.Settings.HideStruck;
        PreviewMirrorItem.IsChecked = Vm.Settings.PreviewMirrored;
        MonoItem.IsChecked = Vm.Settings.EditorMono;
        SpellItem.IsChecked = Vm.Settings.SpellCheck;
        // The Mac words where a Mac says them.
        ApplyMachineWords();
        ApplyEditorLook();
        ApplyPreviewMirror();
        BuildFilters();
        BuildPresets();
        BuildOutputs();
        BuildScreens();
        FillMicrophones();
        FillMidi();

        Vm.PropertyChanged += OnVmChanged;
        Vm.DocumentChanged += () => FollowNow(false);
        Vm.FocusEditorRequested += () =>
        {
            Activate();
            Editor.Focus();
        };
        // Notices are dropped in snapshot mode and off screen, so no modal box blocks an
        // unattended run.
        Vm.Notice += text =>
        {
            if (!SnapshotMode.Active && !OffScreen)
                Views.Dialogs.Message(this, text, "BrameMex Teleprompter");
        };
        Vm.OutputsChanged += BuildOutputs;
        Vm.ScreensChanged += BuildScreens;
        Vm.ScreensTicked += RefreshScreens;
        Vm.ScreenAsking += ScreenAsking;
        InitTake();

        _follow = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
        _follow.Tick += (_, _) => FollowNow(false);
        _follow.Start();

        // Tunnel routing lets the window see keys and wheel turns before the focused control does.
        AddHandler(KeyDownEvent, OnKey, RoutingStrategies.Tunnel);
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        AddHandler(DragDrop.DragOverEvent, OnDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        AddHandler(DragDrop.DropEvent, OnDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        Editor.AddHandler(KeyDownEvent, Editor_Key, RoutingStrategies.Tunnel);
        // The final true means Editor_Press still runs for presses the editor has already handled
        // itself.
        Editor.AddHandler(PointerPressedEvent, Editor_Press, RoutingStrategies.Tunnel, true);
        SectionList.AddHandler(PointerReleasedEvent, SectionList_Click, RoutingStrategies.Tunnel, true);
        PositionChanged += (_, _) => RememberNormalBounds();
        Resized += (_, _) => RememberNormalBounds();
        Closing += OnClosing;
        Opened += OnFirstShown;

        // The preview is attached last, once the settings, the pickers and the event handlers are
        // in place.
        Vm.AttachPreview(PreviewSurface);
    }

    private static string Machine => OperatingSystem.IsMacOS() ? "Mac" : "PC";

    /// <summary>On a Mac the Command key does what Ctrl does elsewhere.</summary>
    internal static KeyModifiers Mods(KeyModifiers held)
    {
        // Cmd+S on a Mac becomes Ctrl+S, so one key table serves both; off a Mac, or without Meta
        // held, the keys are returned unchanged.
        if (!OperatingSystem.IsMacOS() || !held.HasFlag(KeyModifiers.Meta)) return held;
        return (held & ~KeyModifiers.Meta) | KeyModifiers.Control;
    }

    private static T Res<T>(string key) where T : class =>
        (T)Application.Current!.FindResource(key)!;

    private void ApplyMachineWords()
    {
        // The markup already says "this PC", so only a Mac needs any rewriting.
        if (Machine == "PC") return;
        VoiceMissingText.Text = VoiceMissingText.Text?.Replace("this PC", "this " + Machine, StringComparison.Ordinal);
        LocalWithoutCodeBox.Content = "Programs on this " + Machine + " may use it without the code";
        LocalApiHint.Text = LocalApiHint.Text?.Replace("this PC", "this " + Machine, StringComparison.Ordinal);
        foreach (var control in this.GetLogicalDescendants().OfType<Control>())
        {
            // This runs once, at construction, so it only rewrites tooltips that contain "Ctrl+"
            // at that point.
            if (ToolTip.GetTip(control) is string tip && tip.Contains("Ctrl+", StringComparison.Ordinal))
                ToolTip.SetTip(control, MenuIcon.Shown(tip));
        }
    }

    private async void WhatsNew_Click(object? sender, RoutedEventArgs e)
    {
        await Placed(new AppKit.Avalonia.WhatsNewWindow(
            TeleprompterInfo.Version,
            BrameMex.AppKit.Updates.WhatsNew.Load(BrameMex.AppKit.Updates.WhatsNew.PathHere))).ShowDialog(this);
    }

    /// <summary>
    /// A dialog opened while this window sits at a snapshot test place goes off screen with it.
    /// </summary>
    internal T Placed<T>(T w) where T : Window
    {
        // Only a window at a snapshot test place moves its dialogs off screen; otherwise the
        // dialog is returned untouched.
        if (SnapshotMode.IsTestPlace(Position.X, Position.Y))
            SnapshotMode.PutOffScreen(w, Position.X, Position.Y);
        return w;
    }
    private void OpenAtStart()
    {
        var file = _startFile;
        // A file given at start wins; the last file is used only if reopening is on, the path is
        // non-empty and the file still exists.
        if (file == null && Vm.Settings.ReopenLastScript && Vm.Settings.LastFile.Length > 0
            && File.Exists(Vm.Settings.LastFile)) file = Vm.Settings.LastFile;
        if (file != null)
        {
            var error = Vm.Open(file);
            // A failed open shows its error in the status line rather than in a box.
            if (error != null) Vm.Status = error;
        }
        // A first window with nothing in it teaches what the words mean.
        if (file == null || (Vm.Document.Blocks.Count == 0 && Vm.ScriptText.Length == 0))
            Vm.OpenText(WelcomeScript, title: "Welcome");
        // The hint is set only when no file was asked for, so an open error stays in the status
        // line.
        if (file == null)
            Vm.Status = "A sample script shows what the markup does. Open a file, paste text, or type your own.";
    }
    private const string WelcomeScript = """
        # Welcome

        Hello, and welcome to BrameMex Teleprompter. [smile, look at the camera]
        This is a sample script. Press **Space** to start the scroll, and **Space** again to pause.

        The arrow keys change the speed: Down is faster, Up is slower. ==Every key can be changed== in Tools, Keys and buttons.

        {{This is a note. Notes are hidden on the prompter and shown in the preview.}}

        # How the script is marked

        Words in square brackets are directions. [hold up the box] They show on the prompter, dimmed, and are never read aloud.
        > A line that starts with an angle bracket is a note for you or the operator.

        HOST: A name in capitals with a colon is a speaker.
        GUEST: Each speaker can have a colour of their own.

        [pause 2]
        The scroll held for two seconds just before this line. [mark Price]

        # Screens and remotes

        Press F12 to open the prompter screen. Drag it onto any monitor, then double-click it to fill that screen.
        A phone on the same network can be a remote: switch it on in the Remotes panel.

        # Voice follow

        Press V and read aloud: the text follows your voice, and words you skip or say another way are marked in the preview.
        Made a mistake? Say "scratch that" and read the sentence again. Say "prompter up three" to go back three lines, "prompter hold" to talk off script and "prompter go" to carry on.
        {{Voice follow is an optional download: Help, Setup check. Help, Voice commands and the take check lists everything you can say.}}

        ---

        # Your own script

        Open a Word document, a PDF, a web page or a text file with File, Open, or paste text with Ctrl+Shift+V.
        Then save it as a script, and it appears in the library.
        """;
    private async void OnFirstShown(object? sender, EventArgs e)
    {
        if (_shown) return;
        _shown = true;
        RememberNormalBounds();
        if (!App.Flag("no-control"))
        {
            var env = Environment.GetEnvironmentVariable("BRAMEMEX_PROMPTER_PIPE");
            // A non-empty BRAMEMEX_PROMPTER_PIPE variable chooses the control pipe name; otherwise
            // the fixed name is used.
            _control = new ControlServer(this, env is { Length: > 0 } ? env : ControlServer.DefaultPipe);
            _control.Start();
        }
        Vm.RefreshLibrary();
        OpenAtStart();
        // A snapshot run stops here, with the script loaded but no feedback, remotes, outputs or
        // dialogs.
        if (SnapshotMode.Active) return;
        Feedback.SendOutboxAtStart();
        Vm.StartRemotes();
        if (!App.Flag("no-outputs")) Vm.OpenOutputsAtStart();
        Activate();
        if (Vm.SetupWizardDue)
        {
            await new Views.SetupCheckWindow(Vm, firstRun: true).ShowDialog(this);
            // The window may have been closed while the setup dialog was up, so the step is not
            // marked done then.
            if (_closed) return;
            Vm.SetupWizardDone();
        }
        await WhatsNewAtStart();
        if (_closed) return;
        await Vm.StartupChecks(startup: true);
    }

    /// <summary>
    /// What's new, once after an update. It does not come up over a running scroll:
    /// it waits for the scroll to stop.
    /// </summary>
    private async Task WhatsNewAtStart()
    {
        var due = Vm.WhatsNewDue();
        if (due.Count == 0 || SnapshotMode.Active) return;
        while (Vm.IsPlaying && !_closed) await Task.Delay(1000);
        if (_closed) return;
        await Placed(new AppKit.Avalonia.WhatsNewWindow(TeleprompterInfo.Version, due)).ShowDialog(this);
        Vm.MarkWhatsNewSeen();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Read once, because the shutdown steps below may change what OffScreen reports.
        var offScreen = OffScreen;
        // The question comes only for a dirty script with non-blank text, in an interactive close
        // that has not yet been confirmed.
        if (!_closeConfirmed && !_quietClose && !SnapshotMode.Active && !offScreen
            && Vm.IsDirty && Vm.ScriptText.Trim().Length > 0)
        {
            e.Cancel = true;
            var answer = await Views.Dialogs.Ask(this, "Save the changes to \"" + Vm.Title + "\" before closing?",
                "BrameMex Teleprompter", "Yes", "No", "Cancel");
            // null is Cancel, and a Yes whose save fails or is cancelled also keeps the window
            // open; No falls through and closes without saving.
            if (answer == null || (answer == true && !await SaveOrAsk()))
            {
                // Clearing this means a later ordinary close does not restart for the update.
                _restartForUpdate = false;
                return;
            }
            _closeConfirmed = true;
            // This Close runs OnClosing again; with _closeConfirmed set it goes straight to the
            // shutdown steps below. It is posted, so it runs after the answer box has finished
            // closing; run inside that close, the program never shut down.
            Dispatcher.UIThread.Post(Close);
            return;
        }
        // Quiet or off-screen closes never ask, so a dirty script is written to the unsaved folder
        // instead of being lost.
        if ((_quietClose || offScreen) && Vm.IsDirty) KeepUnsavedCopy();
        _closed = true;
        _follow.Stop();
        // Errors here are logged and not thrown, so the control server and the view model are
        // still disposed.
        try
        {
            Vm.SavePosition();
            SaveWindow();
            Vm.CloseOutputs(false);
        }
        catch (Exception ex)
        {
            AppLog.Error("closing", ex);
        }
        _control?.Dispose();
        Vm.Dispose();
        if (Vm.ApplyUpdateOnExit(_restartForUpdate))
            AppLog.Write(_restartForUpdate
                ? "closing to restart on the new version"
                : "the new version is installed as the program closes");
    }

    private void KeepUnsavedCopy()
    {
        try
        {
            var folder = Path.Combine(TeleprompterInfo.LocalFolder, "unsaved");
            Directory.CreateDirectory(folder);
            // Characters the platform bars from file names are removed from the title; on Windows,
            // "Show: Part 1" becomes "Show Part 1".
            var name = string.Concat(Vm.Title.Where(c => !Path.GetInvalidFileNameChars().Contains(c)));
            // The timestamp prefix to the second keeps repeated copies of one title from
            // overwriting each other.
            File.WriteAllText(Path.Combine(folder, $"{DateTime.Now:yyyyMMdd-HHmmss} {name}.md"), Vm.ScriptText);
        }
        catch (IOException ex)
        {
            AppLog.Error("keeping the unsaved script", ex);
        }
    }

    public void CloseNow()
    {
        _quietClose = true;
        // Posting lets this be called from any thread, with Close itself run later on the UI
        // thread.
        Dispatcher.UIThread.Post(Close);
    }

    /// <summary>
    /// Returns the view model's reason for refusing, or null once the restart close has begun.
    /// </summary>
    public string? RestartForUpdate()
    {
        var why = Vm.WhyNoRestart();
        if (why != null) return why;
        _restartForUpdate = true;
        Close();
        return null;
    }

    private void RestoreWindow()
    {
        var s = Vm.Settings;
        // Saved sizes below the window's minimum are raised to it.
        Width = Math.Max(MinWidth, s.MainWidth);
        Height = Math.Max(MinHeight, s.MainHeight);
        if (s.MainLeft <= -20000)
        {
            // A saved snapshot place is reused, and the window does not take focus when shown.
            SnapshotMode.PutOffScreen(this, s.MainLeft, s.MainTop);
            ShowActivated = false;
        }
        else if (!double.IsNaN(s.MainLeft) && !double.IsNaN(s.MainTop) && OnAnyScreen(s.MainLeft, s.MainTop))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = ToDesktop(s.MainLeft, s.MainTop);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // The maximized state is applied after the position, so the normal bounds recorded next
        // come from the saved numbers.
        if (s.MainMaximized) WindowState = WindowState.Maximized;
        _normalPosition = Position;
        _normalSize = new Size(Width, Height);
        // Saved widths are forced into range; a left panel saved at 100 opens at 220 and a right
        // panel at 1500 opens at 1200.
        LeftColumn.Width = new GridLength(Math.Clamp(s.LeftPanelWidth, 220.0, 700.0));
        RightColumn.Width = new GridLength(Math.Clamp(s.RightPanelWidth, 340.0, 1200.0));
        // Saved tab indices outside 0 to 3 are clamped to that range.
        LeftTabs.SelectedIndex = Math.Clamp(s.LeftTab, 0, 3);
        RightTabs.SelectedIndex = Math.Clamp(s.RightTab, 0, 3);
    }

    private PixelPoint ToDesktop(double left, double top)
    {
        // A saved left of 100 at a desktop scaling of 1.5 becomes pixel 150; a scaling of zero or
        // below counts as 1.
        var scale = DesktopScaling > 0 ? DesktopScaling : 1;
        return new PixelPoint((int)Math.Round(left * scale), (int)Math.Round(top * scale));
    }

}
