using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// The body of one feedback submission.
/// </summary>
public sealed class FeedbackReport
{
    /// <summary>One of <see cref="FeedbackKinds"/>.</summary>
    public string Kind { get; set; } = FeedbackKinds.Bug;

    /// <summary>
    /// Title and Body are written even when empty, since only null values are omitted.
    /// </summary>
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";

    /// <summary>The program's own name, shown on the ticket.</summary>
    public string Program { get; set; } = "";

    /// <summary>Which program the report is about.</summary>
    public string ProgramId { get; set; } = "";

    public string Version { get; set; } = "";
    public string Build { get; set; } = "";

    /// <summary>
    /// Email the user typed, optional.
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Whether the user agreed to be contacted about the ticket.
    /// </summary>
    public bool AllowContact { get; set; }

    /// <summary>
    /// Order matters: the preview pairs each serialised attachment with this list by index.
    /// </summary>
    public List<FeedbackAttachment> Attachments { get; set; } = [];
    public string ClientTime { get; set; } = "";

    /// <summary>Which delivery attempt this is.</summary>
    public int OutboxAttempt { get; set; } = 1;

    /// <summary>
    /// Renamed on the wire to "system"; the other properties take their camel-case names from the
    /// options.
    /// </summary>
    [JsonPropertyName("system")] public FeedbackSystem? SystemInfo { get; set; }
    public string? Log { get; set; }

    /// <summary>
    /// A copy of the license file, sent verbatim, so a registered or supporter user's message
    /// can be checked. See <see cref="FeedbackLicense.SendWithReports"/>.
    /// </summary>
    [JsonPropertyName(FeedbackLicense.Field)]
    public JsonObject? License { get; set; }

    /// <summary>A report ready to submit.</summary>
    public static FeedbackReport For(FeedbackProgram program, string kind, string title, string body) => new()
    {
        Kind = kind,
        Title = title,
        Body = body,
        Program = program.Name,
        ProgramId = program.Id,
        Version = program.Version,
        Build = program.Build,
        ClientTime = DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
    };
}

/// <summary>The basics of the machine the report came from.</summary>
public sealed class FeedbackSystem
{
    /// <summary>
    /// All text fields default to empty so they are always written, never omitted as null.
    /// </summary>
    public string Windows { get; set; } = "";
    public string Dotnet { get; set; } = "";
    public string Cpu { get; set; } = "";
    public int RamGb { get; set; }
    public string Gpu { get; set; } = "";
    public string Screen { get; set; } = "";
}

/// <summary>
/// A file or screenshot, checked against what the server will accept before it is sent.
/// </summary>
public sealed class FeedbackAttachment
{
    public const string Png = "image/png";
    public const string Jpeg = "image/jpeg";
    public const string Text = "text/plain";

    public string Name { get; set; } = "";
    public string ContentType { get; set; } = "";
    public string DataBase64 { get; set; } = "";

    [JsonIgnore]
    public long ByteCount
    {
        get
        {
            // Estimates decoded size from the text alone, without decoding it. For example, "QUJD"
            // gives 4 / 4 * 3 - 0 = 3 bytes, and "QUI=" gives 3 - 1 = 2.
            var length = DataBase64.Length;
            if (length == 0) return 0;
            var padding = DataBase64.EndsWith("==", StringComparison.Ordinal) ? 2 : DataBase64.EndsWith('=') ? 1 : 0;
            return length / 4 * 3 - padding;
        }
    }

    [JsonIgnore]
    public byte[] Bytes => Convert.FromBase64String(DataBase64);

    /// <summary>
    /// The content type is decided by the bytes, never by the name.
    /// </summary>
    public static FeedbackAttachment FromBytes(string name, byte[] bytes)
    {
        // Passing true marks the error as this computer's own (Local); "bad_request" is not transient,
        // so SendOrSave does not keep such a report in the outbox.
        var type = Sniff(bytes) ?? throw new FeedbackException("bad_request",
            $"\"{name}\" is not a PNG or JPEG picture or a plain text file.", true);
        return new FeedbackAttachment
        {
            Name = Path.GetFileName(name),
            ContentType = type,
            DataBase64 = Convert.ToBase64String(bytes),
        };
    }

    /// <summary>
    /// File.ReadAllBytes reads the whole file into memory before the type is checked.
    /// </summary>
    public static FeedbackAttachment FromFile(string path) =>
        FromBytes(Path.GetFileName(path), File.ReadAllBytes(path));

    /// <summary>Null when the bytes are not one of the three kinds the server accepts.</summary>
    public static string? Sniff(ReadOnlySpan<byte> b)
    {
        // PNG needs its full eight-byte signature, and JPEG its three leading bytes; anything else
        // must pass as text.
        if (b.Length >= 8 &&
            b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47 &&
            b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return Png;
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return Jpeg;
        // Empty input is rejected here; decoding it would otherwise succeed and pass as text.
        if (b.Length == 0) return null;

        try
        {
            // A strict decoder makes invalid UTF-8 throw, which the catch turns into null.
            var text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(b);
            foreach (var ch in text)
                if (ch < 0x20 && ch is not ('\t' or '\n' or '\f' or '\r')) return null;
            return Text;
        }
        catch (DecoderFallbackException) { return null; }
    }
}
