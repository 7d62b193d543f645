/*
 * Checks MarkupParser on one script that uses every markup feature, then with user-changed
 * delimiter and line rules, then with line breaks kept or joined. It also checks ReadingTime's
 * clock parsing, formatting and counting. Each parse yields a ScriptDocument whose blocks hold
 * styled runs, and whose sections, marks and words carry offsets back into the markup, which the
 * tests compare with IndexOf on the input. Runs flattens the runs of all blocks in order so single
 * runs can be found by their text.
 */
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Timing;
using Xunit;

namespace BrameMex.Tests.Script;

public class MarkupParserTests
{
    /// <summary>
    /// The raw string drops its common indentation, so offsets found with IndexOf on Everything
    /// match the parser's source offsets. It holds two comment forms, a comment spread over two
    /// lines, escapes, cues, notes, a quote, nested and numbered lists, and a break.
    /// </summary>
    private const string Everything = """
        # Intro
        ## Part *two*
        <!-- hidden -->
        // hidden too
        JOE: Hi **bold** *it* ++under++ ~~gone~~ ==lit== `co*de` {red}red{/} {#FF8800}hex{/}.
        Go [smile] \[not\] \*plain\* [pause] [pause 3] [stop] [speed 120%] [mark Price] (aside)
        {{note one}} <<note two>> <!-- gone
        --> end
        > quoted
        NOTE: labelled

        - one
          - two
        1. first
        ---
        ### Deep
        Last
        """;

    private static List<Run> Runs(ScriptDocument doc) => doc.Blocks.SelectMany(b => b.Runs).ToList();

