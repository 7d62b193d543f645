/*
 * Runs a line-based control channel over a named pipe, so a script can drive the running prompter
 * and read back its state. Start launches a background loop that serves one client at a time. The
 * loop reads a line, runs Execute on the Avalonia UI thread and writes back a single JSON line
 * built by Ok or Error. Execute splits the verb from its argument and maps each verb onto the main
 * window and its view model. Larger groups of commands go through GoTo, Screen, Output and Voice,
 * and Status, Position, Outputs and Take build the reply objects. Dispose cancels the token that
 * the loop watches, which ends it.
 */
using System.Globalization;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using BrameMex.Teleprompter.Engine;
using BrameMex.Teleprompter.Engine.Import;
using BrameMex.Teleprompter.Engine.Script;
using BrameMex.Teleprompter.Infrastructure;
using BrameMex.Teleprompter.Rendering;
using BrameMex.Teleprompter.ViewModels;
using BrameMex.Teleprompter.Views;

namespace BrameMex.Teleprompter.Services;

/// <summary>
/// A command line into the running application, for anything that drives the prompter from a
/// script. One named pipe, lines of text in, one JSON line out.
/// </summary>
public sealed class ControlServer : IDisposable
{
    /// <summary>
    /// A pipe name offered to callers. The server listens on whatever name the constructor
    /// receives, not on this constant directly.
    /// </summary>
    public const string DefaultPipe = "BrameMex.Teleprompter.Control";

    // The commands this channel understands.
    public const string Help = "ping | status | position | open PATH | text BASE64 | new | save PATH | export spoken|shown PATH | import PATH | do ACTION | actions | key GESTURE | speed N | wpm N | unit level|wpm | mode scroll|slides|voice | fit SECONDS | goto top|end|section N|mark N|percent P|word N|source OFFSET | wait SECONDS | frames N | look [NAME [VALUE]] | filter prompter|preview CLASS show|dim|hide | markup [keeplines on|off] | rule OPEN CLOSE CLASS | outputs | output open|close [N] | output N NAME VALUE | displays | prompterpicture FILE.png [N] | previewpicture FILE.png | voice status|start|stop|feed FILE [realtime]|text [commands]|hear WORDS|said WORDS | take | takereport | voicehelp | checkrecording FILE | remote | web on|off | screens [on|off] | screen ID allow|refuse|show|hide|send|forget | screen ID set NAME VALUE | screenqr FILE.png | screenspicture FILE.png | whatsnew | keys | bind ACTION GESTURE [global] | unbind ACTION GESTURE | resetkeys | library | libraryfolder PATH | snapshot FILE.png[|TITLE] | menu [NAME] | menushot NAME FILE.png | show settings|about|setup|keys|keysettings|markup|markuphelp|voicecommands|voicehelp|screenshelp|screenpair|whatsnew | windows | closewindow TITLE | setup [quick] | setupwindow | setupfix ID | install voice | installs | banner | dismissbanner | startupcheck | zoom [PERCENT] | spelling | updates | checkupdates | restartforupdate | feedback [KIND] | feedbackstatus | feedbacksend KIND TITLE | feedbackpictures DIR | quit | help";

    /// <summary>
    /// Replies must fit on one line because the client reads them with a line reader, so
    /// indentation stays off. NaN and infinity are written as named literals instead of making
    /// serialization throw, and enums come out as their names.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Invariant culture for every number parsed from a command, so "1.5" means one and a half on
    /// any system locale.
    /// </summary>
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private readonly MainWindow _window;
    private readonly string _pipe;
    /// <summary>
    /// Shared by Listen, which passes its token to every wait, and by Dispose, which cancels it.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// The window and pipe name are only stored here. Nothing listens until Start is called.
    /// </summary>
    public ControlServer(MainWindow window, string pipe)
    {
        _window = window;
        _pipe = pipe;
    }

    /// <summary>
    /// Read through the window on every use, so commands always reach whatever view model the
    /// window holds at that moment.
    /// </summary>
    private MainViewModel Vm => _window.Vm;

    /// <summary>
    /// Returns at once. The listening loop runs on the thread pool, and its task is discarded, so
    /// its failures surface only through the log.
    /// </summary>
    public void Start()
    {
        AppLog.Write("control pipe: " + _pipe);
        _ = Task.Run(Listen);
    }

