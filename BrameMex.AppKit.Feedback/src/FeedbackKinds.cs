namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The kinds of message, and the words each one is known by.
/// </summary>
public static class FeedbackKinds
{
    /// <summary>
    /// These strings are what gets sent and compared, so changing one changes the wire value and
    /// what Parse accepts.
    /// </summary>
    public const string Bug = "bug";
    public const string Feature = "feature";
    public const string Question = "question";
    public const string Praise = "praise";
    public const string Other = "other";

    /// <summary>In the order the form offers them.</summary>
    public static readonly IReadOnlyList<string> All =
        [Bug, Feature, Question, Praise, Other];

    /// <summary>Returns null for anything this build does not know, so a wrong guess never becomes a kind.</summary>
    public static string? Parse(string? text) => text?.Trim().ToLowerInvariant() switch
    {
        Bug or "problem" or "report" => Bug,
        Feature or "suggest" or "idea" or "suggestion" => Feature,
        Question or "ask" => Question,
        Praise or "thanks" or "thank" => Praise,
        Other => Other,
        _ => null,
    };

    /// <summary>What the button and the menu call it.</summary>
    public static string Label(string kind) => kind switch
    {
        Bug => "Report a problem",
        Feature => "Suggest a feature",
        Question => "Ask a question",
        Praise => "Say thanks",
        _ => "Something else",
    };

    /// <summary>One word, for a title bar that has no room for the rest.</summary>
    public static string Short(string kind) => kind switch
    {
        Bug => "Problem",
        Feature => "Feature",
        Question => "Question",
        Praise => "Thanks",
        _ => "Other",
    };
}
