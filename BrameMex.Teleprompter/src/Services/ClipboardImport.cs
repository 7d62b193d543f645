using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input;
using Avalonia.Input.Platform;
using BrameMex.Teleprompter.Engine.Import;

namespace BrameMex.Teleprompter.Services;

/// <summary>What is on the clipboard as a script — formatted text first, then rich text, then
/// plain text.</summary>
public static class ClipboardImport
{
    static string HtmlName => OperatingSystem.IsMacOS() ? "public.html" : "HTML Format";
    static string RtfName => OperatingSystem.IsMacOS() ? "public.rtf" : "Rich Text Format";

    /// <param name="owner">The window holding the focus — Avalonia reads the clipboard off
    /// TopLevel, so a window that has taken focus from the main one reads nothing at all.</param>
    public static async Task<ImportResult?> Read(Avalonia.Controls.TopLevel? owner = null)
    {
        try
        {
            // With no owner given, the main window is used, or any open window if there is none.
            owner ??= MainTopLevel();
            if (owner?.Clipboard is not { } clipboard) return null;
            using var data = await clipboard.TryGetDataAsync();
            if (data == null) return null;

            // Formatted text wins, then rich text, then plain text; a format that yields nothing
            // falls through to the next.
            if (await ReadText(data, HtmlName) is { } html)
            {
                var fragment = Fragment(html);
                // An empty fragment falls through to the rich text.
                if (fragment.Length > 0)
                    return HtmlImporter.FromHtml(fragment, "Pasted script", "Pasted from the clipboard (formatted text).");
            }
            if (await ReadBytes(data, RtfName) is { Length: > 0 } rtf)
            {
                // The RTF importer reads from a path, so the bytes go to a uniquely named
                // temporary file that the finally removes.
                var path = Path.Combine(Path.GetTempPath(), $"BrameMex Teleprompter paste {Guid.NewGuid():N}.rtf");
                try
                {
                    File.WriteAllBytes(path, rtf);
                    return RtfImporter.Import(path, new ImportOptions()) with { Title = "Pasted script", Format = "Pasted from the clipboard (rich text)." };
                }
                finally { File.Delete(path); }
            }
            if (await data.TryGetTextAsync() is { Length: > 0 } text)
                return new ImportResult(text.Replace("\r\n", "\n").Replace('\r', '\n'), "Pasted script", "", Array.Empty<string>());
        }
        catch (Exception ex) { AppLog.Error("reading the clipboard", ex); }
        // Null means nothing usable, including any failure, which is logged rather than thrown.
        return null;
    }

    static Avalonia.Controls.TopLevel? MainTopLevel() =>
        (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow
        ?? (Avalonia.Application.Current?.ApplicationLifetime
            as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault();

    /// <summary>Both reads take the same paths: asking the platform's native pasteboard for a
    /// format the open owner was never told it would have is an abort the managed code cannot
    /// catch — it takes the process down, as an open to the clipboard would.</summary>
    static async Task<string?> ReadText(IAsyncDataTransfer data, string name)
    {
        try
        {
            // Only a format the clipboard lists is ever asked for, for the reason given above.
            var format = data.Formats.FirstOrDefault(f => f.Identifier.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (format == null) return null;
            // A string that comes back empty falls back to reading the raw bytes.
            if (format is DataFormat<string> text && await data.TryGetValueAsync(text) is { Length: > 0 } s) return s.TrimEnd('\0');
            var bytes = await ReadBytes(data, name);
            return bytes is { Length: > 0 } ? Decode(bytes) : null;
        }
        catch (Exception ex) { AppLog.Error("reading the clipboard's " + name, ex); return null; }
    }

    static async Task<byte[]?> ReadBytes(IAsyncDataTransfer data, string name)
    {
        try
        {
            if (!data.Formats.Any(f => f.Identifier.Equals(name, StringComparison.OrdinalIgnoreCase))) return null;
            var bytes = await data.TryGetValueAsync(DataFormat.CreateBytesPlatformFormat(name));
            if (bytes == null || bytes.Length == 0) return null;
            // Content ends at the first NUL; the platform may pad the buffer after it.
            var nul = Array.IndexOf(bytes, (byte)0);
            return nul < 0 ? bytes : bytes[..nul];
        }
        catch (Exception ex) { AppLog.Error("reading the clipboard's " + name, ex); return null; }
    }

    /// <summary>
    /// Assumes UTF-8 unless a byte order mark says otherwise.
    /// </summary>
    static string Decode(byte[] bytes) =>
        new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true)
            .ReadToEnd().TrimEnd('\0');

    static string Fragment(string clip)
    {
        var start = clip.IndexOf("<!--StartFragment-->", StringComparison.OrdinalIgnoreCase);
        var end = clip.IndexOf("<!--EndFragment-->", StringComparison.OrdinalIgnoreCase);
        // 20 is the length of "<!--StartFragment-->", so the cut starts just after the marker.
        if (start >= 0 && end > start) return clip[(start + 20)..end];
        var html = clip.IndexOf("<html", StringComparison.OrdinalIgnoreCase);
        // Without markers, everything before "<html" is dropped, such as a header; with no "<html"
        // the whole text is used.
        return html < 0 ? clip : clip[html..];
    }
}
