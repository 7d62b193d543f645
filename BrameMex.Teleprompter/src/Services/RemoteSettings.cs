using System.Security.Cryptography;
using BrameMex.Teleprompter.Infrastructure;

namespace BrameMex.Teleprompter.Services;

/// <summary>Remotes and screens: the web remote, the gamepad, MIDI and paired devices.</summary>
public sealed class RemoteSettings : ObservableObject
{
    private bool _web, _webLocalWithoutCode = true, _gamepad = true, _gamepadAnalog = true;
    private int _webPort = 8765;
    private double _deadZone = 0.2;
    private bool _midi;
    private string _midiDevice = "";
    private bool _screens;
    private int _screenPort = 8766;

    // The web remote on a phone
    public bool Web { get => _web; set => Set(ref _web, value); }
    /// <summary>
    /// Clamped to 1024–65535, which keeps the port outside the privileged range below 1024.
    /// </summary>
    public int WebPort { get => _webPort; set => Set(ref _webPort, Math.Clamp(value, 1024, 65535)); }
    public bool WebLocalWithoutCode { get => _webLocalWithoutCode; set => Set(ref _webLocalWithoutCode, value); }
    /// <summary>
    /// GetInt32's upper bound is exclusive, so the code is always six digits, from 100000 to
    /// 999998. A new code is drawn for every new instance, and stored JSON overwrites it.
    /// </summary>
    public string WebCode { get; set; } = RandomNumberGenerator.GetInt32(100000, 999999).ToString();

    // Gamepad
    public bool Gamepad { get => _gamepad; set => Set(ref _gamepad, value); }
    public bool GamepadAnalog { get => _gamepadAnalog; set => Set(ref _gamepadAnalog, value); }
    /// <summary>
    /// Clamped at 0.8, so some stick travel always remains outside the dead zone.
    /// </summary>
    public double DeadZone { get => _deadZone; set => Set(ref _deadZone, Math.Clamp(value, 0.0, 0.8)); }

    // MIDI
    public bool Midi { get => _midi; set => Set(ref _midi, value); }
    public string MidiDevice { get => _midiDevice; set => Set(ref _midiDevice, value ?? ""); }

    // Devices as prompter screens over the network
    public bool Screens { get => _screens; set => Set(ref _screens, value); }
    public int ScreenPort { get => _screenPort; set => Set(ref _screenPort, Math.Clamp(value, 1024, 65535)); }
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens. A new value is made per instance unless
    /// one is restored.
    /// </summary>
    public string ComputerId { get; set; } = Guid.NewGuid().ToString("N");
    public List<RemoteScreenSetting> ScreenDevices { get; set; } = [];
}

/// <summary>The screen of a paired device: its rotation and mirroring, kept on this computer.</summary>
public sealed class RemoteScreenSetting
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>
    /// Holds a hash, not the token itself.
    /// </summary>
    public string TokenHash { get; set; } = "";
    public bool MirrorH { get; set; }
    public bool MirrorV { get; set; }
    /// <summary>
    /// Unlike OutputSettings.Rotation, this value is stored as given, without normalizing.
    /// </summary>
    public int Rotation { get; set; }
    /// <summary>This computer sends the script to this screen.</summary>
    public bool SyncScript { get; set; } = true;
    /// <summary>Size of the text on this screen, as a percentage of the look's size.</summary>
    public double TextScale { get; set; } = 100;
    /// <summary>Use this device's microphone for voice follow.</summary>
    public bool UseDeviceMicrophone { get; set; }
}

public sealed class KeyBindingSetting
{
    public string Action { get; set; } = "";
    public string Gesture { get; set; } = "";
    public bool Global { get; set; }
    /// <summary>
    /// A shallow copy is enough because every member is a string or a bool.
    /// </summary>
    public KeyBindingSetting Clone() => (KeyBindingSetting)MemberwiseClone();
}
