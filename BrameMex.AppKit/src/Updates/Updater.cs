using Velopack;

namespace BrameMex.AppKit.Updates;

/// <summary>What one check for a new version came to.</summary>
public enum UpdateOutcome { NotInstalled, UpToDate, Downloaded, Failed, Busy }

/// <summary>
/// New versions through Velopack: ask the releases feed, download a newer release, and
/// apply it when the program closes (or restart into it). Only an installed copy can update;
/// a copy run from a build folder says so instead.
/// </summary>
public sealed class Updater
{
    /// <summary>Where the maker publishes releases, unless a setting names another feed.</summary>
    public const string DefaultFeed = "https://downloads.bramemex.example/teleprompter/releases/";

    private readonly UpdateManager? _manager;
    private readonly Action<string> _log;
    private VelopackAsset? _staged;

    /// <param name="feed">A folder or an address of a releases feed; null or empty for the default.</param>
    public Updater(string? feed, Action<string>? log)
    {
        Feed = string.IsNullOrWhiteSpace(feed) ? DefaultFeed : feed.Trim();
        _log = log ?? (_ => { });
        try
        {
            _manager = new UpdateManager(Feed);
            if (_manager.IsInstalled) _staged = _manager.UpdatePendingRestart;
        }
        catch (Exception ex)
        {
            // Velopack cannot find itself: a copy that was not installed.
            LastError = ex.Message;
            _log("updates: " + ex.Message);
        }
    }

    public string Feed { get; }
    public bool IsInstalled => _manager?.IsInstalled == true;
    public bool IsBusy { get; private set; }
    public bool ReadyToApply => _staged is not null;
    public string? InstalledVersion => IsInstalled ? _manager!.CurrentVersion?.ToString() : null;
    public string? ReadyVersion => _staged?.Version.ToString();
    public UpdateOutcome? LastOutcome { get; private set; }
    public DateTimeOffset? LastChecked { get; private set; }
    public string? LastError { get; private set; }

    public event Action? Changed;

    /// <summary>One line for the status bar and the setup check's update row.</summary>
    public string Text =>
        !IsInstalled ? "This copy is not installed, so it does not update itself; install it to get new versions."
        : IsBusy ? "Looking for a new version..."
        : ReadyToApply ? $"Version {ReadyVersion} is ready: restart to update"
        : LastOutcome == UpdateOutcome.Failed ? "Could not look for a new version: " + LastError
        : LastOutcome == UpdateOutcome.UpToDate ? $"Version {InstalledVersion} is the newest"
        : $"Version {InstalledVersion}; not checked for a new version yet";

    /// <summary>Asks the feed, and downloads a newer version when there is one.</summary>
    public async Task<UpdateOutcome> CheckNow(CancellationToken ct = default)
    {
        if (!IsInstalled) return Done(UpdateOutcome.NotInstalled);
        if (IsBusy) return UpdateOutcome.Busy;
        IsBusy = true;
        Changed?.Invoke();
        try
        {
            var info = await _manager!.CheckForUpdatesAsync();
            if (info is null) return Done(UpdateOutcome.UpToDate);
            _log($"updates: version {info.TargetFullRelease.Version} found at {Feed}, downloading");
            await _manager.DownloadUpdatesAsync(info, null, ct);
            _staged = info.TargetFullRelease;
            _log($"updates: version {ReadyVersion} downloaded");
            return Done(UpdateOutcome.Downloaded);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LastError = ex.Message;
            _log("updates: the check failed: " + ex.Message);
            return Done(UpdateOutcome.Failed);
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    private UpdateOutcome Done(UpdateOutcome outcome)
    {
        LastOutcome = outcome;
        LastChecked = DateTimeOffset.Now;
        if (outcome != UpdateOutcome.Failed) LastError = null;
        return outcome;
    }

    /// <summary>For the control pipe: where updates come from and what is installed.</summary>
    public object Describe() => new
    {
        feed = Feed,
        installed = IsInstalled,
        version = InstalledVersion,
        busy = IsBusy,
        ready = ReadyVersion,
        lastOutcome = LastOutcome?.ToString(),
        lastChecked = LastChecked,
        lastError = LastError,
        text = Text,
    };

    /// <summary>Null when a restart would bring up the new version now; otherwise why not.</summary>
    public string? WhyNoRestart() =>
        !IsInstalled ? "This copy is not installed, so it cannot update itself."
        : IsBusy ? "A new version is still being looked for or downloaded."
        : !ReadyToApply ? "No new version has been downloaded."
        : null;

    /// <summary>
    /// Hands a downloaded version to Velopack's updater, which waits for this program to exit, puts
    /// the new version in place and, with <paramref name="restart"/>, starts it with this run's arguments
    /// (a --settings=PATH start comes back on the same settings). False when there is nothing to apply
    /// or the updater could not be started.
    /// </summary>
    public bool ApplyOnExit(bool restart)
    {
        if (!IsInstalled || _staged is null) return false;
        try
        {
            _manager!.WaitExitThenApplyUpdates(_staged, silent: true, restart: restart,
                restartArgs: Environment.GetCommandLineArgs().Skip(1).ToArray());
            return true;
        }
        catch (Exception ex)
        {
            _log("updates: the new version could not be applied: " + ex.Message);
            return false;
        }
    }
}
