/*
 * Checks a shared running program from its start: the welcome script, typed markup changing the
 * preview picture, and play with its pause and stop cues. It also covers opening, saving and
 * exporting files, a Windows-1252 file, PDF printing through the program's own classes, an output
 * window, and jumps by section, mark and source position. Most steps go through Prompter's pipe
 * commands, whose replies carry the status values the assertions read. Since one program serves
 * all tests, each loads its own text or puts back what it changes.
 */
using System.Text.Json;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Services;
using UglyToad.PdfPig;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>The program starts with its welcome script; the editor, preview, files, outputs and prompting work.</summary>
[Collection("App")]
public sealed class ScriptTests(ScriptTests.Running p) : IClassFixture<ScriptTests.Running>
{
    public sealed class Running : Prompter
    {
        public JsonElement AtStart { get; }
        /// <summary>
        /// The status is taken right after the start, before any test replaces the text, so the
        /// welcome script can be checked whatever the test order.
        /// </summary>
        public Running() { Start(); AtStart = Send("status"); }
    }

    /// <summary>
    /// Two headings, one [mark], a [pause 2] and a [stop], plus a speaker, a [smile] direction and
    /// a {{ }} note; the export test expects the direction and the note to be kept out of the
    /// spoken text.
    /// </summary>
    private const string Script = "# One\nHello there, this is the first part.\n\n[pause 2]\n\nMore words here to read.\n\n" +
                                  "# Two\nJOE: [smile] The second part {{check the price}} goes on.\n\n[mark Price] Now [stop] the end.";

    /// <summary>
    /// Reads the first four bytes as characters and compares them with the PNG signature.
    /// </summary>
    private static void Png(string file) => Assert.Equal("\x89PNG", new string(File.ReadAllBytes(file)[..4].Select(b => (char)b).ToArray()));

    [Fact]
    public void StartsWithTheWelcomeScriptAndTypedMarkupChangesThePreview()
    {
        Assert.StartsWith("BrameMex Teleprompter ", p.Send("ping").GetString());
        Assert.Equal("Welcome", p.AtStart.GetProperty("title").GetString());
        Assert.True(p.AtStart.GetProperty("spoken").GetInt32() > 50 && p.AtStart.GetProperty("sections").GetInt32() > 1, p.AtStart.ToString());
        p.Send("text " + Prompter.B64("A line of words."));
        string before = Path.Combine(p.Dir, "before.png"), after = Path.Combine(p.Dir, "after.png");
        // A plain line's picture is taken first so it can be compared with the marked-up script's
        // picture.
        p.Send("previewpicture " + before);
        var status = p.Send("text " + Prompter.B64(Script));
        Assert.Equal(2, status.GetProperty("sections").GetInt32());
        Assert.Equal(1, status.GetProperty("marks").GetInt32());
        // Text typed over the pipe counts as an unsaved change.
        Assert.True(status.GetProperty("dirty").GetBoolean());
        p.Send("previewpicture " + after);
        Png(before);
        Png(after);
        Assert.NotEqual(File.ReadAllBytes(before), File.ReadAllBytes(after));
    }

    [Fact]
    public void PlayScrollsAndThePauseAndStopCuesAct()
    {
        p.Send("text " + Prompter.B64(Script));
        p.Send("goto top");
        Assert.True(p.Send("do Play").GetProperty("playing").GetBoolean());
        bool held = false;
        JsonElement pos = default;
        // Up to 200 rounds of frames 15; held records whether any round showed a hold from [pause
        // 2], and the loop ends once [stop] stops play.
        for (int i = 0; i < 200; i++)
        {
            pos = p.Send("frames 15");
            held |= pos.GetProperty("hold").GetDouble() > 0;
            if (!pos.GetProperty("playing").GetBoolean()) break;
        }
        Assert.True(held, "the [pause 2] never held");
        Assert.False(pos.GetProperty("playing").GetBoolean(), "the [stop] did not stop: " + pos);
        // The offset must have moved before the stop came.
        Assert.True(pos.GetProperty("offset").GetDouble() > 0);
        Assert.Contains("[stop]", p.Send("status").GetProperty("status").GetString());
    }

