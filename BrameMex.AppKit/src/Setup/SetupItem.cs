namespace BrameMex.AppKit.Setup;

// One row per thing the program depends on, with its state and what to do about it.
//
// An action offered for a row: a label and either a URI to open or a named action.
public sealed record SetupFix (string Label, string Uri = null, string Action = null) ;

// A problem is a row that is Needed (absent and something would use it) or OutOfDate (there but
// no longer current).
public sealed record SetupItem (
    string Id,
    SetupGroup Group,
    SetupStatus Status,
    string Title,
    string Detail,
    SetupFix Fix = null,
    SetupFix Fix2 = null)
    {
    // Identifies the condition this row reports, for notices about it. Null means this condition
    // tells nobody about itself.
    public string NoticeKey { get; init; }

    /// <summary>
    /// Info, WorksWithout, Checking and Ready are never problems, whatever the Detail says.
    /// </summary>
    public bool IsProblem =>
        Status is SetupStatus.Needed or SetupStatus.OutOfDate ;

    /// <summary>
    /// Any status not named here, Info included, is shown as INFO.
    /// </summary>
    public string StatusLabel => Status switch
        {
            SetupStatus.Ready         => "READY",
            SetupStatus.Needed        => "NEEDED",
            SetupStatus.WorksWithout  => "WORKS WITHOUT IT",
            SetupStatus.OutOfDate     => "OUT OF DATE",
            SetupStatus.Checking      => "CHECKING",
            _                         => "INFO",
            } ;
    }
