using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace BrameMex.Tests.App;

/// <summary>
/// The real program, started under the test's display with a settings file, profile folders and a control pipe of
/// its own in a temp folder; commands go in over the pipe and the JSON replies come back. Killed on Dispose.
/// </summary>
public class Prompter : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "bmx-app-" + Guid.NewGuid().ToString("N")[..8]);
    public int WebPort { get; } = FreePort();
    public int ScreenPort { get; } = FreePort();
    public Dictionary<string, string> Env { get; } = new();
    private Process? _process;
    private NamedPipeClientStream? _pipe;
    private StreamReader? _reader;
    private StreamWriter? _writer;

    public Prompter() => Directory.CreateDirectory(Dir);

    /// <summary>The program's settings file, written before the start: free ports, nothing online.</summary>
    protected virtual JsonObject Settings() => new()
    {
        ["CheckOnline"] = false, ["CheckForUpdates"] = false, ["LibraryFolder"] = Path.Combine(Dir, "scripts"),
        ["Remote"] = new JsonObject { ["WebPort"] = WebPort, ["ScreenPort"] = ScreenPort, ["WebLocalWithoutCode"] = false },
    };

    public void Start()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")),
            "DISPLAY is not set: run the tests under a display, e.g. xvfb-run -a dotnet test");
        if (!File.Exists(Path.Combine(Dir, "settings.json")))
            File.WriteAllText(Path.Combine(Dir, "settings.json"), Settings().ToJsonString());
        var pipe = "bmx-test-" + Guid.NewGuid().ToString("N")[..12];
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Program, "--settings=" + Path.Combine(Dir, "settings.json") },
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir,
        };
        // Every folder the program keeps files in (Environment.SpecialFolder on Linux) points into Dir.
        start.Environment["HOME"] = Dir;
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
        start.Environment["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
        start.Environment["XDG_CACHE_HOME"] = Path.Combine(Dir, "cache");
        start.Environment["TMPDIR"] = Path.Combine(Dir, "tmp");
        Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
        start.Environment["BRAMEMEX_PROMPTER_PIPE"] = pipe;
        start.Environment["BRAMEMEX_VOICE_DIR"] = Path.Combine(Dir, "voice");
        start.Environment["BRAMEMEX_FEEDBACK_DATA"] = Path.Combine(Dir, "feedback");
        start.Environment["BRAMEMEX_FEEDBACK_URL"] = "http://127.0.0.1:9/api/feedback/v1/";
        start.Environment["BRAMEMEX_VOICE_URL"] = "http://127.0.0.1:9";
        foreach (var (k, v) in Env) start.Environment[k] = v;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, _) => { };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // The pipe is a Unix socket in the program's temp folder; it appears once the main window is shown.
        _pipe = new NamedPipeClientStream(".", Path.Combine(Dir, "tmp", "CoreFxPipe_" + pipe), PipeDirection.InOut);
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            try { _pipe.Connect(500); break; }
            catch (TimeoutException) { }
            catch (IOException) { }
            if (_process.HasExited || DateTime.UtcNow > until)
            {
                Stop();
                Assert.Fail("no control pipe within 60 s, or the program ended at start: " + Log());
            }
            Thread.Sleep(200);
        }
        _reader = new StreamReader(_pipe, Encoding.UTF8);
        _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
    }

    /// <summary>One command; the reply's value, or the test fails with the program's error.</summary>
    public JsonElement Send(string command)
    {
        var reply = Reply(command);
        Assert.True(reply.GetProperty("ok").GetBoolean(), command + " -> " + reply);
        return reply.GetProperty("value");
    }

    public JsonElement Reply(string command)
    {
        _writer!.WriteLine(command);
        var line = _reader!.ReadLine() ?? throw new IOException("the program closed the pipe after: " + command + "\n" + Log());
        return JsonDocument.Parse(line).RootElement.Clone();
    }

    /// <summary>Polls a command until its reply passes, up to a time limit.</summary>
    public JsonElement Until(string command, Func<JsonElement, bool> done, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var value = Send(command);
            if (done(value)) return value;
            Assert.True(DateTime.UtcNow < until, $"{command} did not come right in {seconds} s: {value}");
            Thread.Sleep(300);
        }
    }

    /// <summary>Whether the program ends by itself within the time given.</summary>
    public bool Exited(int milliseconds) => _process!.WaitForExit(milliseconds);

    public string Log() =>
        Directory.Exists(Dir) ? string.Join("\n", Directory.GetFiles(Dir, "*.log", SearchOption.AllDirectories)
            .Select(f => File.ReadAllText(f)).Select(t => t.Length > 3000 ? t[^3000..] : t)) : "";

    public static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The program as built beside the tests (the project reference copies it here).</summary>
    public static string Program
    {
        get
        {
            var dll = Path.Combine(AppContext.BaseDirectory, "BrameMex Teleprompter.dll");
            Assert.True(File.Exists(dll) && File.Exists(Path.ChangeExtension(dll, ".runtimeconfig.json")), "the program is not built beside the tests: " + dll);
            return dll;
        }
    }

    /// <summary>Stops the program (and its pipe), keeping Dir for a later start.</summary>
    public void Stop()
    {
        // Quit first, so the program saves its settings as it closes; killed if it does not end.
        try { if (_writer != null && _process is { HasExited: false }) Reply("quit"); } catch (IOException) { }
        _process?.WaitForExit(15000);
        _pipe?.Dispose();
        _writer = null;
        if (_process is { HasExited: false }) { _process.Kill(entireProcessTree: true); _process.WaitForExit(); }
        _process?.Dispose();
        _process = null;
    }

    public virtual void Dispose()
    {
        Stop();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>A python3 stand-in from stubs/, started on its own; the first line it prints is kept.</summary>
public sealed class Stub : IDisposable
{
    private readonly Process _process;
    public string FirstLine { get; }
    public List<string> Lines { get; } = new();

    public Stub(string script, params string[] args)
    {
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Repo, "stubs", script));
        foreach (var a in args) start.ArgumentList.Add(a);
        _process = Process.Start(start)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        FirstLine = _process.StandardOutput.ReadLine() ?? "";
        if (FirstLine.Length == 0) { Dispose(); throw new InvalidOperationException(script + " did not start"); }
        Lines.Add(FirstLine);
        new Thread(() =>
        {
            while (_process.StandardOutput.ReadLine() is { } line) lock (Lines) Lines.Add(line);
        }) { IsBackground = true }.Start();
    }

    public string Text { get { lock (Lines) return string.Join("\n", Lines); } }

    public static string Repo => Path.GetFullPath(Path.Combine(Here(), "..", "..", ".."));
    private static string Here([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    public void Dispose()
    {
        if (!_process.HasExited) { _process.Kill(entireProcessTree: true); _process.WaitForExit(); }
        _process.Dispose();
    }
}
