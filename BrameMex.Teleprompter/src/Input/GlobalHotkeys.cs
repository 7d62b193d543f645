using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Input;

/// <summary>Keys that work in every program, on a thread that owns a Windows message loop.</summary>
public sealed class GlobalHotkeys : IDisposable
{
    private const uint WmQuit = 0x0012;
    private const uint WmHotkey = 0x0312;
    private const uint WmRunWork = 0x8000;

    private readonly Thread? _thread;
    private uint _threadId;
    private bool _disposed;

    [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
    private static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
    private static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32.dll", EntryPoint = "GetMessageW")]
    private static extern int GetMessage(out MSG msg, nint hwnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll", EntryPoint = "PeekMessageW")]
    private static extern bool PeekMessage(out MSG msg, nint hwnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("user32.dll", EntryPoint = "PostThreadMessageW")]
    private static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);

    [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
    private static extern uint GetCurrentThreadId();

    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int ptX;
        public int ptY;
        public uint lPrivate;
    }

    public static bool IsAvailable => OperatingSystem.IsWindows();

    public static string? NotAvailableReason =>
        !IsAvailable ? "Keys that work in every program are not available on this system yet; they work while the teleprompter has the keyboard." : null;

    public GlobalHotkeys()
    {
        // Off Windows no thread is started, so _thread stays null and Register, Clear and Dispose
        // fall through their null checks.
        if (!IsAvailable) return;

        using var ready = new ManualResetEventSlim();
        _thread = new Thread(() => Loop(ready)) { IsBackground = true, Name = "BrameMex Teleprompter hotkeys" };
        _thread.Start();
        // Waits until the loop has recorded its thread id and created its queue; a post made
        // before that could not reach the thread.
        ready.Wait();
    }

    private readonly Dictionary<int, string> _ids = [];
    private readonly ConcurrentQueue<Action> _work = new();
    /// <summary>
    /// Ids only grow, even across Register calls, so a WM_HOTKEY from a key unregistered a moment
    /// ago finds no entry in _ids and is dropped.
    /// </summary>
    private int _nextId = 0x5000;

    public event Action<string>? Pressed;

    /// <summary>The gestures Windows has registered for us.</summary>
    public IReadOnlyCollection<string> Registered
    {
        get { lock (_ids) return _ids.Values.ToList(); }
    }

    /// <summary>
    /// Registers the keys again, replacing the ones registered before, and
    /// returns those that could not be registered. Each of them is logged
    /// with the reason.
    /// </summary>
    public List<string> Register(IEnumerable<string> gestures)
    {
        var keys = new List<Gesture>();
        // Duplicates are removed ignoring case; text that does not parse, or parses to something
        // other than a key, is skipped and never reported as refused.
        foreach (var text in gestures.Distinct(StringComparer.OrdinalIgnoreCase))
            if (Gesture.TryParse(text, out var g) && g.IsKey) keys.Add(g);

        // There is no thread to own the keys with off Windows, or after Dispose.
        if (_thread is null || _disposed)
        {
            var none = keys.Select(k => k.ToString()).ToList();
            if (none.Count > 0)
                AppLog.Write("hotkeys: " + (NotAvailableReason ?? "the hotkeys are closed") + " (" + string.Join(", ", none) + ")");
            return none;
        }

        // Register and unregister run on the thread that owns the message
        // loop: the hotkey message goes to the thread that registered it.
        // null means the thread could not be reached, which is as much a
        // failure as refusals, so it is reported the same way.
        var failed = OnHotkeyThread(() =>
        {
            // Everything registered before is released first, so a second Register replaces the
            // set rather than adding to it.
            ClearHere();
            var refused = new List<string>();
            foreach (var k in keys)
            {
                uint mods = 0x4000;  // MOD_NOREPEAT - no stream of WM_HOTKEY while held
                if (k.Modifiers.HasFlag(KeyModifiers.Control)) mods |= 0x0002;
                if (k.Modifiers.HasFlag(KeyModifiers.Shift)) mods |= 0x0004;
                if (k.Modifiers.HasFlag(KeyModifiers.Alt)) mods |= 0x0001;
                if (k.Modifiers.HasFlag(KeyModifiers.Meta)) mods |= 0x0008;   // Windows key

                // A key with no virtual-key code counts as refused without calling Windows.
                var vk = VirtualKey(k.Key);
                var id = _nextId++;
                if (vk != 0 && RegisterHotKey(0, id, mods, vk))
                    lock (_ids) _ids[id] = k.ToString();
                else
                    refused.Add(k.ToString());
            }
            return refused;
        }) ?? keys.Select(k => k.ToString()).ToList();

        if (failed.Count > 0)
            AppLog.Write("hotkeys: Windows refused " + string.Join(", ", failed) + " (another program has them)");
        return failed;
    }

    public void Clear()
    {
        if (_thread is null || _disposed) return;
        OnHotkeyThread(() => { ClearHere(); return []; });
    }

    private void ClearHere()
    {
        int[] ids;
        // The ids are copied and the map emptied under the lock, then unregistered outside it, so
        // the loop reading _ids never waits on Windows calls.
        lock (_ids) { ids = [.. _ids.Keys]; _ids.Clear(); }
        foreach (var id in ids) UnregisterHotKey(0, id);
    }

    /// <summary>Runs work on the thread that owns the messages, and waits for it.</summary>
    private List<string>? OnHotkeyThread(Func<List<string>> work)
    {
        // Continuations run asynchronously so that completing the task on the hotkey thread never
        // runs the waiter's code there.
        var done = new TaskCompletionSource<List<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _work.Enqueue(() =>
        {
            try { done.SetResult(work()); }
            catch (Exception x) { done.SetException(x); }
        });
        // The work is queued before the message is posted; the loop drains the whole queue on each
        // WM_RUNWORK, so one message can run work queued by several callers.
        if (!PostThreadMessage(_threadId, WmRunWork, 0, 0))
        {
            AppLog.Write("hotkeys: the hotkey thread could not be reached");
            return null;
        }
        try
        {
            // After two seconds the caller gives up and reports null, but the queued work still
            // runs on the hotkey thread later.
            return done.Task.Wait(TimeSpan.FromSeconds(2)) ? done.Task.Result : null;
        }
        catch (AggregateException x)
        {
            // The work ran on the hotkey thread and failed there. The
            // failure is its own, the settings window keeps working.
            AppLog.Error("hotkeys", x.InnerException ?? x);
            return null;
        }
    }

    private void Loop(ManualResetEventSlim ready)
    {
        // Read by PostThreadMessage from other threads; it is set before ready.Set, which
        // publishes it to the waiting constructor.
        _threadId = GetCurrentThreadId();

        // Create the message queue before anyone can post to it.
        PeekMessage(out _, 0, WmRunWork, WmRunWork, 0);
        ready.Set();

        try
        {
            // GetMessage returns 0 on WM_QUIT and -1 on error; both end the loop, and the finally
            // block unregisters whatever is still held.
            while (GetMessage(out var msg, 0, 0, 0) > 0)
            {
                // Never dispatched - Translate/Dispatch would turn WM_RUNWORK
                // into a window procedure call, and it is not one.
                if (msg.message == WmHotkey)
                {
                    string? gesture;
                    // wParam carries the id given to RegisterHotKey.
                    lock (_ids) _ids.TryGetValue((int)msg.wParam, out gesture);
                    if (gesture is null) continue;

                    // Pressed is raised on the Avalonia UI thread, never on the hotkey thread.
                    Dispatcher.UIThread.Post(() => Pressed?.Invoke(gesture));
                }
                else if (msg.message == WmRunWork)
                {
                    while (_work.TryDequeue(out var work)) work();
                }
            }
        }
        catch (Exception x)
        {
            AppLog.Error("hotkeys", x);
        }
        finally
        {
            ClearHere();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_thread is null) return;

        // WM_QUIT reaches the message loop and lets it unregister and exit.
        PostThreadMessage(_threadId, WmQuit, 0, 0);
        // The join is bounded so closing the app never hangs on a stuck loop; the thread is a
        // background thread and dies with the process.
        _thread.Join(TimeSpan.FromSeconds(2));
    }

    /// <summary>The Windows virtual-key code for a key, or 0 when it has none.</summary>
    private static uint VirtualKey(Key key)
    {
        // Avalonia's letter, digit, keypad and function keys are contiguous ranges, as are the
        // Windows codes, so one offset maps each; F1 is 0x70, so F5 is 0x74.
        if (key is >= Key.A and <= Key.Z) return 0x41 + ((uint)key - (uint)Key.A);
        if (key is >= Key.D0 and <= Key.D9) return 0x30 + ((uint)key - (uint)Key.D0);
        if (key is >= Key.NumPad0 and <= Key.NumPad9) return 0x60 + ((uint)key - (uint)Key.NumPad0);
        if (key is >= Key.F1 and <= Key.F24) return 0x70 + ((uint)key - (uint)Key.F1);
        return key switch
        {
            Key.Back => 0x08, Key.Tab => 0x09, Key.Clear => 0x0C, Key.Enter => 0x0D,
            Key.Pause => 0x13, Key.CapsLock => 0x14, Key.Escape => 0x1B, Key.Space => 0x20,
            Key.PageUp => 0x21, Key.PageDown => 0x22, Key.End => 0x23, Key.Home => 0x24,
            Key.Left => 0x25, Key.Up => 0x26, Key.Right => 0x27, Key.Down => 0x28,
            Key.Select => 0x29, Key.Print => 0x2A, Key.Execute => 0x2B,
            Key.PrintScreen => 0x2C, Key.Insert => 0x2D, Key.Delete => 0x2E, Key.Help => 0x2F,
            Key.Apps => 0x5D, Key.Sleep => 0x5F,

            Key.Multiply => 0x6A, Key.Add => 0x6B, Key.Separator => 0x6C,
            Key.Subtract => 0x6D, Key.Decimal => 0x6E, Key.Divide => 0x6F,
            Key.NumLock => 0x90, Key.Scroll => 0x91,

            Key.BrowserBack => 0xA6, Key.BrowserForward => 0xA7, Key.BrowserRefresh => 0xA8,
            Key.BrowserStop => 0xA9, Key.BrowserSearch => 0xAA, Key.BrowserFavorites => 0xAB,
            Key.BrowserHome => 0xAC, Key.VolumeMute => 0xAD, Key.VolumeDown => 0xAE,
            Key.VolumeUp => 0xAF, Key.MediaNextTrack => 0xB0, Key.MediaPreviousTrack => 0xB1,
            Key.MediaStop => 0xB2, Key.MediaPlayPause => 0xB3, Key.LaunchMail => 0xB4,
            Key.SelectMedia => 0xB5, Key.LaunchApplication1 => 0xB6, Key.LaunchApplication2 => 0xB7,

            Key.OemSemicolon => 0xBA, Key.OemPlus => 0xBB, Key.OemComma => 0xBC,
            Key.OemMinus => 0xBD, Key.OemPeriod => 0xBE, Key.OemQuestion => 0xBF,
            Key.OemTilde => 0xC0, Key.OemOpenBrackets => 0xDB, Key.OemPipe => 0xDC,
            Key.OemCloseBrackets => 0xDD, Key.OemQuotes => 0xDE, Key.Oem8 => 0xDF, Key.Oem102 => 0xE2,

            _ => 0,
        };
    }
}
