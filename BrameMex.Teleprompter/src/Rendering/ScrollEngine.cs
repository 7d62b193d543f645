using System;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Rendering;

/// <summary>
/// How the prompter moves: pixels a second, eased, holding at [pause] cues and stopping at [stop] cues.
/// Kept apart from the timer and the UI.
/// </summary>
public sealed class ScrollEngine
{
    /// <summary>
    /// Pixels from the top of the laid-out text; Tick keeps it in 0..layout.Height except during a
    /// jump or in voice mode, which can place it anywhere.
    /// </summary>
    public double Position { get; set; }                 // the top edge, in pixels
    public bool Playing { get; private set; }
    public double Velocity { get; private set; }         // smoothed, pixels per second
    public double ShownVelocity { get; private set; }    // last frame's step, for the countdown circle
    public double CountdownLeft { get; private set; }
    public double HoldLeft { get; private set; }
    public int Direction { get; private set; } = 1;      // 1 forward, -1 back
    public double CueSpeed { get; private set; } = 1;    // multiplier set by [speed:] cues
    public double? Target { get; private set; }
    public (int Index, double Fraction)? TargetAnchor { get; private set; }
    public double? VoiceTarget { get; set; }             // where the words heard say the prompter should be
    public double? Throttle { get; set; }                // touch pace, null when not in use
    public double Stick { get; set; }                    // arrow keys as a stick
    public event Action<string>? Event;                  // fired as "pause", "stop", "speed", "mark:<name>", "loop", "next-script" and "end"

    /// <summary>The slider value (1..100) as lines per second.</summary>
    public static double LinesPerSecond(double speed) => 0.045 * Math.Pow(1.045, Math.Clamp(speed, 1, 100));

    /// <summary>Starts reading straight away, dropping any countdown.</summary>
    public void Play()
    {
        CountdownLeft = 0;
        Playing = true;
    }

    public void Pause()
    {
        Playing = false;
        CountdownLeft = 0;
        HoldLeft = 0;
    }

    /// <summary>Starts a countdown of the given number of seconds, even when one is already running.</summary>
    public void StartCountdown(int seconds)
    {
        if (seconds <= 0)
        {
            Play();
            return;
        }

        Playing = false;
        CountdownLeft = seconds;
    }

    public void Reverse() => Direction = -Direction;
    public void Forward() => Direction = 1;

    /// <summary>Heads for a point, easing there. Instant moves belong to <see cref="Set"/>.</summary>
    public void JumpTo(double y, PrompterLayout? layout)
    {
        // With no layout the target is not clamped.
        Target = layout == null ? y : Math.Clamp(y, 0, Math.Max(0, layout.Height));
        TargetAnchor = layout?.AnchorAt(Target.Value);
        HoldLeft = 0;
    }

    public void Nudge(double dy, PrompterLayout? layout) => JumpTo((Target ?? Position) + dy, layout);

    /// <summary>Places the reading line exactly: used for restoring a place and for jumping to sections and search hits.</summary>
    public void Set(double y, PrompterLayout? layout)
    {
        Position = y;
        Target = null;
        TargetAnchor = null;
        HoldLeft = 0;
        CueSpeed = layout == null ? 1 : SpeedCueAbove(layout, y);
    }

    /// <summary>The last [speed:] cue at or above a point, 1 when there is none.</summary>
    public static double SpeedCueAbove(PrompterLayout layout, double y)
    {
        double speed = 1;
        foreach (var cue in layout.Cues)
        {
            if (cue.Y > y)
            {
                break;
            }

            if (cue.Cue.Cue == CueKind.Speed)
            {
                // Cues are expected in ascending Y, so the loop can stop at the first one below
                // the point.
                speed = cue.Cue.CueValue / 100;
            }
        }

        return speed;
    }

