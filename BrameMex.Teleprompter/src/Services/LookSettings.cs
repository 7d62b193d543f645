/*
 * Holds every visual setting of one prompter look: text, colours, cue colours, the reading line,
 * the camera mark and the on-screen overlays. Each property stores through the base class's Set,
 * and most numeric setters clamp input first, so an out-of-range value is stored as the nearest
 * bound. Clone copies a look through a JSON round trip with the shared PrompterSettings.Json
 * options. CopyFrom writes another look's values onto this instance through reflection. NamedLook
 * pairs a look with the name it is saved under.
 */
using System.Text.Json;
using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter.Services;

/// <summary>Fonte, cor, layout, marcas e overlays — tudo o que um operador de estúdio ajusta.</summary>
public sealed class LookSettings : ObservableObject
{
    private string _fontFamily = "Segoe UI";
    private double _fontSize = 72;
    private bool _bold;
    private double _lineSpacing = 1.3;
    private double _paragraphSpacing = 0.7;
    private double _marginLeft = 6, _marginRight = 6;
    private TextAlign _align;
    private bool _uppercase;
    private bool _rightToLeft;
    private string _textColor = "#FFFFFF";
    private string _background = "#000000";
    /// <summary>
    /// An empty string is the starting value, and the BackgroundImage setter turns null into this
    /// same empty string.
    /// </summary>
    private string _backgroundImage = "";
    private double _backgroundImageOpacity = 0.35;
    private double _brightness = 100;

    private string _directionColor = "#7FB2FF";
    private string _noteColor = "#FFD43B";
    private string _headingColor = "#3DD68C";
    private string _parentheticalColor = "#ADB5BD";
    private string _speakerColor = "#F0A23B";
    private string _highlightColor = "#FFD43B", _highlightTextColor = "#000000";
    private bool _directionItalic = true, _colorBySpeaker = true;
    private double _headingScale = 0.75, _dimOpacity = 0.4;

