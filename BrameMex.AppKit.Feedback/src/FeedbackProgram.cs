namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The program a report is about: its name, id, version and build.
/// </summary>
public sealed record FeedbackProgram(string Name, string Id, string Version, string Build = "");
