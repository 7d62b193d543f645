using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>What the take check says of one spoken word.</summary>
public enum WordVerdict { Pending, Current, Heard, Missed, Misread, Unclear }

/// <summary>
/// A row of the take report: a run of words skipped, changed or unclear, from word index
/// <see cref="Word"/>, <see cref="Seconds"/> into the take.
/// </summary>
public sealed record TakeIssue(int Word, double Seconds, string Kind, string Text);

/// <summary>
/// The verdicts of one take, one per spoken word of the document (<see cref="Count"/> =
/// Document.Words.Count). The follower fills it in; <see cref="Version"/> goes up with every change.
/// </summary>
public sealed class TakeCheck
{
    private readonly IReadOnlyList<WordRef> _words;
    private readonly WordVerdict[] _verdicts;
    private readonly string?[] _heard;
    private readonly double[] _seconds;
    private int _current = -1;

    public TakeCheck(ScriptDocument document)
    {
        _words = document.Words;
        _verdicts = new WordVerdict[_words.Count];
        _heard = new string?[_words.Count];
        _seconds = new double[_words.Count];
    }

    public int Version { get; private set; }
    public int Count => _verdicts.Length;
    /// <summary>The WAV file this take was checked from, or null for a live take.</summary>
    public string? Recording { get; set; }

    /// <summary>The word at the follower's position reads as Current while nothing is said of it yet.</summary>
    public WordVerdict this[int word] => _verdicts[word] == WordVerdict.Pending && word == _current ? WordVerdict.Current : _verdicts[word];

    public bool Flagged(int word) => _verdicts[word] is WordVerdict.Missed or WordVerdict.Misread or WordVerdict.Unclear;

    /// <summary>What was heard in place of a changed word.</summary>
    public string? HeardAt(int word) => _heard[word];

    /// <summary>Words heard clearly, words not heard (skipped), words stumbled on (changed or unclear).</summary>
    public (int Heard, int NotHeard, int Stumbled) Counts() =>
        (_verdicts.Count(v => v == WordVerdict.Heard), _verdicts.Count(v => v == WordVerdict.Missed),
         _verdicts.Count(v => v is WordVerdict.Misread or WordVerdict.Unclear));

    /// <summary>Runs of flagged words, in script order.</summary>
    public List<TakeIssue> Issues()
    {
        var list = new List<TakeIssue>();
        for (int i = 0; i < Count;)
        {
            var v = _verdicts[i];
            if (!Flagged(i)) { i++; continue; }
            int end = i;
            while (end + 1 < Count && _verdicts[end + 1] == v) end++;
            string said = string.Join(" ", _words.Skip(i).Take(end - i + 1).Select(w => w.Text));
            string text = v == WordVerdict.Misread
                ? $"{said} → \"{string.Join(" ", _heard.Skip(i).Take(end - i + 1).Where(h => h != null))}\""
                : said;
            list.Add(new TakeIssue(i, _seconds[i], v switch { WordVerdict.Missed => "skipped", WordVerdict.Misread => "changed", _ => "unclear" }, text));
            i = end + 1;
        }
        return list;
    }

    public string Summary()
    {
        var (heard, notHeard, stumbled) = Counts();
        return $"{heard} of {Count} words heard, {notHeard} skipped, {stumbled} changed or unclear.";
    }

    /// <summary>The take report as text: the summary, then one line per issue (time, kind, words).</summary>
    public string Report(string title)
    {
        var text = new System.Text.StringBuilder($"Take report: {title}\n");
        if (Recording != null) text.Append($"Recording: {Recording}\n");
        text.Append(Summary()).Append("\n\n");
        foreach (var issue in Issues())
            text.Append($"{Timing.ReadingTime.Clock(issue.Seconds)}  {issue.Kind,-8} {issue.Text}\n");
        return text.ToString();
    }

    public void SaveReport(string path, string title) => File.WriteAllText(path, Report(title));

    internal void Set(int word, WordVerdict verdict, string? heard, double seconds)
    {
        _verdicts[word] = verdict; _heard[word] = heard; _seconds[word] = seconds;
        Version++;
    }

    /// <summary>Words from <paramref name="from"/> on are pending again (a scratch: they are read again).</summary>
    internal void Reset(int from)
    {
        for (int i = Math.Max(0, from); i < Count; i++) { _verdicts[i] = WordVerdict.Pending; _heard[i] = null; }
        Version++;
    }

    internal int Current { get => _current; set { if (_current != value) { _current = value; Version++; } } }
}