    [Fact]
    public void ParsesEveryMarkupFeature()
    {
        var doc = MarkupParser.Parse(Everything, new MarkupOptions());
        var runs = Runs(doc);
        // Single makes each lookup also prove that the text occurs in exactly one run.
        Run Text(string text) => runs.Single(r => r.Text == text);

        Assert.Equal(
            [BlockKind.Heading, BlockKind.Heading, BlockKind.Paragraph, BlockKind.ListItem, BlockKind.ListItem,
             BlockKind.ListItem, BlockKind.Break, BlockKind.Heading, BlockKind.Paragraph],
            doc.Blocks.Select(b => b.Kind));
        // Each section is title, level and index of its first block: Deep starts at block 7, after
        // the three list items and the break, and inline markup is dropped from titles, so Part
        // *two* becomes Part two.
        Assert.Equal([("Intro", 1, 0), ("Part two", 2, 1), ("Deep", 3, 7)], doc.Sections.Select(s => (s.Title, s.Level, s.Block)));
        // Each block's section index: block 0 is in Intro, blocks 1 to 6 are in Part two, and
        // blocks 7 and 8 are in Deep.
        Assert.Equal([0, 1, 1, 1, 1, 1, 1, 2, 2], doc.Blocks.Select(b => b.Section));
        Assert.Equal(2, doc.SlideCount);

        // Kinds
        var talk = doc.Blocks[2];
        // The JOE: prefix sets the block's speaker and becomes its own first run, colon kept.
        Assert.Equal("JOE", talk.Speaker);
        Assert.Equal(TextClass.Speaker, talk.Runs[0].Class);
        Assert.Equal("JOE:", talk.Runs[0].Text);
        Assert.Equal(TextClass.Direction, Text("[smile]").Class);
        Assert.Equal(TextClass.Note, Text("note one").Class);
        Assert.Equal(TextClass.Note, Text("note two").Class);
        // The quoted line and the NOTE: line join into one note run with a newline between them.
        Assert.Equal(TextClass.Note, Text("quoted\nNOTE: labelled").Class);
        // Both comment lines and the two-line HTML comment leave no text behind; gone\n would
        // appear only if the first line of the spread comment leaked.
        Assert.DoesNotContain(runs, r => r.Text.Contains("hidden") || r.Text.Contains("gone\n"));
        // Parentheses are not a delimiter by default, so (aside) stays inside spoken text.
        Assert.Contains("(aside)", runs.Where(r => r.Class == TextClass.Spoken).Select(r => r.Text).First(t => t.Contains("aside")));
        Assert.All(doc.Blocks[0].Runs, r => Assert.Equal(TextClass.Heading, r.Class));

        // Looks and colours
        Assert.Equal(RunStyle.Bold, Text("bold").Style);
        Assert.Equal(RunStyle.Italic, Text("it").Style);
        Assert.Equal(RunStyle.Underline, Text("under").Style);
        Assert.Equal(RunStyle.Strike, Text("gone").Style);
        Assert.Equal(RunStyle.Highlight, Text("lit").Style);
        // Inside backticks the asterisk is not read as markup, so the code run keeps co*de whole.
        Assert.Equal(RunStyle.Code, Text("co*de").Style);
        Assert.Equal("red", Text("red").Color);
        Assert.Equal("#FF8800", Text("hex").Color);

        // Cues
        var cues = runs.Where(r => r.IsCue).ToList();
        Assert.Equal([CueKind.Pause, CueKind.Pause, CueKind.Stop, CueKind.Speed, CueKind.Mark], cues.Select(c => c.Cue));
        // A bare [pause] has no value and gives NaN; [pause 3] gives 3, and [speed 120%] gives 120
        // without the percent sign.
        Assert.True(double.IsNaN(cues[0].CueValue));
        Assert.Equal(3, cues[1].CueValue);
        Assert.Equal(120, cues[3].CueValue);
        Assert.Equal("Price", cues[4].CueName);
        Assert.Equal(TextClass.Cue, cues[4].Class);
        // The mark records its name, the block it sits in (the paragraph at index 2) and its
        // offset in the markup.
        Assert.Equal(("Price", 2, Everything.IndexOf("[mark")), (doc.Marks[0].Name, doc.Marks[0].Block, doc.Marks[0].Source));

        // Escapes: the mark character stays, mapped to its place after the backslash
        var plain = runs.Single(r => r.Text.Contains("[not]"));
        Assert.Contains("*plain*", plain.Text);
        // SourceMap gives each character of a run its markup offset: the [ of [not] maps to one
        // past the backslash before it.
        Assert.Equal(Everything.IndexOf("\\[") + 1, plain.SourceMap[plain.Text.IndexOf('[')]);

        // Lists
        Assert.Equal([("•", 0), ("•", 1), ("1.", 0)], doc.Blocks.Skip(3).Take(3).Select(b => (b.Bullet!, b.Level)));

        // Words: spoken only (no struck, directions, notes, speaker or headings), each pointing back into the markup
        Assert.Equal(["Hi", "bold", "it", "under", "lit", "co*de", "red", "hex.", "Go", "[not]", "*plain*", "(aside)",
                      "end", "one", "two", "first", "Last"], doc.Words.Select(w => w.Text));
        // For every word, its block, run and offset lead through SourceMap back to the same markup
        // offset as the word's Source.
        Assert.All(doc.Words, w => Assert.Equal(w.Source, doc.Blocks[w.Block].Runs[w.Run].SourceMap[w.Offset]));
        // Only words with no markup around or inside them can be compared directly with the raw
        // text.
        Assert.All(doc.Words.Where(w => w.Text is "Hi" or "Go" or "end" or "first" or "Last"),
            w => Assert.Equal(w.Text, Everything.Substring(w.Source, w.Length)));
        // AllWords also counts the words that are not spoken, here more than eight of them.
        Assert.True(doc.AllWords > doc.SpokenWords + 8);
        // The paragraph's source range must cover its speaker label.
        Assert.InRange(Everything.IndexOf("JOE"), talk.Source, talk.SourceEnd);
    }

