using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Input;
using BrameMex.Teleprompter.Remote;
using BrameMex.Teleprompter.Services;
using QRCoder;

namespace BrameMex.Teleprompter.ViewModels;

// The remotes: the phone web remote, game controllers, MIDI, keys that work in every program, and
// phones and tablets as prompter screens.
//
// The screens' messages. One JSON object per WebSocket text message over wss://HOST:PORT/screen
// (TLS with this computer's own certificate, ScreenIdentity); "type" names each one.
//
// Device to computer
//   hello  {id, name, platform ("android"|"ios"), model, appVersion, canListen, screenWidth,
//           screenHeight, show, token?, pairCode?}
//          Who it is. token: the one it was given when it was allowed (kept as TokenHash, the hex
//          SHA-256, in RemoteScreenSetting), so a remembered device comes back without asking.
//          pairCode: the one-time code of the pairing window (ScreenPairCode); it lets the device
//          in at once and is replaced. Anything else is asked about on the computer.
//   tock   {t}            the answer to a tick, with the tick's t.
//   show   {on}           the device wants the script shown (or no longer).
//   heard  {text, final}  words its microphone heard, when the computer asked it to listen.
// Computer to device
//   asking    {computer, computerId, matchCode}  waiting for Allow on the computer. matchCode is
//             ScreenIdentity.MatchCode(id): the device works out the same six digits from the
//             certificate it sees, and the person checks both screens show the same.
//   allowed   {computer, computerId, token?}  let in; token (only when new) is for the next hello.
//   refused   {}  / forgotten {}             then the computer closes the connection.
//   script    {title, words, blocks: [{kind, level, speaker, bullet, runs: [{text, class, style,
//             cue?}]}]}   the script, when it changes (about a second after typing stops) or on
//             Send now; only while the device shows it.
//   look      {look: LookSettings, filters: {class: Show|Dim|Hide}, mirrorH, mirrorV, rotation,
//             textScale}   how to draw it: the prompter's look and this device's own settings.
//   state     {state, playing, mode, blackout, speedText, countdown, listen}
//             listen: use the device's microphone for voice follow now.
//   position  {block, fraction, word, progress}  the place at the reading line, by block and
//             fraction of it, so it holds on any screen size; latest only.
//   show      {on: false}  stop showing.
//   tick      {t}  every two seconds; the device answers tock with the same t.
// Sent* on ScreenDevice keep the same script, look, state or position from going out twice.
public partial class MainViewModel
{
    private static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    // ---------------------------------------------------------------- web remote

    private WebRemote? _web;
    private bool _webRunning;
    private List<string> _webAddresses = [];

    public bool WebRunning { get => _webRunning; private set => Set(ref _webRunning, value); }
    public List<string> WebAddresses { get => _webAddresses; private set => Set(ref _webAddresses, value); }
    public string WebCode => Settings.Remote.WebCode;

    /// <summary>Every remote that is switched on: web, game controllers, MIDI, screens and global keys.</summary>
    public void StartRemotes()
    {
        StartWeb();
        // At start a system without controllers only says so in the log; the switch says it aloud.
        if (Gamepad.IsAvailable) StartGamepad();
        else if (Settings.Remote.Gamepad) AppLog.Write("gamepad: " + Gamepad.NotAvailableReason);
        if (Settings.Remote.Midi) StartMidi();
        StartScreens();
        if (Settings.Keys.Any(k => k.Global)) RegisterHotkeys();
    }

    /// <summary>Starts or stops the phone web remote as Remote.Web says.</summary>
    public void StartWeb()
    {
        _web?.Dispose();
        _web = null;
        WebRunning = false;
        WebAddresses = [];
        if (Settings.Remote.Web)
        {
            var port = Settings.Remote.WebPort;
            try
            {
                var web = new WebRemote(this, port, () => Settings.Remote.WebCode, () => Settings.Remote.WebLocalWithoutCode);
                web.Start();
                _web = web;
                WebRunning = true;
                WebAddresses = WebRemote.Addresses(port);
            }
            catch (System.Net.Sockets.SocketException ex)
            {
                AppLog.Write("phone remote: could not start: " + ex.Message);
                Status = $"The phone remote could not start on port {port}: {ex.Message}";
            }
        }
        SaveSoon();
    }

