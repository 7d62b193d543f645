namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>
/// What a piece of text is. Settings files and the control channel store these names, and the
/// program's files use more than one name for some of them: each alias names the same value.
/// </summary>
public enum TextClass
{
    Spoken,
    Direction,
    Note,
    Speaker,
    Heading,
    Parenthetical,
    Cue,
    Comment,
    Struck,
    Credit,
    Image,
    Video,
    Audio,
    SectionBreak,
    Box,
    Title = Heading,
    Bracket = Parenthetical,
    Notes = Note,
    RedPen = Struck,
    DirectorNote = Direction,
    Dres = Speaker,
}

public enum BlockKind
{
    Paragraph,
    Heading,
    ListItem,
    Break,
    Divider = Break,
}

[Flags]
public enum RunStyle
{
    None = 0,
    Bold = 1,
    Italic = 2,
    Underline = 4,
    Strike = 8,
    Strikethrough = Strike,
    Highlight = 16,
    Code = 32,
}

public enum CueKind
{
    None,
    Pause,
    Stop,
    Speed,
    Mark,
}

/// <summary>A stretch of text with one class, one look and one colour, or a cue.</summary>
public sealed class Run
{
    public TextClass Class { get; init; }
    public RunStyle Style { get; init; }
    public string Text { get; init; } = "";
    /// <summary>Hex (#RRGGBB) or a colour name, or null for the class's own colour.</summary>
    public string? Color { get; init; }
    public CueKind Cue { get; init; }
    /// <summary>Pause seconds (NaN = the default pause) or speed percent.</summary>
    public double CueValue { get; init; } = double.NaN;
    public string CueName { get; init; } = "";
    public bool IsCue => Cue != CueKind.None;
    /// <summary>Offset in the markup of each character of <see cref="Text"/>.</summary>
    public int[] SourceMap { get; init; } = [];
}

/// <summary>A paragraph, heading, list item or slide break.</summary>
public sealed class Block
{
    public int Index { get; init; }
    public BlockKind Kind { get; init; }
    public IReadOnlyList<Run> Runs { get; init; } = [];
    public string? Bullet { get; init; }
    public int Level { get; init; }
    public string? Speaker { get; init; }
    /// <summary>Index into <see cref="ScriptDocument.Sections"/>, or -1 before the first heading.</summary>
    public int Section { get; init; } = -1;
    /// <summary>Where the block starts and ends in the markup.</summary>
    public int Source { get; init; }
    public int SourceEnd { get; init; }
}

/// <summary>One spoken word: its block, run, place in the run's text and place in the markup.</summary>
public sealed record WordRef(int Block, int Run, int Offset, int Length, string Text, int Source);

public sealed record SectionRef(string Title, int Level, int Block, int Source);

public sealed record MarkRef(string Name, int Block, int Source);

public sealed class ScriptDocument
{
    public static ScriptDocument Empty { get; } = new();

    public IReadOnlyList<Block> Blocks { get; init; } = [];
    /// <summary>The spoken words in reading order: what voice follow and the take check track.</summary>
    public IReadOnlyList<WordRef> Words { get; init; } = [];
    public IReadOnlyList<SectionRef> Sections { get; init; } = [];
    public IReadOnlyList<MarkRef> Marks { get; init; } = [];
    public int SpokenWords => Words.Count;
    /// <summary>Every word shown, directions and notes included.</summary>
    public int AllWords { get; init; }
    public int SlideCount { get; init; } = 1;
}
