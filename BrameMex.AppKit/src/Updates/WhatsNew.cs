using System.Text.Json;

namespace BrameMex.AppKit.Updates;

/// <summary>One version's changes, as the what's-new file lists them.</summary>
public sealed record WhatsNewEntry(string Version, string Date, IReadOnlyList<string> Items);

/// <summary>
/// The what's-new file a program ships next to itself: a JSON list of
/// { "version", "date", "items": [...] }, newest first.
/// </summary>
public static class WhatsNew
{
    public const string FileName = "whatsnew.json";

    /// <summary>The file that came with this build.</summary>
    public static string PathHere => Path.Combine(AppContext.BaseDirectory, FileName);

    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>The entries of the file; empty when there is no file.</summary>
    public static IReadOnlyList<WhatsNewEntry> Load(string path) =>
        File.Exists(path)
            ? JsonSerializer.Deserialize<List<WhatsNewEntry>>(File.ReadAllText(path), Options) ?? []
            : [];
}
