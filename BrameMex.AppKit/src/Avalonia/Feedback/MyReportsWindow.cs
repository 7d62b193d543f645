/*
 * Shows, for the current feedback server, the reports the service knows from this computer with
 * their status and replies, then the outbox's reports still waiting. Fill rebuilds the whole list
 * from nothing each time it runs: when the window opens, on Refresh, after a Discard and after
 * Send now. When the service cannot be reached, the list falls back to this computer's sent log.
 * SendNow sends the waiting reports and then calls Fill. Ticket and Card build the bordered
 * blocks, and buttons are added to the StackPanel inside a card.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// My reports: what the service says of each report this PC sent, with its replies (or, when it
/// cannot be reached, this PC's own record of them), and the reports still waiting to be sent.
/// </summary>
internal sealed class MyReportsWindow : FeedbackWindow
{
    private readonly FeedbackService _service;
    private readonly StackPanel _list = new() { Spacing = 8 };

    public MyReportsWindow(FeedbackService service) : base("My reports", 700, 680)
    {
        _service = service;
        // Refresh calls Fill directly, which clears the list and asks the service again.
        Content = Panel.Page(new ScrollViewer { Content = _list },
            Panel.MakeButton("Privacy", false, service.OpenPrivacy),
            Panel.MakeButton("Refresh", false, Fill),
            Panel.MakeButton("Close", true, Close));
        // The first request to the service starts when the window is shown, not when it is built.
        Opened += (_, _) => Fill();
    }

    private async void Fill()
    {
        _list.Children.Clear();
        _list.Children.Add(Panel.Heading("My reports"));
        // Without a client, reading Client would throw InvalidOperationException, so Fill shows
        // only the reason and stops before it.
        if (_service.ClientError is { } error)
        {
            _list.Children.Add(Panel.Text(error, "Warn"));
            return;
        }
        var client = _service.Client;
        // The loading line is a placeholder: a successful answer removes it, and a
        // FeedbackException rewrites it as the heading of the fallback list below.
        var loading = Panel.Text("Asking the feedback service...", "Ink3");
        _list.Children.Add(loading);
        try
        {
            var mine = await client.Mine();
            _list.Children.Remove(loading);
            if (mine.Count == 0) _list.Children.Add(Panel.Text("The feedback service has no reports from this computer.", "Ink2"));
            foreach (var t in mine) _list.Children.Add(Ticket(t));
        }
        catch (FeedbackException ex)
        {
            loading.Text = "The feedback service could not be reached (" + ex.Message + "). The reports this computer sent:";
            // The sent log is filtered by ServerKey, so reports sent to another server are not
            // listed.
            var sent = _service.SentLog.For(client.ServerKey);
            if (sent.Count == 0) _list.Children.Add(Panel.Text("None yet.", "Ink2"));
            foreach (var s in sent)
                _list.Children.Add(Card(s.Title, $"{FeedbackKinds.Short(s.Kind)} · ticket {s.Ticket} · sent {s.SentAt}", null, s.StatusUrl));
        }
        // Both branches above fall through to here, so waiting reports show whether or not the
        // service answered; with none waiting, no heading is added.
        var waiting = _service.Outbox.List(client.ServerKey);
        if (waiting.Count == 0) return;
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new(0, 10, 0, 0) };
        head.Children.Add(Panel.Text("Waiting to be sent", size: 15, bold: true));
        head.Children.Add(Panel.MakeButton("Send now", true, SendNow));
        _list.Children.Add(head);
        foreach (var item in waiting)
        {
            // For example, Attempts 1 with LastError "timeout" gives "… · 1 try · timeout", and
            // Attempts 3 gives "3 tries"; a held report also gets a Warn pill.
            var card = Card(item.Title, $"{FeedbackKinds.Short(item.Kind)} · saved {item.SavedAt.LocalDateTime:g} · "
                + $"{item.Attempts} {(item.Attempts == 1 ? "try" : "tries")}" + (item.Sending ? " · being sent" : "")
                + (item.LastError is { } why ? " · " + why : ""), item.Held ? ("Held: send it yourself or discard it", "Warn") : null, null);
            var discard = Panel.MakeButton("Discard", false, async () =>
            {
                if (await Panel.Ask(this, $"Throw away the report \"{item.Title}\" without sending it?", "Discard", "Keep it"))
                {
                    // Fill runs again only after a confirmed discard, so the card disappears;
                    // "Keep it" leaves the list unchanged.
                    _service.Outbox.Discard(item.Id);
                    Fill();
                }
            });
            discard.HorizontalAlignment = HorizontalAlignment.Left;
            ((StackPanel)card.Child!).Children.Add(discard);
            _list.Children.Add(card);
        }
    }

    private async void SendNow()
    {
        try
        {
            // Unlike the round at start in FeedbackService, this passes includeHeld: true, so held
            // reports are tried as well.
            var round = await _service.Outbox.SendAll(_service.Client, _service.SentLog, includeHeld: true);
            _service.Options.Log($"feedback outbox: {round.Sent.Count} sent by hand" + (round.StoppedBecause is { } why ? ", stopped: " + why : ""));
        }
        catch (Exception ex) when (ex is FeedbackException or IOException)
        {
            _service.Options.Log("feedback outbox: " + ex.Message);
        }
        // Fill runs after success and after a caught failure, so the list shows the outbox as it
        // now stands.
        Fill();
    }

    private static Border Ticket(FeedbackTicket t)
    {
        // Any tone other than done, active or closed is shown in Warn.
        var tone = FeedbackStatuses.Tone(t.Status) switch { "done" => "Ok", "active" => "Accent", "closed" => "Ink3", _ => "Warn" };
        var card = Card(t.Title, $"{FeedbackKinds.Short(t.Kind)} · ticket {t.Ticket} · sent {t.SubmittedAt} · updated {t.UpdatedAt}",
            (t.StatusLabel, tone), t.StatusUrl);
        foreach (var r in t.Replies)
            ((StackPanel)card.Child!).Children.Add(Panel.Text($"{r.At}: {r.Text}", "Ink"));
        return card;
    }

    /// <summary>
    /// The pill is optional, and a null or empty url leaves out the status-page button.
    /// </summary>
    private static Border Card(string title, string line, (string Text, string Brush)? pill, string? url)
    {
        var stack = new StackPanel { Spacing = 4 };
        if (pill is { } p) stack.Children.Add(Panel.Pill(p.Text, p.Brush));
        stack.Children.Add(Panel.Text(title, bold: true));
        stack.Children.Add(Panel.Text(line, "Ink3", 12));
        if (url is { Length: > 0 })
        {
            var open = Panel.MakeButton("Open the status page", false, () => Panel.OpenUrl(url));
            open.HorizontalAlignment = HorizontalAlignment.Left;
            stack.Children.Add(open);
        }
        return Panel.Card(stack);
    }
}
