using Avalonia.Controls;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>What a program tells the feedback windows about itself.</summary>
public sealed class FeedbackOptions
{
    public required FeedbackProgram Program { get; init; }

    /// <summary>The program's current log file, whose newest lines a report can carry; null for none.</summary>
    public Func<string?> LogFile { get; init; } = () => null;

    public Action<string> Log { get; init; } = _ => { };

    /// <summary>The window the feedback windows belong to.</summary>
    public Func<Window?> Owner { get; init; } = () => null;
}
