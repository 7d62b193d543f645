using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;
using Xunit;

namespace BrameMex.Tests.Voice;

public class VoiceFollowerTests
{
    /// <summary>
    /// xUnit builds a new instance per test case, so each case starts with an empty list.
    /// </summary>
    private readonly List<(string Action, int Count)> _commands = new();

    private VoiceFollower Follower(string markup, string wake = "prompter")
    {
        var f = new VoiceFollower { WakeWord = wake };
        f.Load(MarkupParser.Parse(markup, new MarkupOptions()));
        f.Command += (action, count) => _commands.Add((action, count));
        return f;
    }

    [Fact]
    public void FollowsThePastDirectionsAndNotes()
    {
        var f = Follower("Hello there. [smile, look at the camera] {{a note}}\n> NOTE for the operator\nWe begin now with the news.");
        // Only the spoken words count; the direction, the {{note}} and the "> NOTE" line add none.
        Assert.Equal(8, f.Document.Words.Count);
        f.Hear("hello there we begin");
        // Four words heard, so the place is on "now", the fifth word.
        Assert.Equal(4, f.Position);
        Assert.Equal(WordVerdict.Heard, f.Take[3]);
        Assert.Equal(WordVerdict.Current, f.Take[4]);
        Assert.Empty(_commands);
    }

    /// <summary>
    /// Counts are taken by sound: "to" gives 2, "for" gives 4. With a wake word, a bare "up three"
    /// is no command; with none, commands need no prefix. Commands never move the place.
    /// </summary>
    [Theory]
    [InlineData("prompter", "prompter up three", "LinesUp", 3)]
    [InlineData("prompter", "prompter down to", "LinesDown", 2)]
    [InlineData("prompter", "prompter up for", "LinesUp", 4)]
    [InlineData("prompter", "prompter down", "LinesDown", 1)]
    [InlineData("prompter", "prompter next section", "NextSection", 1)]
    [InlineData("prompter", "up three", null, 0)]
    [InlineData("", "up twenty", "LinesUp", 20)]
    [InlineData("", "take report", "TakeReport", 1)]
    public void CommandsWithAndWithoutTheWakeWord(string wake, string said, string? action, int count)
    {
        var f = Follower("Good evening and welcome.", wake);
        f.Hear(said);
        Assert.Equal(action == null ? [] : new[] { (action, count) }, _commands);
        Assert.Equal(0, f.Position);
    }

    [Theory]
    [InlineData("", "please back up your files", 5)]
    [InlineData("prompter", "the prompter goes up", 4)]
    public void ACommandThatIsTheScriptsOwnNextWordsIsScript(string wake, string said, int position)
    {
        _commands.Clear();
        var f = Follower(wake == "" ? "Please back up your files today." : "The prompter goes up and down.", wake);
        f.Rules.Add(new VoiceCommandRule { Phrase = "goes up", Action = "ToTop" });
        f.Hear(said);
        Assert.Empty(_commands);
        Assert.Equal(position, f.Position);
    }

    [Fact]
    public void ScratchHoldAndGo()
    {
        var f = Follower("One two three four. Five six seven eight.");
        f.Hear("one two three four five six");
        Assert.Equal(6, f.Position);
        // Two words into the sentence: back to its start, and those words are judged anew.
        f.Hear("scratch that");
        Assert.Equal(4, f.Position);
        Assert.Equal(WordVerdict.Current, f.Take[4]);
        Assert.Equal(WordVerdict.Pending, f.Take[5]);
        // Just begun: back to the sentence before.
        f.Hear("five scratch that");
        Assert.Equal(0, f.Position);

        f.Hear("prompter hold");
        Assert.True(f.Held);
        // While held, even script words leave the place alone.
        f.Hear("one two three so as I was saying");
        Assert.Equal(0, f.Position);
        // Words after "go" in the same phrase are followed at once: "one two" moves the place to
        // 2.
        f.Hear("prompter go one two");
        Assert.False(f.Held);
        Assert.Equal(2, f.Position);
        // Scratch, hold and go act on the follower and raise no Command event.
        Assert.Empty(_commands);
    }

    [Fact]
    public void TakeVerdictsAndReport()
    {
        var f = Follower("The quick brown fox jumps over the lazy dog. Then it sleeps.");
        f.Hear("the quick fox leaps over the [unk] dog");
        var t = f.Take;
        Assert.Equal(WordVerdict.Missed, t[2]);
        Assert.Equal(WordVerdict.Misread, t[4]);
        Assert.Equal("leaps", t.HeardAt(4));
        Assert.Equal(WordVerdict.Unclear, t[7]);
        // Of 12 words: 6 heard, 1 skipped (brown), 2 changed or unclear (jumps, lazy).
        Assert.Equal((6, 1, 2), t.Counts());
        Assert.Equal(new[] { 2, 4, 7 }, Enumerable.Range(0, t.Count).Where(t.Flagged));
        Assert.Equal(["skipped brown", "changed jumps → \"leaps\"", "unclear lazy"], t.Issues().Select(i => i.Kind + " " + i.Text));

        string file = Path.GetTempFileName();
        t.SaveReport(file, "Fox");
        string report = File.ReadAllText(file);
        File.Delete(file);
        Assert.StartsWith("Take report: Fox\n6 of 12 words heard, 1 skipped, 2 changed or unclear.", report);
        Assert.Contains("changed  jumps → \"leaps\"", report);

        f.NewTake();
        Assert.Equal((0, 0, 0), f.Take.Counts());
        // The new take starts empty and the place stays on "Then", word 9.
        Assert.Equal(9, f.Position);
    }

    [Fact]
    public async Task ARecordingThatCannotBeReadLeavesTheTakeAsItWas()
    {
        var f = Follower("The quick brown fox jumps over the lazy dog. Then it sleeps.");
        // Gives 4 heard, 1 skipped (brown), place 5.
        f.Hear("the quick fox jumps");
        var take = f.Take;
        string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav"), notWav = Path.GetTempFileName(), wav22 = Path.GetTempFileName();
        File.WriteAllText(notWav, "not a recording");
        // A 22 kHz mono 16-bit header: RIFF, WAVE, then the fmt chunk.
        File.WriteAllBytes(wav22, [.. "RIFF"u8, 36, 0, 0, 0, .. "WAVEfmt "u8, 16, 0, 0, 0, 1, 0, 1, 0, 0x22, 0x56, 0, 0, 0x44, 0xAC, 0, 0, 2, 0, 16, 0, .. "data"u8, 0, 0, 0, 0]);
        try
        {
            await Assert.ThrowsAsync<FileNotFoundException>(() => f.CheckRecording(missing));
            await Assert.ThrowsAsync<InvalidDataException>(() => f.CheckRecording(notWav));
            var wrongRate = await Assert.ThrowsAsync<InvalidDataException>(() => f.CheckRecording(wav22));
            Assert.Contains("22050 Hz", wrongRate.Message);
        }
        finally { File.Delete(notWav); File.Delete(wav22); }
        // Each failure leaves the take untouched: the same object, no recording, the same counts
        // and place.
        Assert.Same(take, f.Take);
        Assert.Null(take.Recording);
        Assert.Equal((4, 1, 0), take.Counts());
        Assert.Equal(5, f.Position);
    }
}
