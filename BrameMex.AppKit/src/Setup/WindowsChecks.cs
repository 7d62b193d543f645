/*
 * Builds two setup rows from registry values: one says whether Windows Update also brings patches
 * for other products, which is how .NET fixes arrive, and one says whether the running Windows
 * build is still serviced. MicrosoftUpdate reads a policy value and a settings value and lets the
 * policy decide when it exists. Windows looks the build up in a fixed table of servicing end
 * dates, picks the business or the Home and Pro column from the edition, and compares the result
 * with the date it is given. The two methods share no state, so they can be called in any order.
 */
using System.Globalization ;
using System.Runtime.Versioning ;
using Microsoft.Win32 ;

namespace BrameMex.AppKit.Setup;

// The two Windows rows of the setup check: whether Windows Update also brings .NET fixes, and
// whether this Windows release still gets them itself. Read from the registry; Windows only.
[SupportedOSPlatform ("windows")]
public static class WindowsChecks
    {
    /// <summary>
    /// The settings page opened by the microsoft-update row's fix, which that row offers only when
    /// no policy value exists.
    /// </summary>
    public const string AdvancedOptionsPage = "ms-settings:windowsupdate-options" ;

    // "Receive updates for other Microsoft products" (Windows Update > Advanced options), or the
    // policy that sets it. .NET patches come through it.
    public static SetupItem MicrosoftUpdate ( )
        {
        // Registry.GetValue gives null here both for a missing key and for a missing value, so
        // null means "not set".
        var policy = Registry.GetValue (@"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "AllowMUUpdateService", null) ;
        var setting = Registry.GetValue (@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "AllowMUUpdateService", null) ;
        // A policy value that exists decides on its own, even when it is 0, and only an int equal
        // to 1 counts as on. For example, a policy of 0 with a setting of 1 reads as off, and a
        // string "1" also reads as off.
        var on = (policy ?? setting) is int value && value == 1 ;

        if ( on )
            return new SetupItem ("microsoft-update", SetupGroup.Updates, SetupStatus.Ready,
                "Updates for other Microsoft products are on",
                "Windows Update installs .NET fixes along with those for Windows.") ;

        // With a policy the text names it and the row has no fix; without one the fix points at
        // AdvancedOptionsPage.
        return new SetupItem ("microsoft-update", SetupGroup.Updates, SetupStatus.Needed,
            "Updates for other Microsoft products are off",
            policy is not null
                ? "A policy set by whoever manages this PC turns them off, so Windows Update does not install .NET fixes."
                : "Windows Update installs .NET fixes only when \"Receive updates for other Microsoft products\" "
                    + "is on (Windows Update > Advanced options).",
            policy is null ? new SetupFix ("Open Advanced options", AdvancedOptionsPage) : null)
            { NoticeKey = "microsoft-update-off" } ;
        }

    // Microsoft's end of servicing per Windows build: Home and Pro, then Enterprise and Education.
    private static readonly (int Build, string Name, string Home, string Enterprise)[] Releases =
        {
        (26200, "Windows 11 25H2", "2027-10-12", "2028-10-10"),
        (26100, "Windows 11 24H2", "2026-10-13", "2027-10-12"),
        (22631, "Windows 11 23H2", "2025-11-11", "2026-11-10"),
        (22621, "Windows 11 22H2", "2024-10-08", "2025-10-14"),
        (22000, "Windows 11 21H2", "2023-10-10", "2024-10-08"),
        (19045, "Windows 10 22H2", "2025-10-14", "2025-10-14"),
        (19044, "Windows 10 21H2", "2023-06-13", "2024-06-11"),
        (19043, "Windows 10 21H1", "2022-12-13", "2022-12-13"),
        } ;

    /// <summary>
    /// The caller supplies today's date, so the end-of-servicing comparison does not read the
    /// clock.
    /// </summary>
    public static SetupItem Windows (DateTime today)
        {
        const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion" ;
        // CurrentBuildNumber is read as a string; when it is missing or not a number, the build
        // from Environment.OSVersion is used instead.
        var build = int.TryParse (Registry.GetValue (key, "CurrentBuildNumber", null) as string, out var b) ? b : Environment.OSVersion.Version.Build ;
        // A missing EditionID becomes empty, which passes none of the edition tests below and so
        // takes the Home and Pro dates.
        var edition = Registry.GetValue (key, "EditionID", null) as string ?? "" ;
        var fix = new SetupFix ("Open Windows Update", DotNetReleases.WindowsUpdatePage) ;

        // Long-term servicing editions (EnterpriseS, IoTEnterpriseS) and Windows Server keep their own, longer dates.
        if ( edition.Contains ("EnterpriseS", StringComparison.Ordinal) || edition.StartsWith ("Server", StringComparison.Ordinal) )
            return new SetupItem ("windows", SetupGroup.Updates, SetupStatus.Info,
                $"Windows {edition} LTSC, build {build}",
                "A long-term servicing edition, supported on its own schedule. Windows Update keeps it patched.", fix) ;

        // FirstOrDefault on this tuple array returns a default tuple when no build matches, and
        // its null Name is the not-found test.
        var row = Releases.FirstOrDefault (r => r.Build == build) ;
        // Releases[0] holds the highest build listed. An unknown build above it is reported as
        // Info, and an unknown build below it is OutOfDate: 27000 gives Info, while 19042 gives
        // OutOfDate with the key "windows-eol:19042".
        if ( row.Name is null )
            return build > Releases[0].Build
                ? new SetupItem ("windows", SetupGroup.Updates, SetupStatus.Info, $"Windows, build {build}",
                    "A Windows release newer than this version of the program knows about.", fix)
                : new SetupItem ("windows", SetupGroup.Updates, SetupStatus.OutOfDate, $"Windows, build {build}, no longer supported",
                    "Microsoft no longer fixes this Windows release. Windows Update offers a newer one.", fix)
                    { NoticeKey = "windows-eol:" + build } ;

        // Pro Education ("ProfessionalEducation") keeps the Home and Pro dates.
        var business = new[] { "Enterprise", "Education", "IoTEnterprise" }.Any (e => edition.StartsWith (e, StringComparison.Ordinal)) ;
        // The table's strings are parsed with a fixed pattern and the invariant culture, so the
        // user's locale cannot change the date.
        var ends = DateTime.ParseExact (business ? row.Enterprise : row.Home, "yyyy-MM-dd", CultureInfo.InvariantCulture) ;

        // Only the date part of today is compared, so the end date itself still counts as
        // supported and the row turns OutOfDate from the next day on.
        if ( today.Date > ends )
            return new SetupItem ("windows", SetupGroup.Updates, SetupStatus.OutOfDate,
                $"{row.Name} stopped getting security fixes on {ends:yyyy-MM-dd}",
                "Microsoft no longer fixes this Windows release. Windows Update offers a newer one.", fix)
                { NoticeKey = "windows-eol:" + row.Name } ;

        return new SetupItem ("windows", SetupGroup.Updates, SetupStatus.Ready, row.Name,
            $"Microsoft fixes {row.Name} ({edition}) until {ends:yyyy-MM-dd}; Windows Update keeps it patched.") ;
        }
    }
