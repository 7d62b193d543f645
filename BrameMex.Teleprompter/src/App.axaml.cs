using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter;

/// <summary>
/// Application bootstrap and shared state (args, options, fatal-error handling).
/// </summary>
public class App : Avalonia.Application
{
    /// <summary>Command-line arguments (file path, test-mode flags).</summary>
    public static string[] Args { get; private set; } = Array.Empty<string>();

    /// <summary><c>--name=value</c> from the command line, or null.</summary>
    public static string? Option(string name) =>
        Args.FirstOrDefault(a => a.StartsWith("--" + name + "=", StringComparison.OrdinalIgnoreCase)) is { } a
            ? a[(name.Length + 3)..] : null;
    /// <summary>
    /// True only for the exact "--name" form, ignoring case. "--name=value" does not count as a
    /// flag.
    /// </summary>
    public static bool Flag(string name) =>
        Args.Any(a => string.Equals(a, "--" + name, StringComparison.OrdinalIgnoreCase));

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    private void MacAbout_Click(object? sender, EventArgs e)
    {
        if (MainWindowOrNull is { } owner)
            new AboutWindow().ShowDialog(owner);
    }

    public static MainWindow? MainWindowOrNull =>
        (Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow as MainWindow;

    public override void OnFrameworkInitializationCompleted()
    {
        // Desktop startup steps are skipped for non-desktop lifetimes, which get only the base
        // initialization.
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
        {
            base.OnFrameworkInitializationCompleted();
            return;
        }

        Args = desktop.Args ?? Array.Empty<string>();
        var os = OperatingSystem.IsWindows()
            ? Environment.OSVersion.ToString()
            : System.Runtime.InteropServices.RuntimeInformation.OSDescription;
        AppLog.Write($"BrameMex Teleprompter {TeleprompterInfo.Full} starting ({os}, .NET {Environment.Version}, args: {string.Join(' ', Args)})");
        // Engine log output is routed into the same application log from this point on.
        EngineLog.Sink = AppLog.Write;

        // `--settings=PATH` puts the settings file anywhere and wins over an
        // inherited `BRAMEMEX_PROMPTER_SETTINGS` (portable / shared folder / test runs).
        if (Option("settings") is { Length: > 0 } settingsArg)
            PrompterSettings.FilePath = settingsArg;
        else if (Environment.GetEnvironmentVariable("BRAMEMEX_PROMPTER_SETTINGS") is { Length: > 0 } env)
            PrompterSettings.FilePath = env;

        Dispatcher.UIThread.UnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AppLog.Write("FATAL " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            AppLog.Error("background task", e.Exception);
            // Marking the exception observed after logging keeps an unawaited task's failure from
            // escalating to a process-level error.
            e.SetObserved();
        };

        // One bubbling handler per event covers every control: command availability tracks selection and
        // modifier keys, so it has to be rechecked right after a click or key event settles.
        InputElement.KeyUpEvent.AddClassHandler<TopLevel>((_, _) => RequerySoon(), RoutingStrategies.Bubble, handledEventsToo: true);
        InputElement.PointerReleasedEvent.AddClassHandler<TopLevel>((_, _) => RequerySoon(), RoutingStrategies.Bubble, handledEventsToo: true);

        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        desktop.Exit += (_, _) => AppLog.Write("BrameMex Teleprompter closed");

        // The first argument that is not an option and names an existing file is opened. Paths
        // that do not exist are skipped quietly.
        string? initialFile = Args.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)
                                                       && File.Exists(a));
        var window = new MainWindow(PrompterSettings.Load(), initialFile);

        if (Option("snapshot") is { Length: > 0 } snapshotTo)
        {
            // Active is set before the window is built up and shown, so that error dialogs stay
            // suppressed for the whole snapshot run.
            SnapshotMode.Active = true;
            SnapshotMode.Prepare(window);
            // The delay is parsed with the invariant culture, so "1.5" means one and a half
            // seconds under any locale. A missing or unparsable value falls back to 2 seconds.
            double delay = double.TryParse(Option("snapshot-delay"),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                    out double d)
                ? d
                : 2.0;
            SnapshotMode.Run(window, snapshotTo, delay);
        }
        desktop.MainWindow = window;

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Background priority runs the requery after the current input event has been processed, so
    /// command state sees the settled selection and modifiers.
    /// </summary>
    private static void RequerySoon() =>
        Dispatcher.UIThread.Post(RelayCommand.RequeryAll, DispatcherPriority.Background);

    private static bool _showingError;

    /// <summary>
    /// An unhandled exception reached the UI thread: it is logged and marked handled, so the
    /// UI stays up. One dialog at a time, only while the main window is visible on screen.
    /// </summary>
    static void OnUiException(object? sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Error("UI", e.Exception);
        e.Handled = true;
        // Only one error dialog is shown at a time, and none while the main window is hidden or
        // off screen or a snapshot run is active. The exception is still logged and handled in
        // every case, so later errors show up only in the log.
        if (MainWindowOrNull is not { } owner || !owner.IsVisible || owner.OffScreen || SnapshotMode.Active
            || _showingError)
            return;
        _ = ShowError(owner, e.Exception);
    }

    private static async Task ShowError(Window owner, Exception ex)
    {
        // The flag is cleared in finally, so a dialog that fails to show does not block every
        // later error dialog.
        _showingError = true;
        try
        {
            await Dialogs.Message(owner,
                $"Something went wrong: {ex.Message}\n\nBrameMex Teleprompter keeps running. " +
                "The details are in the log (Tools > Open the log folder).",
                "BrameMex Teleprompter");
        }
        finally
        {
            _showingError = false;
        }
    }
}
