namespace BrameMex.Teleprompter.Engine.Voice;

/// <summary>
/// A spoken command: the words said after the wake word and the KeyMap action they run
/// ("LinesUp"/"LinesDown" take a number word after the phrase).
/// </summary>
public sealed class VoiceCommandRule
{
    public string Phrase { get; set; } = "";
    public string Action { get; set; } = "";
    public VoiceCommandRule Clone() => new() { Phrase = Phrase, Action = Action };
}

public static class VoiceCommands
{
    /// <summary>The shipped commands: "prompter up three", "prompter hold", "prompter go" and a few more.</summary>
    public static List<VoiceCommandRule> Defaults() =>
    [
        new() { Phrase = "up", Action = "LinesUp" },
        new() { Phrase = "down", Action = "LinesDown" },
        new() { Phrase = "hold", Action = "VoiceHold" },
        new() { Phrase = "go", Action = "VoiceResume" },
        new() { Phrase = "next section", Action = "NextSection" },
        new() { Phrase = "previous section", Action = "PreviousSection" },
        new() { Phrase = "clear marks", Action = "ClearMarks" },
        new() { Phrase = "take report", Action = "TakeReport" },
    ];
}
