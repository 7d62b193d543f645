using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic.FileIO;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Reads a script or a document of another kind into the prompter markup. The file is
/// only read, never changed.</summary>
public static class ScriptImporter
{
    /// <summary>The kinds read: the dialog's name, the words "Imported from …" and the extensions.</summary>
    static readonly (string Name, string Kind, string[] Extensions)[] Kinds =
    [
        ("Scripts", "", [".md", ".txt"]),
        ("Word documents", "a Word document", [".docx"]),
        ("OpenDocument text", "an OpenDocument text", [".odt"]),
        ("Rich text", "rich text", [".rtf"]),
        ("Web pages", "a web page", [".html", ".htm"]),
        ("PDF", "a PDF", [".pdf"]),
        ("PowerPoint", "a PowerPoint presentation", [".pptx"]),
        ("Subtitles", "subtitles", [".srt", ".vtt"]),
        ("Fountain screenplays", "a Fountain screenplay", [".fountain"]),
        ("E-books", "an e-book", [".epub"]),
        ("CSV", "a CSV file", [".csv"]),
    ];

    /// <summary>For the Open dialog: "Description|*.a;*.b|…", all readable kinds first.</summary>
    public static string DialogFilter =>
        "Scripts and documents|" + string.Join(";", Kinds.SelectMany(k => k.Extensions).Select(e => "*" + e)) + "|"
        + string.Join("|", Kinds.Select(k => $"{k.Name} ({string.Join(", ", k.Extensions.Select(e => "*" + e))})|"
                                             + string.Join(";", k.Extensions.Select(e => "*" + e))))
        + "|All files|*.*";

    /// <summary>An unknown kind of file throws NotSupportedException and one that cannot be read
    /// InvalidDataException (or the IOException of a missing or locked file), each with a message
    /// to show after the file's name, as the view model does.</summary>
    public static ImportResult Import(string path, ImportOptions options)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        var name = Path.GetFileName(path);
        var title = Path.GetFileNameWithoutExtension(path);
        var (_, kind, _) = Kinds.FirstOrDefault(k => k.Extensions.Contains(extension));
        if (kind == null)
            throw new NotSupportedException($"files of this kind ({(extension.Length > 0 ? extension : name)}) are not read; the prompter reads "
                + "scripts (.md, .txt), Word, OpenDocument, rich text, web pages, PDF, PowerPoint, subtitles, Fountain screenplays, e-books and CSV.");
        var format = kind.Length == 0 ? "" : $"Imported from {kind}.";
        try
        {
            var w = new MarkupWriter();
            switch (extension)
            {
                case ".md" or ".txt": return new ImportResult(Lines(ReadText(path)), title, format, []);
                case ".rtf": return RtfImporter.Import(path, options);
                case ".html" or ".htm": HtmlImporter.Write(ReadText(path), w); break;
                case ".docx": OfficeImporter.Docx(path, w); break;
                case ".odt": OfficeImporter.Odt(path, w); break;
                case ".pptx": OfficeImporter.Pptx(path, w); break;
                case ".pdf": PdfImporter.Read(path, w); break;
                case ".epub":
                    foreach (var chapter in VersOne.Epub.EpubReader.ReadBook(path).ReadingOrder) HtmlImporter.Write(chapter.Content, w);
                    break;
                case ".srt" or ".vtt": return new ImportResult(Subtitles(ReadText(path)), title, format, []);
                case ".fountain":
                    var warnings = new List<string>();
                    return new ImportResult(FountainImporter.Read(Lines(ReadText(path)), warnings), title, format, warnings);
                case ".csv": return Csv(ReadText(path), title, format);
            }
            return w.Result(title, format);
        }
        catch (Exception ex) when (ex is not (IOException or UnauthorizedAccessException))
        {
            throw new InvalidDataException($"it is not readable as {(kind.Length == 0 ? "text" : kind)} ({ex.Message.TrimEnd('.')}).", ex);
        }
    }

    static string Lines(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    /// <summary>UTF-8 (or what a byte order mark says), else the Windows Western code page most
    /// older subtitle and CSV files are written in.</summary>
    static string ReadText(string path)
    {
        var bytes = File.ReadAllBytes(path);
        try
        {
            using var reader = new StreamReader(new MemoryStream(bytes), new UTF8Encoding(false, throwOnInvalidBytes: true), true);
            return reader.ReadToEnd();
        }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252).GetString(bytes);
        }
    }

    /// <summary>Subtitles give their text only, one line each: numbers, times, styling tags and
    /// WebVTT's header, NOTE, STYLE and REGION blocks are dropped, as are repeats of a line.</summary>
    static string Subtitles(string text)
    {
        var lines = new List<string>();
        foreach (var cue in Regex.Split(Lines(text).Trim(), @"\n[ \t]*\n"))
        {
            var cueLines = cue.Split('\n');
            int timing = Array.FindIndex(cueLines, l => l.Contains("-->"));
            if (timing < 0) continue;
            foreach (var raw in cueLines.Skip(timing + 1))
            {
                var line = WebUtility.HtmlDecode(Regex.Replace(raw, @"<[^>]*>|\{\\[^}]*\}", "")).Trim();
                if (line.Length > 0 && (lines.Count == 0 || lines[^1] != line)) lines.Add(line);
            }
        }
        return string.Join("\n", lines);
    }

    /// <summary>A column headed like "Script" or "Text" is the script, one paragraph a row, with a
    /// "Speaker" column as the speaker label; without one, each row is a paragraph.</summary>
    static ImportResult Csv(string text, string title, string format)
    {
        var firstLine = text.Split('\n')[0];
        var separator = new[] { ',', ';', '\t' }.MaxBy(c => firstLine.Count(x => x == c));
        var rows = new List<string[]>();
        using (var parser = new TextFieldParser(new StringReader(text)) { HasFieldsEnclosedInQuotes = true, TrimWhiteSpace = true })
        {
            parser.SetDelimiters(separator.ToString());
            while (!parser.EndOfData) if (parser.ReadFields() is { } fields) rows.Add(fields);
        }
        if (rows.Count == 0) return new ImportResult("", title, format, []);
        var head = rows[0];
        int Column(string names) => Array.FindIndex(head, h => Regex.IsMatch(h, $"^({names})$", RegexOptions.IgnoreCase));
        int script = Column("script|text|spoken|dialogue|dialog|lines?|words|says?|content"), speaker = Column("speaker|character|name|who|role");
        string Cell(string[] row, int i) => i >= 0 && i < row.Length ? row[i] : "";
        var warnings = new List<string>();
        IEnumerable<string> paragraphs;
        if (script >= 0)
        {
            paragraphs = rows.Skip(1).Where(r => Cell(r, script).Length > 0)
                .Select(r => (Cell(r, speaker).Length > 0 ? Cell(r, speaker).ToUpperInvariant() + ": " : "") + Cell(r, script));
            if (head.Length > (speaker >= 0 ? 2 : 1)) warnings.Add($"Only the \"{head[script]}\" column is read as the script; the other columns are left out.");
        }
        else paragraphs = rows.Select(r => string.Join(" ", r.Where(c => c.Length > 0))).Where(p => p.Length > 0);
        return new ImportResult(string.Join("\n\n", paragraphs), title, format, warnings);
    }
}
