using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using BrameMex.Teleprompter.Rendering;
using BrameMex.Teleprompter.Services;
using BrameMex.Teleprompter.ViewModels;

namespace BrameMex.Teleprompter.Views;

/// <summary>
/// The prompter surface. Windowed, VLC-size by default. The output style can make
/// it float always-on-top, fill one display frameless, or sit as a "talk strip"
/// across the top of the screen with the rest of the desktop showing through.
/// </summary>
public sealed class PrompterWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly DispatcherTimer _cursorTimer;
    private readonly bool _transparent;
    private readonly LayoutTransformControl _turn;
    private readonly Panel _root;
    private OutputStyle _builtStyle;
    private bool _quietClose, _closed;
    private bool _layeredAlpha;

    private const int GwlExStyle = -20;
    private const long WsExLayered = 0x00080000;
    private const uint LwaAlpha = 2;

    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hwnd, int index);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hwnd, int index, IntPtr value);
    [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "SetLayeredWindowAttributes")]
    private static extern bool SetLayeredWindowAttributes(IntPtr hwnd, uint colorKey, byte alpha, uint flags);

    private static readonly Cursor NoCursor = new(StandardCursorType.None);

    public Rendering.PrompterSurface Surface { get; }
    public OutputSettings Output { get; }

    /// <summary>True when the stack is on the wrong kind of window: the output
    /// style asks for transparency the native window was not built with (or not
    /// for), so a new window must carry the text.</summary>
    public bool NeedsNewWindow =>
        (Output.Style == OutputStyle.Strip && Output.WindowOpacity < 0.999) != _transparent ||
        _builtStyle == OutputStyle.Window != (Output.Style == OutputStyle.Window) && _transparent;

    /// <summary>Desktop (device independent) coordinates. Avalonia's Position is
    /// in physical pixels and its Width/Height are logical units, which is why a
    /// window moved to a big screen came back mixed up.</summary>
    public double Left => Position.X / Math.Max(0.01, DesktopScaling);
    /// <summary>
    /// The divisor is kept at 0.01 or more, so a zero scaling never divides by zero.
    /// </summary>
    public double Top => Position.Y / Math.Max(0.01, DesktopScaling);
    public double ActualWidth => ClientSize.Width;
    public double ActualHeight => ClientSize.Height;

    public PrompterWindow(MainViewModel vm, OutputSettings output)
    {
        _vm = vm;
        Output = output;
        // Whether the native window is see-through is settled here, once: only a strip that is
        // not fully opaque asks for it (NeedsNewWindow tells when that no longer fits).
        _transparent = output.Style == OutputStyle.Strip && output.WindowOpacity < 0.999;
        Title = "BrameMex Teleprompter: " + output.Name;
        Icon = DialogLook.AppIcon();
        Background = _transparent ? Brushes.Transparent : Brushes.Black;
        if (_transparent)
        {
            TransparencyLevelHint = [WindowTransparencyLevel.Transparent];
            WindowDecorations = WindowDecorations.None;
        }
        Width = output.Width;
        Height = output.Height;
        if (!double.IsNaN(output.Left) && !double.IsNaN(output.Top))
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            Position = ToDesktop(output.Left, output.Top);
        }
        Surface = new Rendering.PrompterSurface();
        // The rotation control moves its child by that child's own render transform, so the
        // surface (mirrored by its render transform) sits in a panel of its own.
        _turn = new LayoutTransformControl { Child = new Panel { Children = { Surface } } };
        _root = new Panel { Children = { _turn } };
        Content = _root;
        // In full screen the pointer hides after two still seconds.
        _cursorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _cursorTimer.Tick += OnCursorHide;
        KeyDown += OnKey;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerWheelChanged += OnWheel;
        PositionChanged += OnMoved;
        Resized += OnResized;
        // A display changing size or going away: the window is placed again.
        Screens.Changed += OnScreensChanged;
        Closing += OnClosing;
        Closed += OnClosed;
        Closed += (_, _) => Screens.Changed -= OnScreensChanged;
    }

    public void ShowPrompter()
    {
        // The first Apply sets rotation, mirroring and placement before the window appears. The
        // second runs once a native handle exists, which the layered-window alpha needs.
        Apply();
        Show();
        // Without this second call, a see-through strip on Windows shows fully opaque until the
        // next Apply.
        Apply();
    }

    public void CloseQuietly()
    {
        _quietClose = true;
        Close();
    }

    public void Apply()
    {
        var o = Output;
        _turn.LayoutTransform = o.Rotation == 0 ? null : new RotateTransform(o.Rotation);
        Surface.RenderTransform = new ScaleTransform(o.MirrorH ? -1 : 1, o.MirrorV ? -1 : 1);
        // The strip is always on top, whatever the Topmost setting is.
        Topmost = o.Topmost || o.Style == OutputStyle.Strip;
        SeeThrough(_transparent ? o.WindowOpacity : 1);
        // After the window has closed, only the visual properties above are updated. Display
        // placement and capture hiding are skipped.
        if (_closed) return;

        Displays.HideFromCapture(this, o.HideFromCapture);

        var target = o.Display.Length > 0 ? Displays.Find(o.Display, o.DisplayLabel) : null;
        target ??= Displays.Of(this);

        // A hidden window with no display to place on has nothing to position yet.
        if (!IsVisible && target == null) return;

        switch (o.Style)
        {
            case OutputStyle.FullScreen when target != null:
                // Decorations are only touched when they differ, so repeated Apply calls from
                // resizes do not reset them.
                if (WindowDecorations != WindowDecorations.None) { WindowDecorations = WindowDecorations.None; CanResize = false; }
                WindowState = WindowState.Normal;
                WindowStartupLocation = WindowStartupLocation.Manual;
                Displays.Cover(this, target);
                _cursorTimer.Start();
                break;
            case OutputStyle.Strip when target != null:
                if (WindowDecorations != WindowDecorations.None) { WindowDecorations = WindowDecorations.None; CanResize = false; }
                WindowStartupLocation = WindowStartupLocation.Manual;
                var wa = target.WorkArea;
                // The strip is 70% of the work area's width, centred, and pinned to its top edge.
                // For example, a 1920x1040 work area with StripHeight 0.25 gives a 1344x260 strip
                // at x offset 288.
                var width = (int)(wa.Width * 0.7);
                var height = (int)(wa.Height * o.StripHeight);
                Displays.Cover(this, target, new PixelRect(wa.X + (wa.Width - width) / 2, wa.Y, width, height));
                _cursorTimer.Stop();
                break;
            default:
                // Decorations and the 1024x600 size are restored only when leaving a frameless
                // style on an opaque window. A transparent window stays frameless.
                if (WindowDecorations == WindowDecorations.None && !_transparent)
                {
                    WindowDecorations = WindowDecorations.Full;
                    CanResize = true;
                    Width = 1024;
                    Height = 600;
                }
                _cursorTimer.Stop();
                ShowCursor();
                break;
        }

        // NeedsNewWindow compares against this value to tell whether the current native window
        // fits the style.
        _builtStyle = o.Style;
    }

    /// <summary>Keeps the "Opacity" slider meaningful. With real window
    /// transparency it fades the content, so the desktop shows through; on
    /// Windows, where that transparency was not granted, the whole window is
    /// alpha-blended as a layered window instead.</summary>
    private void SeeThrough(double opacity)
    {
        if (!_transparent)
        {
            // A window built without transparency always shows its content fully opaque, whatever
            // the slider says.
            _root.Opacity = 1;
            return;
        }
        if (ActualTransparencyLevel != WindowTransparencyLevel.Transparent &&
            IsVisible && OperatingSystem.IsWindows() && TryGetPlatformHandle() is { Handle: not 0 } handle)
        {
            try
            {
                // The layered extended style is added once per window. Later calls only change the
                // alpha value.
                if (!_layeredAlpha)
                {
                    long ex = GetWindowLongPtr(handle.Handle, GwlExStyle);
                    SetWindowLongPtr(handle.Handle, GwlExStyle, (IntPtr)(ex | WsExLayered));
                    _layeredAlpha = true;
                    AppLog.Write($"prompter: {Output.Name} is see-through as a layered window (transparency level {ActualTransparencyLevel})");
                }
                // The slider's 0..1 value becomes a byte alpha. For example, 0.5 * 255 = 127.5,
                // which rounds to 128. Values outside the range are clamped first.
                SetLayeredWindowAttributes(handle.Handle, 0, (byte)Math.Round(Math.Clamp(opacity, 0, 1) * 255), LwaAlpha);
                // The whole window is already alpha-blended here, so the content stays at full
                // opacity. Otherwise the fade would be applied twice.
                _root.Opacity = 1;
                return;
            }
            catch (Exception ex) { AppLog.Error("making the strip see-through", ex); }
        }
        // This is the fallback when the layered path is not taken or threw. The content is faded
        // instead.
        _root.Opacity = opacity;
    }

    private void Remember()
    {
        // Only a visible, normal-state window in Window style saves its geometry. Full-screen,
        // strip, maximized or closed sizes would overwrite the user's windowed layout.
        if (Output.Style != OutputStyle.Window || WindowState != WindowState.Normal || !IsVisible || _closed) return;
        Output.Left = Left;
        Output.Top = Top;
        Output.Width = ActualWidth;
        Output.Height = ActualHeight;
    }

    /// <summary>Desktop coordinates back to Avalonia's physical pixels.</summary>
    private PixelPoint ToDesktop(double left, double top)
    {
        // Which screen a saved (desktop) position belongs to: the one whose
        // physical bounds contain it once scaled. The primary fallback keeps a
        // position that no longer matches any display from landing where you
        // cannot reach it.
        if (OperatingSystem.IsWindows())
        {
            foreach (var s in Screens.All)
            {
                // A desktop point is tried at each screen's own scaling. For example, left 1000 at
                // scaling 1.5 becomes x 1500, and it is kept if that screen's bounds contain it.
                var physical = new PixelPoint((int)Math.Round(left * s.Scaling), (int)Math.Round(top * s.Scaling));
                if (s.Bounds.Contains(physical)) return physical;
            }
            var scaling = Screens.Primary?.Scaling ?? 1;
            return new PixelPoint((int)Math.Round(left * scaling), (int)Math.Round(top * scaling));
        }
        // Elsewhere the window's own scaling is the conversion.
        return new PixelPoint((int)Math.Round(left * DesktopScaling), (int)Math.Round(top * DesktopScaling));
    }

    private void OnKey(object? sender, KeyEventArgs e)
    {
        // Shift+Esc leaves full screen.
        if (e.Key == Key.Escape && Output.Style == OutputStyle.FullScreen && e.KeyModifiers == KeyModifiers.Shift)
        {
            Output.Style = OutputStyle.Window;
            _vm.ApplyOutputSettings();
            e.Handled = true;
            return;
        }
        // The key is tried first with its real modifiers. The Meta-as-Control retry below only
        // runs if that was not handled.
        if (_vm.HandleKey(e.Key, e.KeyModifiers, false))
        {
            e.Handled = true;
            return;
        }

        // On macOS, Command (Meta) counts as Control for shortcuts.
        if (OperatingSystem.IsMacOS() && (e.KeyModifiers & KeyModifiers.Meta) != 0 &&
            _vm.HandleKey(e.Key, (e.KeyModifiers & ~KeyModifiers.Meta) | KeyModifiers.Control, false))
        {
            e.Handled = true;
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        switch (e.GetCurrentPoint(this).Properties.PointerUpdateKind)
        {
            case PointerUpdateKind.LeftButtonPressed:
                // Double-click switches between the two presentations. Diving
                // into full-screen lands on the display the window was on, so
                // the text does not jump somewhere else.
                if (e.ClickCount == 2)
                {
                    Output.Style = Output.Style == OutputStyle.FullScreen
                        ? OutputStyle.Window : OutputStyle.FullScreen;
                    if (Output.Style == OutputStyle.FullScreen)
                    {
                        var on = Displays.Of(this);
                        if (on != null) { Output.Display = on.Device; Output.DisplayLabel = on.Name; }
                    }
                    _vm.ApplyOutputSettings();
                    e.Handled = true;
                }
                else if (Output.Style != OutputStyle.FullScreen)
                {
                    // BeginMoveDrag can throw InvalidOperationException when a drag cannot start,
                    // and that press is then simply ignored.
                    try { BeginMoveDrag(e); } catch (InvalidOperationException) { }
                }
                break;
            case PointerUpdateKind.MiddleButtonPressed:
                e.Handled = _vm.HandleGesture("Mouse:Middle");
                break;
            case PointerUpdateKind.XButton1Pressed:
                e.Handled = _vm.HandleGesture("Mouse:XButton1");
                break;
            case PointerUpdateKind.XButton2Pressed:
                e.Handled = _vm.HandleGesture("Mouse:XButton2");
                break;
        }
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        ShowCursor();
        if (Output.Style == OutputStyle.FullScreen)
        {
            // Stopping and then starting restarts the countdown, so the pointer hides only after
            // it has stayed still for the full interval.
            _cursorTimer.Stop();
            _cursorTimer.Start();
        }
    }

    private void HideCursor()
    {
        _cursorTimer.Stop();
        // The pointer is hidden only in full screen, even if the timer fires after a style change.
        if (Output.Style == OutputStyle.FullScreen) Cursor = NoCursor;
    }

    private void ShowCursor()
    {
        // Only the hidden cursor set by HideCursor is cleared, so a cursor set elsewhere is left
        // alone.
        if (ReferenceEquals(Cursor, NoCursor)) Cursor = null;
    }

    private void OnCursorHide(object? sender, EventArgs e) => HideCursor();
    private void OnScreensChanged(object? sender, EventArgs e) => Apply();

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Avalonia reports wheel steps as 1.0 per notch. Scaling by 120 gives one notch = 120, and
        // a fractional touchpad delta of 0.25 gives 30.
        _vm.Wheel((int)Math.Round(e.Delta.Y * 120));
        e.Handled = true;
    }

    private void OnMoved(object? sender, PixelPointEventArgs e) => Remember();
    private void OnResized(object? sender, WindowResizedEventArgs e) => Remember();
    private void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        // A window the user closes stays closed at the next start; closing at shut down,
        // switching modes or opening another copy is just this window going away.
        if (!_quietClose) Output.OpenAtStart = false;
        // The geometry is saved before the window goes away, while IsVisible and _closed still
        // allow it.
        Remember();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Once this is set, Remember and the display placement in Apply no longer act on this
        // window.
        _closed = true;
        _cursorTimer.Stop();
    }
}