    public void NewWebCode()
    {
        Settings.Remote.WebCode = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        Raise(nameof(WebCode));
        SaveSoon();
    }

    /// <summary>What the phone page shows (RemotePage reads these names).</summary>
    public object RemoteStatus() => new
    {
        script = Title,
        state = PlayStateText,
        blackout = Blackout,
        speedText = SpeedText,
        position = PositionText,
        elapsed = ElapsedText,
        remaining = RemainingText,
        progress = Progress,
        playing = IsPlaying,
        unit = Unit.ToString(),
        wpm = Wpm,
        speed = Speed,
        sections = Sections,
        section = CurrentSection,
    };

    // ---------------------------------------------------------------- game controllers, MIDI, keys

    private Gamepad? _pad;
    private DispatcherTimer? _padTimer;
    private int _padsConnected;
    private double? _padThrottle;
    private double _padStick;
    private MidiInput? _midi;
    private string? _midiDevice;
    private GlobalHotkeys? _hotkeys;
    private List<string> _hotkeysRefused = [];

    public int GamepadsConnected { get => _padsConnected; private set => Set(ref _padsConnected, value); }
    public string? MidiDevice { get => _midiDevice; private set => Set(ref _midiDevice, value); }
    public IEnumerable<string> HotkeysRefused => _hotkeysRefused;

