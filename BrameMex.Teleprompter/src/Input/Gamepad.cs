using System.Runtime.InteropServices;

namespace BrameMex.Teleprompter.Input;

/// <summary>
/// Game controllers, read from Windows' own XInput, so no package is needed.
/// Pads are probed on every poll, so one plugged in later or coming back from
/// sleep is picked up on its own.
/// </summary>
public sealed class Gamepad
{
    /// <summary>
    /// Looked up on first call. When the DLL is missing, Poll catches DllNotFoundException and
    /// stops polling for good.
    /// </summary>
    [DllImport("xinput1_4.dll")]
    private static extern int XInputGetState(int index, out XINPUT_STATE state);

    /// <summary>
    /// Field order and sizes must follow the native layout: 2+1+1+4×2 = 12 bytes here, 16 with the
    /// packet number.
    /// </summary>
    private struct XINPUT_GAMEPAD
    {
        public ushort wButtons;
        public byte bLeftTrigger;
        public byte bRightTrigger;
        public short sThumbLX;
        public short sThumbLY;
        public short sThumbRX;
        public short sThumbRY;
    }

    private struct XINPUT_STATE
    {
        public uint dwPacketNumber;
        public XINPUT_GAMEPAD Gamepad;
    }

    /// <summary>
    /// One entry per XInput slot, 0 to 3.
    /// </summary>
    private readonly ushort[] _last = new ushort[4];
    private readonly bool[] _connected = new bool[4];
    private readonly DateTime[] _nextProbe = new DateTime[4];
    /// <summary>
    /// Two per pad: slot i*2 is the left trigger and i*2+1 the right.
    /// </summary>
    private readonly bool[] _triggerDown = new bool[8];

    // A pad that is switched off or asleep stops answering, and probing one that
    // isn't there every frame would be wasted work - so an empty slot is checked
    // every couple of seconds, and a present one every frame.

    /// <summary>A trigger is analogue: press it past 160 to count as a button,
    /// let go to 96 or under to press again, so a trigger resting near the
    /// threshold doesn't fire over and over.</summary>
    private void Edge(int slot, byte value, string name)
    {
        var down = value > 160;
        if (down && !_triggerDown[slot]) Pressed?.Invoke(name);
        // Example: 170 fires and holds. 120 stays held without firing. 90 releases. 170 then fires
        // again.
        _triggerDown[slot] = value > 96 && (down || _triggerDown[slot]);
    }

    /// <summary>Bits of <c>wButtons</c> and their names.</summary>
    private static readonly (ushort Bit, string Name)[] Buttons =
    {
        (0x0001, "DPadUp"), (0x0002, "DPadDown"), (0x0004, "DPadLeft"), (0x0008, "DPadRight"),
        (0x0010, "Start"), (0x0020, "Back"), (0x0040, "LeftThumb"), (0x0080, "RightThumb"),
        (0x0100, "LeftShoulder"), (0x0200, "RightShoulder"),
        (0x1000, "A"), (0x2000, "B"), (0x4000, "X"), (0x8000, "Y"),
    };

    /// <summary>
    /// What a pad's buttons can be called in the bindings, the buttons first,
    /// then the two triggers.
    /// </summary>
    public static IReadOnlyList<string> ButtonNames { get; } =
        Buttons.Select(b => b.Name).Append("LeftTrigger").Append("RightTrigger").ToArray();

    /// <summary>A button that goes down. Fires on the thread that calls <see cref="Poll"/>.</summary>
    public event Action<string>? Pressed;

    /// <summary>How many pads are answering right now.</summary>
    public int Connected => _connected.Count(c => c);

    /// <summary>Gamepads are Windows-only.</summary>
    public static bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>Why a gamepad is off on this machine. Null when it's on.</summary>
    public static string? NotAvailableReason =>
        IsAvailable ? null : "Game controllers are not available on this system yet.";

    /// <summary>How far each analogue axis is pulled, taken from the first pad
    /// that pulls it. Set by <see cref="Poll"/>.</summary>
    public double RightTrigger { get; private set; }
    public double LeftStickY { get; private set; }

    /// <summary>Call on each UI tick. Safe to call without a controller attached.</summary>
    public void Poll()
    {
        // Once set, this stays set for the life of the object.
        if (_unavailable) return;
        if (!IsAvailable) { _unavailable = true; return; }

        // Reset every poll, so a released or unplugged pad leaves 0 behind.
        RightTrigger = 0;
        LeftStickY = 0;

        var now = DateTime.UtcNow;
        for (var i = 0; i < 4; i++)
        {
            // Connected pads are read on every call. _nextProbe starts at DateTime.MinValue, so
            // the first poll probes all four.
            if (!_connected[i] && now < _nextProbe[i]) continue;

            int rc;
            XINPUT_STATE s;
            try { rc = XInputGetState(i, out s); }
            catch (DllNotFoundException) { _unavailable = true; return; }

            // Any nonzero result counts as no pad.
            if (rc != 0)
            {
                _connected[i] = false;
                _nextProbe[i] = now.AddSeconds(2);
                // Cleared so that buttons held when the pad returns count as new presses.
                _last[i] = 0;
                continue;
            }

            _connected[i] = true;
            var buttons = s.Gamepad.wButtons;
            // Only bits newly set fire. Example: last 0x1001, now 0x1003, gives 0x0002, which is
            // DPadDown.
            var pressed = (ushort)(buttons & ~_last[i]);
            _last[i] = buttons;

            foreach (var (bit, name) in Buttons)
                if ((pressed & bit) != 0) Pressed?.Invoke(name);

            // Trigger edges are tracked for every pad, not only for the one that sets the axis.
            Edge(i * 2, s.Gamepad.bLeftTrigger, "LeftTrigger");
            Edge(i * 2 + 1, s.Gamepad.bRightTrigger, "RightTrigger");

            // Triggers read 0..255, the sticks -32768..32767. The first pad
            // that pulls an axis sets it.
            if (RightTrigger == 0) RightTrigger = s.Gamepad.bRightTrigger / 255.0;
            if (LeftStickY == 0) LeftStickY = s.Gamepad.sThumbLY / 32767.0;
        }
    }

    private bool _unavailable;
}
