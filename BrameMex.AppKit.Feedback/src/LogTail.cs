using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BrameMex.AppKit.Feedback;

/// <summary>The newest text of a log file, for sending with a report. Always a tail
/// of the file, because the lines just before a report are what's wanted, limited
/// both by a line count and by a byte budget of its own.</summary>
public static class LogTail
{
    public const int DefaultLines = 200;

    /// <summary>The last <paramref name="lines"/> lines of the file, bounded to
    /// <paramref name="maxBytes"/> by dropping lines from the front. "" when the path
    /// is empty, the file doesn't exist or no lines are asked for.
    ///
    /// Only the ending is ever read: at most twice the byte budget from the end of
    /// the file, so a large log doesn't have to be read whole.</summary>
    public static string Read(string path, int lines = DefaultLines,
        int maxBytes = 40_000, bool hideUserFolder = true)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path) || lines <= 0) return "";

        byte[] raw;
        bool fromStart;
        // Sharing read, write and delete lets the log be read while its writer still appends to
        // it, renames it or deletes it.
        using (FileStream stream = new(path, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete))
        {
            // Reading twice the budget leaves room for the cut first line and lines dropped later.
            // For example, maxBytes 40000 reads at most the last 80000 bytes.
            long back = Math.Min(stream.Length, (long)maxBytes * 2);
            stream.Seek(-back, SeekOrigin.End);

            raw = new byte[back];
            int got = 0;
            while (got < back)
            {
                // Read may return fewer bytes than asked, so the loop keeps reading until the
                // buffer is full or no more data comes.
                int n = stream.Read(raw, got, (int)(back - got));
                if (n <= 0) break;
                got += n;
            }
            // If the file got shorter after its length was taken, trim the buffer so no trailing
            // zero bytes get decoded.
            if (got < back) Array.Resize(ref raw, got);
            // True when the whole file was read, so its first line is complete.
            fromStart = back == stream.Length;
        }

        List<string> kept = Encoding.UTF8.GetString(raw).Replace("\r\n", "\n").Split('\n').ToList();

        // Only the first "line" of a read that didn't start at the file's start is
        // whatever happened to straddle the chosen point.
        if (!fromStart && kept.Count > 0) kept.RemoveAt(0);
        // A file ending in a newline splits into a final empty entry, which would otherwise count
        // as a line.
        if (kept.Count > 0 && kept[^1].Length == 0) kept.RemoveAt(kept.Count - 1);
        if (kept.Count > lines) kept.RemoveRange(0, kept.Count - lines);
        if (hideUserFolder) kept = kept.Select(HideUserFolder).ToList();

        string text = string.Join("\n", kept);
        // Requiring more than one line means a single line over the budget is still returned
        // rather than nothing.
        while (Encoding.UTF8.GetByteCount(text) > maxBytes && kept.Count > 1)
        {
            kept.RemoveAt(0);
            text = string.Join("\n", kept);
        }
        return text;
    }

    /// <summary>Replaces the user's profile folder in a line with "%USERPROFILE%",
    /// ignoring case, so the rest of the line stays readable.</summary>
    public static string HideUserFolder(string line)
    {
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (profile.Length <= 3) return line; // a drive root would blank the filesystem out
        return line.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The most recently written file matching <paramref name="pattern"/>, or
    /// null when there is none, the folder doesn't exist or it can't be read.</summary>
    public static string? Newest(string folder, string pattern)
    {
        try
        {
            if (!Directory.Exists(folder)) return null;
            return Directory.GetFiles(folder, pattern)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
