using System.Globalization ;
using System.Net.Http ;
using System.Reflection ;
using System.Text ;
using System.Text.Json ;
using BrameMex.AppKit.Util ;

namespace BrameMex.AppKit.Setup;

// Microsoft's release index, and nothing but it.
//
// https://builds.dotnet.microsoft.com/dotnet/release-metadata/releases-index.json is Microsoft's own
// record of what is current in each .NET release, the latest runtime in it and the date a release
// stops getting fixes.
//
// The program knows only the version of its own .NET. The matching row here says whether a newer
// patch exists and when support ends. A copy of the index is built into the program, and a cached
// copy is refreshed from Microsoft at most once a day.
public static class DotNetReleases
    {
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromDays (1) ;

    public const string IndexUrl =
        "https://builds.dotnet.microsoft.com/dotnet/release-metadata/releases-index.json" ;

    // Opens Windows Update at Settings > Windows Update, which installs .NET fixes when updates for
    // other Microsoft products are turned on.
    public const string WindowsUpdatePage = "ms-settings:windowsupdate" ;

    // Microsoft's download page, offered when the running .NET is no longer supported.
    public const string DownloadPage = "https://dotnet.microsoft.com/download/dotnet" ;

    public static string CachePath => AppKitPaths.Sub ("dotnet releases-index.json") ;

    // A preview or release candidate contains a dash and is not a release yet, so it gives no version
    // to compare with.
    public static Version ParseVersion (string text)
        {
        // This rejects text such as "10.0.0-rc.1" before TryParse sees it, since TryParse would
        // reject it anyway and a prerelease must never compare as a release.
        if ( text.Contains ('-') )
            return null ;                       // a preview, a release candidate: not a release yet

        return Version.TryParse (text, out var version) ? version : null ;
        }

    // The end-of-support date is a date only, with no time and no zone; one that does not parse is
    // left empty rather than throwing.
    public static List<DotNetChannel> Parse (string json)
        {
        using var document = JsonDocument.Parse (json) ;
        var channels = new List<DotNetChannel> () ;

        foreach ( var release in document.RootElement.GetProperty ("releases-index").EnumerateArray () )
            {
            // A missing or non-string property gives an empty string rather than null, so every
            // text field of a DotNetChannel is non-null.
            static string Text (JsonElement element, string name) =>
                element.TryGetProperty (name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString ()
                    : "" ;

            var eolDate = Text (release, "eol-date") ;
            DateTime? end = DateTime.TryParseExact (
                    eolDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
                ? date
                : null ;

            // Only a JSON true counts; a missing property or the string "true" is taken as false.
            var security = release.TryGetProperty ("security", out var flag)
                && flag.ValueKind == JsonValueKind.True ;

            channels.Add (new DotNetChannel (
                Text (release, "channel-version"),
                Text (release, "latest-runtime"),
                security,
                Text (release, "support-phase"),
                end,
                Text (release, "release-type"))) ;
            }

        return channels ;
        }

    // The copy of the index built into the program as a resource.
    public static List<DotNetChannel> BuiltIn ( )
        {
        // If the resource is missing, the stream is null and this throws, since nothing else is
        // left to fall back to.
        using var stream = typeof (DotNetReleases).Assembly.GetManifestResourceStream ("releases-index.json") ;
        using var reader = new StreamReader (stream) ;
        return Parse (reader.ReadToEnd ()) ;
        }

    // A test index named by the environment if there is one, then the cache (newer than the copy that
    // shipped), otherwise the copy built into the program. Also says which of them was read.
    public static ( List<DotNetChannel> Channels, string Source ) Best ( )
        {
        var test = Environment.GetEnvironmentVariable ("BRAMEMEX_DOTNET_INDEX") ;

        // The test index is read outside the try, so a malformed test file throws rather than
        // falling back.
        if ( !String.IsNullOrEmpty (test) && File.Exists (test) )
            return ( Parse (File.ReadAllText (test)), "test index " + test ) ;

        // A cache that cannot be read or parsed is skipped without notice, and the built-in copy
        // is used in its place.
        try
            {
            if ( File.Exists (CachePath) )
                return ( Parse (File.ReadAllText (CachePath)), $"Microsoft's release index, read {File.GetLastWriteTime (CachePath):yyyy-MM-dd HH:mm}" ) ;
            }
        catch (Exception x) when ( x is IOException or JsonException or KeyNotFoundException or InvalidOperationException )
            {
            }

        return ( BuiltIn (), "the copy of Microsoft's release index built into this version" ) ;
        }

    /// <summary>
    /// This uses local time on both sides, so a change of clock or zone can make a refresh come
    /// early or late.
    /// </summary>
    public static bool Stale ( ) =>
        !File.Exists (CachePath) || DateTime.Now - File.GetLastWriteTime (CachePath) > RefreshEvery ;

    // Downloads the index again when the cached copy is missing or older than RefreshEvery. Returns
    // whether a new copy was written.
    public static async Task<bool> RefreshIfStale (CancellationToken ct = default)
        {
        if ( !Stale () )
            return false ;

        // Any failure here reaches the caller, and the old cache, if there is one, is kept as it
        // was.
        var current = await Downloads.Downloader.GetText (IndexUrl, ct) ;

        // Check before keeping: a page that downloads but will not parse must not become the
        // thing every later page is answered from, quietly, every day.
        if ( Parse (current).Count == 0 )
            throw new InvalidDataException ("Microsoft's release index has no versions in it") ;

        Directory.CreateDirectory (Path.GetDirectoryName (CachePath)) ;
        // Writing to a side file and moving it over the cache means a failed or cancelled write
        // never leaves a half-written cache for Best to read.
        var part = CachePath + ".part" ;
        await File.WriteAllTextAsync (part, current, ct) ;
        // The move also sets the cache's write time, which Stale and Best both read as the time
        // the index was fetched.
        File.Move (part, CachePath, overwrite: true) ;
        return true ;
        }

    // Compares the running .NET with its row in the index: past end of support, a newer patch
    // available, or current.
    public static SetupItem Check (Version runtime, DateTime today,
        List<DotNetChannel> channels, string source, string nextStep)
        {
        var channel = $"{runtime.Major}.{runtime.Minor}" ;
        var name = $".NET {runtime.Major}" ;
        var build = $"{runtime.Major}.{runtime.Minor}.{runtime.Build}" ;

        // Rows are matched by the exact "major.minor" text, so a runtime of 10.0.3 finds the row
        // whose channel-version is "10.0"; a row written "10" would not match and the runtime
        // would be reported as unlisted.
        var row = channels.FirstOrDefault (x => x.Channel == channel) ;

        if ( row is null )
            return new SetupItem (
                "dotnet", SetupGroup.Updates, SetupStatus.Info,
                ".NET " + build,
                $"Microsoft's release index ({source}) does not list .NET {channel}, "
                    + "so this program cannot tell whether it is current.") ;

        var ended = row.EndOfSupport?.ToString ("yyyy-MM-dd") ?? "" ;

        // Support is taken as ended only on the day after the listed date, and the time of day is
        // ignored on both sides.
        if ( row.EndOfSupport is DateTime dated && today.Date > dated.Date )
            return new SetupItem ("dotnet", SetupGroup.Updates, SetupStatus.OutOfDate,
                $"{name} stopped getting security fixes on {ended}",
                "This program runs on .NET " + build
                    + ", which Microsoft no longer fixes. " + nextStep,
                new SetupFix ("Open the .NET download page", DownloadPage))
                { NoticeKey = "dotnet-eol:" + channel } ;

        // Compared as three numbers, major, minor and patch of the running runtime.
        Version latest = row.LatestVersion, installed = new (runtime.Major, runtime.Minor, Math.Max (0, runtime.Build)) ;

        // A latest-runtime that is missing or is a preview parses to null, and then no patch is
        // reported.
        if ( latest is not null && latest > installed )
            return new SetupItem ("dotnet", SetupGroup.Updates, SetupStatus.OutOfDate,
                $".NET {build}: Microsoft's latest is {row.LatestRuntime}"
                    + (row.Security ? ", with security fixes" : ""),
                "Windows Update installs .NET fixes when "
                    + "\"Receive updates for other Microsoft products\" is on "
                    + "(Windows Update > Advanced options). "
                    + "Open Windows Update and check for updates. From " + source + ".",
                new SetupFix ("Open Windows Update", WindowsUpdatePage))
                { NoticeKey = "dotnet-patch:" + row.LatestRuntime } ;

        // A date already past was handled above, so this is true only from 90 days before the end
        // up to the end date itself.
        var soon = row.EndOfSupport is DateTime date && date - today <= TimeSpan.FromDays (90) ;
        var support = soon ? " " + nextStep : "" ;

        return new SetupItem ("dotnet", SetupGroup.Updates, SetupStatus.Ready,
            $".NET {build}, the latest {channel} release",
            $"Windows Update keeps it patched. Microsoft supports {name}"
                + $" until {(ended.Length > 0 ? ended : "a date not yet set")}."
                + $"{support} From {source}.") ;
        }
    }
