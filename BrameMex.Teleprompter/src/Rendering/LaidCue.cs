using BrameMex.Teleprompter.Engine.Script;

namespace BrameMex.Teleprompter.Rendering;

/// <summary>A cue, placed for one frame, plus the block it starts.</summary>
public readonly record struct LaidCue(double Y, Run Cue, int Block);
