namespace BrameMex.Teleprompter;

// A row of the take.
public sealed record TakeRow(int Word, string Time, string Kind, string Text, Avalonia.Media.IBrush Brush);
