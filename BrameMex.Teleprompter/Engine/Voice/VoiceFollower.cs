using System.Diagnostics;
using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// Voice follow: heard words matched against the script's spoken words, spoken commands, the take check.
/// <code>
/// API (all members thread-safe; events come on the listening thread - marshal them to the UI):
///   static List&lt;string&gt; Microphones()     names of the microphones; empty where the system gives none
///   Load(ScriptDocument)                   a new script: Position 0 and a new take (restarts a running engine)
///   Document, Take (TakeCheck), NewTake()  the take check; NewTake is ClearMarks
///   settings: RestrictToScript, LeadLines, WordsPerLine (words on a prompter line, from the layout),
///             Commands, WakeWord, ScratchPhrase, Rules (List&lt;VoiceCommandRule&gt;),
///             Follow (false: commands only, as in Scroll/Slides mode), CheckTake
///   state:    Position (index of the next word to read, 0..Words.Count), Held, Listening,
///             Tracking (= Listening &amp;&amp; Follow &amp;&amp; !Held), Heard (last words heard)
///   GoTo(word)         the prompter was moved by hand: follow on from there
///   Hold() / Resume() / Scratch()   for key presses; spoken ones are done here already
///   string? Start(int microphone)          listen to a microphone (-1 = the system's default); null or why not
///   StartText() + Hear(string words)       the text path: words as if heard (no engine needed)
///   Task&lt;string&gt; FeedFile(wav, realTime)    a 16 kHz mono WAV through the engine; returns the text heard
///   Task&lt;string&gt; CheckRecording(wav)        a new take from word 0 over a WAV (Take.Recording = wav); returns Take.Summary()
///   Stop(), Dispose()
///   events: PositionChanged(int word), Command(string actionId, int count) for the VM to run
///           (a KeyMap id, or LinesUp/LinesDown with count lines), HeardText(string text, bool final),
///           HeldChanged(bool held), TakeChanged().
///   Spoken Scratch, VoiceHold, VoiceResume and ClearMarks are done by the follower itself (they show as
///   PositionChanged/HeldChanged/TakeChanged, not as Command); the VM calls Scratch()/Hold()/Resume()/NewTake()
///   only for keys and buttons.
/// </code>
/// </summary>
public sealed class VoiceFollower : IDisposable
{
    private static readonly Dictionary<string, int> Numbers = new()
    {
        ["one"] = 1, ["two"] = 2, ["to"] = 2, ["too"] = 2, ["three"] = 3, ["four"] = 4, ["for"] = 4, ["five"] = 5, ["six"] = 6,
        ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10, ["eleven"] = 11, ["twelve"] = 12, ["fifteen"] = 15, ["twenty"] = 20,
    };

    private readonly object _gate = new();
    private readonly List<Action> _raise = new();
    private ScriptDocument _doc = ScriptDocument.Empty;
    // The script as the recognizer's tokens: one per part of a word ("well-known" is two), with the word it belongs to.
    private string[] _tokens = [];
    private int[] _tokenWord = [], _wordToken = [];
    private int _pos, _tentative;
    private WordVerdict[] _tokenVerdicts = [];
    private readonly Stopwatch _clock = new();
    private CancellationTokenSource? _listen;
    private bool _reload;

    public VoiceFollower() => Load(ScriptDocument.Empty);

    public ScriptDocument Document => _doc;
    public TakeCheck Take { get; private set; } = new(ScriptDocument.Empty);

    public bool RestrictToScript { get; set; } = true;
    /// <summary>Lines past the reading line that words are matched in (-1..3); with WordsPerLine, the matching window.</summary>
    public double LeadLines { get; set; } = 0.3;
    public int WordsPerLine { get; set; } = 7;
    public bool Commands { get; set; } = true;
    public string WakeWord { get; set; } = "prompter";
    public string ScratchPhrase { get; set; } = "scratch that";
    public List<VoiceCommandRule> Rules { get; set; } = VoiceCommands.Defaults();
    public bool Follow { get; set; } = true;
    public bool CheckTake { get; set; } = true;

    public int Position { get; private set; }
    public bool Held { get; private set; }
    public bool Listening { get; private set; }
    public bool Tracking => Listening && Follow && !Held;
    public string Heard { get; private set; } = "";

    public event Action<int>? PositionChanged;
    public event Action<string, int>? Command;
    public event Action<string, bool>? HeardText;
    public event Action<bool>? HeldChanged;
    public event Action? TakeChanged;

    public static List<string> Microphones() => Microphone.Names();

