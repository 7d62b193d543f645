using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// What the server gave a report: the ticket, and the address to come back to for updates.
/// </summary>
public sealed record SubmitResult(string Ticket, string Status, string StatusUrl, bool Priority = false);

/// <summary>
/// One note added to a ticket.
/// </summary>
public sealed class FeedbackReply
{
    public string At { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>
/// The full state of one ticket, as the status page reads it.
/// </summary>
public sealed class FeedbackTicket
{
    public string Ticket { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Program { get; set; } = "";

    /// <summary>One of <see cref="FeedbackStatuses"/>, so colour and words can follow the status.</summary>
    public string Status { get; set; } = "";

    public string? FixedIn { get; set; }
    public string SubmittedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public List<FeedbackReply> Replies { get; set; } = [];
    public string? StatusUrl { get; set; }
    public bool Priority { get; set; }

    /// <summary>"Planned", "Fixed in 2.4", "Won't fix, priority".</summary>
    [JsonIgnore] public string StatusLabel =>
        FeedbackStatuses.Label(Status, FixedIn) + (Priority ? ", priority" : "");
}

/// <summary>Every status the server can set, as words the list shows.</summary>
public static class FeedbackStatuses
{
    /// <summary>
    /// These are the exact server strings that Label and Tone match on.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
        ["new", "seen", "planned", "in-progress", "fixed", "wont-fix", "duplicate", "closed"];

    /// <summary>
    /// An unknown status is shown as its raw text, so a status added on the server still displays.
    /// </summary>
    public static string Label(string status, string? fixedIn = null) => status switch
    {
        "new" => "New",
        "seen" => "Seen",
        "planned" => "Planned",
        "in-progress" => "In progress",
        "fixed" => string.IsNullOrEmpty(fixedIn) ? "Fixed" : $"Fixed in {fixedIn}",
        "wont-fix" => "Won't fix",
        "duplicate" => "Duplicate",
        "closed" => "Closed",
        _ => status,
    };

    /// <summary>
    /// Anything not listed, including new, seen and unknown statuses, counts as waiting.
    /// </summary>
    public static string Tone(string status) => status switch
    {
        "planned" or "in-progress" => "active",
        "fixed" => "done",
        "wont-fix" or "duplicate" or "closed" => "closed",
        _ => "waiting",
    };
}

/// <summary>
/// What the server will accept.
/// </summary>
public sealed class FeedbackLimits
{
    /// <summary>
    /// Every property here is filled from JSON, so an absent value stays zero or false.
    /// </summary>
    public bool Ok { get; set; }
    public int Api { get; set; }
    public List<string> Kinds { get; set; } = [];
    public int MaxBodyBytes { get; set; }
    public long MaxAttachmentBytes { get; set; }
    public int MaxAttachments { get; set; }
    public int MinClientApi { get; set; }

    /// <summary>
    /// Fallbacks for when the server cannot be asked: what this build was made against.
    /// </summary>
    public static FeedbackLimits Contract => new()
    {
        Ok = true,
        Api = 1,
        Kinds = [.. FeedbackKinds.All],
        MaxBodyBytes = 64 * 1024,
        MaxAttachmentBytes = 5L * 1024 * 1024,
        MaxAttachments = 3,
        MinClientApi = 1,
    };
}
