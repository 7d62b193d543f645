using System;
using System.IO;
using BrameMex.Teleprompter.Engine;

namespace BrameMex.Teleprompter.Services;

/// <summary>A small diary of what the app did, for when something turns out not to have worked —
/// an import failure, a site that matched nothing, a sound that failed to play — and a person is
/// left looking at a word and nothing else.</summary>
public static class AppLog
{
    /// <summary>
    /// Serialises writers so lines from different threads are not interleaved in the file.
    /// </summary>
    static readonly object Gate = new();
    public static string Folder { get; } = Path.Combine(TeleprompterInfo.LocalFolder, "logs");

    public static void Write(string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Folder);
                // One file per local day; the date in the name comes from the same clock as the
                // line stamps.
                File.AppendAllText(Path.Combine(Folder, $"teleprompter-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { /* the diary is not worth stopping for */ }
    }

    public static void Error(string context, Exception ex) => Write($"ERROR {context}: {ex}");
}
