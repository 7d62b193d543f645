/*
 * Drives the real program through Prompter's pipe commands to check What's new, the update check
 * in a plain run, and feedback reports. One test sends a report to a running python feedback
 * server and reads it back from that server. The other sends while nothing listens, restarts the
 * program in the same folder with the server up, and expects the queued report to go out while the
 * first-run windows stay closed.
 */
using System.Text.Json;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>What's new, updates in a plain run, and feedback through the stand-in server and the outbox.</summary>
[Collection("App")]
public sealed class HelpTests
{
    private static string Url(int port) => $"http://127.0.0.1:{port}/api/feedback/v1/";

    [Fact]
    public void WhatsNewAndUpdatesAnswerAndAReportReachesTheServer()
    {
        // The port argument 0 lets the server pick its own port; the feedback path is appended to
        // the address in its first printed line, after the "listening on " prefix.
        using var server = new Stub("feedback_server.py", "0");
        using var p = new Prompter();
        p.Env["BRAMEMEX_FEEDBACK_URL"] = server.FirstLine["listening on ".Length..] + "api/feedback/v1/";
        p.Start();

        var news = p.Send("whatsnew");
        var entry = Assert.Single(news.GetProperty("due").EnumerateArray());
        Assert.Equal(news.GetProperty("current").GetString(), entry.GetProperty("Version").GetString());
        Assert.NotEmpty(entry.GetProperty("Items").EnumerateArray());

        // A run started through dotnet counts as not installed, so the update check reports
        // NotInstalled.
        Assert.False(p.Send("updates").GetProperty("installed").GetBoolean());
        var check = p.Send("checkupdates");
        Assert.Equal("NotInstalled", check.GetProperty("outcome").GetString());
        Assert.Contains("not installed", check.GetProperty("source").GetProperty("text").GetString());

        var sent = p.Send("feedbacksend bug The preview stays blank");
        Assert.True(sent.GetProperty("sent").GetBoolean(), sent.ToString());
        // Fetching the returned status address proves the server itself holds the report text.
        using (var http = new HttpClient())
            Assert.Contains("The preview stays blank", http.GetStringAsync(sent.GetProperty("statusUrl").GetString()).Result);
        var status = p.Send("feedbackstatus");
        Assert.Contains(sent.GetProperty("ticket").GetString()!, status.GetProperty("sent").ToString());
        Assert.Empty(status.GetProperty("outbox").EnumerateArray());
    }

    [Fact]
    public void AReportSentWhileTheServerIsDownGoesAtTheNextStartAndFirstRunWindowsShowOnce()
    {
        // The port is free, but nothing listens on it yet, so the first send fails and the report
        // stays in the outbox.
        int port = Prompter.FreePort();
        using var p = new Prompter();
        p.Env["BRAMEMEX_FEEDBACK_URL"] = Url(port);
        p.Start();
        // The first run's setup wizard, then What's new when it is closed; neither comes back at the next start.
        Assert.Contains("Setup check", Windows(p));
        Assert.True(p.Send("closewindow Setup check").GetBoolean());
        p.Until("windows", w => w.EnumerateArray().Any(x => x.GetString() == "What's new"));
        p.Send("closewindow What's new");
        p.Until("whatsnew", w => w.GetProperty("due").GetArrayLength() == 0);
        var kept = p.Send("feedbacksend question Does it keep this");
        Assert.False(kept.GetProperty("sent").GetBoolean());
        Assert.Single(p.Send("feedbackstatus").GetProperty("outbox").EnumerateArray());
        // Stop asks the program to quit. Start then reuses Dir, and settings.json is not rewritten
        // because it exists, so the first-run state carries over.
        p.Stop();

        // The server now takes the same port that Env still points the program at.
        using var server = new Stub("feedback_server.py", port.ToString());
        p.Start();
        var status = p.Until("feedbackstatus", s => s.GetProperty("outbox").GetArrayLength() == 0);
        Assert.Contains("Does it keep this", status.GetProperty("sent").ToString());
        // Waiting a second lets any window that would open at start appear before checking that
        // none did.
        Thread.Sleep(1000);
        Assert.DoesNotContain("Setup check", Windows(p));
        Assert.DoesNotContain("What's new", Windows(p));
    }

    private static List<string?> Windows(Prompter p) => p.Send("windows").EnumerateArray().Select(w => w.GetString()).ToList();
}
