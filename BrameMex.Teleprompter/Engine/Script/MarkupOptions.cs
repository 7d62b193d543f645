namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>Text between an opening and a closing mark gets a kind.</summary>
public sealed class DelimiterRule
{
    public string Open { get; set; } = "";
    public string Close { get; set; } = "";
    public TextClass Class { get; set; } = TextClass.Direction;
    public bool Enabled { get; set; } = true;
}

/// <summary>A whole line gets a kind by how it starts.</summary>
public sealed class LineRule
{
    public string Prefix { get; set; } = "";
    public TextClass Class { get; set; } = TextClass.Direction;
    public bool Enabled { get; set; } = true;
}

/// <summary>How the markup is read: the kinds given by marks and line starts, line breaks, speakers.</summary>
public sealed class MarkupOptions
{
    public List<DelimiterRule> Delimiters { get; set; } = DefaultDelimiters();
    public List<LineRule> LineRules { get; set; } = DefaultLineRules();
    /// <summary>Single line breaks stay as typed; off joins them into one paragraph, the Markdown way.</summary>
    public bool KeepLineBreaks { get; set; } = true;
    /// <summary>NAME: at the start of a line is a speaker.</summary>
    public bool SpeakerLabels { get; set; } = true;

    /// <summary>[directions], {{notes}}, &lt;&lt;notes&gt;&gt;, and (brackets), which are off until switched on.</summary>
    public static List<DelimiterRule> DefaultDelimiters() =>
    [
        new() { Open = "[", Close = "]", Class = TextClass.Direction },
        new() { Open = "{{", Close = "}}", Class = TextClass.Note },
        new() { Open = "<<", Close = ">>", Class = TextClass.Note },
        new() { Open = "(", Close = ")", Class = TextClass.Bracket, Enabled = false },
    ];

    /// <summary>Lines starting with &gt; or NOTE: are notes.</summary>
    public static List<LineRule> DefaultLineRules() =>
    [
        new() { Prefix = ">", Class = TextClass.Note },
        new() { Prefix = "NOTE:", Class = TextClass.Note },
    ];

    public MarkupOptions Clone() => new()
    {
        Delimiters = Delimiters.Select(d => new DelimiterRule { Open = d.Open, Close = d.Close, Class = d.Class, Enabled = d.Enabled }).ToList(),
        LineRules = LineRules.Select(l => new LineRule { Prefix = l.Prefix, Class = l.Class, Enabled = l.Enabled }).ToList(),
        KeepLineBreaks = KeepLineBreaks,
        SpeakerLabels = SpeakerLabels,
    };
}
