/*
 * Runs the setup check, either at first run or from the menu, and shows what it found as grouped
 * lines with a counted summary. Check refreshes the .NET release list when online checking is on,
 * runs the view model's check on a worker thread, then fills the lines and updates the banner, and
 * a flag stops two checks from overlapping. The constructor subscribes to the view model's job and
 * updater events and the Closed handler removes them again. A successful finished job, or an
 * updater that has gone idle, starts a fresh check. Every line button goes through Do, which opens
 * a link or acts on the fix's action name, and the two switches write their setting back at once.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using BrameMex.AppKit.Avalonia;
using BrameMex.AppKit.Downloads;
using BrameMex.AppKit.Setup;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;
using ItemVm = BrameMex.Teleprompter.ViewModels.SetupItemViewModel;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// Tools > Setup check: the same check the program makes before the first script, on
/// demand and at length - what is needed, the buttons that put it right in plain terms,
/// and the online switch.
/// </summary>
public partial class SetupCheckWindow : Window
{
    /// <summary>
    /// Source of the settings, the check itself, running setup jobs and the updater; every button
    /// and switch here acts through it.
    /// </summary>
    private readonly MainViewModel _vm;
    /// <summary>
    /// Bound as the list's items in the constructor; it holds both heading rows and item rows, so
    /// code looking for an item filters on IsLine.
    /// </summary>
    private readonly ObservableCollection<ItemVm> _lines = new();
    /// <summary>
    /// True from the start of Check until its finally block; it is the only guard against
    /// overlapping checks.
    /// </summary>
    private bool _checking;

    public SetupCheckWindow(MainViewModel vm, bool firstRun)
    {
        InitializeComponent();
        var icon = DialogLook.AppIcon();
        // With no app icon found, the window keeps its default icon.
        if (icon != null) Icon = icon;
        _vm = vm;
        Lines.ItemsSource = _lines;

        var machine = DialogLook.Machine;
        var placeName = OperatingSystem.IsMacOS() ? "the Mac" : "Windows";

        Heading.Text = firstRun ? "Welcome to BrameMex Teleprompter" : "Setup check";
        Intro.Text = firstRun
            ? $"Before the first script, this checks what BrameMex Teleprompter needs on this {machine} " +
              $"and what it can add. A line marked NEEDED has a button that fixes it; voice follow " +
              $"is optional. This page is always at Tools > Setup check."
            : OperatingSystem.IsMacOS()
                ? $"What BrameMex Teleprompter needs on this {machine}, what it can add, and whether "
                  + "the program, with the .NET inside it, is up to date."
                : $"What BrameMex Teleprompter needs on this {machine}, what it can add, and whether "
                  + $".NET, {placeName} and the program itself are up to date.";
        CloseButton.Content = firstRun ? "Done" : "Close";

        OnlineText.Text = $"Check online once a day for .NET fixes: reads Microsoft's list of .NET " +
                          $"releases (7 KB). Nothing about this {machine} is sent.";
        // Setting IsChecked here can raise the Changed handlers, but they find the setting already
        // equal and return without saving.
        OnlineBox.IsChecked = vm.Settings.CheckOnline;
        // The switch is hidden on macOS, yet its saved value still decides whether Check refreshes
        // the release list there.
        OnlineBox.IsVisible = !OperatingSystem.IsMacOS();
        UpdatesBox.IsChecked = vm.Settings.CheckForUpdates;
        UpdatesText.Text = "Look for a new version at every start; it downloads in the background " +
                           "and goes in when the program closes.";

        // The Closed handler removes both subscriptions, so the view model's events stop reaching
        // a closed window and stop holding a reference to it.
        _vm.SetupJobChanged += OnJob;
        _vm.UpdaterChanged += OnUpdater;
        Closed += (_, _) =>
        {
            _vm.SetupJobChanged -= OnJob;
            _vm.UpdaterChanged -= OnUpdater;
        };
        // The first check waits until the window is loaded rather than running in the constructor.
        Loaded += async (_, _) => await Check();
    }

    /// <summary>For the tests: what the lines show, and which of them has a button.</summary>
    public IEnumerable<object> Describe() => _lines
        .Where(l => l.IsLine)
        .Select(l => new
        {
            Id = l.Item.Id,
            State = l.StatusLabel,
            Title = l.Title,
            Detail = l.Detail,
            Fix = l.Fix?.Label,
            Busy = l.Busy,
            Progress = l.JobText,
        });

    /// <summary>Is a check running right now?</summary>
    public bool Checking => _checking;

    /// <summary>
    /// The check itself: Microsoft's release list first (when online checking is on),
    /// then the check on a worker thread. A call while a check runs does nothing.
    /// </summary>
    public async Task Check()
    {
        // A second call returns at once, for example Again pressed during a run or a job finishing
        // mid-check; that call is dropped, not queued.
        if (_checking) return;
        _checking = true;
        AgainButton.IsEnabled = false;
        Summary.Text = OperatingSystem.IsMacOS()
            ? "Checking the scripts folder (with a short write test), voice follow, the microphones, " +
              "the screens, .NET, the Mac and the program's own version..."
            : "Checking the scripts folder (with a short write test), voice follow, the microphones, " +
              "the screens, .NET, Windows and the program's own version...";
        try
        {
            if (_vm.Settings.CheckOnline)
            {
                // A failed refresh is only logged, so the local check still goes ahead.
                try { await DotNetReleases.RefreshIfStale(); }
                catch (Exception ex) { AppLog.Write("setup: could not read Microsoft's .NET release index: " + ex.Message); }
            }
            // Only the check runs on the worker thread; Show and UpdateBanner run after the await.
            var items = await Task.Run(() => _vm.RunSetupCheck(full: true));
            Show(items);
            _vm.UpdateBanner(items);
        }
        catch (Exception ex)
        {
            // An error from the check, Show or the banner goes to the log and to the summary; Show
            // may already have cleared the lines.
            AppLog.Error("setup check", ex);
            Summary.Text = "The check stopped: " + ex.Message;
        }
        finally
        {
            // Runs on success and on failure alike, so Again is enabled again either way.
            _checking = false;
            AgainButton.IsEnabled = true;
        }
    }

    /// <summary>Group the lines, fill them in, and write the summary.</summary>
    private void Show(List<SetupItem> items)
    {
        // Every row is built anew on each check, so a running job's progress has to be copied back
        // onto its new row below.
        _lines.Clear();
        // The array fixes the display order, and a group with no items gets no heading. Items
        // whose group is none of these four are not shown.
        foreach (var (group, heading) in new[]
        {
            (SetupGroup.Required, "Needed"),
            (SetupGroup.Maintenance, "Updates and fixes"),
            (SetupGroup.Optional, "Optional"),
            (SetupGroup.Info, "Information"),
        })
        {
            var list = items.Where(i => i.Group == group).ToList();
            if (list.Count == 0) continue;
            _lines.Add(ItemVm.MakeHeading(heading));
            foreach (var item in list)
            {
                var line = new ItemVm(item);
                // a job already running (or just finished) fills the button in
                if (item.Fix?.Action is { } action && _vm.SetupJobs.TryGetValue(action, out var job))
                    Apply(line, job);
                _lines.Add(line);
            }
        }

        // For example, two Required and one Outdated give "2 things are needed, 1 is out of date:
        // see the lines marked below."; other statuses are not counted.
        var needed = items.Count(i => i.Status == SetupStatus.Required);
        var outOfDate = items.Count(i => i.Status == SetupStatus.Outdated);
        var parts = new List<string>();
        if (needed > 0) parts.Add(needed == 1 ? "1 thing is needed" : $"{needed} things are needed");
        if (outOfDate > 0) parts.Add(outOfDate == 1 ? "1 is out of date" : $"{outOfDate} are out of date");
        Summary.Text = parts.Count == 0
            ? (OperatingSystem.IsMacOS()
                ? "Everything needed is in place, and the program and its .NET come up to date " +
                  "with each update."
                : "Everything needed is in place, and .NET and Windows are getting their fixes.")
            : string.Join(", ", parts) + ": see the lines marked below.";
    }

    /// <summary>One job's newest progress, onto its line's button and bar.</summary>
    private static void Apply(ItemVm line, SetupJob job)
    {
        // Once a job has an error, its text replaces the progress text.
        line.Busy = job.Running;
        line.Fraction = job.Fraction;
        line.JobText = job.Error != null ? "Did not finish: " + job.Error : job.Text;
    }

    private async void OnJob(SetupJob job)
    {
        // Progress goes to the first row with the same action; with no such row, nothing is
        // painted, but a finished success still rechecks.
        if (_lines.FirstOrDefault(l => l.Action == job.Action) is { } line) Apply(line, job);
        // a job that finished repaints the lines it can change
        if (!job.Running && job.Succeeded) await Check();
    }

    private async void OnUpdater()
    {
        // Only the row with id "update" is replaced; if it isn't shown, nothing happens, not even
        // a check.
        if (_lines.FirstOrDefault(l => l.IsLine && l.Item.Id == "update") is not { } line) return;
        // Replacing by index lets the list redraw that one row; the fresh row carries no job
        // progress.
        _lines[_lines.IndexOf(line)] = new ItemVm(_vm.UpdateLine());
        // Once the updater is idle, the whole check runs again so the summary and the other lines
        // catch up.
        if (!_vm.Updater.IsBusy) await Check();
    }

    // ------------------------------------------------------------------ buttons

    private static ItemVm? LineOf(object? sender) =>
        (sender as Control)?.DataContext as ItemVm;

    /// <summary>
    /// A sender whose DataContext is not a row, or a row without this button, does nothing; both
    /// buttons lead to Do.
    /// </summary>
    private async void Fix_Click(object? sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is { Fix: { } fix } line) await Do(line, fix);
    }

    private async void Fix2_Click(object? sender, RoutedEventArgs e)
    {
        if (LineOf(sender) is { Fix2: { } fix } line) await Do(line, fix);
    }

    private void Stop_Click(object? sender, RoutedEventArgs e)
    {
        // This only asks the view model to cancel; the window changes nothing itself here.
        if (LineOf(sender)?.Action is { } action) _vm.CancelSetupJob(action);
    }

    /// <summary>
    /// Do what a line's button says: open a link, choose the scripts folder, look for
    /// or apply an update, start an install. Public so the tests can press every button
    /// without reaching for a mouse.
    /// </summary>
    public async Task Do(ItemVm line, SetupFix fix, bool agreed = false)
    {
        // A fix with a link is only opened, and any action name it carries is ignored.
        if (fix.Uri is { } uri)
        {
            try { SetupCheck.Open(uri); }
            catch (Exception ex) { await Dialogs.Message(this, ex.Message, "Setup check"); }
            return;
        }
        // An action name that matches no case does nothing.
        switch (fix.Action)
        {
            case "choose-library":
                var folder = await DialogLook.PickFolder(this, "The folder that holds your scripts",
                                                         _vm.Settings.LibraryFolder);
                // Cancelling the picker leaves the folder as it was, but the check still reruns.
                if (folder != null) _vm.SetLibraryFolder(folder);
                await Check();
                break;
            case "check-updates":
                // Nothing is awaited here, and the window does not recheck after this call.
                _vm.CheckForUpdatesNow();
                break;
            // Applies only when a main window exists; otherwise no case matches. A non-null string
            // from RestartForUpdate is shown to the user as a message.
            case "update-restart" when App.MainWindowOrNull is { } main:
                if (main.RestartForUpdate() is { } reason)
                    await Dialogs.Message(this, reason, fix.Label);
                break;
            case "install-voice":
                // the download needs consent first, unless the caller already has it
                if (!agreed && !await Dialogs.Confirm(this, Consent(), fix.Label, "Yes", "No"))
                    return;   // nothing left the machine
                // A non-null string from StartSetupJob is shown as a message titled with the
                // button's label.
                if (_vm.StartSetupJob(fix.Action) is { } problem)
                    await Dialogs.Message(this, problem, fix.Label);
                break;
        }
    }

    /// <summary>
    /// Built from the installer's version, size and folders, so the text names what will be fetched
    /// and where it will be kept.
    /// </summary>
    private static string Consent() =>
        $"Voice follow uses the Vosk speech engine {VoiceInstaller.EngineVersion} and Vosk's small US " +
        $"English model, both free software from Alpha Cephei under the Apache 2.0 license. " +
        $"BrameMex Teleprompter downloads them ({Downloader.Megabytes(VoiceInstaller.TotalBytes)} together) from\n" +
        $"{VoiceInstaller.EngineUrl}\nhttps://alphacephei.com/vosk/models/vosk-model-small-en-us-0.15.zip\n\n" +
        $"checks each against its SHA-256, and keeps them in\n{VoiceInstaller.EngineFolder}\n" +
        $"{VoiceInstaller.ModelFolder}\n\n" +
        $"They are not part of BrameMex Teleprompter and keep their own license " +
        $"(https://github.com/alphacep/vosk-api/blob/master/COPYING). Recognition runs on this {DialogLook.Machine}; nothing you say is sent anywhere.\n\n" +
        $"Download them now?";

    /// <summary>Press a line's button from a test, by the line's id.</summary>
    public async Task<string> PressFix(string id)
    {
        // The id match ignores case and only the first button is pressed. Passing agreed skips the
        // consent dialog, so a test can start the voice install without a prompt.
        if (_lines.FirstOrDefault(l => l.IsLine &&
            l.Item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) is { Fix: { } fix } line)
        {
            await Do(line, fix, agreed: true);
            return "pressed " + fix.Label;
        }
        return "no line " + id + " with a button";
    }

    // ------------------------------------------------------------------ switches

    private void Online_Changed(object? sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and only an explicit true counts as on.
        var on = OnlineBox.IsChecked == true;
        // _vm is still null if this runs before the constructor assigns it; an unchanged value is
        // not saved again.
        if (_vm == null || _vm.Settings.CheckOnline == on) return;
        _vm.Settings.CheckOnline = on;
        _vm.Settings.Save();
    }

    private void Updates_Changed(object? sender, RoutedEventArgs e)
    {
        var on = UpdatesBox.IsChecked == true;
        // Same rule as the online switch: only a real change is saved.
        if (_vm == null || _vm.Settings.CheckForUpdates == on) return;
        _vm.Settings.CheckForUpdates = on;
        _vm.Settings.Save();
    }

    /// <summary>
    /// Shares Check's guard, so a press during a running check is ignored, though the button is
    /// disabled then anyway.
    /// </summary>
    private async void Again_Click(object? sender, RoutedEventArgs e) => await Check();

    private void Close_Click(object? sender, RoutedEventArgs e) => Close();
}
