using System.Text.Json;
using System.Text.Json.Serialization;
using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter.Services;

/// <summary>One prompter output: a window, full screen, or a strip across the top under a webcam; mirrored or not.</summary>
public sealed class OutputSettings : ObservableObject
{
    /// <summary>
    /// Mirroring horizontally is on by default.
    /// </summary>
    private bool _mirrorH = true, _mirrorV, _topmost, _hideFromCapture, _openAtStart;
    private string _display = "";
    private int _rotation;
    private OutputStyle _style;
    private double _stripHeight = 0.22;
    private double _windowOpacity = 1.0;

    public string Name { get; set; } = "Prompter";
    /// <summary>How the output is shown: a window, full screen, or a strip across the top.</summary>
    public OutputStyle Style { get => _style; set => Set(ref _style, value); }
    public string DisplayLabel { get; set; } = "";
    /// <summary>
    /// Null becomes an empty string, so callers can compare the value without a null check.
    /// </summary>
    public string Display { get => _display; set => Set(ref _display, value ?? ""); }
    public bool MirrorH { get => _mirrorH; set => Set(ref _mirrorH, value); }
    public bool MirrorV { get => _mirrorV; set => Set(ref _mirrorV, value); }
    /// <summary>
    /// Normalizes any integer to 0, 90, 180 or 270, rounding down to a quarter turn. For example,
    /// -90 becomes 270, 450 becomes 90, and 135 becomes 90.
    /// </summary>
    public int Rotation { get => _rotation; set => Set(ref _rotation, ((value % 360) + 360) % 360 / 90 * 90); }
    public bool Topmost { get => _topmost; set => Set(ref _topmost, value); }
    public bool HideFromCapture { get => _hideFromCapture; set => Set(ref _hideFromCapture, value); }
    public bool OpenAtStart { get => _openAtStart; set => Set(ref _openAtStart, value); }

    /// <summary>Height of the strip in a strip output, as a fraction of the screen's height.</summary>
    public double StripHeight { get => _stripHeight; set => Set(ref _stripHeight, Math.Clamp(value, 0.08, 0.6)); }

    /// <summary>
    /// The floor of 0.3 keeps an output window from becoming fully transparent.
    /// </summary>
    public double WindowOpacity { get => _windowOpacity; set => Set(ref _windowOpacity, Math.Clamp(value, 0.3, 1.0)); }

    // Position and size of the window
    public double Left { get; set; } = double.NaN;
    /// <summary>
    /// Defaults to NaN, like Left. NaN is unequal to everything, including itself, so test it with
    /// double.IsNaN.
    /// </summary>
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 1024;
    public double Height { get; set; } = 600;
}
