/*
 * Collects a report in a form and builds it through FeedbackService.Build only when Preview or
 * Send needs it. Send hands the built report to Deliver, which either sends it or keeps it in the
 * outbox. The kind list holds labels in FeedbackKinds.All order, so Kind reads the chosen kind
 * back by index. Once a report is sent or saved, _done stops FeedbackWindow's question about
 * throwing away typed text. Each Preview and each Send takes new pictures of the windows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>
/// The report form: kind, title, text, an optional e-mail, what goes with it, a preview of
/// what is sent, and Send, which sends now or keeps the report in the outbox.
/// </summary>
internal sealed class ReportForm : FeedbackWindow
{
    private readonly FeedbackService _service;
    /// <summary>
    /// The labels keep FeedbackKinds.All's order; Kind depends on that order to map the selected
    /// index back to a kind.
    /// </summary>
    private readonly ComboBox _kind = new() { ItemsSource = FeedbackKinds.All.Select(FeedbackKinds.Label).ToList(), MinWidth = 220 };
    private readonly TextBox _title = new() { PlaceholderText = "A short title" };
    private readonly TextBox _body = new() { PlaceholderText = "What happened, or what you would like", AcceptsReturn = true, TextWrapping = global::Avalonia.Media.TextWrapping.Wrap, Height = 150 };
    private readonly TextBox _email = new() { PlaceholderText = "Your e-mail address (optional)" };
    private readonly CheckBox _contact = new() { Content = "BrameMex may write to me about this report" };
    private readonly CheckBox _log = new() { Content = "Attach the newest lines of the program's log (your user folder is hidden)" };
    private readonly CheckBox _pictures = new() { Content = "Attach pictures of the program's windows" };
    private readonly CheckBox _system = new() { Content = "Include the basics of this computer (system, .NET, processor, memory, screen)", IsChecked = true };
    private readonly TextBlock _status = Panel.Text("", "Ink2");
    private readonly Button _send;
    private readonly Button _statusPage;
    /// <summary>
    /// Set when a send succeeds, and read by the status-page button.
    /// </summary>
    private string? _statusUrl;
    private bool _done;

    public ReportForm(FeedbackService service, string kind) : base("Feedback: " + FeedbackKinds.Label(kind), 640, 720)
    {
        _service = service;
        // A kind missing from All gives IndexOf -1, which Math.Max turns into 0, the first kind.
        _kind.SelectedIndex = Math.Max(0, FeedbackKinds.All.ToList().IndexOf(kind));
        _kind.SelectionChanged += (_, _) => Title = "Feedback: " + FeedbackKinds.Label(Kind);
        // The log box starts ticked only for bugs; the user can change it.
        _log.IsChecked = kind == FeedbackKinds.Bug;
        // Limits are read once here, so the note below shows them as they stood when the form
        // opened.
        var limits = service.Limits;
        var form = new StackPanel { Spacing = 8 };
        form.Children.Add(Panel.Heading("Tell BrameMex"));
        form.Children.Add(_kind);
        form.Children.Add(_title);
        form.Children.Add(_body);
        form.Children.Add(_email);
        form.Children.Add(_contact);
        form.Children.Add(_log);
        form.Children.Add(_pictures);
        form.Children.Add(_system);
        form.Children.Add(Panel.Text($"At most {limits.MaxAttachments} pictures of {FeedbackClient.Size(limits.MaxAttachmentBytes)} in all. "
            + "Nothing is sent before you press Send; \"What is sent\" shows all of it.", "Ink3", 12));
        // With no usable client, the reason shows from the start; a Send then fails in Deliver,
        // whose InvalidOperationException Send catches and shows.
        if (service.ClientError is { } error) _status.Text = error;
        form.Children.Add(_status);
        _statusPage = Panel.MakeButton("Open the status page", false, () => { if (_statusUrl is { } url) Panel.OpenUrl(url); });
        // Hidden until a sent report comes back with a status address.
        _statusPage.IsVisible = false;
        form.Children.Add(_statusPage);
        _send = Panel.MakeButton("Send", true, Send);
        _send.IsDefault = true;
        Content = Panel.Page(new ScrollViewer { Content = form },
            Panel.MakeButton("Privacy", false, service.OpenPrivacy),
            Panel.MakeButton("What is sent", false, Preview),
            Panel.MakeButton("Close", false, Close),
            _send);
    }

    /// <summary>
    /// SelectedIndex is -1 when nothing is selected, and Math.Max maps that to the first kind.
    /// </summary>
    private string Kind => FeedbackKinds.All[Math.Max(0, _kind.SelectedIndex)];

    /// <summary>
    /// Only the title and the text count, so a form holding just an e-mail address or ticked boxes
    /// closes without asking.
    /// </summary>
    protected override bool HasUnsentText => !_done &&
        !(string.IsNullOrWhiteSpace(_title.Text) && string.IsNullOrWhiteSpace(_body.Text));

    private FeedbackReport Report()
    {
        // TakePictures captures each visible non-feedback window, and Take keeps the first
        // MaxAttachments; for example, five windows with a limit of three keep the first three.
        var pictures = _pictures.IsChecked == true ? _service.TakePictures().Take(_service.Limits.MaxAttachments) : [];
        return _service.Build(Kind, _title.Text ?? "", _body.Text ?? "", _email.Text, _contact.IsChecked == true,
            _log.IsChecked == true, _system.IsChecked == true, pictures);
    }

    private void Preview()
    {
        try
        {
            // The preview builds the full report, pictures included, and opens with this form as
            // its owner; a FeedbackException goes to the status line.
            Panel.TextWindow("What is sent with this report", FeedbackJson.Preview(Report()), true).Show(this);
        }
        catch (FeedbackException ex) { _status.Text = ex.Message; }
    }

    private async void Send()
    {
        // Send stays disabled while the report is delivered, so a second click cannot deliver it
        // twice.
        _send.IsEnabled = false;
        _status.Text = "Sending...";
        try
        {
            var result = await _service.Deliver(Report());
            // A sent result is checked before a saved one; either sets _done and hides Send, so
            // the same report is not delivered again.
            if (result.Sent is { } sent)
            {
                _done = true;
                _statusUrl = sent.StatusUrl;
                _statusPage.IsVisible = sent.StatusUrl.Length > 0;
                _status.Text = $"Sent. Thank you. Your report is ticket {sent.Ticket}; My reports shows what becomes of it.";
                _send.IsVisible = false;
                return;
            }
            if (result.IsSaved)
            {
                _done = true;
                _status.Text = "The feedback service could not be reached (" + result.Error?.Message
                    + "). The report is saved on this computer and will be sent later, at the next start or from My reports.";
                _send.IsVisible = false;
                return;
            }
            // Neither sent nor saved: the error is shown, and Send is enabled again further down
            // for another try.
            _status.Text = result.Error?.Message ?? "The report was not sent.";
        }
        catch (Exception ex) when (ex is FeedbackException or InvalidOperationException or IOException)
        {
            _status.Text = ex.Message;
        }
        // Reached only after a failure, because both success paths return early.
        _send.IsEnabled = true;
    }
}