    [Fact]
    public void OpensSavesAndExportsAFile()
    {
        var file = Path.Combine(p.Dir, "script one.md");
        File.WriteAllText(file, Script);
        var opened = p.Send("open " + file);
        Assert.Equal(file, opened.GetProperty("file").GetString());
        // The title is the file name without its extension.
        Assert.Equal("script one", opened.GetProperty("title").GetString());
        Assert.False(opened.GetProperty("dirty").GetBoolean());

        var copy = Path.Combine(p.Dir, "copy.md");
        p.Send("save " + copy);
        // Saving under a new name writes the text unchanged and makes the copy the current file.
        Assert.Equal(Script, File.ReadAllText(copy));
        Assert.Equal(copy, p.Send("status").GetProperty("file").GetString());

        string spoken = Path.Combine(p.Dir, "spoken.txt"), shown = Path.Combine(p.Dir, "shown.txt");
        p.Send($"export spoken {spoken}");
        Assert.Contains("The second part", File.ReadAllText(spoken));
        // Spoken text leaves out both the note and the direction.
        Assert.DoesNotContain("check the price", File.ReadAllText(spoken));
        Assert.DoesNotContain("smile", File.ReadAllText(spoken));
        // Shown is what the prompter's filters let through: directions are hidden until shown.
        p.Send($"export shown {shown}");
        Assert.Contains("# Two", File.ReadAllText(shown));
        Assert.DoesNotContain("smile", File.ReadAllText(shown));
        p.Send("filter prompter direction show");
        p.Send($"export shown {shown}");
        // Hidden again before the assert, so a failure cannot leave the shared program showing
        // directions.
        p.Send("filter prompter direction hide");
        Assert.Contains("smile", File.ReadAllText(shown));
        // Reply rather than Send, because a failed open is the expected answer here.
        Assert.False(p.Reply("open " + Path.Combine(p.Dir, "none.md")).GetProperty("ok").GetBoolean());
    }

    [Fact]
    public void AWindows1252TextFileOpensAndSavesAsWritten()
    {
        string file = Path.Combine(p.Dir, "cafe.txt"), saved = Path.Combine(p.Dir, "cafe_saved.txt");
        // Code page 1252 is only available once this provider is registered.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        File.WriteAllBytes(file, System.Text.Encoding.GetEncoding(1252).GetBytes("Café “quoted”\n"));
        p.Send("open " + file);
        p.Send("save " + saved);
        // The throwing UTF-8 decoder makes the test fail unless the saved copy is valid UTF-8
        // holding the same characters.
        Assert.Equal("Café “quoted”\n", File.ReadAllText(saved, new System.Text.UTF8Encoding(false, true)));
    }

    [Fact]
    public void PrintsTheScriptToPdf()
    {
        // Print has no pipe command: the program's own PrintScript, on the document its parser makes.
        var doc = MarkupParser.Parse(Script, new MarkupOptions());
        // Build gets the font name and the title, and the PDF carries that title in its
        // information.
        using var pdf = PdfDocument.Open(PrintScript.Build(doc, "DejaVu Sans", "Cues"));
        var text = string.Concat(pdf.GetPages().Select(page => page.Text));
        Assert.Equal("Cues", pdf.Information.Title);
        Assert.Contains("The second part", text);
        Assert.Contains("Two", text);
    }

    [Fact]
    public void AnOutputWindowOpensOnADisplay()
    {
        var outputs = p.Send("output open 0");
        try
        {
            // The first output is open and placed on a named display.
            Assert.True(outputs[0].GetProperty("open").GetBoolean());
            Assert.False(string.IsNullOrEmpty(outputs[0].GetProperty("placement").GetProperty("display").GetString()));
            Assert.Equal(1, p.Send("status").GetProperty("outputs").GetInt32());
            Assert.Contains(p.Send("windows").EnumerateArray(), w => w.GetString()!.Contains("Prompter 1"));
        }
        finally { p.Send("output close 0"); }
        Assert.False(p.Send("outputs")[0].GetProperty("open").GetBoolean());
    }

    [Fact]
    public void SectionsMarksAndSourceJump()
    {
        p.Send("text " + Prompter.B64(Script));
        Assert.Equal(1, p.Send("goto section 1").GetProperty("section").GetInt32());
        // Section numbers count from 0, so the second heading is section 1.
        Assert.Equal(0, p.Send("goto section 0").GetProperty("section").GetInt32());
        var mark = p.Send("goto mark 1");
        Assert.Equal(1, mark.GetProperty("section").GetInt32());
        // The [mark] sits in section 1, further down than that section's start.
        Assert.True(mark.GetProperty("offset").GetDouble() > p.Send("goto section 1").GetProperty("offset").GetDouble());
        // The source position is a character index into the text; here it points at More, the
        // first word after the pause.
        var word = p.Send("goto source " + Script.IndexOf("More", StringComparison.Ordinal));
        Assert.Equal(0, word.GetProperty("section").GetInt32());
        Assert.Equal(7, word.GetProperty("wordAt").GetInt32()); // "Hello there, this is the first part." is words 0-6
        Assert.Equal(0, p.Send("goto top").GetProperty("offset").GetDouble());
    }
}
