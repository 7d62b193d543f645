using System.Diagnostics;
using System.Text.Json.Nodes;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>The main window's menus and its close question, used with the mouse and keys (xdotool).</summary>
[Collection("App")]
public sealed class WindowTests
{
    /// <summary>The main window at the top left, 1200 by 800, with no first-run window over it, so its menus are where a click expects them.</summary>
    private sealed class OnScreen : Prompter
    {
        protected override JsonObject Settings()
        {
            var s = base.Settings();
            s["MainLeft"] = 0; s["MainTop"] = 0; s["MainWidth"] = 1200; s["MainHeight"] = 800;
            s["SetupChecklistDone"] = 1000; s["LastSeenVersion"] = "1.0.0";
            return s;
        }

        public string Xdo(params string[] args)
        {
            var start = new ProcessStartInfo("xdotool") { RedirectStandardOutput = true };
            foreach (var a in args) start.ArgumentList.Add(a);
            using var process = Process.Start(start)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Thread.Sleep(500);
            return output.Trim();
        }

        public string Window(string name) => Xdo("search", "--name", name).Split('\n')[0];

        /// <summary>A click at a point of the main window: a menu, then one of its items.</summary>
        public void Click(int x, int y) => Xdo("mousemove", "--window", Window(" - BrameMex Teleprompter$"), x.ToString(), y.ToString(), "click", "1");
    }

    [Fact]
    public void ClosingWithUnsavedChangesAsksAndYesSavesAndEnds()
    {
        using var p = new OnScreen();
        string file = Path.Combine(p.Dir, "yes.md");
        File.WriteAllText(file, "# Yes\n\nHello there.\n");
        p.Start();
        p.Send("open " + file);
        p.Click(480, 700);
        p.Xdo("key", "ctrl+End");
        p.Xdo("type", "More words.");
        Assert.True(p.Send("status").GetProperty("dirty").GetBoolean());
        p.Click(25, 12);
        p.Click(54, 403);
        // File > Exit asks; Yes is the answer the box starts on.
        var box = p.Window("^BrameMex Teleprompter$");
        Assert.NotEmpty(box);
        p.Xdo("mousemove", "--window", box, "5", "5");
        p.Xdo("key", "space");
        Assert.True(p.Exited(15000), "the program did not end after Yes");
        Assert.Equal("# Yes\n\nHello there.\nMore words.", File.ReadAllText(file));
        Assert.Contains("BrameMex Teleprompter closed", p.Log());
    }

    [Fact]
    public void ReloadAfterSaveAsReadsTheSavedFile()
    {
        using var p = new OnScreen();
        string html = Path.Combine(p.Dir, "reload.html"), saved = Path.Combine(p.Dir, "reload_saved.md");
        File.WriteAllText(html, "<h1>From the page</h1><p>The imported words.</p>");
        p.Start();
        p.Send("open " + html);
        p.Send("save " + saved);
        File.WriteAllText(saved, "# Changed\n\nNew words on disk.\n");
        p.Click(25, 12);
        p.Click(105, 157);
        Assert.Equal(saved, p.Send("status").GetProperty("file").GetString());
        p.Send("export spoken " + Path.Combine(p.Dir, "spoken.txt"));
        Assert.Equal("New words on disk.", File.ReadAllText(Path.Combine(p.Dir, "spoken.txt")).Trim());
    }

    [Fact]
    public void TheManualOpensAtTheVoiceFollowChapter()
    {
        using var p = new OnScreen();
        // The desktop's opener, here one that writes down what it is handed.
        string bin = Path.Combine(p.Dir, "bin"), opened = Path.Combine(p.Dir, "opened.txt");
        Directory.CreateDirectory(bin);
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" >> '{opened}'\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        p.Env["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
        p.Start();
        // Help > Voice follow in the manual.
        p.Click(323, 15);
        p.Click(419, 156);
        p.Until("ping", _ => File.Exists(opened), 10);
        var url = new Uri(File.ReadAllText(opened).Trim());
        Assert.Equal("#ch10", url.Fragment);
        Assert.Contains("<h2 id=\"ch10\">10. Voice follow", File.ReadAllText(url.LocalPath));
    }

    [Fact]
    public void BackToTheDefaultsShowsTheOptionsItSets()
    {
        using var p = new OnScreen();
        p.Start();
        p.Send("show markup");
        var rules = p.Window("^Markup rules$");
        // Keep single line breaks off, Back to the defaults, the box off again by hand, then OK.
        foreach (var (x, y) in new[] { (47, 462), (453, 724), (47, 462), (581, 724) })
            p.Xdo("mousemove", "--window", rules, x.ToString(), y.ToString(), "click", "1");
        Assert.False(p.Send("markup").GetProperty("KeepLineBreaks").GetBoolean());
    }

    [Fact]
    public void AKeyBoundWithABackslashActsWhenPressed()
    {
        using var p = new OnScreen();
        p.Start();
        p.Send(@"bind ToEnd Ctrl+\");
        p.Click(950, 150);
        p.Xdo("key", "ctrl+backslash");
        Assert.Equal(@"Ctrl+\ -> ToEnd", p.Send("status").GetProperty("hotkey").GetString());
    }
}
