/*
 * Turns prompter markup into a ScriptDocument of blocks, runs, spoken words, sections and marks,
 * each tied back to offsets in the markup. Parse makes one Reader, which blanks out comments,
 * splits the text at newlines and sorts each line into the block being gathered, or ends that
 * block and starts another. Flush joins a block's gathered lines into one text with a map from
 * each character to its markup offset, and Inline walks that text to cut it into runs by kind,
 * look, colour and cue. Begin sets the block fields after any Flush has cleared them. Inline also
 * appends to the Reader's mark list as it meets mark cues.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BrameMex.Teleprompter.Engine.Script;

/// <summary>
/// Reads the prompter markup (Help, The prompter markup) into a <see cref="ScriptDocument"/>:
/// kinds, looks, blocks, cues, escapes and the user's rules, with every word's place in the markup.
/// </summary>
public static partial class MarkupParser
{
    /// <summary>
    /// Only these names, matched without regard to case, become colour tags; any other {word} stays
    /// in the text.
    /// </summary>
    private static readonly string[] ColorNames =
        ["red", "orange", "yellow", "green", "blue", "purple", "pink", "cyan", "gray", "white", "black"];

    /// <summary>
    /// Look tries these in order and takes the first match, so the two-character marks must come
    /// first: "**" is bold, not two italics.
    /// </summary>
    private static readonly (string Mark, RunStyle Style)[] Looks =
    [
        ("**", RunStyle.Bold), ("++", RunStyle.Underline), ("~~", RunStyle.Strike), ("==", RunStyle.Highlight),
        ("*", RunStyle.Italic), ("`", RunStyle.Code),
    ];

    /// <summary>
    /// Null markup reads as empty, which gives no blocks and a SlideCount of 1.
    /// </summary>
    public static ScriptDocument Parse(string markup, MarkupOptions options) => new Reader(markup ?? "", options).Read();

    /// <summary>
    /// One to six # followed by at least one space or tab; "#Title" is not a heading, and the count
    /// of # is the level.
    /// </summary>
    [GeneratedRegex(@"^(#{1,6})[ \t]+")]
    private static partial Regex HeadingLine();

    /// <summary>
    /// A bullet (-, *, +, •) or one to three digits with . or ), then a space or tab; "1234. x" is
    /// plain text.
    /// </summary>
    [GeneratedRegex(@"^([-*+•]|\d{1,3}[.)])[ \t]+")]
    private static partial Regex ListLine();

    /// <summary>
    /// Matched against the trimmed line, so "  ---  " is a break, while "-- -" is not.
    /// </summary>
    [GeneratedRegex(@"^(-{3,}|\*{3,}|={3,})$")]
    private static partial Regex BreakLine();

    /// <summary>One to four words in capitals, then a colon and a space (or the line's end).</summary>
    [GeneratedRegex(@"^(\p{Lu}[\p{Lu}\d'.&-]*(?:[ \t]+\p{Lu}[\p{Lu}\d'.&-]*){0,3}):(?=\s|$)")]
    private static partial Regex SpeakerLabel();

    /// <summary>
    /// Group 1 is pause with optional seconds in group 2, group 3 is stop, groups 4 and 5 are speed
    /// and its number, group 7 is the mark's name; "[Speed: 80%]" fills 4 and 5, any case.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:(pause)(?:[\s:]+(\d+(?:\.\d+)?)\s*(?:s|sec|seconds?)?)?|(stop)|(speed)[\s:]+(\d+(?:\.\d+)?)\s*%?|(mark)[\s:]+(\S.*?))\s*$",
        RegexOptions.IgnoreCase)]
    private static partial Regex CueText();

    /// <summary>
    /// \G ties the match to the index passed to Match, so a tag is found only where the reader
    /// stands; {/} closes, hex takes 3, 4, 6 or 8 digits.
    /// </summary>
    [GeneratedRegex(@"\G\{(/|#(?:[0-9A-Fa-f]{3,4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})|[A-Za-z]+)\}")]
    private static partial Regex ColorTag();

    /// <summary>A line of a block: a stretch of the markup, the kind it forces, and whether a line break comes before it.</summary>
    private readonly record struct Segment(int Start, int End, TextClass? Class, bool Break);

    /// <summary>
    /// Holds the state of one parse and is used once.
    /// </summary>
    private sealed class Reader(string markup, MarkupOptions options)
    {
        /// <summary>
        /// A copy the comment mask overwrites, so every index still equals an offset in the markup.
        /// </summary>
        private readonly char[] _chars = markup.ToCharArray();
        /// <summary>
        /// Disabled rules and rules with an empty mark are dropped; longest opening first, so a
        /// longer mark such as "{{" is tried before any shorter one it begins with, and equal
        /// lengths keep the user's order.
        /// </summary>
        private readonly DelimiterRule[] _delimiters = (options.Delimiters ?? [])
            .Where(d => d.Enabled && d.Open.Length > 0 && d.Close.Length > 0)
            .OrderByDescending(d => d.Open.Length).ToArray();
        /// <summary>
        /// Prefixes are compared trimmed, so a prefix of spaces only is dropped.
        /// </summary>
        private readonly LineRule[] _lineRules = (options.LineRules ?? [])
            .Where(l => l.Enabled && l.Prefix.Trim().Length > 0).ToArray();

        private readonly List<Block> _blocks = [];
        private readonly List<WordRef> _words = [];
        private readonly List<SectionRef> _sections = [];
        private readonly List<MarkRef> _marks = [];
        /// <summary>
        /// Indent widths of the open list levels, innermost last; headings, breaks, speaker labels
        /// and new paragraphs clear it.
        /// </summary>
        private readonly List<int> _listIndents = [];
        private int _allWords;
        /// <summary>
        /// Set by a speaker label and cleared by Flush, so only the labelled block carries it.
        /// </summary>
        private string? _speaker;

        // The block being gathered.
        private BlockKind _kind;
        private string? _bullet;
        private int _level, _source, _sourceEnd;
        private int _headingLevel;
        /// <summary>
        /// The lines gathered for the current block; empty means no block is open.
        /// </summary>
        private readonly List<Segment> _segments = [];

        public ScriptDocument Read()
        {
            MaskComments();
            var start = 0;
            // Uses <= so text after the last newline is read; a trailing newline gives a final
            // empty line, which flushes.
            while (start <= _chars.Length)
            {
                // The line ends before '\n'; a '\r' before it is trimmed in Line as blank.
                var end = Array.IndexOf(_chars, '\n', start);
                if (end < 0) end = _chars.Length;
                Line(start, end);
                start = end + 1;
            }
            Flush();

            // Breaks split slides, but a break at the start or two in a row adds no empty slide:
            // Paragraph, Break, Break, Paragraph counts 2.
            var slides = 0;
            var content = false;
            foreach (var block in _blocks)
            {
                if (block.Kind == BlockKind.Break) { if (content) slides++; content = false; }
                else content = true;
            }
            if (content) slides++;
            return new ScriptDocument
            {
                Blocks = _blocks, Words = _words, Sections = _sections, Marks = _marks,
                AllWords = _allWords, SlideCount = Math.Max(1, slides),
            };
        }

        /// <summary>
        /// Comments become NUL characters, so every offset still points into the markup; a comment
        /// that runs over line breaks joins the lines around it.
        /// </summary>
        private void MaskComments()
        {
            var at = 0;
            // An opening "<!--" with no closing mark stays as text and ends the search.
            while ((at = markup.IndexOf("<!--", at, StringComparison.Ordinal)) >= 0)
            {
                var close = markup.IndexOf("-->", at + 4, StringComparison.Ordinal);
                if (close < 0) break;
                Array.Fill(_chars, '\0', at, close + 3 - at);
                at = close + 3;
            }
        }

        /// <summary>
        /// NUL counts as blank so masked comments are trimmed from a line's edges.
        /// </summary>
        private static bool Blank(char c) => c == '\0' || char.IsWhiteSpace(c);

        private void Line(int start, int end)
        {
            var s = start;
            while (s < end && Blank(_chars[s])) s++;
            var e = end;
            while (e > s && Blank(_chars[e - 1])) e--;
            // An empty or comment-only line; only a line with no masked comment in it ends the
            // block.
            if (s == e)
            {
                // A line holding only a comment is not a blank line.
                if (Array.IndexOf(_chars, '\0', start, end - start) < 0) Flush();
                return;
            }
            var line = new string(_chars, s, e - s);
            // A // line is dropped without ending the block, so a paragraph continues across it.
            if (line.StartsWith("//", StringComparison.Ordinal)) return;

            // A break ends the block and the list and adds a Break block under the latest
            // heading's section.
            if (BreakLine().IsMatch(line))
            {
                Flush();
                _listIndents.Clear();
                _blocks.Add(new Block { Index = _blocks.Count, Kind = BlockKind.Break, Section = _sections.Count - 1, Source = s, SourceEnd = e });
                return;
            }
            // A heading is a block of one line: it is flushed at once, with its text after the #
            // marks forced to the heading kind.
            if (HeadingLine().Match(line) is { Success: true } heading)
            {
                Flush();
                _listIndents.Clear();
                Begin(BlockKind.Heading, s);
                _headingLevel = heading.Groups[1].Length;
                _segments.Add(new Segment(s + heading.Length, e, TextClass.Heading, false));
                _sourceEnd = e;
                Flush();
                return;
            }
            // Each item is its own block, but later plain lines go through Add into it, since its
            // segments are not empty.
            if (ListLine().Match(line) is { Success: true } item)
            {
                Flush();
                // Levels come from the indents seen so far in this list, so two or four spaces both nest.
                var indent = 0;
                // Tabs count 4 and spaces (or masked comments) 1; indents 0, 2, 2, 0 give levels
                // 0, 1, 1, 0, and after 0, 2 an indent of 1 pops 2 and pushes 1, giving level 1.
                for (var i = start; i < s; i++) indent += _chars[i] == '\t' ? 4 : 1;
                while (_listIndents.Count > 0 && _listIndents[^1] > indent) _listIndents.RemoveAt(_listIndents.Count - 1);
                if (_listIndents.Count == 0 || _listIndents[^1] < indent) _listIndents.Add(indent);
                Begin(BlockKind.ListItem, s);
                var mark = item.Groups[1].Value;
                // A numbered item keeps its own mark, such as "3." or "2)"; every other bullet
                // shows as •.
                _bullet = char.IsDigit(mark[0]) ? mark : "•";
                _level = _listIndents.Count - 1;
                _segments.Add(new Segment(s + item.Length, e, null, false));
                _sourceEnd = e;
                return;
            }
            // The first rule whose trimmed prefix starts the line wins; the line joins the block
            // being gathered with its kind forced, rather than starting a block.
            if (_lineRules.FirstOrDefault(r => line.StartsWith(r.Prefix.Trim(), StringComparison.Ordinal)) is { } rule)
            {
                // A prefix of marks only (such as >) is markup and is dropped; a word (NOTE:, CAMERA:) stays.
                var prefix = rule.Prefix.Trim();
                var from = s;
                // For "> hi" the text starts at 'h'; for "NOTE: hi" it starts at N.
                if (!prefix.Any(char.IsLetterOrDigit))
                    for (from += prefix.Length; from < e && Blank(_chars[from]); from++) { }
                Add(new Segment(from, e, rule.Class, true), s);
                return;
            }
            // Tried after line rules, so a NOTE: line is a note, not a speaker; "TIME:10" is no
            // label, as the colon must be followed by space or the line's end.
            if (options.SpeakerLabels && SpeakerLabel().Match(line) is { Success: true } label)
            {
                Flush();
                _listIndents.Clear();
                _speaker = label.Groups[1].Value;
                Begin(BlockKind.Paragraph, s);
                _segments.Add(new Segment(s, s + label.Length, TextClass.Speaker, false));
                _segments.Add(new Segment(s + label.Length, e, null, false));
                _sourceEnd = e;
                return;
            }
            Add(new Segment(s, e, null, true), s);
        }

        /// <summary>A line of a paragraph: it joins the block being gathered, or starts one.</summary>
        private void Add(Segment segment, int source)
        {
            // A plain line with nothing gathered starts a paragraph and ends any list.
            if (_segments.Count == 0)
            {
                _listIndents.Clear();
                Begin(BlockKind.Paragraph, source);
            }
            // The block's first line gets no break before it, so Flush never looks back from
            // segment 0.
            _segments.Add(_segments.Count == 0 ? segment with { Break = false } : segment);
            _sourceEnd = segment.End;
        }

        private void Begin(BlockKind kind, int source)
        {
            _kind = kind;
            _bullet = null;
            _level = 0;
            _source = source;
        }

        private void Flush()
        {
            // Nothing gathered: only the kind is reset.
            if (_segments.Count == 0)
            {
                _kind = BlockKind.Paragraph;
                return;
            }
            // The block's lines as one text, each character with its place in the markup. Comments
            // drop out; a line break becomes a newline, or a space when breaks are joined.
            var text = new StringBuilder();
            var map = new List<int>();
            var starts = new List<(int At, TextClass? Class)>();
            for (var k = 0; k < _segments.Count; k++)
            {
                var seg = _segments[k];
                if (seg.Break)
                {
                    text.Append(options.KeepLineBreaks ? '\n' : ' ');
                    // The line break maps to the end of the line before it.
                    map.Add(_segments[k - 1].End);
                }
                // Where each line's forced kind starts in the joined text; null leaves the kind to
                // the inline rules.
                starts.Add((text.Length, seg.Class));
                for (var p = seg.Start; p < seg.End; p++)
                    if (_chars[p] != '\0') { text.Append(_chars[p]); map.Add(p); }
            }
            _segments.Clear();

            var index = _blocks.Count;
            // The block's index is its place in _blocks; Inline adds mark cues to _marks with it.
            var runs = new Inline(text.ToString(), map, starts, _delimiters, index, _marks).Runs();
            // The title drops cue text and collapses whitespace: "Act  [pause] One" gives "Act
            // One".
            if (_kind == BlockKind.Heading)
                _sections.Add(new SectionRef(string.Join(' ', string.Concat(runs.Where(r => !r.IsCue).Select(r => r.Text))
                    .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)), _headingLevel, index, _source));
            // Runs before the block is added, and Section is read after any heading is added, so a
            // heading belongs to its own section.
            CountWords(index, runs);
            _blocks.Add(new Block
            {
                Index = index, Kind = _kind, Runs = runs, Bullet = _bullet, Level = _level,
                Speaker = _speaker, Section = _sections.Count - 1,
                Source = _source, SourceEnd = _sourceEnd,
            });
            _kind = BlockKind.Paragraph;
            // A label names the speaker of its own paragraph: the text after a blank line is no
            // longer theirs (the sample script's narration follows its GUEST: line).
            _speaker = null;
        }

        /// <summary>
        /// Words are runs of non-space characters of one kind, so a word split by a look
        /// (**Sp**ace) stays one word. Only words with a letter or digit count.
        /// </summary>
        private void CountWords(int block, List<Run> runs)
        {
            var word = new StringBuilder();
            int run0 = 0, offset0 = 0;
            Run? first = null;
            void End()
            {
                // All counted words go to AllWords; only words starting in a spoken, unstruck run
                // go to Words.
                if (first != null && word.ToString().Any(char.IsLetterOrDigit))
                {
                    _allWords++;
                    if (first.Class == TextClass.Spoken && !first.Style.HasFlag(RunStyle.Strike))
                        _words.Add(new WordRef(block, run0, offset0, word.Length, word.ToString(), first.SourceMap[offset0]));
                }
                word.Clear();
                first = null;
            }
            for (var r = 0; r < runs.Count; r++)
            {
                var run = runs[r];
                // A cue or a change of kind ends a word; a change of look does not, so "**Sp**ace"
                // is one word "Space" placed in the bold run.
                if (run.IsCue || run.Class != first?.Class) End();
                if (run.IsCue) continue;
                for (var i = 0; i < run.Text.Length; i++)
                {
                    if (char.IsWhiteSpace(run.Text[i])) { End(); continue; }
                    // The word's place is taken from its first character: run index, offset in
                    // that run, and that character's markup offset.
                    if (first == null) (first, run0, offset0) = (run, r, i);
                    word.Append(run.Text[i]);
                }
            }
            End();
        }
    }

    /// <summary>Reads one block's text into runs: kinds from the rules, looks, colours, cues and escapes.</summary>
    private sealed class Inline(string blockText, List<int> map, List<(int At, TextClass? Class)> starts,
        DelimiterRule[] delimiters, int block, List<MarkRef> marks)
    {
        private readonly List<Run> _runs = [];
        private readonly StringBuilder _text = new();
        private readonly List<int> _map = [];
        /// <summary>
        /// The open delimiters with the index of their closing mark, innermost on top.
        /// </summary>
        private readonly Stack<(int Close, DelimiterRule Rule)> _open = new();
        private readonly Stack<string> _colors = new();
        private RunStyle _style;
        private TextClass? _line;
        /// <summary>
        /// Kind, look and colour of the run being gathered in _text.
        /// </summary>
        private (TextClass Class, RunStyle Style, string? Color) _current;

        /// <summary>
        /// A line's forced kind beats the innermost open delimiter, which beats spoken.
        /// </summary>
        private TextClass Class => _line ?? (_open.Count > 0 ? _open.Peek().Rule.Class : TextClass.Spoken);

        public List<Run> Runs()
        {
            var segment = 0;
            var i = 0;
            while (i < blockText.Length)
            {
                while (segment < starts.Count && starts[segment].At <= i) _line = starts[segment++].Class;
                var c = blockText[i];
                // Reaching or passing the innermost close pops it; if it was skipped, as by a cue,
                // nothing is consumed, and the loop goes on without moving so enclosing closes are
                // checked too.
                if (_open.Count > 0 && i >= _open.Peek().Close)
                {
                    var (close, rule) = _open.Pop();
                    if (i == close)
                    {
                        // One-character marks such as ( ) and [ ] are ordinary punctuation and
                        // stay in the text; longer ones such as {{ }} are markup and drop out.
                        if (rule.Close.Length == 1) Put(i, _line ?? rule.Class);
                        i += rule.Close.Length;
                    }
                    continue;
                }
                // A backslash before punctuation or a symbol drops and puts the next character as
                // text; before a letter it stays.
                if (c == '\\' && i + 1 < blockText.Length && (char.IsPunctuation(blockText[i + 1]) || char.IsSymbol(blockText[i + 1])))
                {
                    Put(i + 1);
                    i += 2;
                    continue;
                }
                // Inside code only the closing backtick is read; delimiters, looks, colours and
                // cues are text.
                if (_style.HasFlag(RunStyle.Code))
                {
                    if (c == '`') _style &= ~RunStyle.Code;
                    else Put(i);
                    i++;
                    continue;
                }
                // A [ whose contents are not a cue falls through to the delimiter rules.
                if (c == '[' && Cue(i) is { } after)
                {
                    i = after;
                    continue;
                }
                if (Delimiter(i) is { } inside)
                {
                    i = inside;
                    continue;
                }
                if (Look(i) is { } next)
                {
                    i = next;
                    continue;
                }
                if (c == '{' && ColorTag().Match(blockText, i) is { Success: true } tag)
                {
                    var name = tag.Groups[1].Value;
                    // {/} with no colour open is dropped; a word that is not a colour puts only
                    // its { and reads on, so the rest prints.
                    if (name == "/") { if (_colors.Count > 0) _colors.Pop(); }
                    else if (name[0] == '#' || ColorNames.Contains(name.ToLowerInvariant())) _colors.Push(name[0] == '#' ? name : name.ToLowerInvariant());
                    else { Put(i++); continue; }
                    i += tag.Length;
                    continue;
                }
                Put(i++);
            }
            Cut();
            return _runs;
        }

        /// <summary>Where the mark next occurs from a place, not counting escaped ones; -1 if nowhere.</summary>
        private int Find(string mark, int from)
        {
            // A mark just after a backslash is skipped.
            for (var at = blockText.IndexOf(mark, from, StringComparison.Ordinal); at >= 0; at = blockText.IndexOf(mark, at + 1, StringComparison.Ordinal))
                if (at == 0 || blockText[at - 1] != '\\') return at;
            return -1;
        }

        private int? Cue(int i)
        {
            var close = Find("]", i + 1);
            if (close < 0) return null;
            var m = CueText().Match(blockText, i + 1, close - i - 1);
            if (!m.Success) return null;
            var kind = m.Groups[1].Success ? CueKind.Pause : m.Groups[3].Success ? CueKind.Stop
                : m.Groups[4].Success ? CueKind.Speed : CueKind.Mark;
            var number = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[5].Value;
            var name = m.Groups[7].Value;
            // The text so far is cut first so the cue, brackets and all, is a run of its own;
            // CueValue is NaN when no number is given.
            Cut();
            _runs.Add(new Run
            {
                Class = TextClass.Cue, Text = blockText[i..(close + 1)], Cue = kind, CueName = name,
                CueValue = number.Length > 0 ? double.Parse(number, CultureInfo.InvariantCulture) : double.NaN,
                SourceMap = map.GetRange(i, close + 1 - i).ToArray(),
            });
            // A mark's place is the markup offset of its [.
            if (kind == CueKind.Mark) marks.Add(new MarkRef(name, block, map[i]));
            return close + 1;
        }

        private int? Delimiter(int i)
        {
            foreach (var rule in delimiters)
            {
                if (string.CompareOrdinal(blockText, i, rule.Open, 0, rule.Open.Length) != 0) continue;
                var close = Find(rule.Close, i + rule.Open.Length);
                // A rule opens only when it closes, and inside the one already open.
                if (close < 0 || _open.Count > 0 && close + rule.Close.Length > _open.Peek().Close) continue;
                _open.Push((close, rule));
                // A one-character opening stays as text in the rule's kind, or the line's forced
                // kind.
                if (rule.Open.Length == 1) Put(i, _line ?? rule.Class);
                return i + rule.Open.Length;
            }
            return null;
        }

        /// <summary>A look opens before a non-space with its closing mark further on, and closes at its next mark.</summary>
        private int? Look(int i)
        {
            foreach (var (mark, style) in Looks)
            {
                if (string.CompareOrdinal(blockText, i, mark, 0, mark.Length) != 0) continue;
                var after = i + mark.Length;
                // A look already on is closed by its next mark, wherever it falls.
                if (_style.HasFlag(style))
                {
                    _style &= ~style;
                    return after;
                }
                // Opens only before a non-space with a later mark at least one character on: "*a*"
                // is italic, "2 * 3 * 4" is not.
                if (after < blockText.Length && !char.IsWhiteSpace(blockText[after]) && Find(mark, after + 1) > after)
                {
                    _style |= style;
                    return after;
                }
            }
            return null;
        }

        private void Put(int i, TextClass? cls = null)
        {
            var look = (cls ?? Class, _style, _colors.Count > 0 ? _colors.Peek() : null);
            // Tuple equality: any change of kind, look or colour starts a new run.
            if (look != _current) Cut();
            _current = look;
            _text.Append(blockText[i]);
            _map.Add(map[i]);
        }

        private void Cut()
        {
            // No empty runs: an empty gathering makes none, so the closing Cut in Runs adds only
            // leftover text.
            if (_text.Length == 0) return;
            _runs.Add(new Run
            {
                Class = _current.Class, Style = _current.Style, Color = _current.Color,
                Text = _text.ToString(), SourceMap = _map.ToArray(),
            });
            _text.Clear();
            _map.Clear();
        }
    }
}