    /// <summary>Polls the game controllers while Remote.Gamepad is on.</summary>
    public void StartGamepad()
    {
        _padTimer?.Stop();
        _padTimer = null;
        _pad = null;
        GamepadsConnected = 0;
        if (!Settings.Remote.Gamepad) return;
        if (Gamepad.NotAvailableReason is { } why)
        {
            AppLog.Write("gamepad: " + why);
            Status = why;
            return;
        }
        var pad = new Gamepad();
        // Poll runs on this timer, so Pressed already arrives on the UI thread.
        pad.Pressed += name => HandleGesture("Pad:" + name);
        _pad = pad;
        _padTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Input, (_, _) => PollPad());
        _padTimer.Start();
    }

    private void PollPad()
    {
        if (_pad == null) return;
        _pad.Poll();
        GamepadsConnected = _pad.Connected;
        if (!Settings.Remote.GamepadAnalog) return;
        // The right trigger sets the pace and the left stick moves like the arrow keys; each is
        // written only when it changes, so the keys keep the stick when the pad is at rest.
        var dead = Settings.Remote.DeadZone;
        double? throttle = _pad.RightTrigger > dead ? _pad.RightTrigger : null;
        if (throttle != _padThrottle) Engine.Throttle = _padThrottle = throttle;
        var stick = Math.Abs(_pad.LeftStickY) > dead ? -_pad.LeftStickY : 0;
        if (stick != _padStick) { Engine.Stick = _padStick = stick; Wake(); }
        if (throttle != null) Wake();
    }

    /// <summary>Opens Remote.MidiDevice while Remote.Midi is on; closes it otherwise.</summary>
    public void StartMidi()
    {
        _midi?.Dispose();
        _midi = null;
        MidiDevice = null;
        if (!Settings.Remote.Midi) return;
        if (MidiInput.NotAvailableReason is { } why)
        {
            AppLog.Write("midi: " + why);
            Status = why;
            return;
        }
        var midi = new MidiInput();
        // The driver calls back on its own thread.
        midi.Pressed += name => Dispatcher.UIThread.Post(() => HandleGesture("Midi:" + name));
        if (midi.Open(Settings.Remote.MidiDevice))
        {
            _midi = midi;
            MidiDevice = midi.Device;
        }
        else
        {
            midi.Dispose();
            Status = Settings.Remote.MidiDevice.Length > 0
                ? $"The MIDI device {Settings.Remote.MidiDevice} could not be opened."
                : "No MIDI device was found.";
        }
    }

    /// <summary>Registers the bindings marked Global again; returns the keys the system refused.</summary>
    public List<string> RegisterHotkeys()
    {
        if (_hotkeys == null)
        {
            _hotkeys = new GlobalHotkeys();
            // Raised on the UI thread by GlobalHotkeys itself.
            _hotkeys.Pressed += gesture =>
            {
                // The gesture comes written as Gesture.ToString(), whatever way the binding spells it.
                var binding = Settings.Keys.FirstOrDefault(k => k.Global && Gesture.TryParse(k.Gesture, out var g) && g.ToString() == gesture);
                if (binding != null) Run(gesture, binding.Action);
            };
        }
        _hotkeysRefused = _hotkeys.Register(Settings.Keys.Where(k => k.Global).Select(k => k.Gesture));
        Raise(nameof(HotkeysRefused));
        return _hotkeysRefused;
    }

    private void DisposeRemotes()
    {
        _web?.Dispose();
        _padTimer?.Stop();
        _midi?.Dispose();
        _hotkeys?.Dispose();
        StopScreens();
    }

    // ---------------------------------------------------------------- phones and tablets as screens

    private ScreenIdentity? _identity;
    private ScreenServer? _screenServer;
    private ScreenAdvert? _advert;
    private DispatcherTimer? _screenTimer;
    private DispatcherTimer? _scriptSoon;
    private readonly List<ScreenDevice> _screens = [];
    private readonly System.Diagnostics.Stopwatch _screenClock = System.Diagnostics.Stopwatch.StartNew();
    private string? _scriptJson;
    private string _pairCode = "";

    public IReadOnlyList<ScreenDevice> Screens => _screens;
    public bool ScreensRunning => _screenServer != null;
    public int ScreensPort => _screenServer?.Port ?? Settings.Remote.ScreenPort;
    public IEnumerable<string> ScreenAddresses => ScreenAdvert.Addresses();
    public string ScreenPairCode => _pairCode;

    public event Action? ScreensChanged;
    public event Action? ScreensTicked;
    public event Action<ScreenDevice>? ScreenAsking;

    /// <summary>Starts or stops listening for phones and tablets as Remote.Screens says.</summary>
    public void StartScreens()
    {
        if (Settings.Remote.Screens && _screenServer == null)
        {
            try
            {
                _identity ??= ScreenIdentity.LoadOrCreate(TeleprompterInfo.DataFolder);
                var server = new ScreenServer(_identity);
                server.Connected += OnScreenConnected;
                server.Start(Settings.Remote.ScreenPort);
                _screenServer = server;
                _advert = new ScreenAdvert();
                _advert.Start(Environment.MachineName, server.Port, new Dictionary<string, string>
                {
                    ["id"] = Settings.Remote.ComputerId,
                    ["fp"] = _identity.Fingerprint[..16],
                });
                NewPairCode();
                // The remembered devices are listed even while they are away.
                foreach (var s in Settings.Remote.ScreenDevices)
                    if (_screens.All(d => d.Id != s.DeviceId))
                        _screens.Add(new ScreenDevice { Id = s.DeviceId, Name = s.Name, Platform = s.Platform, Model = s.Model, Setting = s });
                _screenTimer = new DispatcherTimer(TimeSpan.FromSeconds(2), DispatcherPriority.Background, (_, _) => ScreensTick());
                _screenTimer.Start();
                AppLog.Write($"phones and tablets: listening on port {server.Port} ({string.Join(", ", ScreenAddresses)})");
            }
            catch (Exception ex) when (ex is System.Net.Sockets.SocketException or IOException or UnauthorizedAccessException
                                           or CryptographicException)
            {
                AppLog.Write("phones and tablets: could not start: " + ex.Message);
                Status = "Phones and tablets cannot connect: " + ex.Message;
                StopScreens();
            }
        }
        else if (!Settings.Remote.Screens && _screenServer != null)
        {
            StopScreens();
        }
        SaveSoon();
        ScreensChanged?.Invoke();
    }

    private void StopScreens()
    {
        _screenTimer?.Stop();
        _screenTimer = null;
        _advert?.Dispose();
        _advert = null;
        _screenServer?.Dispose();
        _screenServer = null;
        foreach (var d in _screens.ToList())
        {
            d.Link?.Session.Close();
            Gone(d);
        }
    }

    private void NewPairCode() => _pairCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");

    /// <summary>What the QR code holds: where to connect, the one-time code and the certificate to expect.</summary>
    public string ScreenPairUri() =>
        "bramemex-teleprompter://screen?" +
        "hosts=" + Uri.EscapeDataString(string.Join(",", ScreenAddresses)) +
        "&port=" + ScreensPort +
        "&code=" + _pairCode +
        "&fp=" + (_identity?.Fingerprint ?? "") +
        "&name=" + Uri.EscapeDataString(Environment.MachineName) +
        "&id=" + Settings.Remote.ComputerId;

    /// <summary>The pairing QR code as a PNG.</summary>
    public byte[] ScreenPairQr()
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(ScreenPairUri(), QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(8);
    }

    private void OnScreenConnected(ScreenSession session)
    {
        var link = new ScreenLink(session);
        // Both arrive on the connection's own thread.
        session.Message += m => Dispatcher.UIThread.Post(() => OnScreenMessage(link, m));
        session.Closed += () => Dispatcher.UIThread.Post(() => OnScreenClosed(link));
        AppLog.Write("phones and tablets: " + session.Remote + " connected");
    }

    private static string Str(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    private static bool Flag(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    private static double Num(JsonElement m, string name) =>
        m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    private void OnScreenMessage(ScreenLink link, JsonElement m)
    {
        if (m.ValueKind != JsonValueKind.Object) return;
        var type = Str(m, "type");
        if (type == "hello") { Hello(link, m); return; }
        // Nothing else counts before the device has said who it is.
        if (link.Device is not { } d || d.Link != link) return;
        d.LastSeen = DateTime.UtcNow;
        switch (type)
        {
            case "tock":
                link.LastTock = DateTime.UtcNow;
                d.RoundTripMs = (int)Math.Max(0, _screenClock.ElapsedMilliseconds - (long)Num(m, "t"));
                break;
            case "show":
                d.ShowWanted = Flag(m, "on");
                ResetSent(d);
                PushScreen(d);
                ScreensChanged?.Invoke();
                break;
            case "heard":
                // Only finished utterances, and only from the device voice follow listens through.
                if (Flag(m, "final") && VoiceListening && ListeningScreen == d) Voice.Hear(Str(m, "text"));
                break;
        }
    }

    private void Hello(ScreenLink link, JsonElement m)
    {
        var id = Str(m, "id").Trim();
        if (id.Length == 0 || id.Length > 200 || link.Device != null) { link.Session.Close(); return; }
        var d = _screens.FirstOrDefault(x => x.Id == id);
        if (d == null) _screens.Add(d = new ScreenDevice { Id = id });
        // A second connection from the same device replaces the first.
        if (d.Link is { } old && old != link) old.Session.Close();
        d.Link = link;
        link.Device = d;
        d.Name = Str(m, "name") is { Length: > 0 } name ? name : "Device";
        d.Platform = Str(m, "platform");
        d.Model = Str(m, "model");
        d.AppVersion = Str(m, "appVersion");
        d.CanListen = Flag(m, "canListen");
        d.ScreenWidth = (int)Num(m, "screenWidth");
        d.ScreenHeight = (int)Num(m, "screenHeight");
        d.ShowWanted = Flag(m, "show");
        d.LastSeen = DateTime.UtcNow;
        d.RoundTripMs = -1;
        d.MatchCode = _identity!.MatchCode(id);
        ResetSent(d);

        var known = Settings.Remote.ScreenDevices.FirstOrDefault(s => s.DeviceId == id);
        var token = Str(m, "token");
        var pair = Str(m, "pairCode");
        if (known != null && token.Length > 0 && known.TokenHash.Length > 0 &&
            CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Hash(token)), Encoding.ASCII.GetBytes(known.TokenHash)))
        {
            d.Setting = known;
            d.Waiting = false;
            known.Name = d.Name; known.Platform = d.Platform; known.Model = d.Model;
            Send(d, new { type = "allowed", computer = Environment.MachineName, computerId = Settings.Remote.ComputerId });
            AppLog.Write($"phones and tablets: {d.Label} is back");
            PushScreen(d);
        }
        else if (pair.Length > 0 && _pairCode.Length > 0 &&
                 CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(pair), Encoding.ASCII.GetBytes(_pairCode)))
        {
            // The code works once.
            NewPairCode();
            ScreenAllow(d);
            return;
        }
        else
        {
            d.Waiting = true;
            Send(d, new { type = "asking", computer = Environment.MachineName, computerId = Settings.Remote.ComputerId, matchCode = d.MatchCode });
            AppLog.Write($"phones and tablets: {d.Label} asks to connect");
            ScreensChanged?.Invoke();
            ScreenAsking?.Invoke(d);
            return;
        }
        ScreensChanged?.Invoke();
    }

    private static string Hash(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private void OnScreenClosed(ScreenLink link)
    {
        if (link.Device is { } d && d.Link == link)
        {
            AppLog.Write($"phones and tablets: {d.Label} went");
            Gone(d);
            if (VoiceListening && d.Setting?.UseDeviceMicrophone == true)
                Status = $"{d.Label} went away, and voice follow was listening through it.";
            ScreensChanged?.Invoke();
        }
    }

    /// <summary>The link has ended: an unanswered or unknown device leaves the list.</summary>
    private void Gone(ScreenDevice d)
    {
        d.Link = null;
        d.Shown = false;
        d.LastSeen = DateTime.UtcNow;
        if (d.Setting == null || d.Waiting)
        {
            d.Waiting = false;
            if (d.Setting == null) _screens.Remove(d);
        }
    }

    private static void Send(ScreenDevice d, object message) =>
        d.Link?.Session.Send(JsonSerializer.Serialize(message, Wire));

    private static void ResetSent(ScreenDevice d) => d.SentScript = d.SentLook = d.SentState = d.SentPosition = null;

    public void ScreenAllow(ScreenDevice d)
    {
        if (!d.Connected) return;
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var s = d.Setting ?? Settings.Remote.ScreenDevices.FirstOrDefault(x => x.DeviceId == d.Id);
        if (s == null)
        {
            s = new RemoteScreenSetting { DeviceId = d.Id };
            Settings.Remote.ScreenDevices.Add(s);
        }
        s.Name = d.Name; s.Platform = d.Platform; s.Model = d.Model;
        s.TokenHash = Hash(token);
        d.Setting = s;
        d.Waiting = false;
        Send(d, new { type = "allowed", computer = Environment.MachineName, computerId = Settings.Remote.ComputerId, token });
        AppLog.Write($"phones and tablets: {d.Label} allowed");
        SaveSoon();
        PushScreen(d);
        ScreensChanged?.Invoke();
    }

    public void ScreenRefuse(ScreenDevice d)
    {
        Send(d, new { type = "refused" });
        d.Link?.Session.CloseAfterSending();
        AppLog.Write($"phones and tablets: {d.Label} refused");
        d.Waiting = false;
        if (d.Setting == null) _screens.Remove(d);
        ScreensChanged?.Invoke();
    }

    public void ScreenForget(ScreenDevice d)
    {
        Send(d, new { type = "forgotten" });
        d.Link?.Session.CloseAfterSending();
        if (d.Setting != null) Settings.Remote.ScreenDevices.Remove(d.Setting);
        var listening = d.Setting?.UseDeviceMicrophone == true;
        d.Setting = null;
        _screens.Remove(d);
        AppLog.Write($"phones and tablets: {d.Label} forgotten");
        SaveSoon();
        if (listening && VoiceListening) RestartVoice();
        ScreensChanged?.Invoke();
    }

    public void ScreenShow(ScreenDevice d, bool show)
    {
        d.ShowWanted = show;
        if (!show)
        {
            Send(d, new { type = "show", on = false });
            d.Shown = false;
        }
        ResetSent(d);
        PushScreen(d);
        ScreensChanged?.Invoke();
    }

    public void ScreenSendNow(ScreenDevice d)
    {
        d.SentScript = null;
        PushScreen(d, scriptNow: true);
    }

    /// <summary>A device setting changed on its card: the look goes out again, and the script when it is synced.</summary>
    public void ScreenSettingChanged(ScreenDevice d, bool rebuild)
    {
        SaveSoon();
        PushScreen(d);
        if (rebuild) ScreensChanged?.Invoke();
    }

    /// <summary>Who listens for voice follow: one device at most, or this computer.</summary>
    public void ScreenMicrophoneChanged(ScreenDevice d, bool useDevice)
    {
        if (d.Setting is not { } s) return;
        if (useDevice)
            foreach (var other in Settings.Remote.ScreenDevices) other.UseDeviceMicrophone = false;
        s.UseDeviceMicrophone = useDevice;
        SaveSoon();
        if (VoiceListening) RestartVoice();
        ScreensChanged?.Invoke();
    }

    /// <summary>The device whose microphone voice follow listens through, when one is chosen and here.</summary>
    private ScreenDevice? ListeningScreen =>
        _screens.FirstOrDefault(d => d.Allowed && d.Connected && d.Setting!.UseDeviceMicrophone && d.CanListen);

    public string ScreenStatusText(ScreenDevice d)
    {
        var what = string.Join(" · ", new[] { d.PlatformText, d.AppVersion.Length > 0 ? "app " + d.AppVersion : "",
            d.ScreenWidth > 0 ? $"{d.ScreenWidth}×{d.ScreenHeight}" : "" }.Where(x => x.Length > 0));
        string state;
        if (d.Waiting) state = $"Asks to connect. Allow it only if the device shows {d.MatchCode[..3]} {d.MatchCode[3..]}.";
        else if (!d.Connected)
            state = d.LastSeen == default ? "Not connected." : $"Not connected; last seen {d.LastSeen.ToLocalTime():g}.";
        else if (!d.Allowed) state = "Connected, not allowed.";
        else
        {
            state = d.Shown ? "Connected, showing the script" : d.ShowWanted ? "Connected, about to show the script" : "Connected, not showing the script";
            if (d.RoundTripMs >= 0) state += $"; round trip {d.RoundTripMs} ms";
            var quiet = DateTime.UtcNow - d.Link!.LastTock;
            if (quiet > TimeSpan.FromSeconds(10)) state += $"; no answer for {quiet.TotalSeconds:0} s";
            state += ".";
            if (d.Setting!.UseDeviceMicrophone) state += d.CanListen ? " Voice follow listens here." : " It cannot listen, so voice follow uses this computer.";
        }
        return what.Length > 0 ? what + ". " + state : state;
    }

    public string ScreensHelp() =>
        "Phones and tablets as prompter screens\n\n" +
        "A phone or tablet on the same network can show the script and follow the place here, as another prompter screen. " +
        "Install Teleprompter by BrameMex on it, switch on Let phones and tablets connect on the Remotes tab, and on the " +
        "device choose Connect to a computer.\n\n" +
        "Pair: scan the code in Pair a device (or type the address and port it shows). A device that connects with that " +
        "code is let in at once; the code works once. A device that finds this computer another way asks first: the " +
        "Outputs tab shows it, with six digits. Allow it only when the device shows the same six digits; the connection " +
        "is encrypted, and the digits prove nobody sits in between. An allowed device is remembered and comes back " +
        "without asking; Forget removes it.\n\n" +
        "On each device's card: Show on this device puts the script on it; Keep the script in sync sends your edits " +
        "about a second after you stop typing (or Send the script now when it is off); Mirror and Upside down for " +
        "glass; Turned; Text size. Microphone chooses who listens for voice follow: this computer, or the device, " +
        "which then sends what it hears here.\n\n" +
        $"The connection uses port {ScreensPort} (and up to nine after it when busy); a firewall must let it in.";

    /// <summary>For the control pipe: the listener and every device.</summary>
    public object ScreensReport() => new
    {
        running = ScreensRunning,
        port = ScreensRunning ? ScreensPort : 0,
        addresses = ScreensRunning ? ScreenAddresses.ToList() : [],
        pairCode = ScreensRunning ? _pairCode : "",
        advertised = _advert?.Running == true,
        devices = _screens.Select(d => new
        {
            id = d.Id, name = d.Name, label = d.Label, platform = d.Platform, model = d.Model, appVersion = d.AppVersion,
            connected = d.Connected, allowed = d.Allowed, waiting = d.Waiting, showWanted = d.ShowWanted, shown = d.Shown,
            canListen = d.CanListen, screenWidth = d.ScreenWidth, screenHeight = d.ScreenHeight,
            roundTripMs = d.RoundTripMs, matchCode = d.MatchCode, status = ScreenStatusText(d),
            setting = d.Setting == null ? null : new
            {
                d.Setting.SyncScript, d.Setting.MirrorH, d.Setting.MirrorV, d.Setting.Rotation, d.Setting.TextScale,
                d.Setting.UseDeviceMicrophone,
            },
        }).ToList(),
    };

    /// <summary>Every two seconds: round trips, and anything that changed while the frame loop slept.</summary>
    private void ScreensTick()
    {
        foreach (var d in _screens)
        {
            if (!d.Connected) continue;
            Send(d, new { type = "tick", t = _screenClock.ElapsedMilliseconds });
            PushScreen(d);
        }
        ScreensTicked?.Invoke();
    }

    /// <summary>Each frame: the state and the place, to every device showing the script.</summary>
    private void FrameScreens()
    {
        foreach (var d in _screens) PushScreen(d, scriptNow: false, stateOnly: true);
    }

    /// <summary>After a reparse: the synced devices get the new script a second after typing stops.</summary>
    private void DocumentChangedScreens()
    {
        _scriptJson = null;
        if (!_screens.Any(d => d.Shown)) return;
        _scriptSoon ??= new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, (_, _) =>
        {
            _scriptSoon!.Stop();
            foreach (var d in _screens) PushScreen(d);
        });
        _scriptSoon.Stop();
        _scriptSoon.Start();
    }

    /// <summary>Sends a device what it lacks: the script (synced, first time or on demand), look, state and position.</summary>
    private void PushScreen(ScreenDevice d, bool scriptNow = false, bool stateOnly = false)
    {
        // A device that lends only its microphone gets the state (its listen flag), not the script.
        if (!d.Connected || !d.Allowed || !d.ShowWanted && ListeningScreen != d) return;
        var s = d.Setting!;
        if (!stateOnly && d.ShowWanted)
        {
            // While typing goes on (the one-second wait runs), a synced device keeps the script it has.
            if (s.SyncScript && _scriptSoon?.IsEnabled != true || scriptNow || d.SentScript == null)
            {
                var script = _scriptJson ??= ScriptMessage();
                if (script != d.SentScript) { d.Link!.Session.Send(script); d.SentScript = script; }
            }
            var look = JsonSerializer.Serialize(new
            {
                type = "look",
                look = Settings.Look,
                filters = Settings.PrompterFilters.ToDictionary(p => p.Key.ToString(), p => p.Value.ToString()),
                mirrorH = s.MirrorH, mirrorV = s.MirrorV, rotation = s.Rotation, textScale = s.TextScale,
            }, Wire);
            if (look != d.SentLook) { d.Link!.Session.Send(look); d.SentLook = look; }
        }
        // Nothing but the script and the look goes before the script itself.
        if (d.SentScript == null && d.ShowWanted) return;
        var state = JsonSerializer.Serialize(new
        {
            type = "state", state = PlayStateText, playing = IsPlaying, mode = Mode.ToString(), blackout = Blackout,
            speedText = SpeedText, countdown = Math.Ceiling(Engine.CountdownLeft),
            listen = VoiceListening && ListeningScreen == d,
        }, Wire);
        if (state != d.SentState) { d.Link!.Session.Send(state); d.SentState = state; }
        if (!d.ShowWanted) return;
        if (Master?.Layout is { } layout)
        {
            var (block, fraction) = layout.AnchorAt(Engine.Position);
            var position = JsonSerializer.Serialize(new
            {
                type = "position", block, fraction = Math.Round(fraction, 4), word = ReadingWord, progress = Math.Round(Progress, 4),
            }, Wire);
            if (position != d.SentPosition) { d.Link!.Session.SendPosition(position); d.SentPosition = position; }
        }
        if (!d.Shown) { d.Shown = true; ScreensTicked?.Invoke(); }
    }

    private string ScriptMessage() => JsonSerializer.Serialize(new
    {
        type = "script",
        title = Title,
        words = Document.SpokenWords,
        blocks = Document.Blocks.Select(b => new
        {
            kind = b.Kind.ToString(), level = b.Level, speaker = b.Speaker, bullet = b.Bullet,
            runs = b.Runs.Select(r => new
            {
                text = r.Text, @class = r.Class.ToString(), style = r.Style.ToString(),
                cue = r.IsCue ? r.Cue.ToString() : null,
            }),
        }),
    }, Wire);
}
