using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;

namespace BrameMex.Teleprompter.Services;

/// <summary>Opens one of the Help pages in the person's own browser — the default one on
/// Windows, and through <c>open</c> on macOS. Falls back to <c>Process.Start</c>.</summary>
public static class BrowserLauncher
{
    /// <param name="section">A heading on that page to go straight to — the page lists every
    /// help paper, and each heading has an anchor.</param>
    public static void OpenFile(string path, string? section = null)
    {
        // The file path is turned into a file: URI so a #section anchor can be added.
        var url = new Uri(path).AbsoluteUri;
        if (!string.IsNullOrEmpty(section)) url += "#" + section;
        // A bare path is used when there is no anchor; with one, the URL is needed to carry it.
        if (OperatingSystem.IsMacOS()) { MacOpen(string.IsNullOrEmpty(section) ? path : url); return; }
        if (OperatingSystem.IsWindows())
            if (TryDefaultBrowser(url) || TryEdge(url)) return;
        // The shell opens the plain path, or the URL where it carries a section anchor.
        Process.Start(new ProcessStartInfo(string.IsNullOrEmpty(section) ? path : url) { UseShellExecute = true });
    }

    public static void OpenUrl(string url)
    {
        if (OperatingSystem.IsMacOS()) { MacOpen(url); return; }
        if (OperatingSystem.IsWindows())
            if (TryDefaultBrowser(url) || TryEdge(url)) return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    static void MacOpen(string target) =>
        Process.Start(new ProcessStartInfo("open") { ArgumentList = { target }, UseShellExecute = false });

    [SupportedOSPlatform("windows")]
    static bool TryDefaultBrowser(string url)
    {
        try
        {
            // The user's own choice is in their own hive.
            using var u = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice");
            // No recorded choice means the next fallback is tried.
            if (u?.GetValue("ProgId") is not string id) return false;
            using var c = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($@"{id}\shell\open\command");
            if (c?.GetValue(null) is not string cmd || cmd.Length == 0) return false;
            string exe, args;
            // A quoted command is split at the closing quote, e.g. "C:\B\b.exe" -- "%1" gives exe
            // C:\B\b.exe and args -- "%1".
            if (cmd.StartsWith('"'))
            {
                var end = cmd.IndexOf('"', 1);
                exe = cmd[1..end]; args = cmd[(end + 1)..].Trim();
            }
            else
            {
                // Unquoted, the first space splits them, so an unquoted path containing spaces
                // fails the File.Exists check.
                var sp = cmd.IndexOf(' ');
                exe = sp < 0 ? cmd : cmd[..sp];
                args = sp < 0 ? "" : cmd[(sp + 1)..].Trim();
            }
            // Declines instead of launching something that is not there, leaving Edge as the next
            // choice.
            if (!File.Exists(exe)) return false;
            // No placeholder means the URL follows the arguments.
            var full = args.Contains("%1") ? args.Replace("%1", url) : $"{args} {url}".Trim();
            // The browser is started directly, not through the shell, so the URL reaches it with
            // its anchor intact.
            Process.Start(new ProcessStartInfo(exe, full) { UseShellExecute = false });
            return true;
        }
        catch (Exception ex) { AppLog.Error("default browser", ex); return false; }
    }

    static bool TryEdge(string url)
    {
        // The 32-bit Program Files is tried first.
        foreach (var p in new[]
        {
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"),
        })
            if (File.Exists(p))
            {
                Process.Start(new ProcessStartInfo(p, url) { UseShellExecute = false });
                return true;
            }
        return false;
    }
}
