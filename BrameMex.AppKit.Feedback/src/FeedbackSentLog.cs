namespace BrameMex.AppKit.Feedback;

using System.Text.Json;

/// <summary>
/// A local copy of every report sent from this computer and the ticket the
/// server gave it, so that a ticket can still be followed later. Each record
/// names its server, so a test server and the real one stay apart. Losing the
/// file loses nothing but the list kept here.
/// </summary>
public sealed class SentTicket
{
    public string Server { get; set; } = "";
    public string Ticket { get; set; } = "";
    public string StatusUrl { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Title { get; set; } = "";
    public string Program { get; set; } = "";
    public string SentAt { get; set; } = "";
}

public sealed class FeedbackSentLog
{
    public FeedbackSentLog(string? file = null) => FilePath = file ?? FeedbackPaths.SentFile;

    public string FilePath { get; }

    public void Add(string server, FeedbackReport report, SubmitResult result)
    {
        try
        {
            // The folder is created before the lock, because the lock file is placed beside the
            // log.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // The whole read, change and write happens under the lock, so records added by another
            // program in between are kept.
            using var lockFile = Lock();
            var records = Read();
            // Ticket numbers are per server, and a retry that went through just
            // after its reply was lost is the same report again. Keep one record
            // of each, the newest one.
            records.RemoveAll(t => t.Ticket == result.Ticket && FeedbackPaths.SameServer(t.Server, server));
            records.Insert(0, new SentTicket
            {
                Server = server,
                Ticket = result.Ticket,
                StatusUrl = result.StatusUrl,
                Kind = report.Kind,
                Title = report.Title,
                Program = report.Program,
                SentAt = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    System.Globalization.CultureInfo.InvariantCulture),
            });
            // Keep enough to look back over; the oldest records drop off.
            if (records.Count > 500) records.RemoveRange(500, records.Count - 500);
            AtomicFile.Write(FilePath, JsonSerializer.SerializeToUtf8Bytes(records, FeedbackJson.Indented));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public IReadOnlyList<SentTicket> For(string server)
        => Read().Where(t => FeedbackPaths.SameServer(t.Server, server)).ToList();

    private List<SentTicket> Read()
    {
        try
        {
            if (!File.Exists(FilePath)) return new List<SentTicket>();
            using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            return JsonSerializer.Deserialize<List<SentTicket>>(stream, FeedbackJson.Options) ?? new List<SentTicket>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable log reads as empty, and the next Add writes over it.
            return new List<SentTicket>();
        }
    }

    /// <summary>A lock held while the file is being rewritten, so two programs on the same computer do not lose each other's records.</summary>
    private FileStream Lock()
    {
        var giveUpAt = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // FileShare.None on the lock file makes a second program wait until the first is done
            // with it.
            try { return new FileStream(FilePath + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) when (DateTime.UtcNow < giveUpAt) { Thread.Sleep(50); }
        }
    }
}