    [Fact]
    public void UserRulesGiveKindsAndCuesStayCues()
    {
        var options = new MarkupOptions();
        var original = options.Clone();
        // The options are changed after Clone, and the next assert shows the clone kept its own
        // delimiter rules.
        options.Delimiters.Single(d => d.Open == "(").Enabled = true;
        options.Delimiters.Single(d => d.Open == "[").Class = TextClass.Spoken;
        options.Delimiters.Single(d => d.Open == "{{").Enabled = false;
        options.Delimiters.Add(new DelimiterRule { Open = "((", Close = "))", Class = TextClass.DirectorNote });
        options.LineRules.Add(new LineRule { Prefix = "CAMERA:", Class = TextClass.DirectorNote });
        options.LineRules.Add(new LineRule { Prefix = "%", Class = TextClass.Credit, Enabled = false });
        Assert.False(original.Delimiters.Single(d => d.Open == "(").Enabled);

        var doc = MarkupParser.Parse("CAMERA: wide\nSay (aside) ((wave)) [smile] [pause 2] {{kept}}\n% off", options);
        var runs = Runs(doc);
        // The CAMERA: line rule claims the line, so no speaker is read from it, and its
        // DirectorNote class comes out as Direction in the run.
        Assert.Null(doc.Blocks[0].Speaker);
        Assert.Equal(TextClass.Direction, runs[0].Class);
        Assert.Equal("CAMERA: wide\n", runs[0].Text);
        Assert.Equal(TextClass.Parenthetical, runs.Single(r => r.Text == "(aside)").Class);
        // The new (( )) delimiter with DirectorNote class also gives Direction, and its brackets
        // are not in the run text.
        Assert.Equal(TextClass.Direction, runs.Single(r => r.Text == "wave").Class);
        Assert.Contains("[smile]", runs.Single(r => r.Text.Contains("smile")).Text);
        // With [ set to Spoken, [smile] stays as spoken text with its brackets, yet [pause 2] is
        // still read as a cue.
        Assert.Equal(TextClass.Spoken, runs.Single(r => r.Text.Contains("smile")).Class);
        Assert.Equal((CueKind.Pause, 2.0), runs.Where(r => r.IsCue).Select(r => (r.Cue, r.CueValue)).Single());
        // {{ is disabled, so {{kept}} is an ordinary word, and the disabled % rule likewise leaves
        // off as a spoken word.
        Assert.Contains(doc.Words, w => w.Text == "{{kept}}");
        Assert.Contains(doc.Words, w => w.Text == "off");

        options.SpeakerLabels = false;
        // With speaker labels off, JOE: is read as spoken text.
        Assert.Equal(TextClass.Spoken, Runs(MarkupParser.Parse("JOE: hi", options))[0].Class);
    }

    [Theory]
    [InlineData(true, "one\ntwo")]
    [InlineData(false, "one two")]
    public void LineBreaksAreKeptOrJoined(bool keep, string expected)
    {
        // CRLF line ends are accepted: a blank line starts a new block, while a single break is
        // kept as \n or replaced by a space.
        var doc = MarkupParser.Parse("one\r\ntwo\r\n\r\nthree", new MarkupOptions { KeepLineBreaks = keep });
        Assert.Equal([expected, "three"], doc.Blocks.Select(b => string.Concat(b.Runs.Select(r => r.Text))));
        // Word offsets count the \r characters: one is at 0, two at 5 after one\r\n, and three at
        // 12 after two more line ends.
        Assert.Equal([0, 5, 12], doc.Words.Select(w => w.Source));
    }

    [Theory]
    [InlineData("3:00", 180)]
    [InlineData("90", 90)]
    [InlineData("2m30s", 150)]
    [InlineData("1:02:03", 3723)]
    [InlineData("1h 5m", 3900)]
    [InlineData(" 45s ", 45)]
    public void ReadingTimeParsesAndRoundTripsAClock(string text, double seconds)
    {
        // The second check formats the seconds with Clock and parses the result back, so 3723
        // becomes 1:02:03 and returns as 1 h 2 m 3 s.
        Assert.Equal(seconds, ReadingTime.ParseClock(text));
        Assert.Equal(seconds, ReadingTime.ParseClock(ReadingTime.Clock(seconds)));
    }

    /// <summary>
    /// Blank, wordy and mixed-up text is refused, as are a seconds field of 75 and a zero clock,
    /// each giving null rather than a number.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("   ")]
    [InlineData("soon")]
    [InlineData("3:75")]
    [InlineData("2x30")]
    [InlineData("0:00")]
    public void ReadingTimeRefusesEmptyOrGarbledClocks(string text) => Assert.Null(ReadingTime.ParseClock(text));

    [Fact]
    public void ReadingTimeFormatsAndCounts()
    {
        // Clock rounds to whole seconds, so 4.6 becomes 0:05, and adds an hour field only past an
        // hour.
        Assert.Equal(["0:05", "2:30", "1:02:03"], new[] { 4.6, 150, 3723 }.Select(ReadingTime.Clock));
        Assert.Equal(130, ReadingTime.Seconds(300, 150, 10));
    }
}
