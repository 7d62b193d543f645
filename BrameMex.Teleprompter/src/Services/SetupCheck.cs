/*
 * Builds the setup checklist as a list of SetupItem results, one per check, and logs each result.
 * Run calls the checks in a fixed order. Its full flag decides whether the scripts folder is
 * test-written and whether the microphone item offers a settings button. The Mac property picks
 * the platform wording and settings links. Open launches a fix's link and turns a Windows settings
 * link into the matching Mac System Settings link on a Mac.
 */
using System.Net.Sockets;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Remote;
using static BrameMex.AppKit.Setup.SetupStatus;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// Everything the setup checklist reports, gathered without touching the UI.
/// </summary>
public static class SetupCheck
{
    /// <summary>Bumping it shows the checklist once after a program update, for anything new a
    /// check has to say.</summary>
    public const int ChecklistVersion = 1;

    /// <summary>
    /// The returned order is scripts folder, voice, microphone and screens, then the phone remote
    /// only when the web remote is on, then .NET. Two Windows checks follow on Windows only, and
    /// the update item comes last when one is passed.
    /// </summary>
    public static List<BrameMex.AppKit.Setup.SetupItem> Run(
        PrompterSettings s, bool full, BrameMex.AppKit.Setup.SetupItem? update = null)
    {
        var items = new List<BrameMex.AppKit.Setup.SetupItem>
        {
            ScriptsFolder(s, full),
            Voice(),
            Microphone(full),
            Screens(),
        };
        if (s.Remote.Web) items.Add(PhoneRemote(s));
        items.Add(DotNet());
        if (OperatingSystem.IsWindows())
        {
            items.Add(BrameMex.AppKit.Setup.WindowsChecks.MicrosoftUpdate());
            items.Add(BrameMex.AppKit.Setup.WindowsChecks.Windows(DateTime.Today));
        }
        if (update != null) items.Add(update);
        // Each item is logged as its status label padded to 16 characters, then its title and
        // detail. A quick pass is tagged "(quick)".
        foreach (BrameMex.AppKit.Setup.SetupItem item in items) AppLog.Write(
            $"setup check{(full ? "" : " (quick)")}: {item.StatusLabel,-16} {item.Title}: {item.Detail}");
        return items;
    }

    /// <summary>
    /// The .NET release check receives this as its message about the next .NET version.
    /// </summary>
    public const string NextDotNet = "BrameMex Teleprompter moves to the next .NET version in a later version.";

    private static bool Mac => OperatingSystem.IsMacOS();

    private static string ThisComputer => Mac ? "this Mac" : "this PC";

    private static string DataFolderName => Mac ? "your Library folder" : "your AppData folder";

    /// <summary>
    /// Each settings link property returns a Mac System Settings URI on a Mac and an ms-settings
    /// URI elsewhere. Fixes carry these links, and Open launches them.
    /// </summary>
    private static string SoundSettings => Mac
        ? "x-apple.systempreferences:com.apple.preference.sound" : "ms-settings:sound";

    private static string MicrophonePrivacy => Mac
        ? "x-apple.systempreferences:com.apple.preference.security?Privacy_Microphone"
        : "ms-settings:privacy-microphone";

    private static string DisplaySettings => Mac
        ? "x-apple.systempreferences:com.apple.preference.displays" : "ms-settings:display";

    private static string FirewallSettings => Mac
        ? "x-apple.systempreferences:com.apple.preference.security?Firewall" : "ms-settings:windowsdefender";

    /// <summary>
    /// .NET as "what to expect next", checked against Microsoft's release channels. A Mac build
    /// carries its own .NET inside the program.
    /// </summary>
    public static BrameMex.AppKit.Setup.SetupItem DotNet()
    {
        // On a Mac this check always passes and reports the running .NET version; no release data
        // is fetched.
        if (Mac)
        {
            return new BrameMex.AppKit.Setup.SetupItem("dotnet", BrameMex.AppKit.Setup.SetupGroup.System, Pass,
                $".NET {Environment.Version}, inside the program",
                "On a Mac, .NET comes inside BrameMex Teleprompter, and each update of the program brings " +
                "Microsoft's latest .NET fixes with it.",
                null, null);
        }
        (List<BrameMex.AppKit.Setup.DotNetChannel> releases, string latest) = BrameMex.AppKit.Setup.DotNetReleases.Best();
        // Best supplies the release channels and the latest version, and Check judges the running
        // Environment.Version against them as of today.
        return BrameMex.AppKit.Setup.DotNetReleases.Check(Environment.Version, DateTime.Today, releases, latest,
            NextDotNet);
    }

