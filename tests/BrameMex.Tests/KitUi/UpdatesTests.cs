/*
 * Checks the update pieces without an installed copy. WhatsNew reads release notes from the
 * shipped JSON file and from a temporary one. Updater reports a plain run as not installed through
 * every call. The main view model hands a feed typed into settings to the updater when a check
 * runs.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using BrameMex.AppKit.Updates;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;
using Xunit;

namespace BrameMex.Tests.KitUi;

public class UpdatesTests
{
    /// <summary>The repository's top folder, found from this source file.</summary>
    internal static string Root([CallerFilePath] string here = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", "..", ".."));

    [Fact]
    public void WhatsNewReadsTheShippedFileAndAMissingFileIsEmpty()
    {
        var shipped = WhatsNew.Load(Path.Combine(Root(), "BrameMex.Teleprompter", "src", WhatsNew.FileName));
        Assert.NotEmpty(shipped);
        Assert.All(shipped, e => { Assert.NotEmpty(e.Version); Assert.NotEmpty(e.Date); Assert.NotEmpty(e.Items); });

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        // The second entry has an empty date and no items, yet the loader still returns it in file
        // order, so only the shipped file is held to non-empty fields.
        File.WriteAllText(file, """[{"version":"2.0.0","date":"2027-01-05","items":["One","Two"]},{"version":"1.9.0","date":"","items":[]}]""");
        try
        {
            var entries = WhatsNew.Load(file);
            Assert.Equal(["2.0.0", "1.9.0"], entries.Select(e => e.Version));
            Assert.Equal(["One", "Two"], entries[0].Items);
        }
        finally { File.Delete(file); }
        // The file has been deleted by now, so this checks that a missing file gives an empty list
        // rather than an exception.
        Assert.Empty(WhatsNew.Load(file));
    }

    [Fact]
    public async Task APlainRunIsNotInstalledAndSaysSo()
    {
        var lines = new List<string>();
        // The temporary folder is passed as the feed, and lines.Add collects the updater's
        // messages.
        var updater = new Updater(Path.GetTempPath(), lines.Add);
        Assert.False(updater.IsInstalled);
        Assert.Equal(UpdateOutcome.NotInstalled, await updater.CheckNow());
        Assert.False(updater.ReadyToApply);
        Assert.NotNull(updater.WhyNoRestart());
        Assert.False(updater.ApplyOnExit(restart: false));
        Assert.Contains("not installed", updater.Text);
        var described = JsonSerializer.SerializeToElement(updater.Describe());
        Assert.False(described.GetProperty("installed").GetBoolean());
        Assert.Equal(Path.GetTempPath(), described.GetProperty("feed").GetString());
        // A blank feed falls back to DefaultFeed, and a null message callback is accepted.
        Assert.Equal(Updater.DefaultFeed, new Updater(" ", null).Feed);
    }

    [Fact]
    public async Task AFeedTypedIntoSettingsIsTheOneTheNextCheckReads()
    {
        // Settings are pointed at a new random file so this test reads and writes no other
        // settings file.
        PrompterSettings.FilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
        using var vm = new MainViewModel(new PrompterSettings { UpdateFeed = "/no/such/feed" });
        Assert.Equal("/no/such/feed", vm.Updater.Feed);
        // What Settings > "Where new versions come from" does as it is typed into.
        vm.Settings.UpdateFeed = "/the/typed/feed";
        // The updater was built with the first feed; running the check is what carries the typed
        // value across to it.
        await vm.CheckForUpdatesNow();
        Assert.Equal("/the/typed/feed", vm.Updater.Feed);
    }
}
