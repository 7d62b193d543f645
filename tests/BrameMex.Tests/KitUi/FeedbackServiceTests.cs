/*
 * Drives the feedback service end to end against a local FeedbackStub HTTP server. Service sets
 * the service's URL and data folder through environment variables before each construction. The
 * first test sends while nothing listens, then starts the stub on the same port and checks that
 * the queued report, kept in the shared data folder, is delivered by a fresh service. The second
 * test checks that a bad address is reported when used rather than thrown at construction. Dispose
 * clears both variables, stops the stub and deletes the folder.
 */
using System.Text.Json;
using BrameMex.AppKit.Avalonia.Feedback;
using BrameMex.AppKit.Feedback;
using Xunit;

namespace BrameMex.Tests.KitUi;

/// <summary>
/// The service against the feedback stand-in (stubs/feedback_server.py, started here). Tests that set
/// BRAMEMEX_FEEDBACK_URL/DATA share one collection, so they do not run at the same time.
/// </summary>
[Collection("AppKit environment")]
public class FeedbackServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary data folder; the outbox written by the first
    /// service lives here, which is how the second service in the same test finds it.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("kitui-feedback-").FullName;
    private BrameMex.Tests.AppKit.FeedbackStub? _stub;

    private FeedbackService Service(int port)
    {
        // The constructor reads these variables (the malformed-address test sees ClientError
        // straight after construction), so both are set before it runs.
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, $"http://127.0.0.1:{port}/api/feedback/v1/");
        Environment.SetEnvironmentVariable(FeedbackPaths.DataVariable, _data);
        return new FeedbackService(new FeedbackOptions { Program = new FeedbackProgram("BrameMex Teleprompter", "teleprompter", "1.0.0") });
    }

    [Fact]
    public async Task AReportSentWhileTheServiceIsDownWaitsAndGoesAtTheNextStart()
    {
        // FreePort gives a port with nothing listening yet, so the first send cannot connect and
        // the report goes to the outbox, whose location comes back under saved.
        var port = BrameMex.Tests.AppKit.FeedbackStub.FreePort();
        var down = JsonSerializer.SerializeToElement(await Service(port).Remote("feedbacksend", "bug Waited in the outbox"));
        Assert.False(down.GetProperty("sent").GetBoolean());
        Assert.NotNull(down.GetProperty("saved").GetString());

        _stub = new BrameMex.Tests.AppKit.FeedbackStub(port);
        var service = Service(port);
        Assert.Single(service.Outbox.List(service.Client.ServerKey));
        // SendOutboxAtStart does not wait for delivery; the loop polls up to 100 times at 100 ms,
        // about 10 seconds, until the outbox for this server key is empty.
        service.SendOutboxAtStart();
        for (int i = 0; i < 100 && service.Outbox.Count(service.Client.ServerKey) > 0; i++) await Task.Delay(100);
        Assert.Equal(0, service.Outbox.Count(service.Client.ServerKey));

        // The first word picks the kind: bug for the queued report and thanks for this one, which
        // the stub lists as Praise.
        var sent = JsonSerializer.SerializeToElement(await service.Remote("feedbacksend", "thanks Straight through"));
        Assert.True(sent.GetProperty("sent").GetBoolean());
        Assert.NotEmpty(sent.GetProperty("ticket").GetString()!);
        var mine = await service.Client.Mine();
        Assert.Equal(["Straight through", "Waited in the outbox"], mine.Select(t => t.Title).Order());
        Assert.Contains(mine, t => t.Kind == FeedbackKinds.Praise);
        var status = JsonSerializer.SerializeToElement(await service.Remote("feedbackstatus", ""));
        Assert.Equal(2, status.GetProperty("sent").GetArrayLength());
        Assert.Equal(0, status.GetProperty("outbox").GetArrayLength());
    }

    [Fact]
    public async Task AMalformedAddressDoesNotStopTheProgramAndIsShownWhenUsed()
    {
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, "http://example.com/feedback/");
        var service = new FeedbackService(new FeedbackOptions { Program = new FeedbackProgram("T", "t", "1") });
        Assert.NotNull(service.ClientError);
        var status = JsonSerializer.SerializeToElement(await service.Remote("feedbackstatus", ""));
        Assert.Equal(service.ClientError, status.GetProperty("error").GetString());
        // With a known kind the send fails on the client error; with an unknown kind it fails with
        // ArgumentException instead.
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.Remote("feedbacksend", "bug Title"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.Remote("feedbacksend", "nonsense Title"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(FeedbackPaths.UrlVariable, null);
        Environment.SetEnvironmentVariable(FeedbackPaths.DataVariable, null);
        _stub?.Dispose();
        // A failure to delete the folder is ignored so it cannot fail the test.
        try { Directory.Delete(_data, true); } catch (IOException) { }
    }
}
