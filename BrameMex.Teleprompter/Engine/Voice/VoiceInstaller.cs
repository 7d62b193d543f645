using System.IO.Compression;
using System.Runtime.InteropServices;
using BrameMex.AppKit.Downloads;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// Downloads the Vosk engine library and its small US English model, checks each against the SHA-256
/// published beside it (url + ".sha256"), and unpacks them into <see cref="EngineFolder"/> and
/// <see cref="ModelFolder"/>. BRAMEMEX_VOICE_URL replaces both download addresses' folder (a test host);
/// BRAMEMEX_VOICE_DIR replaces the folder everything is kept in.
/// </summary>
public static class VoiceInstaller
{
    // Vosk's newest macOS build is 0.3.42; 0.3.45 has none.
    public static string EngineVersion => OperatingSystem.IsMacOS() ? "0.3.42" : "0.3.45";
    private const string ModelName = "vosk-model-small-en-us-0.15";
    public const long ModelBytes = 41205931;

    /// <summary>The engine archive for this system: (file name, library inside it, approximate size).</summary>
    private static (string File, string Library, long Bytes) Engine =>
        OperatingSystem.IsWindows() ? ($"vosk-win64-{EngineVersion}.zip", "libvosk.dll", 26_300_000)
        : OperatingSystem.IsMacOS() ? ($"vosk-osx-{EngineVersion}.zip", "libvosk.dylib", 10_500_000)
        : RuntimeInformation.OSArchitecture == Architecture.Arm64 ? ($"vosk-linux-aarch64-{EngineVersion}.zip", "libvosk.so", 7_000_000)
        : ($"vosk-linux-x86_64-{EngineVersion}.zip", "libvosk.so", 7_500_000);

    private static string? Mirror => Environment.GetEnvironmentVariable("BRAMEMEX_VOICE_URL")?.TrimEnd('/') is { Length: > 0 } m ? m : null;

    public static string EngineUrl => (Mirror ?? $"https://github.com/alphacep/vosk-api/releases/download/v{EngineVersion}") + "/" + Engine.File;
    public static string ModelUrl => (Mirror ?? "https://alphacephei.com/vosk/models") + "/" + ModelName + ".zip";
    public static long EngineBytes => Engine.Bytes;
    public static long TotalBytes => Engine.Bytes + ModelBytes;

    private static string Folder => Environment.GetEnvironmentVariable("BRAMEMEX_VOICE_DIR") is { Length: > 0 } dir ? dir
        : Path.Combine(TeleprompterInfo.LocalFolder, "voice");
    public static string EngineFolder => Path.Combine(Folder, "vosk-" + EngineVersion);
    public static string ModelFolder => Path.Combine(Folder, ModelName);
    /// <summary>The engine library the follower loads.</summary>
    public static string LibraryPath => Path.Combine(EngineFolder, Engine.Library);

    public static bool Installed => File.Exists(LibraryPath) && Directory.Exists(ModelFolder) && Directory.EnumerateFileSystemEntries(ModelFolder).Any();

    /// <summary>
    /// Downloads, checks and unpacks the engine, then the model. Progress reports the step and the
    /// fraction done of both; a SHA-256 mismatch throws InvalidDataException and installs nothing
    /// of that file.
    /// </summary>
    public static async Task Install(IProgress<(string Step, double Fraction)>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        await Fetch(EngineUrl, EngineFolder, "the speech engine", 0, EngineBytes);
        await Fetch(ModelUrl, ModelFolder, "the US English model", EngineBytes, ModelBytes);
        progress?.Report(("installed", 1));

        async Task Fetch(string url, string folder, string what, long before, long size)
        {
            progress?.Report(("checking " + what, (double)before / TotalBytes));
            string digest = (await Downloader.GetText(url + ".sha256", ct)).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            if (digest.Length != 64) throw new InvalidDataException($"{url} has no SHA-256 beside it to check it against");
            string zip = Path.Combine(Folder, Path.GetFileName(url));
            var downloaded = new Relay(done => progress?.Report(("downloading " + what, (before + Math.Min(done, size)) / (double)TotalBytes)));
            await Downloader.DownloadFile(url, zip, digest, downloaded, ct);
            progress?.Report(("unpacking " + what, (double)(before + size) / TotalBytes));
            string temp = folder + ".new";
            if (Directory.Exists(temp)) Directory.Delete(temp, true);
            try
            {
                ZipFile.ExtractToDirectory(zip, temp);
                // The archives hold one folder with everything in it; that folder's content is what is kept.
                string from = Directory.GetFiles(temp).Length == 0 && Directory.GetDirectories(temp) is [var only] ? only : temp;
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.Move(from, folder);
            }
            finally
            {
                if (Directory.Exists(temp)) Directory.Delete(temp, true);
                File.Delete(zip);
            }
        }
    }

    /// <summary>Passes the bytes on as they come, in order (Progress&lt;T&gt; would post them to a thread pool).</summary>
    private sealed class Relay(Action<long> report) : IProgress<long>
    {
        public void Report(long value) => report(value);
    }
}
