/*
 * Runs one shared copy of the program, started with gamepad and MIDI switched on, and checks its
 * remote paths. These are the web remote over HTTP with its code, phones joining as screens
 * through a python client, a phone's microphone feeding voice follow, and pad and MIDI keys bound
 * to actions. Tests reach the program both through pipe commands and from outside, over HTTP and
 * through the client. Because the fixture is shared, each test loads its own script and puts back
 * any mode it changes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>The phone web remote, phones as screens, pad and MIDI gestures, and why the rest is off.</summary>
[Collection("App")]
public sealed class RemoteTests(RemoteTests.Running p) : IClassFixture<RemoteTests.Running>
{
    /// <summary>
    /// xUnit builds this once for the class, so every test below talks to the same running program.
    /// </summary>
    public sealed class Running : Prompter
    {
        public Running() => Start();

        // Game controllers and MIDI switched on, so the start says why they can't run here.
        protected override JsonObject Settings()
        {
            var s = base.Settings();
            // Remote is the JsonObject from the base settings, so these keys sit beside its ports.
            s["Remote"]!["Gamepad"] = true;
            s["Remote"]!["Midi"] = true;
            return s;
        }
    }

    /// <summary>
    /// Three headings, so a section index of 2 exists for the jump in the web remote test.
    /// </summary>
    private const string Script = "# One\nHello there, this is the first part of it all.\n\n# Two\nThe second part goes on and on.\n\n# Three\nThe end.";

    // No cookie jar: the code must come with each request, not from the cookie the page sets.
    private static readonly HttpClient Http = new(new HttpClientHandler { UseCookies = false });

    /// <summary>
    /// Sends a plain GET to the program's web port; the code goes in the X-Code header only when
    /// one is given, so calls without it test the refusal.
    /// </summary>
    private (HttpStatusCode, string) Get(string path, string? code = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{p.WebPort}{path}");
        if (code != null) request.Headers.Add("X-Code", code);
        var response = Http.Send(request);
        return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
    }

    private JsonElement Api(string path, string code)
    {
        // Adds the code to any existing query, e.g. /api/do?a=Stop becomes /api/do?a=Stop&code=
        // followed by the code, then unwraps the reply's data member.
        var (status, body) = Get(path + (path.Contains('?') ? "&" : "?") + "code=" + code);
        Assert.Equal(HttpStatusCode.OK, status);
        return JsonDocument.Parse(body).RootElement.GetProperty("data").Clone();
    }

    [Fact]
    public void TheWebRemoteAnswersOnlyWithItsCodeAndMovesThePrompter()
    {
        p.Send("text " + Prompter.B64(Script));
        var web = p.Send("web on");
        Assert.True(web.GetProperty("WebRunning").GetBoolean());
        string code = web.GetProperty("WebCode").GetString()!;

        var (_, login) = Get("/");
        // Only the page opened with the code includes calls to /api/do.
        var (_, page) = Get("/?code=" + code);
        Assert.DoesNotContain("/api/do", login);
        Assert.Contains("/api/do", page);
        Assert.Equal(HttpStatusCode.Forbidden, Get("/api/status").Item1);
        // Picks a six-digit code that always differs from the real one, so this request carries a
        // wrong code.
        Assert.Equal(HttpStatusCode.Forbidden, Get("/api/status", "000000" == code ? "111111" : "000000").Item1);
        // The right code in the header alone is accepted; the script loaded by the pipe's text
        // command is titled Test script, as the phone test also expects.
        Assert.Equal("Test script", JsonDocument.Parse(Get("/api/status", code).Item2).RootElement.GetProperty("data").GetProperty("script").GetString());

        Assert.True(Api("/api/do?a=PlayPause", code).GetProperty("playing").GetBoolean());
        Assert.True(p.Send("status").GetProperty("playing").GetBoolean());
        Assert.Equal(70, Api("/api/speed?v=70", code).GetProperty("speed").GetDouble());
        Api("/api/section?i=2", code);
        // The jump reaches the status later, so the status is polled for up to ten seconds.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (Api("/api/status", code).GetProperty("section").GetInt32() != 2)
        {
            Assert.True(DateTime.UtcNow < until, "the section jump never showed in /api/status");
            Thread.Sleep(200);
        }
        Assert.False(Api("/api/do?a=Stop", code).GetProperty("playing").GetBoolean());
        // An unknown action name is refused with 400 rather than ignored.
        Assert.Equal(HttpStatusCode.BadRequest, Get("/api/do?a=NoSuchThing", code).Item1);

        // A connection that sends nothing is closed after the remote's five seconds.
        using var idle = new TcpClient("127.0.0.1", p.WebPort) { ReceiveTimeout = 15000 };
        // Read returns 0 when the program closes the socket; the 15 s receive timeout turns a
        // connection left open into an exception instead of a hang.
        Assert.Equal(0, idle.GetStream().Read(new byte[1]));
    }

    [Fact]
    public void APhoneAsksIsAllowedFollowsPlayAndIsKnownNextTime()
    {
        p.Send("text " + Prompter.B64(Script));
        Assert.True(p.Send("screens on").GetProperty("running").GetBoolean());
        var port = p.Send("screens").GetProperty("port").GetInt32().ToString();
        var qr = Path.Combine(p.Dir, "pair.png");
        // The link returned by screenqr carries the screens port, and the written picture must
        // start with 0x89, the first byte of the PNG signature.
        Assert.Contains("&port=" + port + "&", p.Send("screenqr " + qr).GetString());
        Assert.Equal(0x89, File.ReadAllBytes(qr)[0]);
        // Both runs share one token file, so the second client comes back with what the first was
        // given once allowed.
        string[] client = ["screen_client.py", "--port", port, "--id", "phone-1", "--token-file", Path.Combine(p.Dir, "phone.token")];

        using (var phone = new Stub(client[0], client[1..]))
        {
            // The program must list the phone as waiting before the client's own output shows it
            // asking.
            p.Until("screens", s => s.GetProperty("devices").EnumerateArray().Any(d => d.GetProperty("waiting").GetBoolean()));
            Assert.Contains("<- asking", Wait(phone, "<- asking"));
            p.Send("screen phone-1 allow");
            Wait(phone, "<- script {\"title\": \"Test script\"");
            p.Send("goto top");
            p.Send("do Play");
            Wait(phone, "\"playing\": true");
            Wait(phone, "<- position {\"block\": 1");
            p.Send("do Stop");
        }
        using (var again = new Stub(client[0], client[1..]))
        {
            // The second run is connected and allowed without a new allow command, and its output
            // never shows it asking.
            var known = p.Until("screens", s => s.GetProperty("devices").EnumerateArray()
                .Any(d => d.GetProperty("connected").GetBoolean() && d.GetProperty("allowed").GetBoolean()));
            Wait(again, "<- script");
            Assert.DoesNotContain("<- asking", again.Text);
        }
    }

    [Fact]
    public void APhoneMicrophoneDrivesVoiceFollow()
    {
        p.Send("mode voice");
        p.Send("text " + Prompter.B64(Script));
        var port = p.Send("screens on").GetProperty("port").GetInt32().ToString();
        // This client can listen but does not show the script, and says the given words once it is
        // used as a microphone.
        using var phone = new Stub("screen_client.py", "--port", port, "--id", "phone-mic", "--can-listen", "--no-show",
            "--token-file", Path.Combine(p.Dir, "mic.token"), "--say", "one hello there this is the first part of it all");
        try
        {
            Wait(phone, "<- asking");
            p.Send("screen phone-mic allow");
            // The phone is chosen as the microphone before voice start, so listening takes its
            // sound.
            p.Send("screen phone-mic set microphone device");
            Assert.Equal("listening", p.Send("voice start").GetString());
            Wait(phone, "## said: one hello");
            // Voice follow must reach word index 8 or more from the words the phone said.
            var heard = p.Until("voice status", v => v.GetProperty("word").GetInt32() >= 8);
            Assert.True(heard.GetProperty("listening").GetBoolean());
        }
        finally
        {
            // Put back even on failure, so the shared program returns to scrolling for later
            // tests.
            p.Send("voice stop");
            p.Send("mode scroll");
        }
    }

    /// <summary>
    /// Polls the client's collected output every 100 ms for up to 20 s and returns all of it once
    /// the text appears.
    /// </summary>
    private static string Wait(Stub stub, string text)
    {
        var until = DateTime.UtcNow.AddSeconds(20);
        while (!stub.Text.Contains(text))
        {
            Assert.True(DateTime.UtcNow < until, $"the stand-in phone never got {text}:\n{stub.Text}");
            Thread.Sleep(100);
        }
        return stub.Text;
    }

    [Fact]
    public void PadAndMidiGesturesReachTheirActions()
    {
        p.Send("text " + Prompter.B64(Script));
        p.Send("do Stop");
        // Pad:A acts as PlayPause with no bind command here; the key reports the binding and
        // starts play.
        var pad = p.Send("key Pad:A");
        Assert.True(pad.GetProperty("handled").GetBoolean());
        Assert.Equal("Pad:A -> PlayPause", pad.GetProperty("status").GetProperty("hotkey").GetString());
        Assert.True(pad.GetProperty("status").GetProperty("playing").GetBoolean());
        p.Send("do Stop");

        double speed = p.Send("speed 50").GetProperty("speed").GetDouble();
        // Midi:CC 64 does nothing until bound; after it is bound to Faster, the same key must
        // raise the speed above the 50 set here.
        Assert.False(p.Send("key Midi:CC 64").GetProperty("handled").GetBoolean());
        p.Send("bind Faster Midi:CC 64");
        var midi = p.Send("key Midi:CC 64");
        Assert.True(midi.GetProperty("handled").GetBoolean());
        Assert.Equal("Midi:CC 64 -> Faster", midi.GetProperty("action").GetString());
        Assert.True(midi.GetProperty("status").GetProperty("speed").GetDouble() > speed);
    }

    [Fact]
    public void GamepadMidiAndGlobalKeysSayWhyTheyAreOff()
    {
        var remote = p.Send("remote");
        // Gamepad and MIDI are switched on in Running's settings, yet none are found here: zero
        // pads and a null MIDI entry.
        Assert.Equal(0, remote.GetProperty("gamepads").GetInt32());
        Assert.Equal(JsonValueKind.Null, remote.GetProperty("midi").ValueKind);
        // Every global key is refused, in the same order as listed.
        Assert.Equal(remote.GetProperty("global").EnumerateArray().Select(g => g.GetString()),
            remote.GetProperty("hotkeysRefused").EnumerateArray().Select(g => g.GetString()));
        // A new global binding is refused too, and its key comes back in the refused list.
        Assert.Contains("Ctrl+Alt+F9", p.Send("bind ToTop Ctrl+Alt+F9 global").GetProperty("refused").EnumerateArray().Select(g => g.GetString()));
        // The program's log gives the reason for each device kind.
        var log = p.Log();
        Assert.Contains("gamepad: Game controllers are not available", log);
        Assert.Contains("midi: MIDI devices are not available", log);
        Assert.Contains("hotkeys: Keys that work in every program are not available", log);
    }
}
