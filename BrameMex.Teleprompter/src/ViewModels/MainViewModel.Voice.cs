using System.ComponentModel;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.ViewModels;

// Voice follow and the take check, and the hooks the core of the view model calls.
public partial class MainViewModel
{
    private bool _voiceListening;
    private string _voiceHeard = "";
    private double? _voiceJump;
    private object? _wordsPerLineFor;

    /// <summary>The follower: heard words against the script, spoken commands, the take check.</summary>
    public VoiceFollower Voice { get; } = new();

    public bool VoiceListening { get => _voiceListening; private set => Set(ref _voiceListening, value); }
    public bool VoiceInstalled => VoiceInstaller.Installed;
    public string VoiceHeard { get => _voiceHeard; private set => Set(ref _voiceHeard, value); }
    /// <summary>The next word to read, as the follower has it.</summary>
    public int VoiceWord => Voice.Position;

    public TakeCheck Take => Voice.Take;
    public string TakeSummary => Take.Summary();
    public event Action? TakeChanged;
    public event Action? TakeReportRequested;

    // ---------------------------------------------------------------- the core's hooks

    private void InitExtras()
    {
        // The follower raises its events on the listening thread; the text path raises them here.
        Voice.PositionChanged += _ => OnUi(OnVoicePosition);
        Voice.HeardText += (text, _) => OnUi(() => VoiceHeard = text);
        Voice.HeldChanged += held => OnUi(() =>
        {
            // In Scroll mode holding voice follow holds the scroll, and going on starts it again.
            if (Mode == PrompterMode.Scroll) { if (held) Engine.Pause(); else Engine.Play(); }
            Raise(nameof(PlayStateText));
            Wake();
        });
        Voice.TakeChanged += () => OnUi(() => { TakeChanged?.Invoke(); Raise(nameof(TakeSummary)); Wake(); });
        Voice.Command += (action, count) => OnUi(() =>
        {
            if (action is "LinesUp" or "LinesDown") Lines(action == "LinesDown" ? count : -count);
            else Do(action);
        });
        Settings.Scroll.PropertyChanged += OnVoiceModeChanged;
        Settings.Voice.PropertyChanged += OnVoiceSettingChanged;
        ApplyVoiceSettings();
        Updater = MakeUpdater();
        // A script saved in Voice mode listens again once the window is up.
        if (Mode == PrompterMode.Voice) Dispatcher.UIThread.Post(() => StartVoice(interactive: false), DispatcherPriority.Background);
    }

    private void FrameExtras(double dt)
    {
        var layout = Master?.Layout;
        if (layout != null && !ReferenceEquals(layout, _wordsPerLineFor) && layout.Height > 0 && layout.LineHeight > 0)
        {
            // The matching window is counted in lines; the follower counts words.
            _wordsPerLineFor = layout;
            Voice.WordsPerLine = Math.Max(1, (int)Math.Round(Document.SpokenWords / Math.Max(1, layout.Height / layout.LineHeight)));
        }
        if (VoiceListening && Mode == PrompterMode.Voice && layout != null && !layout.Slides)
        {
            // A jump by hand (keys, wheel, a section) is where the follower goes on from.
            if (Engine.Target is { } target && target != _voiceJump)
            {
                _voiceJump = target;
                Voice.GoTo(layout.WordAt(target));
            }
            else if (Engine.Target == null) _voiceJump = null;
            // Recomputed every frame, so a new layout keeps the word at the reading line.
            Engine.VoiceTarget = FollowerY(layout);
        }
        FrameScreens();
    }

    /// <summary>Where the follower's word sits in the layout: the end once every word is read.</summary>
    private double? FollowerY(Rendering.PrompterLayout layout) =>
        Voice.Position >= Document.SpokenWords ? layout.Height : layout.WordY(Voice.Position);

    private void DocumentChangedExtras()
    {
        // A new take on the new words, and a new grammar for a listening recognizer.
        Voice.Load(Document);
        if (VoiceListening) Voice.GoTo(ReadingWord);
        Raise(nameof(TakeSummary));
        DocumentChangedScreens();
    }

    private void DisposeExtras()
    {
        foreach (var job in _setupJobs.Values) job.Cancel.Cancel();
        Voice.Dispose();
        DisposeRemotes();
    }

