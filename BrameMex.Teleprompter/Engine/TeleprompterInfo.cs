using System.Reflection;

namespace BrameMex.Teleprompter.Engine;

/// <summary>The program's version and the folders it keeps its files in.</summary>
public static class TeleprompterInfo
{
    private static readonly string Informational =
        (Assembly.GetEntryAssembly() ?? typeof(TeleprompterInfo).Assembly)
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0";

    /// <summary>The version as released, such as 1.2.0.</summary>
    public static string Version { get; } = Informational.Split('+')[0];

    /// <summary>The build metadata after the version (the source revision), or empty.</summary>
    public static string BuildStamp { get; } = Informational.Contains('+') ? Informational[(Informational.IndexOf('+') + 1)..] : "";

    /// <summary>The version with the build it came from, for logs and the About box.</summary>
    public static string Full { get; } = BuildStamp.Length == 0 ? Version
        : $"{Version} (build {BuildStamp[..Math.Min(12, BuildStamp.Length)]})";

    // A folder that does not exist yet still gives its path (Documents on a fresh Linux account).
    private static string Folder(Environment.SpecialFolder folder) =>
        Environment.GetFolderPath(folder, Environment.SpecialFolderOption.DoNotVerify);

    /// <summary>Per-user settings that roam with the user.</summary>
    public static string DataFolder { get; } = Path.Combine(
        Folder(Environment.SpecialFolder.ApplicationData), "BrameMex", "Teleprompter");

    /// <summary>Per-machine files: logs, unsaved copies, downloads.</summary>
    public static string LocalFolder { get; } = Path.Combine(
        Folder(Environment.SpecialFolder.LocalApplicationData), "BrameMex", "Teleprompter");

    /// <summary>Where the script library lives until the user picks another folder.</summary>
    public static string DefaultLibrary { get; } = Path.Combine(
        Folder(Environment.SpecialFolder.MyDocuments), "Teleprompter Scripts");
}
