/*
 * Runs the voice engine end to end against a locally built libvosk.so and a Python download host.
 * StubEngineFact skips each test when the library is missing. VoiceHost, shared through the class
 * fixture, starts the host on a free port and routes the installer's folder through
 * BRAMEMEX_VOICE_DIR. One test checks that the installer refuses a bad download and then installs
 * a good one. The other speaks the script with espeak-ng, converts the audio with sox and feeds it
 * to VoiceFollower.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;
using Xunit;

namespace BrameMex.Tests.Voice;

/// <summary>Runs only where the stand-in engine is built (stubs/vosk/build.sh); CI builds it.</summary>
public sealed class StubEngineFactAttribute : FactAttribute
{
    /// <summary>
    /// CallerFilePath fills in this file's path at compile time, and three parent steps from its
    /// folder reach the repository's top folder.
    /// </summary>
    public static string Repo([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", "..", ".."));

    public StubEngineFactAttribute()
    {
        // Setting Skip in the constructor makes xUnit report the test as skipped with this message
        // instead of running it.
        if (!File.Exists(Path.Combine(Repo(), "stubs", "vosk", "libvosk.so")))
            Skip = "stubs/vosk/libvosk.so is not built: apt-get install gcc libpocketsphinx-dev pocketsphinx-en-us, then stubs/vosk/build.sh";
    }
}

/// <summary>The stand-in download host on a free port, and a voice folder of the tests' own.</summary>
public sealed class VoiceHost : IDisposable
{
    private readonly Process? _host;
    public string Url { get; } = "";
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bmx-voice-" + Guid.NewGuid().ToString("N"));

    public VoiceHost()
    {
        Environment.SetEnvironmentVariable("BRAMEMEX_VOICE_DIR", Folder);
        string script = Path.Combine(StubEngineFactAttribute.Repo(), "stubs", "voice_host.py");
        // With --port 0 the script picks the port itself; the second space-separated word of its
        // first output line is taken as that port.
        _host = Process.Start(new ProcessStartInfo("python3", $"\"{script}\" --port 0") { RedirectStandardOutput = true });
        Url = "http://127.0.0.1:" + _host!.StandardOutput.ReadLine()!.Split(' ')[1];
    }

    public void Dispose()
    {
        // The host is killed and the voice folder removed once all tests in the class are done.
        _host?.Kill();
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }
}

public class VoiceEngineTests(VoiceHost host) : IClassFixture<VoiceHost>
{
    [StubEngineFact]
    public async Task TheInstallerRefusesABadDigestAndUnpacksAGoodOne()
    {
        // The /bad path serves a download the installer must refuse, and it goes into a separate
        // folder so a failed install leaves the shared one untouched.
        Environment.SetEnvironmentVariable("BRAMEMEX_VOICE_URL", host.Url + "/bad");
        string bad = host.Folder + "-bad";
        Environment.SetEnvironmentVariable("BRAMEMEX_VOICE_DIR", bad);
        try
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => VoiceInstaller.Install(null, default));
            Assert.False(VoiceInstaller.Installed);
            // A refused download leaves nothing installed and no engine folder.
            Assert.False(Directory.Exists(VoiceInstaller.EngineFolder));
        }
        finally
        {
            // The shared folder is restored even if the asserts fail, so the later install and the
            // other test use it.
            Environment.SetEnvironmentVariable("BRAMEMEX_VOICE_DIR", host.Folder);
            if (Directory.Exists(bad)) Directory.Delete(bad, true);
        }

        await Install();
        Assert.True(VoiceInstaller.Installed);
        Assert.StartsWith(host.Url + "/vosk-", VoiceInstaller.EngineUrl);
        Assert.True(File.Exists(Path.Combine(VoiceInstaller.ModelFolder, "stub-model.conf")));
    }

    private async Task Install()
    {
        Environment.SetEnvironmentVariable("BRAMEMEX_VOICE_URL", host.Url);
        var steps = new List<(string, double)>();
        // SyncProgress reports on the calling thread, whereas Progress<T> posts its reports
        // through the synchronization context, so some might not be in steps yet when Install
        // returns.
        await VoiceInstaller.Install(new SyncProgress(steps.Add), default);
        // The last report must be installed at 1.0, and one step must name the model being
        // unpacked.
        Assert.Equal(("installed", 1.0), steps[^1]);
        Assert.Contains(steps, s => s.Item1 == "unpacking the US English model");
    }

    private sealed class SyncProgress(Action<(string, double)> report) : IProgress<(string, double)>
    {
        public void Report((string, double) value) => report(value);
    }

    [StubEngineFact]
    public async Task ARecordingMadeWithEspeakMovesTheFollowerThroughTheEngine()
    {
        // Either test may run first, so this one installs unless the other already has.
        if (!VoiceInstaller.Installed) await Install();
        string raw = Path.Combine(host.Folder, "raw.wav"), wav = Path.Combine(host.Folder, "take.wav");
        const string Text = "Hello and welcome to the show. Today we talk about the weather and the garden.";
        Run("espeak-ng", $"-v en-us -s 120 -g 8 -w \"{raw}\" \"{Text}\"");
        // sox converts the speech to 16 kHz, one channel and 16-bit samples.
        Run("sox", $"\"{raw}\" -r 16000 -c 1 -b 16 \"{wav}\"");

        var f = new VoiceFollower();
        // A heading and a [smile] direction are mixed in; neither adds spoken words, so the
        // follower must match only the spoken text around them.
        f.Load(MarkupParser.Parse("# The show\n" + Text.Replace("show.", "show. [smile]"), new MarkupOptions()));
        var positions = new List<int>();
        f.PositionChanged += positions.Add;
        string summary = await f.CheckRecording(wav);

        Assert.Equal(wav, f.Take.Recording);
        Assert.Equal(f.Take.Summary(), summary);
        // The follower must end within two words of the last word and have heard at least half the
        // words.
        Assert.True(f.Position >= f.Document.Words.Count - 2, $"reached word {f.Position} of {f.Document.Words.Count}: {f.Heard}");
        Assert.True(f.Take.Counts().Heard >= f.Document.Words.Count / 2, summary);
        // Comparing the positions with their sorted order checks that they never went back; the
        // message carries what was heard and the take's issues.
        Assert.True(positions.Order().SequenceEqual(positions), string.Join(",", positions) + " " + f.Heard + " / " + string.Join("; ", f.Take.Issues()));
    }

    private static void Run(string program, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(program, args) { RedirectStandardError = true })!;
        p.WaitForExit();
        // A failing tool fails the test with its arguments and its error output.
        Assert.True(p.ExitCode == 0, $"{program} {args}: {p.StandardError.ReadToEnd()}");
    }
}