    private async Task Listen()
    {
        // Each pass serves one client from connect to disconnect, then builds a fresh pipe for the
        // next one.
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // With a maximum of one server instance, a second client cannot connect while the
                // first is still being served. CurrentUserOnly limits connections to the same user
                // account.
                using var pipe = new NamedPipeServerStream(_pipe, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
                // Throws OperationCanceledException once Dispose cancels the token, which breaks
                // out of the outer loop.
                await pipe.WaitForConnectionAsync(_stop.Token);

                // leaveOpen keeps the pipe owned by its own using statement. The writer writes
                // UTF-8 without a byte order mark, so the first reply does not begin with stray
                // bytes.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 4096, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
                    { AutoFlush = true };

                // A null line means the client closed its end. That ends this connection and goes
                // back to waiting for a new one.
                while (await reader.ReadLineAsync(_stop.Token) is { } line)
                {
                    string reply;
                    // Execute touches controls and the view model, so it runs on the UI thread.
                    // Any exception it throws, such as a failed number parse or an unknown enum
                    // name, becomes an error reply here instead of dropping the connection.
                    try { reply = await Dispatcher.UIThread.InvokeAsync(() => Execute(line.Trim())); }
                    catch (Exception ex) { reply = Error(ex.Message); }
                    // The log keeps at most 120 characters of the command and 160 of the reply. A
                    // long base64 text command, for example, is cut to its first 120 characters
                    // plus "...".
                    AppLog.Write("control: " + (line.Length > 120 ? line[..120] + "..." : line.Trim()) +
                                 " -> " + (reply.Length > 160 ? reply[..160] + "..." : reply));
                    await writer.WriteLineAsync(reply);
                }
            }
            catch (OperationCanceledException) { break; }
            catch (IOException) { /* a client came and went */ }
            catch (Exception ex)
            {
                // An unexpected failure is logged, then the loop pauses one second before building
                // a new pipe, so a fault that repeats cannot spin the loop.
                AppLog.Error("control channel", ex);
                await Task.Delay(1000);
            }
        }
    }

    // -------- commands --------

    private static string Ok(object? value) => JsonSerializer.Serialize(new { ok = true, value }, Json);
    /// <summary>
    /// The reply is either {"ok":true,"value":...} or {"ok":false,"error":"..."}, so a client can
    /// branch on the ok field alone.
    /// </summary>
    private static string Error(string message) => JsonSerializer.Serialize(new { ok = false, error = message }, Json);

    /// <summary>
    /// Every window that is open right now.
    /// </summary>
    private static IReadOnlyList<Window> OpenWindows() =>
        (Avalonia.Application.Current?.ApplicationLifetime as
            Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)
            ?.Windows ?? Array.Empty<Window>();

    /// <summary>
    /// Splits at the first space. For example, "spoken C:\a b.txt" gives ("spoken", "C:\a b.txt"),
    /// and "top" gives ("top", null), so a null Tail means there was no second word.
    /// </summary>
    private static (string Head, string? Tail) Split(string arg)
    {
        int i = arg.IndexOf(' ');
        // The tail is trimmed, so extra spaces between the two words do not reach the caller.
        return i < 0 ? (arg, null) : (arg[..i], arg[(i + 1)..].Trim());
    }

    /// <summary>
    /// Runs on the UI thread. Each await inside releases that thread, so the window keeps drawing
    /// and animating while a command waits.
    /// </summary>
    private async Task<string> Execute(string line)
    {
        // The line has already been trimmed, so a line of only spaces also lands here.
        if (line.Length == 0) return Error("empty command; try: help");

        int space = line.IndexOf(' ');
        // Only the verb is lowercased. The argument keeps its case, which matters for file paths
        // and base64. For example, "GOTO percent 50" gives the verb "goto" and the argument
        // "percent 50".
        string verb = (space < 0 ? line : line[..space]).ToLowerInvariant();
        string arg = space < 0 ? "" : line[(space + 1)..].Trim();

        switch (verb)
        {
            case "help": return Ok(Help);
            case "ping": return Ok("BrameMex Teleprompter " + TeleprompterInfo.Full);
            case "status": return Ok(Status());
            case "position": return Ok(Position());

            case "open":
                {
                    // Vm.Open returns null on success or a message to report. The reply carries
                    // the full status after the file loads.
                    string? failed = Vm.Open(arg);
                    return failed == null ? Ok(Status()) : Error(failed);
                }

            case "text":
                {
                    // The script arrives base64-encoded, so it can hold line breaks inside a
                    // single command line. Input that is not valid base64 throws, which becomes an
                    // error reply.
                    var script = Encoding.UTF8.GetString(Convert.FromBase64String(arg));
                    Vm.OpenText(script, "Test script", "", true);
                    // Waits for layout and one frame, so the status that follows counts the new
                    // document.
                    await Settle();
                    return Ok(Status());
                }

            case "new":
                Vm.NewScript();
                return Ok(Status());

            case "save":
                return Vm.SaveAs(arg) ? Ok(arg) : Error("could not save to " + arg);

            case "export":
                {
                    // The first word chooses the kind, and "spoken" in any case exports spoken
                    // text. Any other word exports what is shown. The file path may contain
                    // spaces.
                    var (what, file) = Split(arg);
                    if (file == null) return Error("export needs spoken|shown and a file");
                    File.WriteAllText(file, Vm.Export(what.Equals("spoken", StringComparison.OrdinalIgnoreCase)));
                    return Ok(file);
                }

            case "import":
                {
                    // Reads and parses the file without opening it in the editor. The reply
                    // describes what the import produced, with the markup cut to 4000 characters
                    // and a count of runs for each text class.
                    var imported = ScriptImporter.Import(arg, Vm.Settings.Import);
                    var doc = MarkupParser.Parse(imported.Markup, Vm.Settings.Markup);
                    return Ok(new
                    {
                        format = imported.Format, title = imported.Title, warnings = imported.Warnings,
                        blocks = doc.Blocks.Count, sections = doc.Sections.Select(s => s.Title),
                        spoken = doc.SpokenWords, words = doc.AllWords, slides = doc.SlideCount,
                        markup = imported.Markup.Length > 4000 ? imported.Markup[..4000] : imported.Markup,
                        lengths = doc.Blocks.SelectMany(b => b.Runs).GroupBy(x => x.Class.ToString()).ToDictionary(g => g.Key, g => g.Count())
                    });
                }

            case "do":
                {
                    // The action is looked up through KeyMap, and its Id is what Vm.Do receives.
                    var action = KeyMap.Find(arg);
                    if (action == null) return Error("no such action: " + arg);
                    return Vm.Do(action.Id) ? Ok(Status()) : Error("could not do " + arg);
                }

            case "actions":
                return Ok(KeyMap.Actions.Select(a => new { a.Id, a.Group, a.Title }));

            case "key":
                return Ok(new
                {
                    handled = Gesture.TryParse(arg, out var g) && g.IsKey
                        ? Vm.HandleKey(g.Key, g.Modifiers, false)
                        : Vm.HandleGesture(arg),
                    action = Vm.LastGesture,
                    status = Status()
                });

            case "speed":
                // The unit is switched before the value is set, so "speed 3" also makes level the
                // active unit. The "wpm" case does the same for words per minute.
                Vm.Settings.Scroll.Unit = SpeedUnit.Level;
                Vm.Settings.Scroll.Speed = double.Parse(arg, C);
                return Ok(Status());

            case "wpm":
                Vm.Settings.Scroll.Unit = SpeedUnit.WordsPerMinute;
                Vm.Settings.Scroll.Wpm = double.Parse(arg, C);
                return Ok(Status());

            case "unit":
                // Any argument that begins with "w" selects words per minute. Anything else,
                // including an empty argument, selects level.
                Vm.Settings.Scroll.Unit = arg.StartsWith("w", StringComparison.OrdinalIgnoreCase)
                    ? SpeedUnit.WordsPerMinute : SpeedUnit.Level;
                return Ok(Status());

            case "mode":
                // Case-insensitive enum parse, so "Slides" and "slides" both work. An unknown name
                // throws and is returned as an error.
                Vm.Settings.Scroll.Mode = Enum.Parse<PrompterMode>(arg, true);
                await Settle();
                return Ok(Status());

            case "fit":
                return Ok(Vm.FitToTime(double.Parse(arg, C)));

            case "goto":
                return await GoTo(arg);

            case "wait":
                {
                    // One second when no number is given, and clamped to the range 0 to 120. Wake
                    // comes first so the engine is running while real time passes.
                    double seconds = arg.Length == 0 ? 1 : double.Parse(arg, C);
                    Vm.Wake();
                    await Task.Delay(TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 120)));
                    return Ok(Position());
                }

            case "frames":
                {
                    // Steps the engine in simulated time without waiting. For example, "frames
                    // 120" advances two seconds of sixtieths regardless of the wall clock. A count
                    // of zero or less steps nothing.
                    int count = int.Parse(arg.Length == 0 ? "1" : arg, C);
                    for (int i = 0; i < count; i++) Vm.Frame(1.0 / 60);
                    return Ok(Position());
                }

            case "look":
                {
                    var look = Vm.Settings.Look;
                    // With no argument, the whole look object is returned. With a name, one
                    // property is read. With a name and a value, it is set and then read back
                    // after the window has settled.
                    if (arg.Length == 0) return Ok(look);
                    var (name, value) = Split(arg);
                    if (value != null) SetProperty(look, name, value);
                    await Settle();
                    return Ok(GetProperty(look, name));
                }

            case "filter":
                {
                    var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3) return Error("filter needs prompter|preview CLASS show|dim|hide");
                    // Any first word that starts with "p", other than "preview", targets the
                    // prompter. "preview" and every other word target the preview. Both filter
                    // sets are returned, so the caller sees the effect on each side.
                    Vm.SetFilter(parts[0].StartsWith("p", StringComparison.OrdinalIgnoreCase) && !parts[0].Equals("preview", StringComparison.OrdinalIgnoreCase),
                        Enum.Parse<TextClass>(parts[1], true), Enum.Parse<ClassView>(parts[2], true));
                    await Settle();
                    return Ok(new { Vm.Settings.PrompterFilters, Vm.Settings.PreviewFilters });
                }

            case "markup":
                if (arg.StartsWith("keeplines", StringComparison.OrdinalIgnoreCase))
                {
                    // Any argument that ends in "on" turns line breaks on, and any other ending
                    // turns them off. MarkupChanged then re-parses the script with the new
                    // setting.
                    Vm.Settings.Markup.KeepLineBreaks = arg.EndsWith("on", StringComparison.OrdinalIgnoreCase);
                    Vm.MarkupChanged();
                }
                return Ok(Vm.Settings.Markup);

            case "rule":
                {
                    var parts = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 3) return Error("rule needs OPEN CLOSE CLASS");
                    // Delimiter strings are taken as written and the class is parsed
                    // case-insensitively. The markup is re-parsed right away so the rule takes
                    // effect.
                    Vm.Settings.Markup.Delimiters.Add(new DelimiterRule
                    {
                        Open = parts[0], Close = parts[1], Class = Enum.Parse<TextClass>(parts[2], true)
                    });
                    Vm.MarkupChanged();
                    return Ok(Vm.Settings.Markup.Delimiters);
                }

            case "outputs":
                return Ok(Outputs());

            case "displays":
                return Ok(Vm.DisplayList().Select(d => new
                {
                    d.Device, d.Name, d.Connection, d.Label, d.Primary,
                    bounds = string.Join(",", new[] { d.Bounds.X, d.Bounds.Y, d.Bounds.Width, d.Bounds.Height }.Select(v => v.ToString(C))),
                    d.Scale, d.IsUsbDisplay
                }));

            case "output":
                return Output(arg);

            case "prompterpicture":
                {
                    // Draws one prompter window to a PNG, so a check can look at the prompter alone.
                    string file = arg;
                    int index = 0;
                    // The last word counts as a prompter index only if it is an integer. "shot.png
                    // 1" draws prompter 1, while "my shot.png" draws prompter 0 to the whole path.
                    // A path that itself ends in a space and a number is read as an index.
                    int at = arg.LastIndexOf(' ');
                    if (at > 0 && int.TryParse(arg[(at + 1)..], NumberStyles.Integer, C, out var n))
                    {
                        file = arg[..at].Trim();
                        index = n;
                    }
                    // ElementAtOrDefault yields null for an index outside the open outputs,
                    // negative ones included, which gives the "is not open" error.
                    var w = Vm.Outputs.ElementAtOrDefault(index);
                    if (w == null) return Error("prompter " + index + " is not open");
                    // Settles first so the picture shows the current layout and not one frame
                    // behind.
                    await Settle();
                    SnapshotMode.Save(w, file);
                    return Ok(file);
                }

            case "previewpicture":
                // Waits for layout and a frame, then draws only the preview element to the PNG at
                // the given path.
                await Settle();
                SnapshotMode.SaveElement(_window.PreviewSurface, arg);
                return Ok(arg);

            case "voice":
                return await Voice(arg);

            case "take":
                return Ok(Take());

            case "takereport":
                return Ok(Vm.TakeReportText());

            case "voicehelp":
                return Ok(Vm.VoiceCommandsHelp());

            case "checkrecording":
                if (arg.Length == 0) return Error("checkrecording needs a WAV file");
                // The check runs on the recording, then the take report is built from its result,
                // so both come back in one reply.
                return Ok(new { summary = await Vm.CheckRecording(arg), take = Take() });

            case "remote":
                return Ok(new
                {
                    running = Vm.WebRunning, addresses = Vm.WebAddresses, code = Vm.WebCode,
                    gamepads = Vm.GamepadsConnected, midi = Vm.MidiDevice,
                    // The global hotkeys, and the ones that would not register.
                    global = Vm.Settings.Keys.Where(k => k.Global).Select(k => k.Gesture),
                    hotkeysRefused = Vm.HotkeysRefused
                });

            case "web":
                // Only "on" switches the web remote on. Any other word switches it off. StartWeb
                // is called either way to apply the new setting.
                Vm.Settings.Remote.Web = arg.Equals("on", StringComparison.OrdinalIgnoreCase);
                Vm.StartWeb();
                return Ok(new { Vm.WebRunning, Vm.WebAddresses, Vm.WebCode });

            // ---- phones and tablets as prompter screens ----

            case "screens":
                // With no argument the current report is returned unchanged. With one, the setting
                // is written and the screens service restarted first.
                if (arg.Length > 0)
                {
                    Vm.Settings.Remote.Screens = arg.Equals("on", StringComparison.OrdinalIgnoreCase);
                    Vm.StartScreens();
                }
                return Ok(Vm.ScreensReport());

            case "screen":
                return Screen(arg);

            case "screenspicture":
                // A fixed 300 ms pause lets the panel redraw before it is captured. No engine
                // frame is stepped here.
                await Task.Delay(300);
                SnapshotMode.SaveElement(_window.ScreensPanel, arg);
                return Ok(arg);

            case "screenqr":
                if (!Vm.ScreensRunning) return Error("phones and tablets are switched off");
                // Writes the pairing QR image bytes to the file and returns the address the code
                // stands for. Both need the screens service running.
                File.WriteAllBytes(arg, Vm.ScreenPairQr());
                return Ok(Vm.ScreenPairUri());

            case "whatsnew":
                // The entries that would be shown at launch.
                return Ok(new
                {
                    last = Vm.Settings.LastSeenVersion,
                    current = TeleprompterInfo.Version,
                    due = Vm.WhatsNewDue().Select(e => new { e.Version, e.Date, e.Items }).ToList()
                });

            case "keys":
                return Ok(Vm.Settings.Keys);

            case "bind":
                {
                    var (name, rest) = Split(arg);
                    // For example, "ToTop Ctrl+T global" gives name "ToTop" and rest "Ctrl+T
                    // global". The seven-character " global" suffix is then cut off, leaving the
                    // gesture "Ctrl+T".
                    bool global = rest?.EndsWith(" global", StringComparison.OrdinalIgnoreCase) == true;
                    string gesture = (global ? rest![..^7] : rest ?? "").Trim();
                    var action = KeyMap.Find(name);
                    // Fails when the action name is unknown or the gesture does not parse. A
                    // missing gesture becomes an empty string, which then has to parse.
                    if (action == null || !Gesture.TryParse(gesture, out var parsed)) return Error("bind needs ACTION GESTURE [global]");
                    // The gesture is stored in the parsed form that Gesture.ToString gives, not as
                    // typed. Hotkeys are then registered again, and any that could not be taken
                    // are reported.
                    Vm.Settings.Keys.Add(new KeyBindingSetting { Action = action.Id, Gesture = parsed.ToString(), Global = global });
                    var refused = Vm.RegisterHotkeys();
                    return Ok(new { gesture = parsed.ToString(), refused });
                }

            case "unbind":
                {
                    var (name, gestureText) = Split(arg);
                    if (gestureText == null) return Error("unbind needs ACTION GESTURE");
                    // Matches the action text and the gesture text against what is stored, both
                    // case-insensitive. Stored gestures are in normalized form, so the text must
                    // match that form, and a removed count of 0 means nothing matched.
                    int n = Vm.Settings.Keys.RemoveAll(k => k.Action.Equals(name, StringComparison.OrdinalIgnoreCase) &&
                                                            k.Gesture.Equals(gestureText, StringComparison.OrdinalIgnoreCase));
                    Vm.RegisterHotkeys();
                    return Ok(new { removed = n });
                }

            case "resetkeys":
                // Replaces the whole list with the defaults, then registers hotkeys again so
                // global keys follow the new list.
                Vm.Settings.Keys = KeyMap.Defaults();
                Vm.RegisterHotkeys();
                return Ok(Vm.Settings.Keys.Count);

            case "library":
                Vm.RefreshLibrary();
                return Ok(new { folder = Vm.Settings.LibraryFolder, files = Vm.Library.Select(l => l.Path) });

            case "libraryfolder":
                // Switch the folder and show what it holds.
                Vm.SetLibraryFolder(arg);
                return Ok(new { folder = Vm.Settings.LibraryFolder, files = Vm.Library.Count });

            case "snapshot":
                {
                    // Splits only at the first "|". For example, "a.png|Settings" gives file
                    // "a.png" and title "Settings". With no "|", the main window is drawn.
                    var pieces = arg.Split('|', 2, StringSplitOptions.TrimEntries);
                    string file = pieces[0];
                    string? title = pieces.Length > 1 ? pieces[1] : null;
                    // The title is matched as a case-insensitive substring, and the first window
                    // whose title contains it is used.
                    var win = title == null ? (Window)_window : OpenWindows()
                        .FirstOrDefault(x => (x.Title ?? "").Contains(title, StringComparison.OrdinalIgnoreCase));
                    if (win == null) return Error("no window titled " + title);
                    // The pause gives a window that was just opened time to draw before it is
                    // captured.
                    await Task.Delay(300);
                    SnapshotMode.Save(win, file);
                    return Ok(file);
                }

            case "menu":
                return Ok(_window.DescribeMenu(arg));

            case "menushot":
                {
                    var (name, file) = Split(arg);
                    if (file == null) return Error("menushot needs a menu name and a file");
                    return Ok(await _window.SnapshotMenu(name, file));
                }

            case "feedback":
            case "feedbackstatus":
            case "feedbacksend":
                // All three verbs go to the same handler, which tells them apart by the verb
                // itself.
                return Ok(await _window.Feedback.Remote(verb, arg));

            case "feedbackpictures":
                if (arg.Length == 0) return Error("feedbackpictures needs a folder");
                // The folder is created if needed. Each picture is then written under its own
                // name, and the reply lists the sizes and full paths.
                Directory.CreateDirectory(arg);
                var pics = _window.Feedback.TakePictures();
                foreach (var p in pics) File.WriteAllBytes(Path.Combine(arg, p.Name), p.Png);
                return Ok(pics.Select(p => new { file = p.Name, bytes = p.Png.Length, path = Path.Combine(arg, p.Name) }));

            case "show":
                // Open a window without going through its menu, and say what is open.
                {
                    // Each call builds a new window, so asking twice opens two. An unknown name
                    // throws, and the message listed there comes back as the error reply.
                    Window win = arg.ToLowerInvariant() switch
                    {
                        "settings" => new SettingsWindow(Vm),
                        "about" => new AboutWindow(),
                        "setup" => new SetupCheckWindow(Vm, false),
                        "keys" => new KeysWindow(Vm.Settings.Keys),
                        "keysettings" => new KeysSettingsWindow(Vm),
                        "markup" => new MarkupRulesWindow(Vm),
                        "markuphelp" => new InfoWindow("The prompter markup", "Every script is plain text. Each piece of text is one kind, and the Filters panel shows, dims or hides each kind on the prompter and, separately, in the preview.\r\n\r\nSPOKEN          everything not marked otherwise\r\nDIRECTION       [smile]   [hold up the box]\r\nNOTE            {{check the price}}   <<also a note>>\r\n                a line starting with >   or with NOTE:\r\nSPEAKER         JOE: at the start of a line (one to four words in capitals, then a colon)\r\nSECTION         # Title   ## Smaller title   ### Smaller still\r\nBRACKETS        (text), only when Tools > Markup rules switches that rule on\r\nCOMMENT         <!-- never shown -->   or a line starting with //\r\n\r\nLOOK\r\n**bold**   *italic*   ++underline++   ~~struck~~   ==highlight==   `fixed width`\r\n{red}coloured{/}   {#FF8800}any colour{/}\r\nColour names: red, orange, yellow, green, blue, purple, pink, cyan, gray, white, black.\r\n\r\nBLOCKS\r\nA blank line starts a new paragraph. Single line breaks stay as they are typed.\r\n---  (or *** or ===) on a line of its own: a slide break.\r\n- item   * item   1. item: list items.\r\n\r\nCUES (the prompter acts on them as they reach the reading line)\r\n[pause]          hold for the pause length in Settings > Speed\r\n[pause 3]        hold for 3 seconds\r\n[stop]           stop until Play\r\n[speed 120%]     120 percent of the speed set, from here on ([speed 100%] goes back)\r\n[mark Price]     a mark: Ctrl+1 to Ctrl+9 and the Sections panel jump to marks\r\n\r\nA backslash makes a mark character plain: \\[ \\* \\{ \\#\r\n\r\nFiles in other formats (Word, OpenDocument, rich text, web pages, PDF, PowerPoint, subtitles, Fountain screenplays,\r\ne-books, spreadsheets saved as CSV) are read into this markup when they are opened. Headings, bold, italic,\r\nhighlights, colours and comments come with them. The original file is never changed."),
                        "voicecommands" => new VoiceCommandsWindow(Vm),
                        "voicehelp" => new InfoWindow("Voice commands and the take check", Vm.VoiceCommandsHelp()),
                        "screenshelp" => new InfoWindow("Phones and tablets as prompter screens", Vm.ScreensHelp()),
                        // The code and the QR again, for a screen that was refused or forgotten.
                        "screenpair" => new ScreenPairWindow(Vm),
                        "whatsnew" => new BrameMex.AppKit.Avalonia.WhatsNewWindow(TeleprompterInfo.Version,
                            BrameMex.AppKit.Updates.WhatsNew.Load(BrameMex.AppKit.Updates.WhatsNew.PathHere)),
                        _ => throw new ArgumentException("show needs settings, about, setup, keys, keysettings, markup, markuphelp, voicecommands, voicehelp, screenshelp, screenpair or whatsnew")
                    };
                    // Placed positions the window, which is then shown as owned by the main
                    // window. The reply is the new window's title, so the caller can find it with
                    // "windows" or "closewindow".
                    _window.Placed(win).Show(_window);
                    return Ok(win.Title);
                }

            case "tab":
                {
                    // Bring a tab to the front, so a picture of a panel that is not selected still
                    // shows what the person sees when they open the program.
                    var (side, n) = Split(arg);
                    // "right" picks the right-hand tab strip, and any other word picks the left. A
                    // missing number selects tab 0.
                    var tabs = side.Equals("right", StringComparison.OrdinalIgnoreCase)
                        ? _window.RightTabs : _window.LeftTabs;
                    tabs.SelectedIndex = int.Parse(n ?? "0", C);
                    // The pause lets the newly selected tab lay out before the caller takes a
                    // picture. The index returned is read back from the control.
                    await Task.Delay(300);
                    return Ok(tabs.SelectedIndex);
                }

            case "windows":
                return Ok(OpenWindows().Select(w => w.Title));

            case "closewindow":
                {
                    // The main window is never matched. An empty argument matches the first other
                    // window, since every title contains the empty string.
                    var win = OpenWindows().FirstOrDefault(x => x != _window &&
                        (x.Title ?? "").Contains(arg, StringComparison.OrdinalIgnoreCase));
                    // Closed quietly, with nothing left over to ask about.
                    if (win is BrameMex.AppKit.Avalonia.Feedback.FeedbackWindow fb) fb.CloseQuietly();
                    else if (win is PrompterWindow pw) pw.CloseQuietly();
                    else win?.Close();
                    // True when a window was found and asked to close, false when no title
                    // matched.
                    return Ok(win != null);
                }

            case "setup":
                {
                    // The same list the window shows.
                    bool full = !arg.Equals("quick", StringComparison.OrdinalIgnoreCase);
                    // The check runs on the thread pool, so the UI thread stays free while it
                    // works. The reply lists each item with its group, status and any fix label.
                    var items = await Task.Run(() => Vm.RunSetupCheck(full));
                    return Ok(items.Select(i => new { id = i.Id, group = i.Group.ToString(), status = i.StatusLabel, title = i.Title,
                        detail = i.Detail, fix = i.Fix?.Label, notice = i.NoticeKey }));
                }

            case "setupwindow":
                {
                    // Reports the first open Setup check window, including whether it is still
                    // checking.
                    var win = OpenWindows().OfType<SetupCheckWindow>().FirstOrDefault();
                    if (win == null) return Error("no Setup check window is open (show setup)");
                    return Ok(new { win.Checking, list = win.Describe() });
                }

            case "setupfix":
                {
                    // Presses the fix for an item in the open Setup check window, the same handler the
                    // button calls, and answers without waiting; the caller polls the window afterwards.
                    var win = OpenWindows().OfType<SetupCheckWindow>().FirstOrDefault();
                    if (win == null) return Error("no Setup check window is open (show setup)");
                    // The fix starts and this returns without waiting. Progress is read afterwards
                    // through setupwindow and installs.
                    win.PressFix(arg);
                    return Ok("pressed; watch setupwindow and installs");
                }

            case "install":
                if (!arg.Equals("voice", StringComparison.OrdinalIgnoreCase))
                    return Error("install needs voice");
                // StartSetupJob returns a reason when the job cannot start, and null when it
                // started.
                var whyNotStarted = Vm.StartSetupJob("install-voice");
                return whyNotStarted != null ? Error(whyNotStarted) : Ok("started; watch installs");

            case "installs":
                // Every known setup job is listed with its progress fraction rounded to three
                // places.
                return Ok(Vm.SetupJobs.Values.Select(j => new { j.Action, j.Running, j.Text, fraction = Math.Round(j.Fraction, 3), j.Error, j.Succeeded }));

            case "banner":
                return Ok(new { Vm.SetupBanner });

            case "dismissbanner":
                // The banner is read again after dismissing, so the reply shows what is left.
                Vm.DismissSetupBanner();
                return Ok(new { Vm.SetupBanner });

            case "startupcheck":
                // The same check the program runs once, now.
                Vm.StartupChecks(false);
                return Ok("started; read banner in a few seconds");

            case "spelling":
                {
                    // What the editor would draw in red, and which engine is doing it.
                    var text = _window.Editor.Text ?? "";
                    // Only the first 50 flagged spans are returned as words, and a span that runs
                    // past the end of the editor text is skipped, so Substring cannot fail.
                    var flagged = SpellCheck.Flagged(_window.Editor);
                    return Ok(new { engine = SpellCheck.Engine,
                        wanted = Vm.Settings.SpellCheck,
                        count = flagged.Count,
                        words = flagged.Take(50).Where(f => f.Start + f.Length <= text.Length)
                            .Select(f => text.Substring(f.Start, f.Length)).ToList() });
                }

            case "zoom":
                // Read-only with no argument; with a percentage it zooms.
                if (arg.Length > 0)
                {
                    // A trailing "%" is allowed, so "120%" and "120" both set a scale of 1.2.
                    if (!double.TryParse(arg.TrimEnd('%'),
                            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
                            out var percent))
                        return Error("zoom needs a percentage from 60 to 150");
                    Vm.WindowScale = percent / 100.0;
                }
                // The scale is read back from the view model, so the reply shows the value the
                // property actually kept, together with the window's minimum size.
                return Ok(new { percent = System.Math.Round(Vm.WindowScale * 100.0), minWidth = _window.MinWidth, minHeight = _window.MinHeight });

            case "updates":
                // Where the channel comes from and what is installed.
                return Ok(Vm.Updater.Describe());

            case "checkupdates":
                // Asks now.
                return Ok(new
                {
                    outcome = (await Vm.CheckForUpdatesNow()).ToString(),
                    source = Vm.Updater.Describe(),
                    banner = Vm.SetupBanner
                });

            case "restartforupdate":
                // The same close the banner asks for.
                string? whyNoRestart = _window.RestartForUpdate();
                // RestartForUpdate returns a reason when it cannot close for the update, and null
                // when closing has begun.
                return whyNoRestart != null ? Error(whyNoRestart) : Ok("closing to update");

            case "quit":
                // The reply is built after CloseNow is called.
                _window.CloseNow();
                return Ok("closing");

            default:
                return Error("unknown command; try: help");
        }
    }

    /// <summary>
    /// Used after changes that need a new layout. It wakes the engine, waits 200 ms in real time,
    /// then steps one frame so positions are up to date.
    /// </summary>
    private async Task Settle()
    {
        Vm.Wake();
        // Give the window time to apply the look and lay the words out, then take one step.
        await Task.Delay(200);
        Vm.Frame(1.0 / 60);
    }

    private async Task<string> GoTo(string arg)
    {
        var (target, rest) = Split(arg);
        // Can be null, in which case "percent" and "word" fall through to the usage error.
        var layout = Vm.Master?.Layout;
        switch (target.ToLowerInvariant())
        {
            case "top": Vm.Do("ToTop"); break;
            case "end": Vm.Do("ToEnd"); break;
            // A missing section number means 0, and a missing mark number means 1.
            case "section": Vm.GoToSection(int.Parse(rest ?? "0", C)); break;
            case "mark": Vm.GoToMark(int.Parse(rest ?? "1", C)); break;
            case "percent" when layout != null:
                // The percentage is taken of the laid-out height. For example, a height of 5000
                // and "percent 50" jump to 2500.
                Vm.Engine.JumpTo(layout.Height * double.Parse(rest ?? "0", C) / 100, layout);
                break;
            case "word" when layout != null:
                // A word index with no position in the layout jumps to the top, offset 0.
                Vm.Engine.JumpTo(layout.WordY(int.Parse(rest ?? "0", C)) ?? 0, layout);
                break;
            case "source": Vm.GoToSource(int.Parse(rest ?? "0", C)); break;
            default: return Error("goto needs top, end, section N, mark N, percent P, word N or source OFFSET");
        }

        // Walk the layout until it has settled, the way the user would wait.
        for (int i = 0; i < 60 && Vm.Engine.Target != null; i++) Vm.Frame(1.0 / 60);
        // The short real-time pause lets the window draw the new position before the reply is
        // built.
        await Task.Delay(50);
        return Ok(Position());
    }

    // The phone and tablet screens.
    private string Screen(string arg)
    {
        // Splits into at most four pieces, so in "ID set NAME VALUE" the fourth piece keeps the
        // rest of the line.
        var parts = arg.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2) return Error("screen ID allow|refuse|show|hide|send|forget, or screen ID set NAME VALUE");
        // The device id must match exactly, including case.
        var d = Vm.Screens.FirstOrDefault(x => x.Id == parts[0]);
        if (d == null) return Error("no device " + parts[0]);
        switch (parts[1].ToLowerInvariant())
        {
            case "allow": Vm.ScreenAllow(d); break;
            case "refuse": Vm.ScreenRefuse(d); break;
            case "show": Vm.ScreenShow(d, true); break;
            case "hide": Vm.ScreenShow(d, false); break;
            case "send": Vm.ScreenSendNow(d); break;
            case "forget": Vm.ScreenForget(d); break;
            // "set" needs all four parts and a device that has settings. Otherwise it falls to the
            // usage error below.
            case "set" when parts.Length == 4 && d.Setting is { } s:
                switch (parts[2].ToLowerInvariant())
                {
                    case "sync": s.SyncScript = ParseBool(parts[3]); break;
                    case "mirror": s.MirrorH = ParseBool(parts[3]); break;
                    case "upsidedown": s.MirrorV = ParseBool(parts[3]); break;
                    case "rotation": s.Rotation = int.Parse(parts[3], C); break;
                    case "textscale": s.TextScale = double.Parse(parts[3], C); break;
                    // The microphone choice goes through its own view model call and returns at
                    // once, skipping the general settings-changed step. Only "device" picks the
                    // device microphone.
                    case "microphone": Vm.ScreenMicrophoneChanged(d, parts[3].Equals("device", StringComparison.OrdinalIgnoreCase)); return Ok(Vm.ScreensReport());
                    default: return Error("screen ID set needs sync, mirror, upsidedown, rotation, textscale or microphone");
                }
                // Every other setting change is announced here, so the change takes effect.
                Vm.ScreenSettingChanged(d, true);
                break;
            default: return Error("screen ID allow|refuse|show|hide|send|forget, or screen ID set NAME VALUE");
        }
        return Ok(Vm.ScreensReport());
    }

    /// <summary>
    /// Only "on", "true" (in any case) and "1" count as true. Every other word, such as "yes", is
    /// false.
    /// </summary>
    private static bool ParseBool(string s) =>
        s.Equals("on", StringComparison.OrdinalIgnoreCase) || s.Equals("true", StringComparison.OrdinalIgnoreCase) || s == "1";

    private string Output(string arg)
    {
        // Splits into at most three pieces, so in "N NAME VALUE" the value keeps any spaces it
        // contains.
        var parts = arg.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return Error("output needs open, close, or N NAME VALUE");

        // "open" and "close" are matched case-sensitively. "Open" falls through to the index path
        // and fails to parse as a number.
        if (parts[0] is "open" or "close")
        {
            // An optional index into the configured outputs. An index out of range throws, and
            // that comes back as an error.
            int? one = parts.Length > 1 ? int.Parse(parts[1], C) : null;
            if (parts[0] == "open")
            {
                if (one != null) Vm.OpenOutput(Vm.Settings.Outputs[one.Value]);
                else Vm.OpenOutputs();
            }
            else if (one != null) Vm.Outputs.FirstOrDefault(w => w.Output == Vm.Settings.Outputs[one.Value])?.CloseQuietly();
            else Vm.CloseOutputs(interactive: false);
            return Ok(Outputs());
        }

        // Any first word other than open or close must be an output index.
        int index = int.Parse(parts[0], C);
        if (parts.Length < 3) return Error("output N NAME VALUE");
        var o = Vm.Settings.Outputs[index];

        if (parts[1].Equals("display", StringComparison.OrdinalIgnoreCase))
        {
            // A display matches when its device name ends with the text or its name equals it, and
            // the first match wins.
            var display = Vm.DisplayList().FirstOrDefault(d =>
                d.Device.EndsWith(parts[2], StringComparison.OrdinalIgnoreCase) ||
                d.Name.Equals(parts[2], StringComparison.OrdinalIgnoreCase));
            if (display == null) return Error("no display " + parts[2]);
            Vm.SendToDisplay(o, display);
        }
        else
        {
            // Any other name sets that property on the output through reflection, then the
            // settings are applied to the open windows.
            SetProperty(o, parts[1], parts[2]);
            Vm.ApplyOutputSettings();
        }
        return Ok(Outputs());
    }

    /// <summary>
    /// One entry per configured output, in settings order. The open window is found by comparing
    /// its Output with the setting, and placement stays null when no window is open.
    /// </summary>
    private object Outputs() => Vm.Settings.Outputs.Select((o, i) =>
    {
        var w = Vm.Outputs.FirstOrDefault(x => x.Output == o);
        return new
        {
            index = i, name = o.Name, open = w?.IsVisible ?? false,
            style = o.Style.ToString(), display = o.Display, displayLabel = o.DisplayLabel,
            mirrorH = o.MirrorH, mirrorV = o.MirrorV, rotation = o.Rotation,
            topmost = o.Topmost, hideFromCapture = o.HideFromCapture, openAtStart = o.OpenAtStart,
            placement = w == null ? null : Placement(w)
        };
    }).ToList();

    /// <summary>Where an output window sits and how big it is, in device independent pixels.</summary>
    private static object Placement(PrompterWindow w)
    {
        // The window position is in physical pixels, so it is divided by the desktop scale. For
        // example, X 1920 at scale 1.5 becomes 1280. A scale of zero or less is treated as 1.
        double scale = w.DesktopScaling > 0 ? w.DesktopScaling : 1;
        // The frame size is used when known, and the client bounds otherwise.
        var size = w.FrameSize ?? w.Bounds.Size;
        return new
        {
            left = w.Position.X / scale, top = w.Position.Y / scale, width = size.Width, height = size.Height,
            textWidth = w.Surface.Bounds.Width, textHeight = w.Surface.Bounds.Height, display = Displays.Of(w)?.Label
        };
    }

    private async Task<string> Voice(string arg)
    {
        var (sub, rest) = Split(arg);
        switch (sub.ToLowerInvariant())
        {
            // An empty subcommand also reports the status.
            case "status" or "":
                return Ok(new
                {
                    installed = Vm.VoiceInstalled, listening = Vm.VoiceListening,
                    tracking = Vm.Voice.Tracking, held = Vm.Voice.Held,
                    heard = Vm.VoiceHeard, word = Vm.VoiceWord, position = Vm.Voice.Position,
                    total = Vm.Document.SpokenWords, state = Vm.PlayStateText,
                    microphones = Vm.Microphones()
                });

            case "text":
                // Only the word "commands" after "text" turns the commands option on.
                return Ok(Vm.StartVoiceText(rest?.Trim().Equals("commands", StringComparison.OrdinalIgnoreCase) ?? false));

            case "hear" or "said":
                // "said" and "hear" inject the words the same way, differing only in the flag.
                // Sixty frames, one simulated second, are then stepped so the prompter follows
                // before the reply.
                await Vm.VoiceInject(rest ?? "", sub.Equals("said", StringComparison.OrdinalIgnoreCase));
                for (int i = 0; i < 60; i++) Vm.Frame(1.0 / 60);
                return Ok(new { word = Vm.VoiceWord, position = Vm.Voice.Position, held = Vm.Voice.Held,
                    status = Vm.Status, prompter = Position() });

            case "start":
                {
                    string? failure = Vm.StartVoice(interactive: true);
                    return failure != null ? Error(failure) : Ok("listening");
                }

            case "stop":
                Vm.StopVoice();
                return Ok("stopped");

            case "feed":
                {
                    if (rest == null) return Error("voice feed needs a WAV file");
                    // For example, "a.wav realtime" strips the nine-character " realtime" suffix,
                    // leaving "a.wav" fed at real pace. Without the suffix the whole rest is the
                    // file.
                    bool paced = rest.EndsWith(" realtime", StringComparison.OrdinalIgnoreCase);
                    string file = paced ? rest[..^9].Trim() : rest;
                    string heard = await Vm.FeedVoiceFile(file, realTime: paced);
                    // Ninety frames, a simulated second and a half, let the prompter catch up with
                    // the last words heard.
                    for (int i = 0; i < 90; i++) Vm.Frame(1.0 / 60);
                    return Ok(new { heard, word = Vm.VoiceWord, position = Vm.Voice.Position, parsed = Vm.VoiceHeard, prompter = Position() });
                }

            default:
                return Error("voice needs status, start, stop, feed FILE, text, hear WORDS or said WORDS");
        }
    }

    /// <summary>
    /// The last take check: the counts, the issues and the words that came back wrong.
    /// </summary>
    private object Take()
    {
        // Walks every word index in the take, keeps the ones the take flags, and pairs each with
        // its script word, its verdict and what was heard there.
        var t = Vm.Take;
        var words = Enumerable.Range(0, t.Count).Where(t.Flagged)
            .Select(k => new { word = k, expected = Vm.Document.Words[k].Text, verdict = t[k].ToString(),
                heard = t.HeardAt(k) }).ToList();
        return new
        {
            Vm.TakeSummary,
            counts = new { heard = t.Counts().Heard, not_heard = t.Counts().NotHeard, stumbled = t.Counts().Stumbled },
            issues = Vm.TakeIssues().Select(i => new { word = i.Word, kind = i.Kind, text = i.Text,
                seconds = Math.Round(i.Seconds, 2) }),
            // The words that came back wrong, with what was said instead. What a retake is about.
            flagged = words,
            heardWords = Enumerable.Range(0, t.Count).Count(k => t[k] == Engine.Voice.WordVerdict.Heard),
            // The recording the check ran on, so the same file can be fed back through.
            recording = t.Recording
        };
    }

    // -------- helpers --------

    private object Status() => new
    {
        version = TeleprompterInfo.Full, title = Vm.Title, file = Vm.FilePath, dirty = Vm.IsDirty,
        blocks = Vm.Document.Blocks.Count, spoken = Vm.Document.SpokenWords,
        sections = Vm.Document.Sections.Count, marks = Vm.Document.Marks.Count,
        slides = Vm.Document.SlideCount, stats = Vm.Stats,
        mode = Vm.Mode.ToString(), unit = Vm.Unit.ToString(), speed = Vm.Speed, wpm = Vm.Wpm,
        speedText = Vm.SpeedText, state = Vm.PlayStateText, playing = Vm.IsPlaying,
        blackout = Vm.Blackout, outputs = Vm.OutputsOpen, aspect = Vm.PreviewAspect,
        progress = Math.Round(Vm.Progress, 4), position = Vm.PositionText,
        elapsed = Vm.ElapsedText, remaining = Vm.RemainingText,
        banner = Vm.SetupBanner, zoomPercent = Math.Round(Vm.WindowScale * 100),
        voice = Vm.VoiceListening, hotkey = Vm.LastGesture, status = Vm.Status
    };

    private object Position()
    {
        // Lays the text out first if that has not happened yet, so there is a layout to measure.
        Vm.EnsureLayouts();
        var engine = Vm.Engine;
        var layout = Vm.Master?.Layout;
        // Distances are rounded to two places. With no layout, sizes read 0 and the section and
        // word read -1.
        return new
        {
            offset = Math.Round(engine.Position, 2),
            height = layout == null ? 0 : Math.Round(layout.Height, 2),
            lineHeight = layout == null ? 0 : Math.Round(layout.LineHeight, 2),
            viewport = layout == null ? 0 : Math.Round(layout.ViewportHeight, 2),
            width = layout == null ? 0 : Math.Round(layout.Width, 2),
            // How fast the text is really moving.
            shownVelocity = Math.Round(engine.ShownVelocity, 2),
            playing = engine.Playing, direction = engine.Direction,
            // The count before the first word, and a hold, and how long either has left.
            countdown = Math.Round(engine.CountdownLeft, 2),
            hold = Math.Round(engine.HoldLeft, 2),
            cueSpeed = engine.CueSpeed,
            target = engine.Target,
            slide = layout?.SlideAt(engine.Position) ?? 0,
            slides = layout?.SlideCount ?? 0,
            section = layout?.SectionAt(engine.Position) ?? -1,
            wordAt = layout?.WordAt(engine.Position) ?? -1,
            cues = layout?.Cues.Count ?? 0,
            drawnOn = ReferenceEquals(Vm.Master, _window.PreviewSurface) ? "preview" : "prompter",
            // The progress through the script.
            bar = Math.Round(Vm.Progress, 4)
        };
    }

    /// <summary>
    /// Looks up a public instance property by name, ignoring case. A name that does not exist
    /// throws with "no setting called", which becomes the error reply.
    /// </summary>
    private static object GetProperty(object target, string name) =>
        (target.GetType().GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            ?? throw new ArgumentException("no setting called " + name)).GetValue(target)!;

    private static void SetProperty(object target, string name, string value)
    {
        var p = target.GetType().GetProperty(name, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
            ?? throw new ArgumentException("no setting called " + name);
        // The text is converted to the property's type first, so "look NAME on" can set a bool and
        // "output 0 NAME 2" an int.
        p.SetValue(target, ConvertTo(p.PropertyType, value));
    }

    private static object ConvertTo(Type t, string value)
    {
        // A nullable property is converted to its underlying type.
        var type = Nullable.GetUnderlyingType(t) ?? t;
        if (type.IsEnum) return Enum.Parse(type, value, true);
        // "on" and "1" mean true and "off" and "0" mean false. Any other text goes to bool.Parse,
        // which accepts only true or false in any case.
        if (type == typeof(bool)) return bool.Parse(value switch { "on" or "1" => "true", "off" or "0" => "false", _ => value });
        if (type == typeof(int)) return int.Parse(value, C);
        if (type == typeof(double)) return double.Parse(value, C);
        // Other property types receive the string as is. SetValue then throws for a property that
        // is not a string, and that error is passed back.
        return value;
    }

    /// <summary>
    /// Cancelling ends a pending wait or read in Listen, which then leaves its loop.
    /// </summary>
    public void Dispose() => _stop.Cancel();
}
