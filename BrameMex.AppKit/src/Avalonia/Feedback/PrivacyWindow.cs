/*
 * Shows one fixed, selectable text about what a report carries and which files this computer
 * keeps. The server address comes from the service, and the three file locations come from
 * FeedbackPaths when the window is built.
 */
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>What a report sends, where it goes and what this computer keeps.</summary>
internal sealed class PrivacyWindow : FeedbackWindow
{
    public PrivacyWindow(FeedbackService service) : base("Feedback and privacy", 680, 640)
    {
        // The ?? reads Client only when ClientError is null, because Client throws without a
        // client; otherwise the error text stands where the address would be.
        var server = service.ClientError ?? service.Client.Server.AbsoluteUri;
        // In a raw string literal the closing quotes' indentation is removed from every line, so
        // the text starts at the left edge; the braces are interpolated.
        var text = $"""
            A report is sent only when you press Send, and only to the BrameMex feedback service:
            {server}

            What a report holds
            • What you wrote: the kind, the title and the text.
            • Your e-mail address, only if you give one, and whether BrameMex may write to you about the report.
            • The program's name, version and build, and the time on this computer when you sent it.
            • With "Attach the log": the newest lines of the program's log (at most 200 lines), with your user folder replaced by %USERPROFILE%.
            • With "Attach pictures": pictures of the program's own windows, never of the rest of the screen.
            • With the computer's basics: the operating system, the .NET version, the processor, the memory and the screen size.
            • When this copy has a license file, that file, so BrameMex can see a registered copy.
            "What is sent" in the form shows the whole report before it goes.

            What this computer keeps
            • This computer's feedback key, which lets the service tell your reports apart from others' (no name, no account): {FeedbackPaths.ClientFile}
            • Reports that could not be sent yet, sent again at the next start or from My reports: {FeedbackPaths.OutboxFolder}
            • The ticket numbers of reports already sent, for My reports: {FeedbackPaths.SentFile}
            Deleting these files forgets them; My reports can discard a waiting report.
            """;
        // Selectable with mono false wraps the text and turns off horizontal scrolling, while
        // still letting the text be selected and copied.
        Content = Panel.Page(new global::Avalonia.Controls.Border { Child = Panel.Selectable(text, false), Background = Panel.Brush("Surface") },
            Panel.MakeButton("Close", true, Close));
    }
}
