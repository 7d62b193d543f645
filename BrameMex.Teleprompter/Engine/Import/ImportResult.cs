namespace BrameMex.Teleprompter.Engine.Import;

/// <summary>A file or clipboard read into the prompter markup. Format says where it came from
/// ("" for the program's own text); Warnings name what could not carry over.</summary>
public sealed record ImportResult(string Markup, string Title, string Format, IReadOnlyList<string> Warnings);

/// <summary>How files are imported, kept in the settings. The importers need no choices yet:
/// every format is read in full.</summary>
public sealed class ImportOptions
{
}
