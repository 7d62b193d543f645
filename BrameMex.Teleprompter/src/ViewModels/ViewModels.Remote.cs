using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BrameMex.AppKit.Setup;
using BrameMex.Teleprompter.Remote;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.ViewModels;

/// <summary>
/// One connection from a phone or tablet.
/// </summary>
public sealed class ScreenLink(ScreenSession session)
{
    public ScreenSession Session { get; } = session;
    public ScreenDevice? Device { get; set; }
    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    /// <summary>
    /// When the last tock came back; starts at the time of connecting.
    /// </summary>
    public DateTime LastTock { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A device as the presenting computer sees it — the permission, and the link when there is one.
/// </summary>
public sealed class ScreenDevice
{
    public required string Id { get; init; }
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Model { get; set; } = "";
    public string AppVersion { get; set; } = "";
    /// <summary>Its permission, or null when this request has not been answered.</summary>
    public RemoteScreenSetting? Setting { get; set; }
    public ScreenLink? Link { get; set; }
    /// <summary>Asked; nothing answered yet.</summary>
    public bool Waiting { get; set; }
    public bool CanListen { get; set; }
    public int ScreenWidth { get; set; }
    public int ScreenHeight { get; set; }
    /// <summary>What the remote wants — kept apart from what it is.</summary>
    public bool ShowWanted { get; set; }
    public bool Shown { get; set; }
    /// <summary>When it was last seen here.</summary>
    public DateTime LastSeen { get; set; }
    /// <summary>
    /// -1 until a round trip has been measured.
    /// </summary>
    public int RoundTripMs { get; set; } = -1;
    /// <summary>The code this exchange is being agreed under.</summary>
    public string MatchCode { get; set; } = "";
    /// <summary>What it was last sent, so it is resent only when something changes.</summary>
    public string? SentScript { get; set; }
    public string? SentLook { get; set; }
    public string? SentState { get; set; }
    public string? SentPosition { get; set; }
    /// <summary>
    /// Connected and Allowed are separate: a device can be permitted with no link, or linked while
    /// its request still waits.
    /// </summary>
    public bool Connected => Link != null;
    /// <summary>
    /// Needs an answer on record and no open request; a fresh request sets Waiting again and
    /// withdraws it.
    /// </summary>
    public bool Allowed => Setting != null && !Waiting;
    /// <summary>How it is listed — by name and model rather than by identifier.</summary>
    public string Label => Model.Length > 0 && !string.Equals(Model, Name, StringComparison.OrdinalIgnoreCase)
        ? Name + " (" + Model + ")" : Name;
    /// <summary>
    /// Unknown platforms show their raw string unchanged.
    /// </summary>
    public string PlatformText => Platform switch { "android" => "Android", "ios" => "iPhone or iPad", _ => Platform };
}

public sealed class SetupJob
{
    public SetupJob(string action) { Action = action; }
    public string Action { get; }
    public string Text { get; set; } = "";
    /// <summary>
    /// A negative fraction means no measurable progress, shown as an indeterminate bar.
    /// </summary>
    public double Fraction { get; set; } = -1;  // -1 = indeterminate
    public bool Running { get; set; }
    public string? Error { get; set; }
    public bool Succeeded { get; set; }
    /// <summary>
    /// Each job owns its own token source, so cancelling one job leaves the others running.
    /// </summary>
    public System.Threading.CancellationTokenSource Cancel { get; } = new();
}

/// <summary>
/// What the page shows for one step, whoever is doing it.
/// </summary>
public sealed class SetupItemViewModel : INotifyPropertyChanged
{
    public SetupItemViewModel(SetupItem item) { Item = item; }
    SetupItemViewModel(string heading)
    {
        Heading = heading;
        // A heading still needs an Item because every property reads through it; this one has no
        // fix, so HasFix and HasFix2 stay false.
        Item = new SetupItem("", SetupGroup.Other, SetupStatus.Unknown, heading, "", null, null);
    }
    /// A heading rather than a step, for a page that lists two lots of things at once.
    public static SetupItemViewModel MakeHeading(string text) => new(text);
    public SetupItem Item { get; }
    public string? Heading { get; }
    public bool IsHeading => Heading != null;
    public bool IsLine => Heading == null;

    public string Title => Item.Title;
    public string Detail => Item.Detail;
    public string StatusLabel => Item.StatusLabel;
    public string Tone => Item.Status switch
    {
        SetupStatus.Ok => "ok",
        SetupStatus.Problem or SetupStatus.Missing => "problem",
        _ => "quiet",
    };
    public SetupFix? Fix => Item.Fix;
    public SetupFix? Fix2 => Item.Fix2;

    /// <summary>
    /// A line that is busy hides its fix buttons, so a repair cannot be started twice.
    /// </summary>
    public bool HasFix => Item.Fix != null && !Busy;
    public bool HasFix2 => Item.Fix2 != null && !Busy;
    public string? Action => Item.Fix?.Action;
    /// <summary>
    /// The accented button is for a step that needs attention; Ok and Unknown steps get the plain
    /// one.
    /// </summary>
    public bool FixAccent => HasFix && Item.Status is not SetupStatus.Ok and not SetupStatus.Unknown;
    public bool FixPlain => HasFix && !FixAccent;
    /// <summary>
    /// Stays true while busy so the row keeps its button area for the progress shown there.
    /// </summary>
    public bool HasButtons => HasFix || HasFix2 || Busy;

    bool _busy;
    public bool Busy
    {
        get { return _busy; }
        set
        {
            // Set returns false when the value is unchanged, so the dependants are raised only on
            // a real change.
            if (!Set(ref _busy, value)) return;
            // All of them — what shows a line's repair button is FixAccent and FixPlain.
            foreach (var n in new[] { nameof(HasFix), nameof(HasFix2), nameof(FixAccent), nameof(FixPlain), nameof(HasButtons) })
                Raise(n);
        }
    }

    string _jobText = "";
    public string JobText
    {
        get { return _jobText; }
        set
        {
            if (!Set(ref _jobText, value)) return;
            Raise(nameof(HasJobText));
        }
    }
    public bool HasJobText => _jobText.Length > 0;

    double _fraction = -1;
    public double Fraction
    {
        get { return _fraction; }
        // Indeterminate depends on the fraction, so it must be raised whenever the fraction
        // changes.
        set { if (Set(ref _fraction, value)) Raise(nameof(Indeterminate)); }
    }
    public bool Indeterminate => _fraction < 0;

    public event PropertyChangedEventHandler? PropertyChanged;
    void Raise([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new(n));
    bool Set<T>(ref T field, T value, [CallerMemberName] string? n = null)
    { if (EqualityComparer<T>.Default.Equals(field, value)) return false; field = value; Raise(n); return true; }
}
