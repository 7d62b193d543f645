using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Avalonia.Threading;

namespace BrameMex.Teleprompter.Services;

/// <summary>One display, as the outputs and the setup check see it. Pixel rectangles are physical pixels.</summary>
public sealed class DisplayInfo
{
    /// <summary>The system's name for the display ("\\.\DISPLAY2", "HDMI-1"), which outputs remember.</summary>
    public required string Device { get; init; }
    public required string Name { get; init; }
    /// <summary>The cable, where the name tells it (HDMI, DisplayPort, built in…), else empty.</summary>
    public string Connection { get; init; } = "";
    public bool Primary { get; init; }
    public double Scale { get; init; } = 1;
    public PixelRect Bounds { get; init; }
    public PixelRect WorkArea { get; init; }
    public bool IsUsbDisplay => Connection == "USB";
    /// <summary>A second, small screen: what a prompter's glass usually is.</summary>
    public bool LooksLikePrompterScreen => !Primary && (IsUsbDisplay || Bounds.Width <= 1280);
    public string Label => $"{Name} ({Bounds.Width}×{Bounds.Height}{(Primary ? ", main" : "")})";
}

/// <summary>The displays, through Avalonia's screens, and placing windows on them.</summary>
public static class Displays
{
    private static bool _saidNoHiding;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(IntPtr monitor, ref MonitorInfoEx info);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MonitorInfoEx
    {
        public int Size;
        public int MonitorLeft, MonitorTop, MonitorRight, MonitorBottom, WorkLeft, WorkTop, WorkRight, WorkBottom;
        public uint Flags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }

    /// <summary>Every display, read on the UI thread (the list is asked for from the setup check's worker too).</summary>
    public static List<DisplayInfo> All()
    {
        if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.Invoke(All);
        var screens = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Windows.FirstOrDefault()?.Screens;
        return screens == null ? [] : screens.All.Select((s, i) => Info(s, i)).ToList();
    }

    /// <summary>The display that holds most of the window.</summary>
    public static DisplayInfo? Of(Window window)
    {
        var screen = window.Screens.ScreenFromWindow(window);
        if (screen == null) return null;
        int index = window.Screens.All.ToList().IndexOf(screen);
        return Info(screen, Math.Max(0, index));
    }

    /// <summary>The display an output remembers: by device and name, else by device alone.</summary>
    public static DisplayInfo? Find(string device, string label)
    {
        var all = All();
        return all.FirstOrDefault(d => d.Device == device && (label.Length == 0 || d.Name == label))
               ?? all.FirstOrDefault(d => d.Device == device);
    }

    /// <summary>Puts the window over the whole display, or over an area of it.</summary>
    public static void Cover(Window window, DisplayInfo display, PixelRect? area = null)
    {
        var rect = area ?? display.Bounds;
        window.Position = rect.Position;
        window.Width = rect.Width / display.Scale;
        window.Height = rect.Height / display.Scale;
    }

    /// <summary>Keeps the window out of screen recordings and shares, where the system offers that (Windows).</summary>
    public static void HideFromCapture(Window window, bool hide)
    {
        if (OperatingSystem.IsWindows())
        {
            if (window.TryGetPlatformHandle() is not { Handle: not 0 } handle) return;
            // WDA_EXCLUDEFROMCAPTURE (Windows 10 2004 and later), else WDA_MONITOR, which shows black.
            if (!SetWindowDisplayAffinity(handle.Handle, hide ? 0x11u : 0u) && !(hide && SetWindowDisplayAffinity(handle.Handle, 1)))
                AppLog.Write($"prompter: the window could not be {(hide ? "hidden from" : "shown to")} screen capture (error {Marshal.GetLastWin32Error()})");
            return;
        }
        if (!hide || _saidNoHiding) return;
        _saidNoHiding = true;
        AppLog.Write("prompter: hiding a window from screen capture is only done on Windows; here the prompter shows in recordings");
    }

    private static DisplayInfo Info(Screen screen, int index)
    {
        string name = string.IsNullOrWhiteSpace(screen.DisplayName) ? $"Screen {index + 1}" : screen.DisplayName;
        return new DisplayInfo
        {
            Device = GdiName(screen) ?? name, Name = name, Connection = ConnectionOf(name), Primary = screen.IsPrimary,
            Scale = screen.Scaling > 0 ? screen.Scaling : 1, Bounds = screen.Bounds, WorkArea = screen.WorkingArea,
        };
    }

    /// <summary>
    /// Windows' own name for the display ("\\.\DISPLAY2"). Avalonia names a screen by its model there,
    /// so two screens of one model would otherwise share one Device and an output could open on the other.
    /// </summary>
    private static string? GdiName(Screen screen)
    {
        if (!OperatingSystem.IsWindows() || screen.TryGetPlatformHandle() is not { } handle) return null;
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        return GetMonitorInfoW(handle.Handle, ref info) ? info.Device : null;
    }

    /// <summary>The cable from an output name such as "HDMI-1", "DP-2" or "eDP-1".</summary>
    private static string ConnectionOf(string name) => name.Split('-')[0].ToUpperInvariant() switch
    {
        "HDMI" => "HDMI",
        "DP" or "DISPLAYPORT" => "DisplayPort",
        "EDP" or "LVDS" or "DSI" => "built in",
        "DVI" => "DVI",
        "VGA" => "VGA",
        "USB" => "USB",
        _ => "",
    };
}