    public void Load(ScriptDocument document)
    {
        lock (_gate)
        {
            _doc = document;
            var tokens = new List<string>(); var tokenWord = new List<int>();
            _wordToken = new int[document.Words.Count + 1];
            for (int w = 0; w < document.Words.Count; w++)
            {
                _wordToken[w] = tokens.Count;
                foreach (var t in Tokens(document.Words[w].Text)) { tokens.Add(t); tokenWord.Add(w); }
            }
            _wordToken[^1] = tokens.Count;
            _tokens = tokens.ToArray(); _tokenWord = tokenWord.ToArray();
            _reload = true;
            NewTakeLocked();
            MoveTo(0, commit: true);
        }
        Flush();
    }

    public void NewTake()
    {
        lock (_gate) NewTakeLocked();
        Flush();
    }

    private void NewTakeLocked()
    {
        Take = new TakeCheck(_doc) { Current = Position };
        _tokenVerdicts = new WordVerdict[_tokens.Length];
        _clock.Restart();
        Fire(() => TakeChanged?.Invoke());
    }

    public void GoTo(int word)
    {
        lock (_gate) MoveTo(_wordToken[Math.Clamp(word, 0, _doc.Words.Count)], commit: true);
        Flush();
    }

    public void Hold()
    {
        lock (_gate) SetHeld(true);
        Flush();
    }

    public void Resume()
    {
        lock (_gate) SetHeld(false);
        Flush();
    }

    /// <summary>Back to the start of the sentence being read, or of the one before when this one has just begun; those words are judged anew.</summary>
    public void Scratch()
    {
        lock (_gate) ScratchLocked();
        Flush();
    }

    private void ScratchLocked()
    {
        int word = _pos < _tokenWord.Length ? _tokenWord[_pos] : _doc.Words.Count;
        int start = SentenceStart(word);
        // "Just begun": fewer than two words of the new sentence were read.
        if (word - start < 2 && start > 0) start = SentenceStart(start - 1);
        int token = _wordToken[start];
        for (int t = token; t < _tokenVerdicts.Length; t++) _tokenVerdicts[t] = WordVerdict.Pending;
        if (CheckTake) { Take.Reset(start); Fire(() => TakeChanged?.Invoke()); }
        MoveTo(token, commit: true);
    }

    private int SentenceStart(int word)
    {
        while (word > 0 && !EndsSentence(word - 1)) word--;
        return word;
    }

    private bool EndsSentence(int word)
    {
        var w = _doc.Words[word];
        if (word + 1 < _doc.Words.Count && _doc.Words[word + 1].Block != w.Block) return true;
        if (w.Text.TrimEnd('"', '\'', '”', '’', ')') is [.., '.' or '!' or '?' or '…']) return true;
        // Or the punctuation after it in its run, before the next letter.
        string run = w.Block < _doc.Blocks.Count && w.Run < _doc.Blocks[w.Block].Runs.Count ? _doc.Blocks[w.Block].Runs[w.Run].Text : "";
        for (int i = Math.Min(w.Offset + w.Length, run.Length); i < run.Length && !char.IsLetterOrDigit(run[i]); i++)
            if (run[i] is '.' or '!' or '?' or '…') return true;
        return false;
    }

    // ---------- audio in ----------

