using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Sends a program's feedback reports to the feedback service, signing each request with this PC's
/// client key. Every call can throw a <see cref="FeedbackException"/>; its message can be shown to a
/// person, and its code says what went wrong.
/// </summary>
public sealed class FeedbackClient
{
    /// <summary>
    /// The revision of this client's protocol: how the body and each attachment are built, what it
    /// signs and what it registers. A server that needs a newer client says so in its limits, and the
    /// client then refuses to send instead of sending what the server no longer checks the same way.
    /// </summary>
    public const int ClientApi = 1;

    /// <summary>One connection pool shared by every client, so a program need not manage one.</summary>
    private static readonly HttpClient SharedHttp = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        AutomaticDecompression = DecompressionMethods.All,
    })
    { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The last timestamp signed in this process for each client. The server keeps the
    /// last timestamp it sees from each client and refuses one that does not go up, so a reading that
    /// would not differ from the last one signed is raised above it.
    /// </summary>
    private static readonly Dictionary<string, long> LastStamp = new();

    private readonly HttpClient _http;
    private readonly ClientIdentityStore _store;
    private readonly Action<string> _log;
    private FeedbackLimits? _limits;
    private DateTime _limitsAt;

    /// <summary>
    /// A client for one program. <paramref name="server"/> is null for the package's default; the test
    /// server only with <see cref="FeedbackPaths.IsTestServer"/> set. <paramref name="log"/> is called
    /// with one line per request.
    /// </summary>
    public FeedbackClient(FeedbackProgram program, Uri? server = null, ClientIdentityStore? store = null,
                          HttpMessageHandler? handler = null, Action<string>? log = null)
    {
        Program = program;
        server ??= FeedbackPaths.Server;
        // The test server is allowed only when the flag is set and the address given is the
        // package's own server by key.
        var testServer = FeedbackPaths.IsTestServer
            && FeedbackPaths.Key(FeedbackPaths.Server) == FeedbackPaths.Key(server);
        Server = FeedbackPaths.Check(server.AbsoluteUri, testServer);
        _store = store ?? new ClientIdentityStore(null);
        _log = log ?? (_ => { });
        // A given handler gets its own HttpClient so tests or callers can intercept requests;
        // otherwise the shared pool is used.
        _http = handler is not null ? new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan } : SharedHttp;
    }

    /// <summary>The program this client speaks for.</summary>
    public FeedbackProgram Program { get; }

    /// <summary>The address this client sends to.</summary>
    public Uri Server { get; }

    /// <summary>The server's stable key, for anything that keeps one entry per server.</summary>
    public string ServerKey => FeedbackPaths.Key(Server);

    /// <summary>The store this client's identities are kept in.</summary>
    public ClientIdentityStore Store => _store;

    /// <summary>
    /// How far the local clock lags the server's; it is added to every timestamp this client signs.
    /// </summary>
    public TimeSpan ClockOffset { get; private set; }

    /// <summary>The limits the server last answered with, or null.</summary>
    public FeedbackLimits? CachedLimits => _limits;

    /// <summary>Whether this PC already has a client identity for this server.</summary>
    public bool IsRegistered => _store.Load(ServerKey) is not null;

    /// <summary>
    /// Reads the program's license when one is to go with a report. Null leaves the license out of
    /// every report this client sends.
    /// </summary>
    public Func<FeedbackLicense?>? LicenseProvider { get; set; }

    /// <summary>
    /// Reads the license <see cref="LicenseProvider"/> supplies, when one is to go with a report. A provider
    /// that fails is left out of the report rather than failing the send: the report is what matters.
    /// </summary>
    public FeedbackLicense? LicenseToOffer()
    {
        // The package-wide switch wins over the provider, so no provider is called when licenses
        // are not sent.
        if (!FeedbackLicense.SendWithReports || LicenseProvider is null)
        {
            return null;
        }
        try
        {
            return LicenseProvider();
        }
        catch (Exception ex)
        {
            _log($"feedback: the program's license could not be read: {ex.Message}");
            return null;
        }
    }

    /// <summary>The User-Agent these requests go with.</summary>
    private string UserAgent =>
        $"BrameMex-Feedback/{typeof(FeedbackClient).Assembly.GetName().Version?.ToString(3) ?? "1"} ({Program.Id}/{Program.Version})";

    /// <summary>
    /// Asks the server for its upload limits and keeps them. A server that does not name the body's
    /// own maximum would put a ceiling on reports with no visible cause, so a ping that does not give
    /// one is a failure rather than an open door.
    /// </summary>
    public async Task<FeedbackLimits> Ping(CancellationToken ct = default)
    {
        var reply = JsonSerializer.Deserialize<FeedbackLimits>(await SendOnce(HttpMethod.Get, "ping", Array.Empty<byte>(),
            null, ct, TimeSpan.FromSeconds(20)), FeedbackJson.Options)
            ?? throw new FeedbackException("bad_reply", "The feedback service's answer could not be read.");
        // A zero or missing body maximum is refused rather than kept, since every later check
        // would then refuse every report.
        if (!reply.Ok || reply.MaxBodyBytes <= 0)
        {
            throw new FeedbackException("bad_reply", "The feedback service did not give its limits.");
        }
        _limits = reply;
        _limitsAt = DateTime.UtcNow;
        return reply;
    }

    /// <summary>
    /// <see cref="Ping"/>, unless the answer is at most an hour old: every upload's check shows the
    /// right ceiling without a second round trip, yet a limit the server raised later is still picked
    /// up within the hour.
    /// </summary>
    public async Task<FeedbackLimits> Limits(CancellationToken ct = default)
    {
        // Cached answers are reused for under an hour; after that, or before any ping, the server
        // is asked again.
        if (_limits is not null && DateTime.UtcNow - _limitsAt < TimeSpan.FromHours(1))
        {
            return _limits;
        }
        return await Ping(ct);
    }

    /// <summary>This program's client identity for the server, making one on first use.</summary>
    public async Task<ClientIdentity> EnsureRegistered(CancellationToken ct = default)
    {
        var existing = _store.Load(ServerKey);
        if (existing is not null)
        {
            return existing;
        }
        // Checked again under the lock: another program or run may have registered between the
        // first load and taking the lock, and registering again would replace its identity.
        using (await _store.Lock(ct))
        {
            return _store.Load(ServerKey) ?? await RegisterLocked(ct);
        }
    }

    /// <summary>Creates a client identity whether or not one already exists, replacing the stored one.</summary>
    public async Task<ClientIdentity> Register(CancellationToken ct = default)
    {
        using (await _store.Lock(ct))
        {
            return await RegisterLocked(ct);
        }
    }

    /// <summary>Registers while this client's identity file is already locked.</summary>
    private async Task<ClientIdentity> RegisterLocked(CancellationToken ct)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(
            new { program = Program.Name, id = Program.Id, version = Program.Version }, FeedbackJson.Options);
        var reply = await SendOnce(HttpMethod.Post, "register", body, null, ct, TimeSpan.FromSeconds(30));
        var id = Str(reply, "clientId");
        var secret = Str(reply, "clientSecret");
        // The reply is checked for form so that a server that answers in the wrong shape is reported as
        // one rather than stored to give mysterious "unknown program" failures later.
        if (!Regex.IsMatch(id, "^[0-9a-f]{32}$") || !Regex.IsMatch(secret, "^[0-9a-f]{64}$"))
        {
            throw new FeedbackException("bad_reply",
                "The feedback service gave a client key in an unexpected form.");
        }
        var issued = DateTimeOffset.TryParse(Str(reply, "issuedAt"), CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var when) ? when : DateTimeOffset.UtcNow;
        var identity = new ClientIdentity(id, secret, issued);
        _store.Save(ServerKey, identity);
        // Only the first 8 characters of the id go to the log; the secret never does.
        _log($"feedback: registered with {Server.Host} as client {id[..8]}...");
        return identity;
    }

    /// <summary>
    /// Sends one report. The body and each attachment are checked against the server's limits before
    /// the upload starts, so a report that would be refused is refused with a message that says how to
    /// shorten it, and without a byte of it having been sent.
    /// </summary>
    public async Task<SubmitResult> Submit(FeedbackReport report, CancellationToken ct = default)
    {
        // Cleared on the report itself, so a license already set is left out when licenses are not
        // to be sent.
        if (!FeedbackLicense.SendWithReports)
        {
            report.License = null;
        }
        var limits = await Limits(ct);
        var body = CheckAndSerialize(report, limits);
        var reply = await SendSigned(HttpMethod.Post, "submit", body, ct, TimeSpan.FromMinutes(3));
        var result = new SubmitResult(Str(reply, "ticket"), Str(reply, "status"), Str(reply, "statusUrl"),
            reply.TryGetProperty("priority", out var p) && p.ValueKind == JsonValueKind.True);
        // An empty ticket is what Str returns for a missing or non-string member.
        if (result.Ticket.Length == 0)
        {
            throw new FeedbackException("bad_reply",
                "The feedback service accepted the report but gave no ticket number.");
        }
        _log($"feedback: {report.Kind} \"{Clip(report.Title, 60)}\" sent, ticket {result.Ticket}"
            + $"{(result.Priority ? ", priority" : "")} (attempt {report.OutboxAttempt})");
        return result;
    }

    /// <summary>The reports this PC has sent and the state of each.</summary>
    public async Task<IReadOnlyList<FeedbackTicket>> Mine(CancellationToken ct = default)
    {
        var reply = await SendSigned(HttpMethod.Get, "mine", Array.Empty<byte>(), ct, TimeSpan.FromSeconds(30));
        if (!reply.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array)
        {
            throw new FeedbackException("bad_reply", "The feedback service's list of reports could not be read.");
        }
        return JsonSerializer.Deserialize<List<FeedbackTicket>>(items, FeedbackJson.Options) ?? new List<FeedbackTicket>();
    }

    /// <summary>Checks a report and its attachments against the server's limits; the serialized body when both fit.</summary>
    public static byte[] CheckAndSerialize(FeedbackReport report, FeedbackLimits limits)
    {
        // Checked first, so an outdated client is told to update rather than given a limit it
        // might have broken differently.
        if (limits.MinClientApi > ClientApi)
        {
            throw new FeedbackException("client_too_old",
                "This version of the program is too old to send feedback. Update it, then try again.",
                local: true);
        }
        // An empty list of kinds means the server names none, and every kind is taken.
        if (limits.Kinds.Count > 0 && !limits.Kinds.Contains(report.Kind))
        {
            throw new FeedbackException("bad_request", "The feedback service does not take reports of the kind \""
                + report.Kind + "\".", local: true);
        }
        if (string.IsNullOrWhiteSpace(report.Title))
        {
            throw new FeedbackException("bad_request", "Give the report a title.", local: true);
        }
        // The limits are checked before the upload begins.
        if (report.Attachments.Count > limits.MaxAttachments)
        {
            throw new FeedbackException("too_large", $"At most {limits.MaxAttachments} files can go with a report; "
                + $"this one has {report.Attachments.Count}.", local: true);
        }
        long attachmentBytes = 0;
        foreach (var a in report.Attachments)
        {
            byte[] raw;
            try
            {
                // Reading the bytes decodes the attachment's data; a FormatException means it
                // cannot be decoded, and is shown as a damaged file.
                raw = a.Bytes;
            }
            catch (FormatException)
            {
                throw new FeedbackException("bad_request", $"\"{a.Name}\" is damaged and cannot be sent.",
                    local: true);
            }
            var sniffed = FeedbackAttachment.Sniff(raw);
            // The declared type must match what the bytes are, so a file renamed to look like a
            // picture is refused here rather than by the server.
            if (sniffed is null || sniffed != a.ContentType)
            {
                throw new FeedbackException("bad_request", $"\"{a.Name}\" is not a PNG or JPEG picture or a plain text file.",
                    local: true);
            }
            attachmentBytes += raw.Length;
        }
        if (attachmentBytes > limits.MaxAttachmentBytes)
        {
            throw new FeedbackException("too_large", $"The files come to {Size(attachmentBytes)}; at most "
                + $"{Size(limits.MaxAttachmentBytes)} can go with a report. Remove one, or send a smaller picture.",
                local: true);
        }
        var body = FeedbackJson.SubmitBody(report);
        // Attachments are measured on their own limit, so their base64 text is taken out here to
        // leave only the report's text. Example: a 500,000-byte body carrying 400,000 characters
        // of base64 counts 100,000 bytes against the body's maximum.
        var textBytes = body.Length - report.Attachments.Sum(a => (long)a.DataBase64.Length);
        if (textBytes > limits.MaxBodyBytes)
        {
            throw new FeedbackException("too_large", $"The report's text comes to {Size(textBytes)}; at most "
                + $"{Size(limits.MaxBodyBytes)} can be sent. Shorten the description or leave out the log.",
                local: true);
        }
        return body;
    }

    /// <summary>The text part of a report's upload on its own, for a log to record next to the numbers it came in.</summary>
    public static long TextBytes(FeedbackReport report)
        => FeedbackJson.SubmitBody(report).Length - report.Attachments.Sum(a => (long)a.DataBase64.Length);

    /// <summary>A byte count in words the message box can show.</summary>
    public static string Size(long bytes)
    {
        // Under 1024 shows bytes, under 1 MiB whole KB, else MB to one decimal. Example: 1,572,864
        // shows as "1.5 MB".
        if (bytes < 1024 * 1024) return bytes < 1024 ? $"{bytes} bytes" : $"{bytes / 1024.0:0} KB";
        return $"{bytes / (1024.0 * 1024.0):0.0} MB";
    }

    /// <summary>A request signed with this PC's client identity.</summary>
    private async Task<JsonElement> SendSigned(HttpMethod method, string relative, byte[] body,
                                               CancellationToken ct, TimeSpan timeout)
    {
        var identity = await EnsureRegistered(ct);
        try
        {
            return await SendOnce(method, relative, body, identity, ct, timeout);
        }
        catch (FeedbackException ex) when (ex.Code is "unknown_client" or "bad_signature")
        {
            // A server database that lost its identity (rebuilt from scratch) or this PC's record there
            // (reinstalled) refuses identities it never issued; registering again replaces the one this
            // PC is using. Once only, so a server that dislikes every identity is not registered forever.
            identity = await RegisterAgain(identity, ct);
            // The second send is outside the catch's filter, so a second refusal goes to the
            // caller rather than registering again.
            return await SendOnce(method, relative, body, identity, ct, timeout);
        }
    }

    /// <summary>
    /// Registers again after the server refused the identity this PC holds, unless the file already
    /// carries a different one: another program of this package, or another run, may have replaced it
    /// while this request was arriving, and an identity that is already the replacement is the one to send.
    /// </summary>
    private async Task<ClientIdentity> RegisterAgain(ClientIdentity failed, CancellationToken ct)
    {
        using (await _store.Lock(ct))
        {
            var current = _store.Load(ServerKey);
            // Comparing client ids tells a replacement apart from the identity that was just
            // refused; only the same one leads to a new registration.
            if (current is not null && current.ClientId != failed.ClientId)
            {
                return current;
            }
            _log("feedback: the server does not know this PC's client; registering again");
            // The refused identity is dropped first, so a failed registration leaves no identity
            // the server has already said it does not know.
            _store.Forget(ServerKey);
            return await RegisterLocked(ct);
        }
    }

    /// <summary>
    /// A unix timestamp in seconds, raised above every one this client has signed so that a program
    /// signing several requests at once cannot sign the same second twice, after
    /// <see cref="ClockOffset"/> has taken it forward to the server's clock.
    /// </summary>
    private long Timestamp(string clientId)
    {
        var now = (DateTimeOffset.UtcNow + ClockOffset).ToUnixTimeSeconds();
        lock (LastStamp)
        {
            // A second request of this client in the same second would otherwise carry the same
            // timestamp; the server refuses one that does not go up. Example: last
            // 1700000000, clock reads 1700000000, so 1700000001 is signed.
            if (LastStamp.TryGetValue(clientId, out var last) && last >= now)
            {
                now = last + 1;
            }
            LastStamp[clientId] = now;
            // Cleared in one go instead of evicting singly; the entry just written is lost too,
            // which lets that client sign from the clock next time.
            if (LastStamp.Count > 200)
            {
                // Entries for other clients are only ever replaced, so one that is no longer used
                // would otherwise be kept for the process's life; forgetting them just lets a
                // long-idle client sign from the clock again.
                LastStamp.Clear();
            }
            return now;
        }
    }

    /// <summary>
    /// One request at the service: builds it, checks its status and answer, and converts the outcomes to
    /// <see cref="FeedbackException"/> with the codes and messages a message box can show. Nothing in
    /// here retries: retrying is the call's decision, and <see cref="SendSigned"/> retries once only when
    /// the service says the identity this PC sent was one it never issued.
    /// </summary>
    private async Task<JsonElement> SendOnce(HttpMethod method, string relative, byte[] body,
                                             ClientIdentity? identity, CancellationToken ct, TimeSpan timeout)
    {
        var url = new Uri(Server, relative);
        using var req = new HttpRequestMessage(method, url);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Only POST carries a body; a GET signs the empty array it was given.
        if (method == HttpMethod.Post)
        {
            req.Content = new ByteArrayContent(body);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
        }
        if (identity is not null)
        {
            var path = url.AbsolutePath;
            // Keyed by the client alone: the server wants each client's timestamps to go up,
            // whichever request carries them.
            var timestamp = Timestamp(identity.ClientId);
            req.Headers.Add(FeedbackSigner.ClientHeader, identity.ClientId);
            req.Headers.Add(FeedbackSigner.TimestampHeader, timestamp.ToString(CultureInfo.InvariantCulture));
            req.Headers.Add(FeedbackSigner.SignatureHeader, FeedbackSigner.Sign(identity.ClientSecret, method.Method, path, timestamp, body));
        }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        HttpResponseMessage resp;
        try
        {
            // With the client's own timeout infinite, the linked source alone bounds the wait, so
            // each call can choose its own limit.
            resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            _log($"feedback: {method.Method} {relative}: no answer within {timeout.TotalSeconds:0} s");
            throw new FeedbackException("network", $"{Server.Host} did not answer within {timeout.TotalSeconds:0} seconds.",
                local: true);
        }
        catch (HttpRequestException ex)
        {
            // The inner exception keeps the cause, so the log records what the stack said and not only this one line.
            _log($"feedback: {method.Method} {relative}: {ex.Message}");
            throw new FeedbackException("network", $"{Server.Host} could not be reached ({ex.Message}).",
                local: true, inner: ex);
        }
        using (resp)
        {
            // Read under the same token, so a body that stalls after the headers still ends at the
            // timeout.
            var content = await resp.Content.ReadAsByteArrayAsync(cts.Token);
            JsonElement? parsed;
            try
            {
                using var doc = JsonDocument.Parse(content);
                parsed = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A reply that is not JSON is kept as null so the status code still decides the
                // message below.
                parsed = null;
            }
            var code = (int)resp.StatusCode;
            // Only a JSON object counts as success; any other 2xx content, such as a proxy's page,
            // is a bad reply.
            if (code is >= 200 and < 300)
            {
                if (parsed is not { ValueKind: JsonValueKind.Object } okReply)
                {
                    throw new FeedbackException("bad_reply",
                        $"{Server.Host} answered, but not with the feedback service's reply.",
                        httpStatus: code);
                }
                _log($"feedback: {method.Method} {relative} -> {code}");
                return okReply;
            }
            // A failure answer goes out as JSON whatever went wrong, so that it can be shown to a
            // person; anything else is this package's server down or a proxy in the way.
            var error = parsed is { ValueKind: JsonValueKind.Object } j
                && j.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.String
                    ? e.GetString()! : "server_error";
            var message = parsed is { ValueKind: JsonValueKind.Object } m
                && m.TryGetProperty("message", out var msg) && msg.ValueKind == JsonValueKind.String
                    ? msg.GetString()!
                    : code is >= 300 and < 400
                        ? $"{Server.Host} answered with a redirect ({code}), which the feedback client does not follow."
                        : $"{Server.Host} answered {code} without the feedback service's reply.";
            TimeSpan? retryAfter = null;
            if (parsed is { ValueKind: JsonValueKind.Object } r
                && r.TryGetProperty("retryAfter", out var ra) && ra.TryGetDouble(out var raSec))
            {
                retryAfter = TimeSpan.FromSeconds(raSec);
            }
            else if (resp.Headers.RetryAfter?.Delta is { } raHeader)
            {
                retryAfter = raHeader;
            }
            // The server's clock is read from its own answer first; the Date header stands in only
            // when a timestamp was refused as stale.
            DateTimeOffset? serverTime = null;
            if (parsed is { ValueKind: JsonValueKind.Object } st && st.TryGetProperty("serverTime", out var stv))
            {
                serverTime = ReadTime(stv);
            }
            // The Date header has whole-second precision, so it is used only for a stale
            // timestamp, where the clock is what failed.
            serverTime ??= error == "stale_timestamp" ? resp.Headers.Date : null;
            // A refused timestamp sets the clock offset from the server's reading, so the next
            // attempt signs in the server's time.
            if (error == "stale_timestamp" && serverTime is { } serverNow) ClockOffset = serverNow - DateTimeOffset.UtcNow;
            _log($"feedback: {method.Method} {relative} -> {code} {error}: {message}");
            throw new FeedbackException(error, message, httpStatus: code, retryAfter: retryAfter,
                serverTime: serverTime);
        }
    }

    /// <summary>One of the service's clock readings: unix seconds as a number or a string, or an ISO 8601 time.</summary>
    private static DateTimeOffset? ReadTime(JsonElement v)
    {
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var seconds))
        {
            // Fractional seconds are kept by going through milliseconds. Example: 1700000000.5
            // becomes 1700000000500 ms.
            return DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000));
        }
        if (v.ValueKind == JsonValueKind.String
            && v.GetString()! is { } s)
        {
            // A string of digits is read as unix seconds before any attempt to parse it as a date.
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var secs))
            {
                return DateTimeOffset.FromUnixTimeSeconds(secs);
            }
            if (DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t))
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>A string member of a reply, or the empty string when it is missing.</summary>
    private static string Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";

    /// <summary>The first <paramref name="n"/> characters of <paramref name="s"/>, for one log line.</summary>
    private static string Clip(string s, int n) => s.Length <= n ? s : s[..n] + "...";
}
