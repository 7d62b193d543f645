using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter.Services;

/// <summary>Velocidade de auto-scroll e ritmo da leitura.</summary>
public sealed class ScrollSettings : ObservableObject
{
    /// <summary>
    /// Defaults used when no stored settings exist.
    /// </summary>
    private double _speed = 55;
    private double _wpm = 150;
    private SpeedUnit _unit;
    private double _smoothness = 0.35;
    private double _pauseSeconds = 2.0;
    private double _speedStep = 2, _wpmStep = 5;
    private int _countdown = 3;
    private int _linesPerStep = 3;
    private double _wheelLines = 1;
    private EndAction _endAction;
    private PrompterMode _mode;
    private SlideUnit _slideUnit;

    /// <summary>The speed on the 1–100 scale.</summary>
    public double Speed { get => _speed; set => Set(ref _speed, Math.Round(Math.Clamp(value, 1, 100), 1)); }

    /// <summary>Words a minute, from 20 to 600.</summary>
    public double Wpm { get => _wpm; set => Set(ref _wpm, Math.Round(Math.Clamp(value, 20, 600))); }

    public SpeedUnit Unit { get => _unit; set => Set(ref _unit, value); }

    /// <summary>0 follows at once; higher values glide.</summary>
    public double Smoothness { get => _smoothness; set => Set(ref _smoothness, Math.Clamp(value, 0, 3)); }

    /// <summary>Seconds a [pause] cue without a number holds.</summary>
    public double PauseSeconds { get => _pauseSeconds; set => Set(ref _pauseSeconds, Math.Clamp(value, 0.2, 60)); }

    /// <summary>Seconds the countdown runs before the scroll starts; 0 switches it off.</summary>
    public int Countdown { get => _countdown; set => Set(ref _countdown, Math.Clamp(value, 0, 30)); }

    /// <summary>How far Faster and Slower move the speed, on the 1 to 100 scale.</summary>
    public double SpeedStep { get => _speedStep; set => Set(ref _speedStep, Math.Clamp(value, 0.5, 20)); }

    /// <summary>
    /// Measured in words per minute, unlike SpeedStep.
    /// </summary>
    public double WpmStep { get => _wpmStep; set => Set(ref _wpmStep, Math.Clamp(value, 1, 50)); }

    /// <summary>How many lines LineDown and LineUp move the text.</summary>
    public int LinesPerStep { get => _linesPerStep; set => Set(ref _linesPerStep, Math.Clamp(value, 1, 30)); }

    /// <summary>Lines the text moves for one wheel notch.</summary>
    public double WheelLines { get => _wheelLines; set => Set(ref _wheelLines, Math.Clamp(value, 0.25, 10)); }

    public EndAction EndAction { get => _endAction; set => Set(ref _endAction, value); }

    /// <summary>Scroll on its own, or go slide by slide.</summary>
    public PrompterMode Mode { get => _mode; set => Set(ref _mode, value); }

    public SlideUnit SlideUnit { get => _slideUnit; set => Set(ref _slideUnit, value); }

    /// <summary>The speeds of the preset buttons.</summary>
    public List<double> Presets { get; set; } = [20, 30, 40, 48, 55, 62, 70, 80, 92];
}