    /// <summary>One frame. <paramref name="dt"/> is in seconds.</summary>
    public void Tick(double dt, PrompterLayout layout, double basePxPerSecond, PrompterMode mode,
        double smoothness, double glide, double defaultPause, EndAction endAction)
    {
        if (layout == null || dt <= 0)
        {
            return;
        }

        // Clamping to 0.1 s means a half-second stall advances the text by at most a tenth of a
        // second of travel.
        dt = Math.Min(dt, 0.1);                       // a hitch must not send the text flying
        double lastY = Position;

        if (CountdownLeft > 0)
        {
            CountdownLeft -= dt;
            if (CountdownLeft <= 0)
            {
                CountdownLeft = 0;
                Playing = true;
            }
        }

        if (Target is { } goal)
        {
            // a jump in progress eases toward its goal.
            double blend = 1 - Math.Exp(-dt / 0.12);
            Position += (goal - Position) * blend;
            // Without the 0.5 px snap the exponential approach would never reach the goal and
            // Target would never clear.
            if (Math.Abs(goal - Position) < 0.5)
            {
                Position = goal;
                Target = null;
                TargetAnchor = null;
                // A jump skips Crossed, so the speed cue in force is recomputed at the landing
                // point.
                CueSpeed = SpeedCueAbove(layout, Position);
            }

            Velocity = 0;
            ShownVelocity = (Position - lastY) / dt;
            return;
        }

        if (mode == PrompterMode.Voice)
        {
            if (VoiceTarget is { } want)
            {
                // catches up over the glide time; a glide of 0 is "right there".
                double blend = glide <= 0 ? 1 : 1 - Math.Exp(-dt / (glide / 3));
                Position += (want - Position) * blend;
            }

            Velocity = 0;
            ShownVelocity = (Position - lastY) / dt;
            return;
        }

        if (Stick != 0)
        {
            // the arrow keys: six lines a second, whatever the slider says.
            Position = Math.Clamp(Position + Stick * layout.LineHeight * 6 * dt, 0, layout.Height);
            Velocity = 0;
            ShownVelocity = (Position - lastY) / dt;
            return;
        }

        if (mode == PrompterMode.Slides)
        {
            // slides move only when told to.
            Velocity = ShownVelocity = 0;
            return;
        }

        // Desired velocity stays zero while paused, counting down or holding, so the smoothing
        // below eases the text to a stop.
        double desired = 0;
        if (Playing && HoldLeft <= 0)
        {
            // A touch pace of 1 runs three times the slider speed; 0.5 runs it at one and a half
            // times.
            double baseSpeed = Throttle is { } pace ? basePxPerSecond * 3 * pace : basePxPerSecond;
            desired = baseSpeed * CueSpeed * Direction;
        }

        if (HoldLeft > 0)
        {
            HoldLeft -= dt;
            desired = 0;
        }

        // Same rule as the glide: smoothness is the time to reach about 95% of the new speed, and
        // zero or below switches instantly.
        double blendRate = smoothness <= 0 ? 1 : 1 - Math.Exp(-dt / (smoothness / 3));
        Velocity += (desired - Velocity) * blendRate;
        // Cuts the exponential tail so a stopped prompter reports exactly zero instead of
        // creeping.
        if (Math.Abs(Velocity) < 0.01 && desired == 0)
        {
            Velocity = 0;
        }

        Position += Velocity * dt;

        // the top of the text: going backwards stops here rather than running off the page.
        if (Position <= 0 && Velocity < 0)
        {
            Position = 0;
            Velocity = 0;
            Playing = false;
        }

        ShownVelocity = (Position - lastY) / dt;

        // Cues fire only on forward travel, so running back over a [pause] or [stop] does not
        // trigger it again.
        if (Velocity > 0 && Position > lastY)
        {
            Crossed(layout, lastY, Position, defaultPause);
        }

        // Only a forward run ends the script; reversing past the end, or reaching it while paused,
        // fires nothing.
        if (Playing && Direction > 0 && Position >= layout.Height)
        {
            Position = layout.Height;
            Velocity = 0;
            switch (endAction)
            {
                case EndAction.Loop:
                    // Set restores the cue speed for the top of the script, and the one-second
                    // hold must come after it because Set clears HoldLeft.
                    Set(0, layout);
                    HoldLeft = 1.0; // a beat at the top before it goes on
                    Event?.Invoke("loop");
                    break;
                case EndAction.NextScript:
                    Playing = false;
                    Event?.Invoke("next-script");
                    break;
                default:
                    Playing = false;
                    Event?.Invoke("end");
                    break;
            }
        }
    }

    private void Crossed(PrompterLayout layout, double from, double to, double defaultPause)
    {
        foreach (var cue in layout.Cues)
        {
            // The range is half-open, (from, to], so a cue exactly at the frame's start point was
            // already handled by the frame before.
            if (cue.Y <= from || cue.Y > to)
            {
                continue;
            }

            switch (cue.Cue.Cue)
            {
                case CueKind.Pause:
                    // A [pause] with no number carries NaN and takes the configured default
                    // length.
                    HoldLeft = double.IsNaN(cue.Cue.CueValue) ? defaultPause : cue.Cue.CueValue;
                    Velocity = 0;
                    Event?.Invoke("pause");
                    // Returning at the first pause or stop leaves later cues in the same frame
                    // unhandled; they fire on a later frame only if their Y is still ahead.
                    return;
                case CueKind.Stop:
                    Playing = false;
                    Velocity = 0;
                    Event?.Invoke("stop");
                    return;
                case CueKind.Mark:
                    Event?.Invoke("mark:" + cue.Cue.CueName);
                    break;
                case CueKind.Speed:
                    // Cue values are percentages: [speed:150] gives a multiplier of 1.5.
                    CueSpeed = cue.Cue.CueValue / 100;
                    Event?.Invoke("speed");
                    break;
            }
        }
    }
}
