/*
 * Checks how the setup kit judges the running .NET runtime against a releases index. Each case
 * writes a JSON index to a temp file and names that file through BRAMEMEX_DOTNET_INDEX. Best loads
 * the index, and Check then judges a given runtime version on a given day. The class sits in the
 * collection whose tests run alone, because the variable is process-wide. It is cleared again in
 * finally.
 */
using Xunit;
using BrameMex.AppKit.Setup;

namespace BrameMex.Tests.AppKit;

[Collection("AppKit environment")]
public sealed class DotNetReleasesTests
{
    /// <summary>
    /// The index has three channels. 11.0 is a preview. 10.0 and 8.0 are active lts channels, each
    /// with a latest runtime and an eol-date.
    /// </summary>
    private const string Index = """
        { "releases-index": [
          { "channel-version": "11.0", "latest-runtime": "11.0.0-preview.3.26207.106", "security": false,
            "support-phase": "preview", "release-type": "sts" },
          { "channel-version": "10.0", "latest-runtime": "10.0.6", "security": true,
            "support-phase": "active", "eol-date": "2028-11-14", "release-type": "lts" },
          { "channel-version": "8.0", "latest-runtime": "8.0.26", "security": true,
            "support-phase": "active", "eol-date": "2026-11-10", "release-type": "lts" } ] }
        """;

    /// <summary>
    /// 8.0.26 is already 8.0's latest, so only its eol-date decides. The day after gives OutOfDate
    /// with the download page, and the eol-date itself is still Ready. 10.0.3 is behind 10.0.6, so
    /// it is OutOfDate with the update page. 11.0.0 stays Ready against a preview build. 12.0.1 has
    /// no channel in the index and gives Info with no fix.
    /// </summary>
    [Theory]
    [InlineData("8.0.26", "2026-11-11", SetupStatus.OutOfDate, "stopped getting security fixes on 2026-11-10", DotNetReleases.DownloadPage)]
    [InlineData("8.0.26", "2026-11-10", SetupStatus.Ready, "the latest 8.0 release", null)]     // the last day is still supported
    [InlineData("10.0.3", "2026-11-11", SetupStatus.OutOfDate, "Microsoft's latest is 10.0.6, with security fixes", DotNetReleases.WindowsUpdatePage)]
    [InlineData("10.0.6", "2026-11-11", SetupStatus.Ready, "the latest 10.0 release", null)]
    [InlineData("11.0.0", "2026-11-11", SetupStatus.Ready, "the latest 11.0 release", null)]    // a preview is no newer patch
    [InlineData("12.0.1", "2026-11-11", SetupStatus.Info, ".NET 12.0.1", null)]                 // a channel the index lacks
    public void Check_says_whether_the_running_NET_is_past_support_has_a_newer_patch_or_is_current(
        string runtime, string today, SetupStatus status, string title, string? fix)
    {
        // A Guid in the name keeps each case's file apart.
        var file = Path.Combine(Path.GetTempPath(), $"bmx-releases-{Guid.NewGuid():N}.json");
        File.WriteAllText(file, Index);
        Environment.SetEnvironmentVariable("BRAMEMEX_DOTNET_INDEX", file);
        try
        {
            var (channels, source) = DotNetReleases.Best();
            // The source names the file, which shows the variable's index was used rather than the
            // built-in one.
            Assert.Equal("test index " + file, source);
            var item = DotNetReleases.Check(Version.Parse(runtime), DateTime.Parse(today), channels, source, "Next.");
            // Status and fix URI are compared as one tuple. A missing Fix compares as a null URI.
            Assert.Equal((status, fix), (item.Status, item.Fix?.Uri));
            Assert.Contains(title, item.Title);
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRAMEMEX_DOTNET_INDEX", null);
            File.Delete(file);
        }
    }

    [Fact]
    public void The_index_built_into_the_kit_is_found_and_read()
        => Assert.Contains(DotNetReleases.BuiltIn(), c => c.Channel == "10.0" && c.LatestVersion is not null);

    [Fact]
    public void Every_setup_group_lands_in_one_the_setup_check_window_lists()
    {
        SetupGroup[] shown = [SetupGroup.Required, SetupGroup.Maintenance, SetupGroup.Optional, SetupGroup.Info];
        // Every SetupGroup value must be one of the four groups the window shows.
        Assert.All(Enum.GetValues<SetupGroup>(), g => Assert.Contains(g, shown));
    }
}
