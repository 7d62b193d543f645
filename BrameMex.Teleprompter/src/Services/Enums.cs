namespace BrameMex.Teleprompter.Services;

/// <summary>How a kind of text is drawn: shown, dimmed or left out. Show must stay 0.</summary>
public enum ClassView { Show, Dim, Hide }

public enum PrompterMode { Scroll, Slides, Voice }

public enum SlideUnit { Auto, SlideBreaks, Sections, Paragraphs }

public enum SpeedUnit { Level, WordsPerMinute }

public enum EndAction { Stop, Loop, NextScript }

public enum TextAlign { Left, Center, Right, Justify }

/// <summary>The reading line's look; the first member is the default, so it is not Off.</summary>
public enum MarkerStyle { Arrows, Line, Band, Off }

public enum CameraMarkShape { Crosshair, Circle, Dot, Square, Frame }

public enum OverlayCorner { TopLeft, TopRight, BottomLeft, BottomRight }

public enum OutputStyle { Window, FullScreen, Strip }