    private bool _readingLine = true;
    private double _readingLinePosition = 0.33;
    private MarkerStyle _readingLineStyle;
    private string _readingLineColor = "#E5484D";
    private bool _dimRead = true, _fadeEdges = true;
    private double _dimReadOpacity = 0.4;
    private bool _cameraMark;
    private double _cameraMarkX = 0.5, _cameraMarkY = 0.06;
    private double _cameraMarkSize = 44, _cameraMarkOpacity = 0.9;
    private CameraMarkShape _cameraMarkShape;
    private string _cameraMarkColor = "#2B54F6";
    private bool _showClock, _showElapsed = true, _showRemaining = true, _showProgress = true, _showSpeed;
    private OverlayCorner _overlayCorner = OverlayCorner.TopRight;
    private double _overlaySize = 22;

    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
    /// <summary>
    /// The clamp keeps the size within 8 to 600, so setting 700 stores 600 and setting 4 stores 8.
    /// </summary>
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, Math.Clamp(value, 8, 600)); }
    public bool Bold { get => _bold; set => Set(ref _bold, value); }
    /// <summary>
    /// Spacing is clamped to 0.8–3, so 0.5 becomes 0.8; ParagraphSpacing below allows 0 but not
    /// negatives.
    /// </summary>
    public double LineSpacing { get => _lineSpacing; set => Set(ref _lineSpacing, Math.Clamp(value, 0.8, 3)); }
    public double ParagraphSpacing { get => _paragraphSpacing; set => Set(ref _paragraphSpacing, Math.Clamp(value, 0, 3)); }
    public double MarginLeft { get => _marginLeft; set => Set(ref _marginLeft, Math.Clamp(value, 0, 40)); }
    public double MarginRight { get => _marginRight; set => Set(ref _marginRight, Math.Clamp(value, 0, 40)); }
    public TextAlign Align { get => _align; set => Set(ref _align, value); }
    public bool Uppercase { get => _uppercase; set => Set(ref _uppercase, value); }
    public bool RightToLeft { get => _rightToLeft; set => Set(ref _rightToLeft, value); }
    public string TextColor { get => _textColor; set => Set(ref _textColor, value); }
    public string Background { get => _background; set => Set(ref _background, value); }
    /// <summary>
    /// Null is replaced with an empty string, so readers of BackgroundImage never get null.
    /// </summary>
    public string BackgroundImage { get => _backgroundImage; set => Set(ref _backgroundImage, value ?? ""); }
    public double BackgroundImageOpacity { get => _backgroundImageOpacity; set => Set(ref _backgroundImageOpacity, Math.Clamp(value, 0, 1)); }
    /// <summary>
    /// Brightness is kept between 10 and 100, so it can be lowered to 10 but not to 0.
    /// </summary>
    public double Brightness { get => _brightness; set => Set(ref _brightness, Math.Clamp(value, 10, 100)); }

    public string DirectionColor { get => _directionColor; set => Set(ref _directionColor, value); }
    public bool DirectionItalic { get => _directionItalic; set => Set(ref _directionItalic, value); }
    public string NoteColor { get => _noteColor; set => Set(ref _noteColor, value); }
    public string HeadingColor { get => _headingColor; set => Set(ref _headingColor, value); }
    public double HeadingScale { get => _headingScale; set => Set(ref _headingScale, Math.Clamp(value, 0.4, 2)); }
    public string ParentheticalColor { get => _parentheticalColor; set => Set(ref _parentheticalColor, value); }
    public string SpeakerColor { get => _speakerColor; set => Set(ref _speakerColor, value); }
    public bool ColorBySpeaker { get => _colorBySpeaker; set => Set(ref _colorBySpeaker, value); }
    public string HighlightColor { get => _highlightColor; set => Set(ref _highlightColor, value); }
    public string HighlightTextColor { get => _highlightTextColor; set => Set(ref _highlightTextColor, value); }
    public double DimOpacity { get => _dimOpacity; set => Set(ref _dimOpacity, Math.Clamp(value, 0.1, 0.9)); }

    public bool ReadingLine { get => _readingLine; set => Set(ref _readingLine, value); }
    /// <summary>
    /// The position is clamped to 0.05–0.9, so a value of 1 is stored as 0.9 and 0 as 0.05.
    /// </summary>
    public double ReadingLinePosition { get => _readingLinePosition; set => Set(ref _readingLinePosition, Math.Clamp(value, 0.05, 0.9)); }
    public MarkerStyle ReadingLineStyle { get => _readingLineStyle; set => Set(ref _readingLineStyle, value); }
    public string ReadingLineColor { get => _readingLineColor; set => Set(ref _readingLineColor, value); }
    public bool DimRead { get => _dimRead; set => Set(ref _dimRead, value); }
    public double DimReadOpacity { get => _dimReadOpacity; set => Set(ref _dimReadOpacity, Math.Clamp(value, 0.05, 1)); }
    public bool FadeEdges { get => _fadeEdges; set => Set(ref _fadeEdges, value); }
    public bool CameraMark { get => _cameraMark; set => Set(ref _cameraMark, value); }
    /// <summary>
    /// CameraMarkX and CameraMarkY are each held within 0–1, so setting X to 1.4 stores 1.
    /// </summary>
    public double CameraMarkX { get => _cameraMarkX; set => Set(ref _cameraMarkX, Math.Clamp(value, 0, 1)); }
    public double CameraMarkY { get => _cameraMarkY; set => Set(ref _cameraMarkY, Math.Clamp(value, 0, 1)); }
    public double CameraMarkSize { get => _cameraMarkSize; set => Set(ref _cameraMarkSize, Math.Clamp(value, 8, 300)); }
    public double CameraMarkOpacity { get => _cameraMarkOpacity; set => Set(ref _cameraMarkOpacity, Math.Clamp(value, 0.05, 1)); }
    public CameraMarkShape CameraMarkShape { get => _cameraMarkShape; set => Set(ref _cameraMarkShape, value); }
    public string CameraMarkColor { get => _cameraMarkColor; set => Set(ref _cameraMarkColor, value); }

    public bool ShowClock { get => _showClock; set => Set(ref _showClock, value); }
    public bool ShowElapsed { get => _showElapsed; set => Set(ref _showElapsed, value); }
    public bool ShowRemaining { get => _showRemaining; set => Set(ref _showRemaining, value); }
    public bool ShowProgress { get => _showProgress; set => Set(ref _showProgress, value); }
    public bool ShowSpeed { get => _showSpeed; set => Set(ref _showSpeed, value); }
    public OverlayCorner OverlayCorner { get => _overlayCorner; set => Set(ref _overlayCorner, value); }
    /// <summary>
    /// OverlaySize is held between 10 and 120, so the default of 22 sits near the low end.
    /// </summary>
    public double OverlaySize { get => _overlaySize; set => Set(ref _overlaySize, Math.Clamp(value, 10, 120)); }

    /// <summary>
    /// Serializes this look to JSON and reads it back as a new instance, so the copy shares no
    /// object with the original. Deserialization assigns through the public setters, so the clamps
    /// run again on the copy. The null-forgiving operator assumes the round trip always yields an
    /// object.
    /// </summary>
    public LookSettings Clone() =>
        JsonSerializer.Deserialize<LookSettings>(JsonSerializer.Serialize(this, PrompterSettings.Json), PrompterSettings.Json)!;

    public void CopyFrom(LookSettings other)
    {
        // Copies each public property that has both a getter and a setter, so every value goes
        // through its setter and its clamp on this instance. The order follows whatever order
        // GetProperties returns. other must not be null, because reflection cannot read an
        // instance property from a null target.
        foreach (var p in typeof(LookSettings).GetProperties().Where(p => p.CanRead && p.CanWrite))
            p.SetValue(this, p.GetValue(other));
    }
}

/// <summary>A look saved under a name, such as "Reading", "Camera" or "Rehearsal".</summary>
public sealed class NamedLook
{
    /// <summary>
    /// A new NamedLook starts with an empty name.
    /// </summary>
    public string Name { get; set; } = "";
    /// <summary>
    /// Look starts as a fresh LookSettings holding all the default values above.
    /// </summary>
    public LookSettings Look { get; set; } = new();
}
