using Avalonia.Threading;
using BrameMex.AppKit.Setup;
using BrameMex.AppKit.Updates;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.ViewModels;

// The setup check and its banner, the jobs its buttons start, updates and what's new.
public partial class MainViewModel
{
    private readonly Dictionary<string, SetupJob> _setupJobs = [];
    private string? _setupBanner;
    private string? _bannerKey;
    private List<SetupItem>? _lastSetup;

    /// <summary>Made at start (InitExtras) on Settings.UpdateFeed, and again by a check after the feed is changed.</summary>
    public Updater Updater { get; private set; } = null!;
    private string? _updaterFeed;
    public event Action? UpdaterChanged;
    public string UpdateText => Updater.Text;
    /// <summary>A new version is downloaded and goes in at the next restart: the main window's update line.</summary>
    public bool UpdateReady => Updater.ReadyToApply;

    private Updater MakeUpdater()
    {
        _updaterFeed = Settings.UpdateFeed;
        var u = new Updater(_updaterFeed, AppLog.Write);
        u.Changed += () => Dispatcher.UIThread.Post(() =>
        {
            Raise(nameof(UpdateText));
            Raise(nameof(UpdateReady));
            Raise(nameof(Updater));
            UpdaterChanged?.Invoke();
        });
        return u;
    }

    /// <summary>First run, or a checklist that has something new to say since it was last shown.</summary>
    public bool SetupWizardDue => Settings.SetupChecklistDone < SetupCheck.ChecklistVersion;

    public void SetupWizardDone()
    {
        Settings.SetupChecklistDone = SetupCheck.ChecklistVersion;
        SaveSoon();
    }

    public string? SetupBanner { get => _setupBanner; private set => Set(ref _setupBanner, value); }

    public void DismissSetupBanner()
    {
        if (_bannerKey != null && !Settings.DismissedNotices.Contains(_bannerKey)) Settings.DismissedNotices.Add(_bannerKey);
        SetupBanner = null;
        _bannerKey = null;
        SaveSoon();
    }

    /// <summary>
    /// The quick check at start (and from the control pipe): .NET's release list when online
    /// checking is on, the checklist, and a new version when updates are on. Fills the banner.
    /// </summary>
    public async Task StartupChecks(bool startup)
    {
        try
        {
            if (Settings.CheckOnline)
            {
                try { await DotNetReleases.RefreshIfStale(CancellationToken.None); }
                catch (Exception ex) { AppLog.Write("setup: could not read Microsoft's .NET release index: " + ex.Message); }
            }
            UpdateBanner(await Task.Run(() => RunSetupCheck(full: false)));
            if (Settings.CheckForUpdates && Updater.IsInstalled) await CheckForUpdatesNow();
        }
        catch (Exception ex)
        {
            AppLog.Error(startup ? "the start-up check" : "the setup check", ex);
        }
    }

    /// <summary>The checklist with the update line; full asks for the slower probes. Runs on a worker thread.</summary>
    public List<SetupItem> RunSetupCheck(bool full) => SetupCheck.Run(Settings, full, UpdateLine());

    /// <summary>The banner shows the first item that has something to say and was not dismissed.</summary>
    public void UpdateBanner(List<SetupItem> items)
    {
        _lastSetup = items;
        var item = items.FirstOrDefault(i => i.NoticeKey != null && i.Status is not SetupStatus.Ready and not SetupStatus.Info
                                             && !Settings.DismissedNotices.Contains(i.NoticeKey));
        _bannerKey = item?.NoticeKey;
        SetupBanner = item == null ? null : item.Title + ". " + item.Detail;
    }

    /// <summary>The program's own line in the setup check.</summary>
    public SetupItem UpdateLine()
    {
        var u = Updater;
        var title = "BrameMex Teleprompter " + TeleprompterInfo.Version;
        if (!u.IsInstalled) return new SetupItem("update", SetupGroup.Updates, SetupStatus.Info, title, u.Text);
        if (u.IsBusy) return new SetupItem("update", SetupGroup.Updates, SetupStatus.Checking, title, u.Text);
        if (u.ReadyToApply)
            return new SetupItem("update", SetupGroup.Updates, SetupStatus.OutOfDate, title, u.Text,
                new SetupFix("Restart to update", Action: "update-restart")) { NoticeKey = "update:" + u.ReadyVersion };
        return new SetupItem("update", SetupGroup.Updates, SetupStatus.Ready, title, u.Text,
            new SetupFix("Check now", Action: "check-updates"));
    }

