using BrameMex.Teleprompter.Engine.Voice;
using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter.Services;

/// <summary>Teleprompter de voz — seguimento do texto pela fala e comandos falados.</summary>
public sealed class VoiceSettings : ObservableObject
{
    /// <summary>
    /// Starts at -1, which is outside the range of valid indexes. The setter does not clamp, so any
    /// integer is kept.
    /// </summary>
    private int _microphone = -1;
    private bool _restrictToScript = true;
    private double _leadLines = 0.3, _glide = 0.35;
    private bool _checkTake = true, _marksOnPrompter, _commands = true, _commandsInOtherModes;
    private string _wakeWord = "prompter";
    private string _scratchPhrase = "scratch that";

    /// <summary>Index of the chosen microphone.</summary>
    public int Microphone { get => _microphone; set => Set(ref _microphone, value); }

    /// <summary>Name of the chosen microphone: the index changes when more microphones are plugged in, the name does not.</summary>
    public string MicrophoneName { get; set; } = "";

    /// <summary>Listen only for the words of the script.</summary>
    public bool RestrictToScript { get => _restrictToScript; set => Set(ref _restrictToScript, value); }

    /// <summary>Lines ahead: how many lines past the reader's place the follower looks for the words heard.</summary>
    public double LeadLines { get => _leadLines; set => Set(ref _leadLines, Math.Clamp(value, -1, 3)); }

    /// <summary>Seconds the prompter glides to a newly heard place (0 jumps).</summary>
    public double Glide { get => _glide; set => Set(ref _glide, Math.Clamp(value, 0, 2)); }

    /// <summary>Check the take: mark skipped and changed words.</summary>
    public bool CheckTake { get => _checkTake; set => Set(ref _checkTake, value); }

    /// <summary>Show the take's marks on the prompter, not only in the preview.</summary>
    public bool MarksOnPrompter { get => _marksOnPrompter; set => Set(ref _marksOnPrompter, value); }

    /// <summary>
    /// These flags raise change notification, but MicrophoneName and CommandRules do not.
    /// </summary>
    public bool Commands { get => _commands; set => Set(ref _commands, value); }
    public bool CommandsInOtherModes { get => _commandsInOtherModes; set => Set(ref _commandsInOtherModes, value); }
    /// <summary>
    /// Null becomes an empty string, so the stored phrase is never null.
    /// </summary>
    public string WakeWord { get => _wakeWord; set => Set(ref _wakeWord, value ?? ""); }
    public string ScratchPhrase { get => _scratchPhrase; set => Set(ref _scratchPhrase, value ?? ""); }

    /// <summary>Linguagem de comandos por fala.</summary>
    public List<VoiceCommandRule> CommandRules { get; set; } = VoiceCommands.Defaults();
}