    public static void Open(string uri)
    {
        // Links starting with http go to the browser. On a Mac, other links go to the open command
        // as a single argument after MacSettings translates them. For example, ms-settings:display
        // becomes x-apple.systempreferences:com.apple.preference.displays, and an unlisted
        // ms-settings link becomes the bare x-apple.systempreferences: link. Elsewhere the link is
        // started through the shell.
        if (uri.StartsWith("http", StringComparison.OrdinalIgnoreCase)) BrowserLauncher.OpenUrl(uri);
        else if (Mac) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("open")
        {
            ArgumentList = {MacSettings(uri)}, UseShellExecute = false,
        });
        else System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) {UseShellExecute = true});
    }

    /// <summary>The Windows settings links, translated to the matching Mac System Settings panel.</summary>
    private static string MacSettings(string uri) => uri.ToLowerInvariant() switch
    {
        "ms-settings:sound" => SoundSettings,
        "ms-settings:privacy-microphone" => MicrophonePrivacy,
        "ms-settings:display" => DisplaySettings,
        "ms-settings:windowsdefender" => FirewallSettings,
        _ when uri.StartsWith("ms-settings:", StringComparison.OrdinalIgnoreCase) => "x-apple.systempreferences:",
        _ => uri,
    };

    private static BrameMex.AppKit.Setup.SetupItem ScriptsFolder(PrompterSettings s, bool full)
    {
        string folder = s.LibraryFolder;
        var fix = new BrameMex.AppKit.Setup.SetupFix("Choose a folder...", null, "choose-library");
        try
        {
            // CreateDirectory also succeeds when the folder already exists, so a quick pass only
            // proves that the folder exists or can be made.
            Directory.CreateDirectory(folder);
            if (full)
            {
                // The full pass proves write access by writing and then deleting a 16-byte file
                // whose name is made unique by a GUID.
                string probe = Path.Combine(folder, $"BrameMex setup check {Guid.NewGuid():N}.tmp");
                File.WriteAllBytes(probe, new byte[16]);
                File.Delete(probe);
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException
                                                    || ex is ArgumentException || ex is NotSupportedException)
        {
            // Any caught failure gives Partial, including an ArgumentException from an empty or
            // malformed path. The notice key contains the folder path, so a different folder gets
            // a different key.
            return new BrameMex.AppKit.Setup.SetupItem("library", BrameMex.AppKit.Setup.SetupGroup.Files, Partial,
                "The scripts folder cannot be written to",
                $"{folder}: {ex.Message}. Scripts can still be opened and shown; saving them needs a folder " +
                "that can be written to.", fix)
            { NoticeKey = "library:" + folder };
        }
        return new BrameMex.AppKit.Setup.SetupItem("library", BrameMex.AppKit.Setup.SetupGroup.Files, Pass, "Scripts folder", folder, fix);
    }

    private static BrameMex.AppKit.Setup.SetupItem Voice()
    {
        // The item passes when VoiceInstaller reports an install. Otherwise it is Unknown, with an
        // Install fix carrying the install-voice action and a link to the model page.
        if (VoiceInstaller.Installed)
        {
            return new BrameMex.AppKit.Setup.SetupItem("voice", BrameMex.AppKit.Setup.SetupGroup.Voice, Pass,
                "Voice follow",
                $"The speech engine (Vosk {VoiceInstaller.EngineVersion}) and the US English " +
                $"model are installed in {DataFolderName}. Recognition runs on {ThisComputer}; " +
                "nothing is sent anywhere.",
                null);
        }
        return new BrameMex.AppKit.Setup.SetupItem("voice", BrameMex.AppKit.Setup.SetupGroup.Voice, Unknown, "Voice follow is not installed",
            "With it, the text follows your voice as you read, and goes past directions and notes by itself. " +
            $"Install downloads the Vosk speech engine {VoiceInstaller.EngineVersion} " +
            $"({BrameMex.AppKit.Downloads.Downloader.Megabytes(VoiceInstaller.EngineBytes)}) and its small US English model " +
            $"({BrameMex.AppKit.Downloads.Downloader.Megabytes(VoiceInstaller.ModelBytes)}), both under the Apache 2.0 license from " +
            $"Alpha Cephei, checks each against its SHA-256, and keeps them in your own " +
            $"{(Mac ? "Library" : "AppData")} folder. Recognition runs " +
            $"on {ThisComputer}, with no account and nothing sent.",
            new BrameMex.AppKit.Setup.SetupFix("Install", null, "install-voice"),
            new BrameMex.AppKit.Setup.SetupFix("Where it comes from", "https://alphacephei.com/vosk/models", null));
    }

    private static BrameMex.AppKit.Setup.SetupItem Microphone(bool full)
    {
        List<string> mics = VoiceFollower.Microphones();
        string access = Mac ? " The Mac asks once for permission to use the microphone." : "";
        // With no microphone listed, the item is Unknown and offers sound settings and microphone
        // privacy. Its NoticeKey is explicitly set to null.
        if (mics.Count == 0)
        {
            return new BrameMex.AppKit.Setup.SetupItem("microphone", BrameMex.AppKit.Setup.SetupGroup.Voice, Unknown, "No microphone",
                $"{(Mac ? "The Mac" : "Windows")} lists no microphone, so voice follow cannot listen. " +
                $"Everything else works without one.{access}",
                new BrameMex.AppKit.Setup.SetupFix("Sound settings", SoundSettings, null),
                new BrameMex.AppKit.Setup.SetupFix("Microphone privacy", MicrophonePrivacy, null)) { NoticeKey = null };
        }
        // The item passes when at least one microphone is found, and the Sound settings fix is
        // offered only on a full pass.
        return new BrameMex.AppKit.Setup.SetupItem("microphone", BrameMex.AppKit.Setup.SetupGroup.Voice, Pass,
            "Microphone", $"{mics.Count} found: {string.Join(", ", mics)}. Voice follow uses the one chosen " +
            $"in the Voice panel.{access}",
            full ? new BrameMex.AppKit.Setup.SetupFix("Sound settings", SoundSettings, null) : null);
    }

    private static BrameMex.AppKit.Setup.SetupItem Screens()
    {
        List<DisplayInfo> all = Displays.All();
        List<DisplayInfo> usb = all.Where(d => d.IsUsbDisplay).ToList();
        string names = string.Join("; ", all.Select(d => d.Label));
        // Zero and one screen get their own wording. For example, two screens labelled A and B
        // give "2 screens: A; B. Drag the prompter window onto any of them...".
        string advice = all.Count switch
        {
            0 => (Mac ? "The Mac" : "Windows") + " reports no screens.",
            1 => $"One screen: {names}. A prompter window can share it; plug in another screen (HDMI, " +
                 "DisplayPort or USB) for the glass and drag the prompter onto it.",
            _ => $"{all.Count} screens: {names}. Drag the prompter window onto any of them, or choose " +
                 "one in the Outputs panel.",
        };
        // USB-connected screens are named after the count wording, whatever the count.
        if (usb.Count > 0) advice += $" {string.Join(", ", usb.Select(u => u.Name))} is on a USB cable: it " +
            "works like any other screen here, at the length its cable allows.";
        // The screens item always reports Info, since it gives advice rather than a verdict.
        return new BrameMex.AppKit.Setup.SetupItem("screens", BrameMex.AppKit.Setup.SetupGroup.Output, Info, "Screens", advice,
            new BrameMex.AppKit.Setup.SetupFix("Display settings", DisplaySettings, null));
    }

    private static BrameMex.AppKit.Setup.SetupItem PhoneRemote(PrompterSettings s)
    {
        int port = s.Remote.WebPort;
        // When WebRemote finds no address for the port, any is false, and the fallback text below
        // gains "(no network found)".
        bool any = WebRemote.Addresses(port).Count > 0;
        string access = Mac
            ? "The Mac may ask once whether to let the program accept incoming network connections."
            : "Windows may ask once whether to let the program use private networks.";
        try
        {
            using var client = new TcpClient();
            // The loopback connection attempt waits at most 300 ms. An answer only shows that
            // something listens on the port, not that it is the phone remote. A refused connection
            // makes Wait throw, and the catch below treats it like a timeout.
            if (client.ConnectAsync(System.Net.IPAddress.Loopback, port).Wait(300) && client.Connected)
            {
                return new BrameMex.AppKit.Setup.SetupItem("phone", BrameMex.AppKit.Setup.SetupGroup.Output, Info, "Phone remote",
                    $"Port {port} answers: the phone remote (or another program) is listening. " +
                    $"Phones on this network open {string.Join(" or ", WebRemote.Addresses(port))}. {access}",
                    null);
            }
        }
        catch (Exception) { /* nothing there */ }
        // switched on, nothing of ours answering: a firewall rule can be what holds it back
        string advice = Mac
            ? "allow BrameMex Teleprompter to accept incoming connections in the Mac's firewall " +
              "(System Settings > Network > Firewall)."
            : "allow BrameMex Teleprompter on private networks in Windows' firewall.";
        // This is reached on timeout, refusal or any exception. The item is still Info, with
        // firewall advice and a link to the firewall settings.
        return new BrameMex.AppKit.Setup.SetupItem("phone", BrameMex.AppKit.Setup.SetupGroup.Output, Info, "Phone remote",
            $"Switched on, on port {port}{(any ? "" : " (no network found)")}. If a phone cannot connect, {advice}",
            new BrameMex.AppKit.Setup.SetupFix("Firewall settings", FirewallSettings, null));
    }
}