    public IReadOnlyDictionary<string, SetupJob> SetupJobs => _setupJobs;
    public event Action<SetupJob>? SetupJobChanged;

    /// <summary>Starts a checklist button's job (installing voice follow); returns why it did not start, or null.</summary>
    public string? StartSetupJob(string action)
    {
        switch (action)
        {
            case "install-voice":
                if (_setupJobs.TryGetValue(action, out var running) && running.Running) return "The voice engine is already being installed.";
                var job = new SetupJob(action) { Running = true, Text = "Starting..." };
                _setupJobs[action] = job;
                SetupJobChanged?.Invoke(job);
                _ = InstallVoice(job);
                return null;
            default:
                return "Nothing called " + action + " can be done here.";
        }
    }

    private async Task InstallVoice(SetupJob job)
    {
        var progress = new Progress<(string Step, double Fraction)>(p =>
        {
            job.Text = char.ToUpperInvariant(p.Step[0]) + p.Step[1..] + "...";
            job.Fraction = p.Fraction;
            SetupJobChanged?.Invoke(job);
        });
        try
        {
            await Task.Run(() => VoiceInstaller.Install(progress, job.Cancel.Token));
            job.Succeeded = true;
            job.Text = "Installed.";
            AppLog.Write("voice: installed in " + VoiceInstaller.EngineFolder + " and " + VoiceInstaller.ModelFolder);
        }
        catch (OperationCanceledException)
        {
            job.Text = "Stopped; nothing was installed.";
        }
        catch (Exception ex)
        {
            AppLog.Error("installing voice follow", ex);
            job.Error = ex.Message;
        }
        // The Progress callbacks are posted; this last word comes after them.
        Dispatcher.UIThread.Post(() =>
        {
            job.Running = false;
            job.Fraction = job.Succeeded ? 1 : -1;
            SetupJobChanged?.Invoke(job);
            Raise(nameof(VoiceInstalled));
            if (job.Succeeded) Status = "Voice follow is installed.";
        }, DispatcherPriority.Background);
    }

    public void CancelSetupJob(string action)
    {
        if (_setupJobs.TryGetValue(action, out var job) && job.Running) job.Cancel.Cancel();
    }

    public async Task<UpdateOutcome> CheckForUpdatesNow()
    {
        // A feed typed into Settings since the updater was made is the one this check reads.
        if (Settings.UpdateFeed != _updaterFeed && !Updater.IsBusy) Updater = MakeUpdater();
        var outcome = await Updater.CheckNow();
        Raise(nameof(UpdateText));
        if (_lastSetup != null) UpdateBanner(_lastSetup.Select(i => i.Id == "update" ? UpdateLine() : i).ToList());
        return outcome;
    }

    public string? WhyNoRestart() => Updater.WhyNoRestart();

    public bool ApplyUpdateOnExit(bool restart) => Updater.ApplyOnExit(restart);

    /// <summary>The what's-new entries newer than the version last seen, up to this one.</summary>
    public IReadOnlyList<WhatsNewEntry> WhatsNewDue()
    {
        var seen = Version.TryParse(Settings.LastSeenVersion, out var v) ? v : null;
        var now = Version.TryParse(TeleprompterInfo.Version, out var c) ? c : null;
        if (seen != null && seen == now) return [];
        return WhatsNew.Load(WhatsNew.PathHere)
            .Where(e => Version.TryParse(e.Version, out var ev) && (seen == null || ev > seen) && (now == null || ev <= now))
            .ToList();
    }

    public void MarkWhatsNewSeen()
    {
        Settings.LastSeenVersion = TeleprompterInfo.Version;
        SaveSoon();
    }
}