    private bool DoExtra(string actionId)
    {
        switch (actionId)
        {
            case "ToggleVoice":
                if (VoiceListening) { StopVoice(); return true; }
                return StartVoice(interactive: true) == null;
            case "Scratch": Voice.Scratch(); return true;
            case "VoiceHold": Voice.Hold(); return true;
            case "VoiceResume": Voice.Resume(); return true;
            case "ClearMarks": Voice.NewTake(); return true;
            case "TakeReport": TakeReportRequested?.Invoke(); return true;
            default: return false;
        }
    }

    // ---------------------------------------------------------------- listening

    private static void OnUi(Action a)
    {
        if (Dispatcher.UIThread.CheckAccess()) a();
        else Dispatcher.UIThread.Post(a);
    }

    private void OnVoicePosition()
    {
        Raise(nameof(VoiceWord));
        Wake();
    }

    /// <summary>Lines back (negative) or on; in Voice mode the follower goes on from there.</summary>
    private bool Lines(int lines)
    {
        if (Master?.Layout is not { } layout) return false;
        Engine.JumpTo((Engine.Target ?? Engine.Position) + lines * layout.LineHeight, layout);
        Wake();
        return true;
    }

    private void ApplyVoiceSettings()
    {
        var v = Settings.Voice;
        Voice.RestrictToScript = v.RestrictToScript;
        Voice.LeadLines = v.LeadLines;
        Voice.Follow = Mode == PrompterMode.Voice;
        Voice.Commands = v.Commands && (Mode == PrompterMode.Voice || v.CommandsInOtherModes);
        Voice.WakeWord = v.WakeWord;
        Voice.ScratchPhrase = v.ScratchPhrase;
        Voice.Rules = v.CommandRules.Select(r => r.Clone()).ToList();
        Voice.CheckTake = v.CheckTake;
    }

