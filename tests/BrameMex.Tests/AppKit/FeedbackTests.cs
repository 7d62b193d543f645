/*
 * Exercises the feedback client from end to end, either against the Python server started by
 * FeedbackStub or against an HttpListener written inside a test. The constructor gives each test a
 * fresh temp data folder through the data variable, and Start or Use points the client's URL
 * variable at a server. Dispose stops the server, clears both variables and deletes the folder.
 * SendOrSave sends a report or saves it to the outbox, and SendAll later drains the outbox,
 * recording tickets in the sent log. Several tests first aim at a free port where nothing listens,
 * then start a server on that same port.
 */
using Xunit;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using BrameMex.AppKit.Downloads;
using BrameMex.AppKit.Feedback;

namespace BrameMex.Tests.AppKit;

[Collection("AppKit environment")]
public sealed class FeedbackTests : IDisposable
{
    private static readonly FeedbackProgram Program = new("BrameMex Teleprompter", "teleprompter", "1.0.0", "test");
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("bmx-feedback-").FullName;
    private FeedbackStub? _stub;

    /// <summary>
    /// The data variable is set before any client, outbox or log is created in a test.
    /// </summary>
    public FeedbackTests() => Environment.SetEnvironmentVariable(FeedbackPaths.DataVariable, _data);

    /// <summary>Starts the stub (on the given port, or a free one) and points the feedback client at it.</summary>
    private string Start(int port = 0, int skew = 0)
    {
        _stub = new FeedbackStub(port, skew);
        return Use(_stub.Port);
    }

