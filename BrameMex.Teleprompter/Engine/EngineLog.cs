namespace BrameMex.Teleprompter.Engine;

/// <summary>The Engine's log lines go to whatever the program sets as the sink.</summary>
public static class EngineLog
{
    public static Action<string>? Sink { get; set; }
}
