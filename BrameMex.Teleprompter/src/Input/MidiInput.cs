using System.Runtime.InteropServices;
using BrameMex.Teleprompter.Services;

namespace BrameMex.Teleprompter.Input;

/// <summary>
/// MIDI input through Windows' own MIDI service - winmm ships in every
/// Windows, so there is nothing to bundle and nothing to choose between
/// API implementations.
/// </summary>
public sealed class MidiInput : IDisposable
{
    public event Action<string>? Pressed;    // a behaviour name: Note 45, CC 64, Program 12

    public bool IsOpen => _handle != 0;

    public string Device { get; private set; } = "";

    // MIDI is winmm.dll, which only ships with Windows. There is no
    // CoreMIDI implementation in this build yet, so Mac has no MIDI input.
    public static bool IsAvailable => OperatingSystem.IsWindows();

    public static string? NotAvailableReason =>
        !IsAvailable ? "MIDI devices are not available on this system yet." : null;

    // --- winmm -----------------------------------------------------------

    private const int MimData = 0x3C3;
    private const int CallbackFunction = 0x00030000;

    private nint _handle;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MIDIINCAPS
    {
        public ushort wMid, wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwSupport;
    }

    [DllImport("winmm.dll", EntryPoint = "midiInGetNumDevs")]
    private static extern int midiInGetNumDevs();

    [DllImport("winmm.dll", EntryPoint = "midiInGetDevCapsW", CharSet = CharSet.Unicode)]
    private static extern int midiInGetDevCaps(nint id, ref MIDIINCAPS caps, int size);

    // The driver calls this on its own thread.
    private delegate void MidiInProc(nint handle, int msg, nint instance, nint param1, nint param2);

    [DllImport("winmm.dll", EntryPoint = "midiInOpen")]
    private static extern int midiInOpen(out nint handle, int deviceId, MidiInProc callback, nint instance, int flags);

    [DllImport("winmm.dll", EntryPoint = "midiInStart")]
    private static extern int midiInStart(nint handle);

    [DllImport("winmm.dll", EntryPoint = "midiInStop")]
    private static extern int midiInStop(nint handle);

    [DllImport("winmm.dll", EntryPoint = "midiInClose")]
    private static extern int midiInClose(nint handle);

    public static List<string> Devices()
    {
        var names = new List<string>();
        if (!IsAvailable) return names;
        try
        {
            for (int count = midiInGetNumDevs(), i = 0; i < count; i++)
            {
                var caps = new MIDIINCAPS();
                if (midiInGetDevCaps(i, ref caps, Marshal.SizeOf<MIDIINCAPS>()) == 0)
                    names.Add(caps.szPname);
            }
        }
        catch (DllNotFoundException) { }   // not Windows
        return names;
    }

    private MidiInProc? _proc;

    public bool Open(string name)
    {
        Close();

        var names = Devices();
        // An empty name means the first device, or none when there are no devices; a name that
        // matches nothing also returns false.
        var id = name.Length == 0 ? (names.Count > 0 ? 0 : -1) : names.FindIndex(d => d == name);
        if (id < 0) return false;

        // The delegate must stay alive for as long as the handle does - the
        // driver calls it; if it were collected first the callback would be
        // calling into freed code.
        _proc = Callback;
        // Callback mode makes the driver call _proc on its own thread, so Pressed is raised on
        // that thread, not the UI thread.
        if (midiInOpen(out _handle, id, _proc, 0, CallbackFunction) != 0)
        {
            _handle = 0;
            AppLog.Write($"midi: could not open {names[id]}");
            return false;
        }
        // Messages arrive only after midiInStart; opening alone delivers nothing.
        midiInStart(_handle);
        Device = names[id];
        AppLog.Write($"midi: listening to {Device}");
        return true;
    }

    // param2 of MIM_DATA is the time stamp, which is not used.
    private void Callback(nint handle, int msg, nint instance, nint param1, nint param2)
    {
        if (msg != MimData) return;

        var message = param1.ToInt32();
        // The short message packs status in the low byte, first data byte in the next, second in
        // the third; 0x00403BB0 is CC on channel 0, controller 59, value 64.
        var status = message & 0xF0;
        var channel = message & 0x0F;
        var data1 = (message >> 8) & 0x7F;
        var data2 = (message >> 16) & 0x7F;

        switch (status)
        {
            // Note-off messages and note-on with velocity 0 are both ignored; the press is the
            // only event.
            case 0x90 when data2 > 0:           // note on (velocity 0 is off)
                Pressed?.Invoke($"Note {data1}");
                break;
            case 0xB0:                          // control change
                // A controller sends 127 on press and 0 on release; treat
                // only the press, or every button would page twice.
                var slot = channel * 128 + data1;
                // Values 64 and up count as down, so a pedal sending a sweep of values fires once
                // when it crosses the middle.
                var down = data2 >= 0x40;
                if (down && !_ccDown[slot]) Pressed?.Invoke($"CC {data1}");
                _ccDown[slot] = down;
                break;
            case 0xC0:                          // program change
                Pressed?.Invoke($"Program {data1}");
                break;
        }
    }

    private readonly bool[] _ccDown = new bool[2048];

    public void Close()
    {
        // The handle check makes Close safe to call twice and before Open.
        if (_handle == 0 || !IsAvailable) return;
        midiInStop(_handle);
        midiInClose(_handle);
        _handle = 0;
        Device = "";
    }

    public void Dispose() => Close();
}
