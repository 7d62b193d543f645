/*
 * Runs the shared app against the voice host script and checks voice follow from end to end
 * through the app's text commands. The nested fixture is shared by every test in the class. It
 * starts the host, hands the host's port to the app through an environment variable, and then
 * starts the app. Install sends the setup install job at most once and is reused by the tests that
 * need speech. Tests either send typed words with "voice hear" or turn text into a 16 kHz mono WAV
 * with espeak-ng and sox. They then read the follower's word, the prompter offset and the take.
 * Because the app is shared, tests switch back to scroll mode when they finish.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>The setup check, installing voice follow from the stand-in host, voice follow and the take check.</summary>
[Collection("App")]
public sealed class VoiceTests(VoiceTests.Running p) : IClassFixture<VoiceTests.Running>
{
    public sealed class Running : Prompter
    {
        private readonly Stub _host = new("voice_host.py", "--port", "0");

        public Running()
        {
            Env["BRAMEMEX_VOICE_URL"] = "http://127.0.0.1:" + _host.FirstLine.Split(' ')[1];
            // Start comes after Env is filled, so the app launches with the voice URL already set.
            Start();
        }

        // The phone remote is on, so the setup check has its row.
        protected override JsonObject Settings()
        {
            var s = base.Settings();
            s["Remote"]!["Web"] = true;
            return s;
        }

        /// <summary>
        /// Set by the first Install and never cleared. Later calls therefore skip the install
        /// command and only wait and re-read the row.
        /// </summary>
        private bool _installed;

        /// <summary>Setup's install job, once; the voice row as it is afterwards.</summary>
        public JsonElement Install()
        {
            // The lock makes Install calls on the shared fixture run one at a time. Two callers
            // cannot both see _installed as false and send the install twice.
            lock (this)
            {
                // Fails before any install is attempted if the speech engine library under
                // stubs/vosk has not been built. The build hint becomes the failure message.
                Assert.True(File.Exists(Path.Combine(Stub.Repo, "stubs", "vosk", "libvosk.so")),
                    "the stand-in speech engine is not built: bash stubs/vosk/build.sh (apt: gcc libpocketsphinx-dev pocketsphinx-en-us)");
                if (!_installed) Send("install voice");
                _installed = true;
                // Waits until an install-voice entry in the installs list is no longer running. On
                // repeat calls the earlier job has already finished, so the condition holds at
                // once.
                Until("installs", j => j.EnumerateArray().Any(x => x.GetProperty("Action").GetString() == "install-voice" && !x.GetProperty("Running").GetBoolean()));
                // Single throws if the setup check lists no voice row, or more than one.
                return Send("setup quick").EnumerateArray().Single(r => r.GetProperty("id").GetString() == "voice");
            }
        }

        public override void Dispose()
        {
            base.Dispose();
            _host.Dispose();
        }
    }

    /// <summary>
    /// Words are counted from 1: The=1, quick=2 … green=18, park=19, Then=20, went=23. The tests
    /// below rely on these positions.
    /// </summary>
    private const string Script = "The quick brown fox jumps over the lazy dog. A fine morning for a walk in the green park. " +
                                  "Then we all went home for tea and cake.";

    [Fact]
    public void TheSetupCheckListsItsRowsAndInstallMakesVoiceReady()
    {
        // ToDictionary throws if two rows share an id.
        var rows = p.Send("setup quick").EnumerateArray().ToDictionary(r => r.GetProperty("id").GetString()!, r => r.GetProperty("status").GetString());
        // Superset passes when all six ids are present; extra rows are allowed.
        Assert.Superset(new HashSet<string> { "library", "voice", "microphone", "screens", "phone", "dotnet" }, rows.Keys.ToHashSet());
        Assert.Equal("READY", rows["library"]);
        // This holds only while no earlier test in this class has called Install, since the app
        // and its install state are shared.
        Assert.NotEqual("READY", rows["voice"]);
        var voice = p.Install();
        Assert.Equal("READY", voice.GetProperty("status").GetString());
        Assert.True(p.Send("voice status").GetProperty("installed").GetBoolean());
        Assert.True(p.Send("installs")[0].GetProperty("Succeeded").GetBoolean());
    }

    [Fact]
    public void WordsSaidMoveThePrompterTheTakeShowsSkippedWordsAndCommandsAct()
    {
        p.Send("mode voice");
        p.Send("text " + Prompter.B64(Script));
        Assert.True(p.Send("voice text").GetProperty("follow").GetBoolean());
        var first = p.Send("voice hear the quick brown fox jumps");
        // "the quick brown fox jumps" matches the first five script words, so the follower stands
        // at word 5.
        Assert.Equal(5, first.GetProperty("word").GetInt32());
        var later = p.Send("voice hear a fine morning for a walk in the park then we all went");
        // "went" is word 23, so the check allows one word of slack. The reply is printed if it
        // fails.
        Assert.True(later.GetProperty("word").GetInt32() >= 22, later.ToString());
        Assert.True(later.GetProperty("prompter").GetProperty("offset").GetDouble() > first.GetProperty("prompter").GetProperty("offset").GetDouble());

        var take = p.Send("take");
        var skipped = take.GetProperty("issues").EnumerateArray().Where(i => i.GetProperty("kind").GetString() == "skipped")
            .Select(i => i.GetProperty("text").GetString()).ToList();
        // Going from word 5 to "a fine" passes over "over the lazy dog", which is 4 words. Leaving
        // out "green" adds one more, which gives the "5 skipped" in the summary.
        Assert.Contains("green", skipped);
        Assert.Contains(skipped, s => s!.EndsWith("lazy dog."));
        Assert.Contains("5 skipped", take.GetProperty("TakeSummary").GetString());

        // With commands on, "prompter hold" and "prompter go" act.
        Assert.True(p.Send("voice text commands").GetProperty("commands").GetBoolean());
        // "held" flips to true on "prompter hold" and back to false on "prompter go".
        Assert.True(p.Send("voice hear prompter hold").GetProperty("held").GetBoolean());
        Assert.False(p.Send("voice hear prompter go").GetProperty("held").GetBoolean());
        // Stops listening and returns to scroll mode so the shared app is as the other tests
        // expect.
        p.Send("voice stop");
        p.Send("mode scroll");
    }

    [Fact]
    public void CheckingARecordingGivesTheVerdictsOfTheTakeReport()
    {
        // "green" is left out and "walk" becomes "run".
        string wav16 = Said("said", "The quick brown fox jumps over the lazy dog. A fine morning for a run in the park. Then we all went home for tea and cake.");
        var check = p.Send("checkrecording " + wav16);
        string report = p.Send("takereport").GetString()!;
        // Scroll mode is restored before any assert, so a failing assert does not leave the shared
        // app in voice mode.
        p.Send("mode scroll");

        var take = check.GetProperty("take");
        Assert.Equal(check.GetProperty("summary").GetString(), take.GetProperty("TakeSummary").GetString());
        Assert.Contains(wav16, report);
        Assert.Contains(take.GetProperty("TakeSummary").GetString()!, report);
        foreach (var issue in take.GetProperty("issues").EnumerateArray())
            Assert.Contains($"{issue.GetProperty("kind").GetString()}  {issue.GetProperty("text").GetString()}", report);
        Assert.Contains(take.GetProperty("flagged").EnumerateArray(), f => f.GetProperty("expected").GetString() == "green");
        Assert.Contains(take.GetProperty("issues").EnumerateArray(), i => i.GetProperty("kind").GetString() == "changed");
        // The recording has 27 words. At least 12 must be heard, which leaves room for recognition
        // misses.
        Assert.True(take.GetProperty("heardWords").GetInt32() >= 12, take.ToString());
    }

    [Fact]
    public void AFinishedFeedLeavesThePrompterAtTheFollowersWordAndLetsGo()
    {
        string wav16 = Said("feed", "The quick brown fox jumps over the lazy dog. A fine morning for a walk in the green park.");
        var fed = p.Send("voice feed " + wav16);
        int word = fed.GetProperty("word").GetInt32();
        // The WAV goes past "jumps", so the follower must end beyond word 5.
        Assert.True(word > 5, fed.ToString());
        Assert.Equal(word, fed.GetProperty("prompter").GetProperty("wordAt").GetInt32());
        var status = p.Send("voice status");
        Assert.False(status.GetProperty("listening").GetBoolean());
        // Once the feed ends the follower has stopped listening, but its position still matches
        // the feed's reply.
        Assert.Equal(status.GetProperty("position").GetInt32(), fed.GetProperty("position").GetInt32());
        // Nothing listens any more: a jump by hand stays where it went.
        p.Send("goto top");
        var after = p.Send("frames 120");
        p.Send("mode scroll");
        // After 120 frames the offset is still 0.
        Assert.Equal(0, after.GetProperty("offset").GetDouble());
    }

    /// <summary>The words spoken by espeak-ng into a 16 kHz WAV, with voice follow installed and the script open at the top in Voice mode.</summary>
    private string Said(string name, string words)
    {
        // Install comes first so the follower can hear the file. After the first call this only
        // waits and re-reads the row.
        p.Install();
        string wav = Path.Combine(p.Dir, name + ".wav"), wav16 = Path.Combine(p.Dir, name + "16.wav");
        // Speaks at 140 words per minute into wav.
        Run("espeak-ng", "-s", "140", "-w", wav, words);
        // sox converts to 16000 Hz, one channel, 16-bit samples, which is the format the follower
        // is fed.
        Run("sox", wav, "-r", "16000", "-c", "1", "-b", "16", wav16);
        p.Send("mode voice");
        p.Send("text " + Prompter.B64(Script));
        // Each recording starts from the top of the script.
        p.Send("goto top");
        return wav16;
    }

    /// <summary>
    /// Each argument is added on its own, so text with spaces stays one argument. Stderr is read to
    /// the end before WaitForExit, so a full pipe cannot stall the child. A nonzero exit fails the
    /// test and shows that text.
    /// </summary>
    private static void Run(string program, params string[] args)
    {
        var start = new ProcessStartInfo(program) { RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{program}: {error}");
    }
}