    /// <summary>
    /// Only sets the URL variable and returns the URL. Nothing is started here.
    /// </summary>
    private static string Use(int port)
    {
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, FeedbackStub.Url(port));
        return FeedbackStub.Url(port);
    }

    private static FeedbackReport Report(string title = "The scroll stops") =>
        FeedbackReport.For(Program, FeedbackKinds.Bug, title, "It stops at the second page.");

    public void Dispose()
    {
        _stub?.Dispose();
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, null);
        Environment.SetEnvironmentVariable(FeedbackPaths.DataVariable, null);
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public async Task A_report_sent_gets_a_ticket_that_Mine_lists_and_the_sent_log_keeps()
    {
        Start();
        var client = new FeedbackClient(Program);
        var sentLog = new FeedbackSentLog();

        var result = await FeedbackDelivery.SendOrSave(client, Report(), new FeedbackOutbox(), sentLog);

        Assert.True(result.IsSent, result.Error?.Message);
        var ticket = result.Sent!.Ticket;
        // Exactly one of the client's own tickets must carry the new ticket id.
        var mine = Assert.Single(await client.Mine(), t => t.Ticket == ticket);
        Assert.Equal(("The scroll stops", "new"), (mine.Title, mine.Status));
        Assert.Contains(sentLog.For(client.ServerKey), t => t.Ticket == ticket);
    }

    [Fact]
    public async Task A_report_the_server_could_not_take_waits_in_the_outbox_and_SendAll_sends_it_later()
    {
        var port = FeedbackStub.FreePort();
        Use(port);                                          // nothing listens there yet
        var client = new FeedbackClient(Program);
        var outbox = new FeedbackOutbox();
        var sentLog = new FeedbackSentLog();

        var result = await FeedbackDelivery.SendOrSave(client, Report(), outbox, sentLog);
        // With no server listening, the report is saved under a "network" error, as one entry
        // under this server's key.
        Assert.True(result.IsSaved);
        Assert.Equal("network", result.Error!.Code);
        Assert.Single(outbox.List(client.ServerKey));

        // The new server uses the same port, so the URL the client already holds now reaches it.
        Start(port);
        var round = await outbox.SendAll(client, sentLog);

        var sent = Assert.Single(round.Sent);
        // List with no key covers the whole outbox, not just this server's entries.
        Assert.Empty(outbox.List());
        Assert.Contains(sentLog.For(client.ServerKey), t => t.Ticket == sent.Result.Ticket);
        Assert.Contains(await client.Mine(), t => t.Ticket == sent.Result.Ticket);
    }

    [Fact]
    public async Task After_a_stale_timestamp_the_client_signs_in_the_servers_time()
    {
        Start(skew: 3600);                                  // this PC's clock is an hour behind
        var client = new FeedbackClient(Program);
        var outbox = new FeedbackOutbox();

        var result = await FeedbackDelivery.SendOrSave(client, Report(), outbox);
        // The first send is refused as stale and the report is saved.
        Assert.Equal("stale_timestamp", result.Error!.Code);
        Assert.True(result.IsSaved);

        var round = await outbox.SendAll(client);
        Assert.Single(round.Sent);
        // After the retry succeeds, the offset is within ten seconds of the server's one-hour
        // skew.
        Assert.InRange(client.ClockOffset.TotalSeconds, 3590, 3610);
    }

    [Theory]
    [InlineData(false)]     // an id the server never issued: unknown_client
    [InlineData(true)]      // the server's id with a secret that is not its own: bad_signature
    public async Task A_refused_identity_is_replaced_by_one_new_registration_and_the_report_still_goes(bool knownId)
    {
        Start();
        var client = new FeedbackClient(Program);
        var first = await client.EnsureRegistered();
        // With knownId the issued id is kept and only the secret is swapped. Otherwise the id
        // itself is replaced by one the server never issued.
        var refused = knownId ? first with { ClientSecret = new string('0', 64) } : first with { ClientId = new string('a', 32) };
        client.Store.Save(client.ServerKey, refused);

        var result = await client.Submit(Report());

        Assert.NotEmpty(result.Ticket);
        // The stored identity now has a new id, which shows the client registered once more before
        // the report went through.
        Assert.NotEqual(refused.ClientId, client.Store.Load(client.ServerKey)!.ClientId);
    }

    [Fact]
    public async Task An_identity_refused_again_after_registering_anew_holds_the_report_for_a_person()
    {
        var port = FeedbackStub.FreePort();
        Use(port);
        var client = new FeedbackClient(Program);
        var outbox = new FeedbackOutbox();
        Assert.True((await FeedbackDelivery.SendOrSave(client, Report(), outbox)).IsSaved);

        // A server that registers every PC and then knows none of them.
        using var server = new HttpListener { Prefixes = { FeedbackStub.Url(port) } };
        server.Start();
        // The loop serves requests until the listener stops when the test ends. Requests are
        // routed on the last segment of the URL path.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var c = await server.GetContextAsync();
                // Only ping and register succeed; every other call returns 401 unknown_client. The
                // client therefore registers anew and is refused again.
                var (status, json) = c.Request.Url!.AbsolutePath.Split('/')[^1] switch
                {
                    "ping" => (200, """{"ok":true,"api":1,"kinds":["bug"],"maxBodyBytes":65536,"maxAttachmentBytes":5242880,"maxAttachments":3,"minClientApi":1}"""),
                    "register" => (200, $$"""{"clientId":"{{Guid.NewGuid():N}}","clientSecret":"{{new string('1', 64)}}","issuedAt":"2026-01-01T00:00:00Z"}"""),
                    _ => (401, """{"error":"unknown_client","message":"This server does not know this PC."}"""),
                };
                c.Response.StatusCode = status;
                c.Response.ContentType = "application/json";
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                c.Response.Close();
            }
        });

        var round = await outbox.SendAll(client);

        // The round is not stopped; instead, the single report stays in the outbox marked Held.
        Assert.Null(round.StoppedBecause);
        Assert.True(Assert.Single(outbox.List()).Held);
    }

    [Fact]
    public async Task A_sent_report_that_cannot_be_deleted_keeps_its_ticket_and_is_not_sent_again()
    {
        var port = FeedbackStub.FreePort();
        Use(port);
        var client = new FeedbackClient(Program);
        var outbox = new FeedbackOutbox();
        // The saved report's file in the outbox folder is its SavedId plus ".json".
        var report = Path.Combine(outbox.Folder, (await FeedbackDelivery.SendOrSave(client, Report(), outbox)).SavedId + ".json");
        // A report held where it cannot be deleted (chattr +i, which needs root on a file system that has it).
        if (!Chattr("+i", report)) return;
        try
        {
            Start(port);
            // The first round sends the report once. Its file cannot be removed, and later rounds
            // must not send it again, so the server ends with exactly one ticket.
            Assert.Single((await outbox.SendAll(client)).Sent);
            await outbox.SendAll(client);
            Assert.Empty((await outbox.SendAll(client)).Sent);
            Assert.Single(await client.Mine());
        }
        finally { Chattr("-i", report); }
    }

    private static bool Chattr(string flag, string path)
    {
        using var chattr = Process.Start(new ProcessStartInfo("chattr") { ArgumentList = { flag, path }, RedirectStandardError = true })!;
        chattr.WaitForExit();
        // Returns true only when chattr exits with 0.
        return chattr.ExitCode == 0;
    }

    [Fact]
    public async Task A_report_its_own_checks_refuse_is_neither_sent_nor_kept()
    {
        Start();
        var outbox = new FeedbackOutbox();

        // A title of only a space fails the report's own checks before anything is sent.
        var result = await FeedbackDelivery.SendOrSave(new FeedbackClient(Program), Report(title: " "), outbox);

        // Local marks the error as raised on this side rather than by the server.
        Assert.Equal(("bad_request", true), (result.Error!.Code, result.Error.Local));
        Assert.False(result.IsSent || result.IsSaved);
        Assert.Equal(0, outbox.Count());
    }

    [Fact]
    public async Task The_identity_store_lock_keeps_a_second_holder_waiting_until_the_first_lets_go()
    {
        var store = new ClientIdentityStore();
        var held = await store.Lock(CancellationToken.None);
        // A second Lock on the same store must stay pending while the first handle is held. It
        // completes once that handle is disposed.
        var second = store.Lock(CancellationToken.None);
        await Task.Delay(300);
        Assert.False(second.IsCompleted);
        held.Dispose();
        (await second).Dispose();
    }

    [Fact]
    public void AtomicFile_replaces_the_whole_file_and_leaves_no_tmp_behind()
    {
        var path = Path.Combine(_data, "sent.json");
        // The longer content is written first, so the check also shows that no tail of the old
        // file is left after the shorter write.
        AtomicFile.Write(path, Encoding.UTF8.GetBytes("first, and longer"));
        AtomicFile.Write(path, Encoding.UTF8.GetBytes("second"));
        Assert.Equal("second", File.ReadAllText(path));
        Assert.Empty(Directory.GetFiles(_data, "*.tmp"));
    }

    /// <summary>
    /// Keeps only the last progress value reported.
    /// </summary>
    private sealed class LastReport : IProgress<long>
    {
        public long Value;
        public void Report(long value) => Value = value;
    }

    [Fact]
    public async Task DownloadFile_keeps_a_file_that_matches_its_SHA256_and_drops_one_that_does_not()
    {
        var url = Start() + "ping";
        // The expected bytes are the ping reply re-encoded as UTF-8. The hash matches only if the
        // download returns those same bytes.
        var bytes = Encoding.UTF8.GetBytes(await Downloader.GetText(url, CancellationToken.None));
        var path = Path.Combine(_data, "limits.json");
        var progress = new LastReport();

        // Upper-case hex: the check ignores case.
        await Downloader.DownloadFile(url, path, Convert.ToHexString(SHA256.HashData(bytes)), progress, CancellationToken.None);
        Assert.Equal(bytes, File.ReadAllBytes(path));
        // The last progress report equals the total byte count.
        Assert.Equal(bytes.Length, progress.Value);

        var bad = Path.Combine(_data, "bad.json");
        // With a hash that does not match, the download throws and leaves neither the target nor
        // its .part file.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            Downloader.DownloadFile(url, bad, new string('0', 64), null, CancellationToken.None));
        Assert.False(File.Exists(bad) || File.Exists(bad + ".part"));
    }
}
