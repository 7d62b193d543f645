namespace BrameMex.Teleprompter.ViewModels;

/// <summary>One script in the library, as the prompter front door sees it.</summary>
public sealed class LibraryItem
{
    public required string Path { get; init; }

    /// <summary>
    /// For "talks/opening.md" this gives "opening".
    /// </summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);

    /// <summary>
    /// For "talks/opening.md" this gives "MD"; a file with no extension gives "".
    /// </summary>
    public string Kind => System.IO.Path.GetExtension(Path).TrimStart('.').ToUpperInvariant();

    public DateTime Modified { get; init; }

    public string Info => $"{Kind}  {Modified:yyyy-MM-dd HH:mm}";
}

/// <summary>One section of the open script, one row of the document map.</summary>
public sealed class SectionItem
{
    public int Index { get; init; }

    public int Block { get; init; }

    public required string Title { get; init; }

    public int Level { get; init; }

    /// <summary>
    /// Level 1 sits flush; each deeper level adds 12, so level 3 is indented 24.
    /// </summary>
    public double Indent => (Level - 1) * 12;

    public string Time { get; init; } = "";
}

/// <summary>One stored bookmark of the open script, in the order it was placed.</summary>
public sealed class MarkItem
{
    public int Number { get; init; }

    public int Block { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// For Number 2 and Name "Intro" this shows "2. Intro".
    /// </summary>
    public string Label => $"{Number}. {Name}";
}