    private void OnVoiceModeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ScrollSettings.Mode)) return;
        ApplyVoiceSettings();
        if (Mode == PrompterMode.Voice)
        {
            if (!VoiceListening) StartVoice(interactive: false);
            else Voice.GoTo(ReadingWord);
        }
        else
        {
            Engine.VoiceTarget = null;
            // Commands can keep listening in the other modes.
            if (VoiceListening && !Voice.Commands) StopVoice();
        }
    }

    private void OnVoiceSettingChanged(object? sender, PropertyChangedEventArgs e)
    {
        ApplyVoiceSettings();
        // The grammar is made when listening starts.
        if (e.PropertyName == nameof(VoiceSettings.RestrictToScript) && VoiceListening) RestartVoice();
        SaveSoon();
    }

    /// <summary>Item 0 stands for the system's default (a stored -1).</summary>
    public List<string> Microphones()
    {
        var names = VoiceFollower.Microphones();
        return [names.Count == 0 ? "No microphone found" : "The default microphone", .. names];
    }

    /// <summary>The microphone chosen: by its name when it is still there, since numbers move when one is plugged in.</summary>
    private int ChosenMicrophone()
    {
        var v = Settings.Voice;
        int byName = v.MicrophoneName.Length > 0 ? VoiceFollower.Microphones().IndexOf(v.MicrophoneName) : -1;
        return byName >= 0 ? byName : v.Microphone;
    }

    /// <summary>Listens through the chosen device's or this computer's microphone; returns why not, or null.</summary>
    public string? StartVoice(bool interactive)
    {
        Voice.Stop();
        ApplyVoiceSettings();
        string? failure = null;
        if (ListeningScreen is { } screen)
        {
            // The device recognises; its words come in as text.
            Voice.StartText();
            AppLog.Write("voice: listening through " + screen.Label);
        }
        else if (!VoiceInstaller.Installed)
            failure = "Voice follow is not installed on this computer. Tools > Setup check installs it.";
        else
            failure = Voice.Start(ChosenMicrophone());
        if (failure != null)
        {
            VoiceListening = false;
            AppLog.Write("voice: " + failure);
            if (interactive) Notice?.Invoke(failure);
            Status = failure;
            return failure;
        }
        VoiceListening = true;
        _voiceJump = null;
        Voice.GoTo(ReadingWord);
        Wake();
        return null;
    }

    public void StopVoice()
    {
        Voice.Stop();
        VoiceListening = false;
        Engine.VoiceTarget = null;
        Wake();
    }

    /// <summary>After a change of microphone or commands.</summary>
    public void RestartVoice()
    {
        ApplyVoiceSettings();
        if (VoiceListening) StartVoice(interactive: false);
    }

    /// <summary>The text path: listens to words given as text, with or without the spoken commands.</summary>
    public object StartVoiceText(bool commands)
    {
        Voice.Stop();
        ApplyVoiceSettings();
        Voice.Commands = commands;
        Voice.StartText();
        VoiceListening = true;
        _voiceJump = null;
        Voice.GoTo(ReadingWord);
        Wake();
        return new { listening = true, commands, follow = Voice.Follow };
    }

    /// <summary>
    /// Words as heard. <paramref name="said"/>: the speaker said them, so the text path starts when
    /// nothing listens; otherwise they count only while something listens, as from a microphone.
    /// </summary>
    public Task VoiceInject(string words, bool said)
    {
        if (!VoiceListening && said)
        {
            ApplyVoiceSettings();
            StartVoiceText(Voice.Commands);
        }
        if (VoiceListening) Voice.Hear(words);
        return Task.CompletedTask;
    }

    /// <summary>A 16 kHz mono WAV through the engine as if heard live; returns the text heard.</summary>
    public async Task<string> FeedVoiceFile(string file, bool realTime)
    {
        ApplyVoiceSettings();
        VoiceListening = true;
        _voiceJump = null;
        Voice.GoTo(ReadingWord);
        try
        {
            return await Voice.FeedFile(file, realTime);
        }
        finally
        {
            VoiceListening = Voice.Listening;
            VoiceHeard = Voice.Heard;
            // Once the feed has ended, the prompter lets go of the voice target and rests at the follower's word.
            if (!VoiceListening && Engine.VoiceTarget != null && Master?.Layout is { } layout)
            {
                Engine.VoiceTarget = null;
                Engine.Set(FollowerY(layout) ?? Engine.Position, layout);
            }
            OnVoicePosition();
        }
    }

    // ---------------------------------------------------------------- the take check

    public IEnumerable<TakeIssue> TakeIssues() => Take.Issues();

    public string TakeReportText() => Take.Report(Title);

    /// <summary>Writes the report; IO errors go to the caller.</summary>
    public string SaveTakeReport(string path)
    {
        Take.SaveReport(path, Title);
        return "The take report is saved in " + path;
    }

    /// <summary>A recording against the script: a new take from the first word; returns its summary.</summary>
    public async Task<string> CheckRecording(string path)
    {
        bool wasListening = VoiceListening;
        if (wasListening) StopVoice();
        ApplyVoiceSettings();
        var summary = await Voice.CheckRecording(path);
        VoiceHeard = Voice.Heard;
        OnVoicePosition();
        TakeChanged?.Invoke();
        Raise(nameof(TakeSummary));
        if (wasListening) StartVoice(interactive: false);
        return summary;
    }

    public string VoiceCommandsHelp()
    {
        var v = Settings.Voice;
        var wake = v.WakeWord.Trim();
        var lines = new List<string>
        {
            "Voice follow",
            "",
            "In Voice mode the prompter listens and keeps the words you are saying at the reading line. It goes past " +
            "directions and notes by itself, and words you add or leave out do not lose it.",
            "",
            v.Commands
                ? "Spoken commands" + (wake.Length > 0 ? $": say \"{wake}\" and then" : " (no wake word is set, so the phrase alone acts)") + ":"
                : "Spoken commands are switched off (Voice tab).",
        };
        if (v.Commands)
        {
            foreach (var r in v.CommandRules.Where(r => r.Phrase.Trim().Length > 0))
            {
                var action = r.Action switch
                {
                    "LinesUp" => "back that many lines (a number after it: one to twelve, fifteen, twenty)",
                    "LinesDown" => "on that many lines (a number after it)",
                    _ => KeyMap.Find(r.Action)?.Title ?? r.Action,
                };
                lines.Add($"  {(wake.Length > 0 ? wake + " " : "")}{r.Phrase}  -  {action}");
            }
            lines.Add($"  \"{v.ScratchPhrase}\" (no wake word)  -  back to the start of the sentence, to read it again");
            lines.Add("Words that are the script's own next words are read as script, not as a command.");
            if (v.CommandsInOtherModes) lines.Add("Commands also work in Scroll and Slides mode while the prompter listens.");
        }
        lines.Add("");
        lines.Add("The take check" + (v.CheckTake ? "" : " (switched off)") + ": every word is marked heard, skipped, changed " +
                  "(with what was said instead) or unclear. The Voice tab lists them; choose one to go there. " +
                  "Clear marks starts a new take; Check a recording runs a WAV file (16 kHz mono) through the same check.");
        return string.Join("\n", lines);
    }
}
