using System.Text;

namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>Rich text: RtfPipe turns it into HTML, which the HTML importer reads.</summary>
public static class RtfImporter
{
    public static ImportResult Import(string path, ImportOptions options)
    {
        // RTF names Windows code pages, which .NET only knows once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var rtf = File.ReadAllText(path, Encoding.Latin1);
        if (!rtf.TrimStart().StartsWith(@"{\rtf")) throw new InvalidDataException("it does not start as rich text does");
        return HtmlImporter.FromHtml(RtfPipe.Rtf.ToHtml(rtf), Path.GetFileNameWithoutExtension(path), "Imported from rich text.");
    }
}
