using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using BrameMex.AppKit.Feedback;

namespace BrameMex.AppKit.Avalonia.Feedback;

/// <summary>A PNG screenshot of one of the program's windows, named for a file.</summary>
public sealed record FeedbackPicture(string Name, byte[] Png);

/// <summary>
/// Help > Feedback for one program: the report form, My reports, the privacy page, the
/// outbox sent again at start, and the control pipe's feedback verbs.
/// </summary>
public sealed class FeedbackService
{
    private readonly FeedbackClient? _client;

    public FeedbackService(FeedbackOptions options)
    {
        Options = options;
        try
        {
            _client = new FeedbackClient(options.Program, log: options.Log);
        }
        catch (ArgumentException ex)
        {
            // A malformed BRAMEMEX_FEEDBACK_URL: the program still starts, and the feedback
            // windows say why nothing can be sent.
            ClientError = "The feedback service address is not usable: " + ex.Message;
            options.Log("feedback: " + ClientError);
        }
    }

    public FeedbackOptions Options { get; }
    public FeedbackOutbox Outbox { get; } = new();
    public FeedbackSentLog SentLog { get; } = new();

    /// <summary>Why no report can be sent at all, or null.</summary>
    public string? ClientError { get; }

    public FeedbackClient Client => _client ?? throw new InvalidOperationException(ClientError);

    /// <summary>What the server accepts, as last heard, or what this build was made against.</summary>
    public FeedbackLimits Limits => _client?.CachedLimits ?? FeedbackLimits.Contract;

    /// <summary>Sends the reports that waited in the outbox, in the background.</summary>
    public void SendOutboxAtStart()
    {
        if (_client is null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (Outbox.Count(_client.ServerKey) == 0) return;
                var round = await Outbox.SendAll(_client, SentLog);
                Options.Log($"feedback outbox: {round.Sent.Count} sent, {round.Left} left, {round.Held} held"
                    + (round.StoppedBecause is { } why ? ", stopped: " + why : ""));
            }
            catch (Exception ex)
            {
                Options.Log("feedback outbox: " + ex.Message);
            }
        });
    }

    public void Open(string kind) => Show(new ReportForm(this, FeedbackKinds.Parse(kind) ?? FeedbackKinds.Other));

    public void OpenMine() => Show(new MyReportsWindow(this));

    public void OpenPrivacy() => Show(new PrivacyWindow(this));

    /// <summary>The form (<c>"feedback"</c>) or the privacy page (<c>"privacy"</c>), not shown.</summary>
    public Window CreateForSnapshot(string which) => which switch
    {
        "privacy" => new PrivacyWindow(this),
        _ => new ReportForm(this, FeedbackKinds.Bug),
    };

    internal void Show(Window window)
    {
        if (Options.Owner() is { } owner) window.Show(owner);
        else window.Show();
    }

    /// <summary>A report as the form builds it: the log's newest lines and system basics when asked for.</summary>
    public FeedbackReport Build(string kind, string title, string body, string? email, bool allowContact,
        bool withLog, bool withSystem, IEnumerable<FeedbackPicture> pictures)
    {
        var report = FeedbackReport.For(Options.Program, kind, title.Trim(), body.Trim());
        report.Email = string.IsNullOrWhiteSpace(email) ? null : email.Trim();
        report.AllowContact = allowContact && report.Email is not null;
        if (withLog && Options.LogFile() is { Length: > 0 } log) report.Log = LogTail.Read(log);
        if (withSystem) report.SystemInfo = SystemBasics();
        foreach (var p in pictures) report.Attachments.Add(FeedbackAttachment.FromBytes(p.Name, p.Png));
        report.License = _client?.LicenseToOffer()?.File;
        return report;
    }

    private FeedbackSystem SystemBasics()
    {
        var screen = Options.Owner()?.Screens.Primary?.Bounds;
        return new FeedbackSystem
        {
            Windows = RuntimeInformation.OSDescription,
            Dotnet = RuntimeInformation.FrameworkDescription,
            Cpu = $"{RuntimeInformation.ProcessArchitecture}, {Environment.ProcessorCount} threads",
            RamGb = (int)Math.Round(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024)),
            Screen = screen is { } s ? $"{s.Width}x{s.Height}" : "",
        };
    }

    /// <summary>Sends now, or keeps the report in the outbox when the service cannot be reached.</summary>
    public Task<DeliveryResult> Deliver(FeedbackReport report) =>
        FeedbackDelivery.SendOrSave(Client, report, Outbox, SentLog);

    /// <summary>PNG pictures of the program's open windows, the feedback windows left out.</summary>
    public IReadOnlyList<FeedbackPicture> TakePictures()
    {
        var windows = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows ?? [];
        var pictures = new List<FeedbackPicture>();
        foreach (var w in windows.Where(w => w.IsVisible && w is not FeedbackWindow))
        {
            if (w.Content is not Control root || root.Bounds.Width < 1 || root.Bounds.Height < 1) continue;
            using var bitmap = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(root.Bounds.Width), (int)Math.Ceiling(root.Bounds.Height)));
            bitmap.Render(root);
            using var png = new MemoryStream();
            bitmap.Save(png, PngBitmapEncoderOptions.Default);
            var name = string.Concat((w.Title ?? "window").Where(c => !Path.GetInvalidFileNameChars().Contains(c))).Trim();
            pictures.Add(new FeedbackPicture($"{pictures.Count + 1} {name}.png", png.ToArray()));
        }
        return pictures;
    }

    /// <summary>The control pipe's verbs: feedback [KIND], feedbackstatus, feedbacksend KIND TITLE.</summary>
    public async Task<object?> Remote(string verb, string arg)
    {
        switch (verb)
        {
            case "feedback":
                {
                    var kind = arg.Length == 0 ? FeedbackKinds.Bug
                        : FeedbackKinds.Parse(arg) ?? throw new ArgumentException("feedback takes bug, feature, question, praise or other");
                    var form = new ReportForm(this, kind);
                    Show(form);
                    return new { window = form.Title, kind };
                }
            case "feedbackstatus":
                return new
                {
                    server = _client?.Server.AbsoluteUri,
                    testServer = FeedbackPaths.IsTestServer,
                    error = ClientError,
                    registered = _client?.IsRegistered ?? false,
                    outbox = _client is null ? [] : Outbox.List(_client.ServerKey),
                    sent = _client is null ? [] : SentLog.For(_client.ServerKey),
                };
            case "feedbacksend":
                {
                    int space = arg.IndexOf(' ');
                    var kind = FeedbackKinds.Parse(space < 0 ? arg : arg[..space]);
                    if (kind is null || space < 0) throw new ArgumentException("feedbacksend needs a kind and a title");
                    var title = arg[(space + 1)..].Trim();
                    var result = await Deliver(Build(kind, title, "Sent through the control pipe.", null, false, true, true, []));
                    return new
                    {
                        sent = result.IsSent,
                        ticket = result.Sent?.Ticket,
                        statusUrl = result.Sent?.StatusUrl,
                        saved = result.SavedId,
                        error = result.Error?.Message,
                    };
                }
            default:
                throw new ArgumentException("unknown feedback command: " + verb);
        }
    }
}