    public string? Start(int microphone)
    {
        Stop();
        if (Microphone.Names().Count == 0) return "There is no microphone to listen to.";
        var recognizer = OpenRecognizer(out string? failure);
        if (recognizer == null) return failure;
        var chunks = new System.Collections.Concurrent.BlockingCollection<byte[]>();
        Microphone? mic;
        try { mic = new Microphone(microphone, chunk => chunks.Add(chunk)); }
        catch (Exception ex) { recognizer.Dispose(); return "The microphone could not be opened: " + ex.Message; }
        var cts = new CancellationTokenSource();
        Begin(cts);
        Task.Run(() =>
        {
            VoskRecognizer? rec = recognizer;
            try
            {
                foreach (var chunk in chunks.GetConsumingEnumerable(cts.Token))
                {
                    if (_reload) { rec.Dispose(); rec = OpenRecognizer(out _); if (rec == null) break; }
                    Feed(rec, chunk, chunk.Length, double.NaN);
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                mic.Dispose(); rec?.Dispose();
                lock (_gate) if (_listen == cts) { Listening = false; _listen = null; }
            }
        });
        return null;
    }

    public void StartText()
    {
        Stop();
        Begin(new CancellationTokenSource());
    }

    /// <summary>Words as if heard, as one finished utterance (the text path: no engine needed).</summary>
    public void Hear(string words)
    {
        double now = _clock.Elapsed.TotalSeconds;
        Utterance(Tokens(words).Select(w => new Said(w, 1, now)).ToList(), final: true);
    }

    /// <summary>A 16 kHz mono WAV through the engine, at full speed or in real time; returns the text heard.</summary>
    public async Task<string> FeedFile(string wav, bool realTime, CancellationToken ct = default)
    {
        Stop();
        return await FeedSound(VoskRecognizer.ReadWav(wav), realTime, ct);
    }

    /// <summary>The sound of a WAV, as ReadWav gives it, through the engine; returns the text heard.</summary>
    private async Task<string> FeedSound(byte[] pcm, bool realTime, CancellationToken ct)
    {
        var recognizer = OpenRecognizer(out string? failure) ?? throw new InvalidOperationException(failure);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        Begin(cts);
        var heard = new List<string>();
        HeardText += Collect;
        try
        {
            await Task.Run(async () =>
            {
                const int Chunk = VoskRecognizer.SampleRate / 10 * 2;
                var started = Stopwatch.StartNew();
                var buffer = new byte[Chunk];
                for (int at = 0; at < pcm.Length && !cts.IsCancellationRequested; at += Chunk)
                {
                    int count = Math.Min(Chunk, pcm.Length - at);
                    Buffer.BlockCopy(pcm, at, buffer, 0, count);
                    double seconds = at / 2.0 / VoskRecognizer.SampleRate;
                    Feed(recognizer, buffer, count, seconds);
                    if (realTime && started.Elapsed.TotalSeconds < seconds) await Task.Delay(TimeSpan.FromSeconds(seconds) - started.Elapsed, cts.Token);
                }
                Utterance(Timed(recognizer.Final(), pcm.Length / 2.0 / VoskRecognizer.SampleRate), final: true);
            }, cts.Token);
        }
        finally
        {
            HeardText -= Collect;
            recognizer.Dispose();
            lock (_gate) if (_listen == cts) { Listening = false; _listen = null; }
        }
        return string.Join(" ", heard);

        void Collect(string text, bool final) { if (final) heard.Add(text); }
    }

    /// <summary>The take check over a recording: a new take from the first word, the file fed at full speed.
    /// A file that cannot be read throws before the take is touched.</summary>
    public async Task<string> CheckRecording(string wav, CancellationToken ct = default)
    {
        byte[] pcm = VoskRecognizer.ReadWav(wav);
        Stop();
        lock (_gate) { SetHeld(false); MoveTo(0, commit: true); NewTakeLocked(); Take.Recording = wav; }
        Flush();
        bool follow = Follow, check = CheckTake;
        Follow = CheckTake = true;
        try { await FeedSound(pcm, realTime: false, ct); }
        finally { Follow = follow; CheckTake = check; }
        return Take.Summary();
    }

    public void Stop()
    {
        CancellationTokenSource? listen;
        lock (_gate) { listen = _listen; _listen = null; Listening = false; }
        listen?.Cancel();
    }

    public void Dispose() => Stop();

    private void Begin(CancellationTokenSource cts)
    {
        lock (_gate) { _listen = cts; Listening = true; }
    }

    private VoskRecognizer? OpenRecognizer(out string? failure)
    {
        failure = null;
        try
        {
            IEnumerable<string>? grammar;
            lock (_gate)
            {
                _reload = false;
                grammar = RestrictToScript
                    ? _tokens.Concat(Tokens(WakeWord)).Concat(Tokens(ScratchPhrase)).Concat(Rules.SelectMany(r => Tokens(r.Phrase))).Concat(Numbers.Keys).Distinct().ToList()
                    : null;
            }
            return VoskRecognizer.Open(grammar);
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            failure = ex.Message;
            return null;
        }
    }

    /// <summary>A piece of sound to the engine; an utterance it finishes is matched, one going on moves the position tentatively.</summary>
    private void Feed(VoskRecognizer recognizer, byte[] pcm, int count, double fileSeconds)
    {
        if (recognizer.Accept(pcm, count)) Utterance(Timed(recognizer.Result(), fileSeconds), final: true);
        else
        {
            double now = double.IsNaN(fileSeconds) ? _clock.Elapsed.TotalSeconds : fileSeconds;
            Utterance(Tokens(recognizer.Partial()).Select(w => new Said(w, 1, now)).ToList(), final: false);
        }
    }

    /// <summary>Word times as take times: the engine's own in a file, the take clock when live.</summary>
    private List<Said> Timed(List<Said> words, double fileSeconds)
    {
        double now = _clock.Elapsed.TotalSeconds;
        return words.SelectMany(w => Tokens(w.Word).Select(t => new Said(t, w.Conf,
            double.IsNaN(fileSeconds) ? now : double.IsNaN(w.Time) ? fileSeconds : w.Time))).ToList();
    }

    // ---------- matching ----------

    /// <summary>
    /// One utterance: commands cut out of it (unless they are the script's own next words), the rest
    /// matched against the script ahead. A final utterance commits the take's verdicts and runs its commands.
    /// </summary>
    private void Utterance(List<Said> heard, bool final)
    {
        if (heard.Count == 0) return;
        lock (_gate)
        {
            string text = string.Join(" ", heard.Select(h => h.Word));
            // The engine repeats a guess while nothing new is heard.
            if (!final && text == Heard) return;
            Heard = text;
            Fire(() => HeardText?.Invoke(text, final));
            int pos = _pos;
            var segment = new List<Said>();
            for (int i = 0; i < heard.Count; i++)
            {
                if (Commands && MatchCommand(heard, i) is var (action, count, length))
                {
                    int ahead = Align(pos, segment, final: false, dryRun: true);
                    if (Held || !Follow || !ScriptAhead(heard, i, length, ahead))
                    {
                        pos = Align(pos, segment, final, dryRun: false);
                        segment.Clear();
                        if (final) { RunCommand(action, count); pos = _pos; }
                        i += length - 1;
                        continue;
                    }
                }
                segment.Add(heard[i]);
            }
            Align(pos, segment, final, dryRun: false);
        }
        Flush();
    }

    private void RunCommand(string action, int count)
    {
        switch (action)
        {
            case "Scratch": ScratchLocked(); break;
            case "VoiceHold": SetHeld(true); break;
            case "VoiceResume": SetHeld(false); break;
            case "ClearMarks": NewTakeLocked(); break;
            default: Fire(() => Command?.Invoke(action, count)); break;
        }
    }

    /// <summary>The command starting at heard[i]: its action, count and length in words.</summary>
    private (string Action, int Count, int Length)? MatchCommand(List<Said> heard, int i)
    {
        var scratch = Tokens(ScratchPhrase);
        if (scratch.Count > 0 && StartsWith(heard, i, scratch)) return ("Scratch", 1, scratch.Count);
        var wake = Tokens(WakeWord);
        if (!StartsWith(heard, i, wake)) return null;
        foreach (var rule in Rules.Select(r => (r.Action, Words: Tokens(r.Phrase))).Where(r => r.Words.Count > 0).OrderByDescending(r => r.Words.Count))
        {
            int at = i + wake.Count;
            if (!StartsWith(heard, at, rule.Words)) continue;
            at += rule.Words.Count;
            int count = 1;
            if (rule.Action is "LinesUp" or "LinesDown" && at < heard.Count && Numbers.TryGetValue(heard[at].Word, out int n)) { count = n; at++; }
            return (rule.Action, count, at - i);
        }
        return null;
    }

    private static bool StartsWith(List<Said> heard, int at, List<string> words)
    {
        if (at + words.Count > heard.Count) return false;
        for (int k = 0; k < words.Count; k++) if (heard[at + k].Word != words[k]) return false;
        return true;
    }

    /// <summary>Whether the heard words are the script's own next words (allowing for a word or two skipped first).</summary>
    private bool ScriptAhead(List<Said> heard, int at, int length, int pos)
    {
        for (int skip = 0; skip < 3; skip++)
        {
            int k = 0;
            while (k < length && pos + skip + k < _tokens.Length && _tokens[pos + skip + k] == heard[at + k].Word) k++;
            if (k == length) return true;
        }
        return false;
    }

    /// <summary>
    /// Aligns heard words to the script from token <paramref name="from"/> on, within the window the
    /// lead lines give: a word said as written scores 2, a word said differently -1, a word said that
    /// is not in the script -1, a script word left out -0.5 (-1.5 while the utterance goes on, so the
    /// engine's first guesses don't jump ahead). Returns the token reached; unless a dry run, moves the
    /// position there and, when final, writes the take's verdicts.
    /// </summary>
    private int Align(int from, List<Said> heard, bool final, bool dryRun)
    {
        if (heard.Count == 0 || Held || !Follow) return from;
        int n = heard.Count;
        int window = Math.Max(4, (int)Math.Ceiling((2 + LeadLines) * WordsPerLine));
        int m = Math.Min(_tokens.Length - from, window + n);
        var score = new double[n + 1, m + 1];
        double skip = final ? 0.5 : 1.5;
        for (int j = 1; j <= m; j++) score[0, j] = score[0, j - 1] - skip;
        for (int i = 1; i <= n; i++)
        {
            score[i, 0] = score[i - 1, 0] - 1;
            for (int j = 1; j <= m; j++)
                score[i, j] = Math.Max(score[i - 1, j - 1] + (heard[i - 1].Word == _tokens[from + j - 1] ? 2 : -1),
                    Math.Max(score[i - 1, j] - 1, score[i, j - 1] - skip));
        }
        int end = 0;
        for (int j = 1; j <= m; j++) if (score[n, j] > score[n, end]) end = j;
        if (dryRun) return from + end;
        if (final && CheckTake && end > 0)
        {
            // Back through the table: each script token reached gets its verdict.
            var verdicts = new (WordVerdict Verdict, string? Heard, double Time)[end];
            int a = n, b = end;
            double time = heard[^1].Time;
            while (b > 0)
            {
                bool same = a > 0 && heard[a - 1].Word == _tokens[from + b - 1];
                if (a > 0 && score[a, b] == score[a - 1, b - 1] + (same ? 2 : -1))
                {
                    var h = heard[a - 1];
                    time = h.Time;
                    verdicts[b - 1] = same ? (h.Conf < 0.5 ? WordVerdict.Unclear : WordVerdict.Heard, null, time)
                        : h.Word == "[unk]" ? (WordVerdict.Unclear, null, time) : (WordVerdict.Misread, h.Word, time);
                    a--; b--;
                }
                else if (a > 0 && score[a, b] == score[a - 1, b] - 1) a--;
                else { verdicts[b - 1] = (WordVerdict.Missed, null, time); b--; }
            }
            for (int j = 0; j < end; j++) _tokenVerdicts[from + j] = verdicts[j].Verdict;
            // A word's verdict is the worst of its tokens'.
            for (int w = _tokenWord.Length > 0 && from < _tokenWord.Length ? _tokenWord[from] : 0; w < _doc.Words.Count && _wordToken[w] < from + end; w++)
            {
                var v = WordVerdict.Heard; string? said = null; double at = verdicts[Math.Max(0, _wordToken[w] - from)].Time;
                for (int t = _wordToken[w]; t < _wordToken[w + 1]; t++)
                {
                    if (_tokenVerdicts[t] > v) v = _tokenVerdicts[t];
                    if (t >= from && t < from + end && verdicts[t - from].Heard is { } s) said = said == null ? s : said + " " + s;
                }
                Take.Set(w, v, said, at);
            }
            Fire(() => TakeChanged?.Invoke());
        }
        MoveTo(from + end, final);
        return from + end;
    }

    /// <summary>
    /// The position at a token; committed positions are where the next utterance is matched from. While
    /// an utterance goes on the position only moves forward.
    /// </summary>
    private void MoveTo(int token, bool commit)
    {
        if (commit) _pos = token;
        else if (token <= _tentative) return;
        _tentative = token;
        int word = token < _tokenWord.Length ? _tokenWord[token] : _doc.Words.Count;
        Take.Current = word;
        if (Position == word) return;
        Position = word;
        Fire(() => PositionChanged?.Invoke(word));
    }

    private void SetHeld(bool held)
    {
        if (Held == held) return;
        Held = held;
        Fire(() => HeldChanged?.Invoke(held));
    }

    /// <summary>Lower-case words as the engine writes them: letters, digits and apostrophes.</summary>
    internal static List<string> Tokens(string text)
    {
        var list = new List<string>();
        foreach (var part in text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == "[unk]") { list.Add(part); continue; }
            var word = new System.Text.StringBuilder();
            foreach (char raw in part + " ")
            {
                char c = raw is '’' or '‘' ? '\'' : char.ToLowerInvariant(raw);
                if (char.IsLetterOrDigit(c) || c == '\'') word.Append(c);
                else if (word.Length > 0) { string w = word.ToString().Trim('\''); if (w.Length > 0) list.Add(w); word.Clear(); }
            }
        }
        return list;
    }

    private void Fire(Action a) => _raise.Add(a);

    private void Flush()
    {
        Action[] due;
        lock (_gate) { due = _raise.ToArray(); _raise.Clear(); }
        foreach (var a in due) a();
    }
}
