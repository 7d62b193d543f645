using Avalonia.Controls;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// A window of the feedback part: the report form, My reports or the privacy page. Closing the
/// form with typed text in it asks first (not when the program closes); <see cref="CloseQuietly"/> never asks.
/// </summary>
public class FeedbackWindow : Window
{
    private bool _mayClose;

    internal FeedbackWindow(string title, double width, double height)
    {
        Panel.Apply(this, title, width, height);
        Closing += OnClosing;
    }

    /// <summary>Whether closing now would throw away something typed and not sent.</summary>
    protected virtual bool HasUnsentText => false;

    /// <summary>Closes without asking about anything typed.</summary>
    public void CloseQuietly()
    {
        _mayClose = true;
        Close();
    }

    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // Only a close of this window asks: when the program itself goes, nothing may hold it up.
        if (_mayClose || !HasUnsentText || e.CloseReason != WindowCloseReason.WindowClosing) return;
        // The answer comes after an await, so this close is stopped and made again on a yes.
        e.Cancel = true;
        if (await Panel.Ask(this, "Close and throw away this report? What you typed will be lost.", "Throw away", "Keep writing"))
            CloseQuietly();
    }
}
